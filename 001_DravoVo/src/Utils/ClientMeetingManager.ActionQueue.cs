/*
 * Turns local meeting edits into deferred hub calls, and server events into deferred local
 * notifications. Outgoing Queue methods either add PendingAction delegates to outActions, which
 * call hubProxy methods by name, or pass straight to other methods of this class. Receive methods
 * add delegates to inActions, tagged with the server timestamp, that publish through
 * Messenger.Default. Each queued delegate checks its cancellation token when it runs and returns a
 * completed task if cancelled. The document save and delete handlers use a hidden ".mpinfo"
 * sidecar file that records the owner's UserUniqueId to decide whether to cancel the operation.
 */
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;
using System.Net.Configuration;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Ink;
using ZXing.PDF417.Internal;
using JsonObject = SOLRITRA.Core.Entities.JsonObject;

namespace DravoVo.Utils
{
    public partial class ClientMeetingManager : StartableModuleBase
    {
            /// <summary>
            /// Reads syncCTS into a local, passes it to Extensions.TryCancel, then disposes the
            /// field and sets it to null, so a second call does nothing; StopSync has the same
            /// body.
            /// </summary>
            internal void CancelSync()
            {
                CancellationTokenSource cts = syncCTS;
                if (cts != null)
                    Extensions.TryCancel(cts);
                syncCTS?.Dispose();
                syncCTS = null;
            }

            internal void StopSync()
            {
                CancellationTokenSource cts = syncCTS;
                if (cts != null)
                    Extensions.TryCancel(cts);
                syncCTS?.Dispose();
                syncCTS = null;
            }

            internal bool IsCurrentUser(MeetingUser user)
            {
                // Compares ids by ordinal rules, ignoring case, so "ABC" and "abc" count as the
                // same user.
                return string.Equals(user.UserUniqueId, authToken.User.UserUniqueId, StringComparison.OrdinalIgnoreCase);
            }

            internal void QueuePageObject(string pageKey, JsonObject jsonObject)
            {
                // Each Queue method appends a delegate to outActions; sending happens later in
                // queue order, so call order here is the order changes reach the server.
                outActions.Add(new PendingAction(token => InvokeAction(pageKey, jsonObject, token)));
            }

            internal void QueueUsersUpdate(List<string> userUniqueIds)
            {
                outActions.Add(new PendingAction(token => DisconnectUsers(userUniqueIds, token)));
            }

            internal void QueueWriteRights(List<string> userUniqueIds, bool canWrite)
            {
                // canWrite picks the hub method, and the role is always "Writer": canWrite=false
                // sends RemoveRoleFromUsers(ids, "Writer"). The token is checked when the action
                // runs, not when it is queued, so a cancelled sync turns the call into a no-op.
                outActions.Add(new PendingAction(token => token.IsCancellationRequested ? Task.CompletedTask
                    : hubProxy.Invoke(canWrite ? "AddRoleToUsers" : "RemoveRoleFromUsers", userUniqueIds, "Writer")));
            }

            internal void QueueFileShare(string filePath, Action onComplete)
            {
                // Nothing is queued when sharing is disabled or the path lies outside
                // SharedFolder; onComplete is then never invoked.
                if (!meeting.IsFileSharingEnabled)
                    return;
                if (!FileUtils.IsPathChild(filePath, meeting.SharedFolder))
                    return;
                SetDocumentFile(filePath, onComplete);
            }

            /// <summary>
            /// Moderators are never blocked, and files outside DocumentsFolder pass through. Inside
            /// it, a non-moderator may delete a file only if its sidecar names them. The outer
            /// catch swallows any exception and leaves args.Cancel as it already was.
            /// </summary>
            internal void OnDocumentDeleting(CancelParamEventArgs<string> args)
            {
                try
                {
                    if (authToken.User.IsModerator)
                        return;

                    string filePath = args.Parameter;
                    if (!FileUtils.IsPathChild(filePath, meeting.DocumentsFolder))
                        return;

                    // The sidecar sits next to the document, so "a.pdf" is paired with
                    // "a.pdf.mpinfo".
                    string infoPath = filePath + ".mpinfo";
                    if (File.Exists(infoPath))
                    {
                        try
                        {
                            string json = Encoding.UTF8.GetString(FileUtils.ReadAllBytes(infoPath));
                            // The anonymous template reads only the UserUniqueId field from the
                            // sidecar JSON and ignores any other fields.
                            var template = new { UserUniqueId = string.Empty };
                            if (!string.Equals(JsonConvert.DeserializeAnonymousType(json, template).UserUniqueId, authToken.User.UserUniqueId, StringComparison.OrdinalIgnoreCase))
                                args.Cancel = true;
                        }
                        catch
                        {
                            // An unreadable or malformed sidecar is treated as belonging to
                            // someone else, so the deletion is refused.
                            args.Cancel = true;
                        }
                        return;
                    }
                    // With no sidecar there is no recorded owner, so only moderators can delete
                    // the file.
                    args.Cancel = true;
                }
                catch
                {
                }
            }

            /// <summary>
            /// Unlike deletion, moderators get no exception here. If a sidecar exists, only its
            /// owner may save. If none exists, the first save claims the file for the current user.
            /// </summary>
            internal void OnDocumentSaving(CancelParamEventArgs<string> args)
            {
                try
                {
                    if (!FileUtils.IsPathChild(args.Parameter, meeting.DocumentsFolder))
                        return;

                    string infoPath = args.Parameter + ".mpinfo";
                    if (File.Exists(infoPath))
                    {
                        try
                        {
                            string json = Encoding.UTF8.GetString(FileUtils.ReadAllBytes(infoPath));
                            var template = new { UserUniqueId = string.Empty };
                            // Cancel is set explicitly on both branches, so a value set earlier by
                            // another handler is overwritten.
                            if (string.Equals(JsonConvert.DeserializeAnonymousType(json, template).UserUniqueId, authToken.User.UserUniqueId, StringComparison.OrdinalIgnoreCase))
                                args.Cancel = false;
                            else
                                args.Cancel = true;
                        }
                        catch
                        {
                            args.Cancel = true;
                        }
                        return;
                    }

                    // No sidecar yet: writes {"UserUniqueId": ...} for the current user and marks
                    // it Hidden. args.Cancel is left untouched, so the save goes ahead.
                    string info = JsonConvert.SerializeObject(new { UserUniqueId = authToken.User.UserUniqueId });
                    FileUtils.WriteAllBytes(infoPath, Encoding.UTF8.GetBytes(info));
                    File.SetAttributes(infoPath, FileAttributes.Hidden);
                }
                catch
                {
                }
            }

            internal void QueueSharedFileRemoved(string filePath)
            {
                // Only the SharedFolder check applies here; unlike QueueFileShare,
                // IsFileSharingEnabled is not consulted.
                if (!FileUtils.IsPathChild(filePath, meeting.SharedFolder))
                    return;
                DeleteDocumentFile(filePath);
            }

            internal void QueueStroke(string pageKey, StrokeData data)
            {
                // Invoke<bool> asks the hub for a bool result; the queue only awaits the returned
                // task.
                outActions.Add(new PendingAction(token => token.IsCancellationRequested ? Task.CompletedTask : hubProxy.Invoke<bool>("PageDraw", pageKey, data)));
            }

            internal void QueuePageReset(string pageKey)
            {
                outActions.Add(new PendingAction(token => token.IsCancellationRequested ? Task.CompletedTask : hubProxy.Invoke("ClearPage", pageKey)));
            }

            internal void QueuePageBackground(string pageKey, string color, int style)
            {
                // Only pageKey and color are sent to SetPageBackground.
                outActions.Add(new PendingAction(token => token.IsCancellationRequested ? Task.CompletedTask : hubProxy.Invoke("SetPageBackground", pageKey, color)));
            }

            internal void QueuePageFile(string pageKey, Uri fileUri, Action onComplete)
            {
                // This wrapper and the ones below it call the matching class method directly and
                // add nothing to outActions themselves.
                SetPageBackgroundFile(pageKey, fileUri, onComplete);
            }

            internal void QueuePageGrid(string pageKey, int gridType)
            {
                SetPageGridType(pageKey, gridType);
            }

            internal void QueuePageAdded(string pageKey)
            {
                SelectPage(pageKey);
            }

            internal void QueuePageRemoved(string pageKey)
            {
                DeletePage(pageKey);
            }

            internal void QueuePageKeyChange(string pageKey, string newPageKey)
            {
                ClonePage(pageKey, newPageKey);
            }

            internal void QueuePageData(string pageKey, byte[] data, Action onComplete)
            {
                // SetPageThumb takes the data before the pageKey, the reverse of this method's
                // parameter order.
                SetPageThumb(data, pageKey, onComplete);
            }

            internal void QueueElementAdded(string pageKey, MeetingElement element, string filePath)
            {
                AddElementToPage(pageKey, element, filePath);
            }

            internal void QueueElementRemoved(string pageKey, string elementKey)
            {
                DeleteElementFromPage(pageKey, elementKey);
            }

            internal void QueueElementState(string pageKey, string elementKey, ElementState elementState)
            {
                UpdatePageElement(pageKey, elementKey, elementState);
            }

            internal void QueueUserAction(string userUniqueId)
            {
                AskUserInputRights(userUniqueId);
            }

            internal void QueueUserInputRights(string userUniqueId)
            {
                GiveUserInputRights(userUniqueId);
            }

            internal void QueueRemoveUserInputRights()
            {
                // Passes the method group as the delegate, so the cancellation check lives in
                // RemoveUserInputRights.
                outActions.Add(new PendingAction(RemoveUserInputRights));
            }

            internal Task RemoveUserInputRights(CancellationToken token)
            {
                if (token.IsCancellationRequested)
                    return Task.CompletedTask;
                // The hub method takes no arguments, so an empty array is passed.
                return hubProxy.Invoke("RemoveUserInputRights", Array.Empty<object>());
            }

            internal void QueuePointerInput(string userUniqueId, int deviceId, Point position, bool isDown)
            {
                // Each pointer event is queued as its own SetInput call, carrying the device id,
                // position and pressed state, so the hub receives them in the order they were
                // queued.
                outActions.Add(new PendingAction(token => token.IsCancellationRequested ? Task.CompletedTask : hubProxy.Invoke("SetInput", userUniqueId, deviceId, position, isDown)));
            }

            internal void QueueKeyInput(string userUniqueId, string key, bool isDown)
            {
                outActions.Add(new PendingAction(token => token.IsCancellationRequested ? Task.CompletedTask : hubProxy.Invoke("SetKey", userUniqueId, key, isDown)));
            }

            internal void ReceivePageObject(string pageKey, JsonObject jsonObject, MeetingUser user, DateTimeOffset serverTimestamp)
            {
                // Incoming actions carry serverTimestamp in the PendingAction and, when run,
                // publish "AppServerOnRunAction" with the page key and object.
                inActions.Add(new PendingAction(serverTimestamp, token => token.IsCancellationRequested ? Task.CompletedTask : Messenger.Default.NotifyAsync("AppServerOnRunAction", pageKey, jsonObject)));
            }

            internal void ReceiveStroke(string pageKey, StrokeData data, MeetingUser user, DateTimeOffset serverTimestamp)
            {
                // Received strokes are re-published locally as "AppServerOnPageDraw" with the page
                // key and stroke data.
                inActions.Add(new PendingAction(serverTimestamp, token => token.IsCancellationRequested ? Task.CompletedTask : Messenger.Default.NotifyAsync("AppServerOnPageDraw", pageKey, data)));
            }

            internal void ReceiveElementState(string pageKey, string elementKey, ElementState elementState, MeetingUser user, DateTimeOffset serverTimestamp)
            {
                // Element updates are re-published as "AppServerOnUpdatePageElement" with the page
                // key, element key and new state.
                inActions.Add(new PendingAction(serverTimestamp, token => token.IsCancellationRequested ? Task.CompletedTask : Messenger.Default.NotifyAsync("AppServerOnUpdatePageElement", pageKey, elementKey, elementState)));
            }
    }
}
