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
        private sealed partial class aii
        {
            internal void CancelSync()
            {
                // The source is read into a local first so the cancel is attempted on the same
                // instance even if syncCTS is replaced meanwhile.
                CancellationTokenSource cts = syncCTS;
                if (cts != null)
                    Extensions.TryCancel(cts);
                // syncCTS is cleared after disposal so later calls see null and do not touch a
                // disposed source.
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
                // User ids are compared without regard to case; the same rule is used by the
                // document ownership checks.
                return string.Equals(user.UserUniqueId, authToken.User.UserUniqueId, StringComparison.OrdinalIgnoreCase);
            }

            internal void QueuePageObject(string pageKey, JsonObject jsonObject)
            {
                ajc state = new ajc();
                state.hhs = this;
                state.pageKey = pageKey;
                state.jsonObject = jsonObject;
                // Each Queue method captures its arguments in a state object and appends a
                // delegate to outActions; sending happens later in queue order, so call order here
                // is the order changes reach the server.
                outActions.Add(new PendingAction(new Func<CancellationToken, Task>(state.hht)));
            }

            internal void QueueUsersUpdate(List<string> userUniqueIds)
            {
                ajd state = new ajd();
                state.hhu = this;
                state.userUniqueIds = userUniqueIds;
                outActions.Add(new PendingAction(new Func<CancellationToken, Task>(state.hhv)));
            }

            internal void QueueWriteRights(List<string> userUniqueIds, bool canWrite)
            {
                aje state = new aje();
                state.hhw = this;
                state.canWrite = canWrite;
                state.userUniqueIds = userUniqueIds;
                outActions.Add(new PendingAction(new Func<CancellationToken, Task>(state.hhx)));
            }

            internal void QueueFileShare(string filePath, Action onComplete)
            {
                ajg state = new ajg();
                state.hie = this;
                state.filePath = filePath;
                state.onComplete = onComplete;
                // The state object is built before these checks, but nothing is queued when
                // sharing is disabled or the path lies outside SharedFolder; onComplete is then
                // never invoked.
                if (!hcp.meeting.IsFileSharingEnabled)
                    return;
                if (!FileUtils.IsPathChild(state.filePath, hcp.meeting.SharedFolder))
                    return;
                outActions.Add(new PendingAction(new Func<CancellationToken, Task>(state.hig)));
            }

            internal void OnDocumentDeleting(CancelParamEventArgs<string> args)
            {
                try
                {
                    // Moderators may delete any document, so the ownership check is skipped
                    // entirely for them.
                    if (authToken.User.IsModerator)
                        return;

                    string filePath = args.Parameter;
                    // Files outside the meeting's documents folder are not governed by owner
                    // markers and are left to be deleted.
                    if (!FileUtils.IsPathChild(filePath, hcp.meeting.DocumentsFolder))
                        return;

                    string infoPath = filePath + ".mpinfo";
                    if (File.Exists(infoPath))
                    {
                        try
                        {
                            string json = Encoding.UTF8.GetString(FileUtils.ReadAllBytes(infoPath));
                            ae<string> template = new ae<string>(string.Empty);
                            // The id comparison ignores case, matching IsCurrentUser; any user
                            // other than the recorded owner is refused.
                            if (!string.Equals(JsonConvert.DeserializeAnonymousType<ae<string>>(json, template).UserUniqueId, authToken.User.UserUniqueId, StringComparison.OrdinalIgnoreCase))
                                args.Cancel = true;
                        }
                        catch
                        {
                            args.Cancel = true;
                        }
                        return;
                    }
                    // A document inside the documents folder with no marker has no provable owner,
                    // so deletion is refused.
                    args.Cancel = true;
                }
                catch
                {
                }
            }

            internal void OnDocumentSaving(CancelParamEventArgs<string> args)
            {
                try
                {
                    if (!FileUtils.IsPathChild(args.Parameter, hcp.meeting.DocumentsFolder))
                        return;

                    // Same marker naming as OnDocumentDeleting; both handlers must agree on the
                    // suffix or ownership is lost.
                    string infoPath = args.Parameter + ".mpinfo";
                    if (File.Exists(infoPath))
                    {
                        try
                        {
                            string json = Encoding.UTF8.GetString(FileUtils.ReadAllBytes(infoPath));
                            ae<string> template = new ae<string>(string.Empty);
                            // Cancel is set explicitly in both branches, so an earlier handler's
                            // choice is always overridden for marked files.
                            if (string.Equals(JsonConvert.DeserializeAnonymousType<ae<string>>(json, template).UserUniqueId, authToken.User.UserUniqueId, StringComparison.OrdinalIgnoreCase))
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

                    // No marker yet: the first user to save becomes the owner. The save itself is
                    // not cancelled here.
                    string info = JsonConvert.SerializeObject(new ae<string>(authToken.User.UserUniqueId));
                    FileUtils.WriteAllBytes(infoPath, Encoding.UTF8.GetBytes(info));
                    // The marker is hidden so it does not show up as a document in ordinary folder
                    // listings.
                    File.SetAttributes(infoPath, FileAttributes.Hidden);
                }
                catch
                {
                }
            }

            internal void QueueSharedFileRemoved(string filePath)
            {
                ajl state = new ajl();
                state.hiy = this;
                state.filePath = filePath;
                // Only removals under the shared folder are sent to the server; other paths are
                // ignored silently.
                if (!FileUtils.IsPathChild(state.filePath, hcp.meeting.SharedFolder))
                    return;
                outActions.Add(new PendingAction(new Func<CancellationToken, Task>(state.hiz)));
            }

            internal void QueueStroke(string pageKey, StrokeData data)
            {
                ajm state = new ajm();
                state.hja = this;
                state.pageKey = pageKey;
                state.data = data;
                outActions.Add(new PendingAction(new Func<CancellationToken, Task>(state.hjb)));
            }

            internal void QueuePageReset(string pageKey)
            {
                ajn state = new ajn();
                state.hjc = this;
                state.pageKey = pageKey;
                outActions.Add(new PendingAction(new Func<CancellationToken, Task>(state.hjd)));
            }

            internal void QueuePageBackground(string pageKey, string color, int style)
            {
                ajo state = new ajo();
                state.hje = this;
                state.pageKey = pageKey;
                state.color = color;
                // Only the color is captured; the style argument is not carried into the queued
                // action.
                outActions.Add(new PendingAction(new Func<CancellationToken, Task>(state.hjf)));
            }

            internal void QueuePageFile(string pageKey, Uri fileUri, Action onComplete)
            {
                ajp state = new ajp();
                state.hjg = this;
                state.fileUri = fileUri;
                state.pageKey = pageKey;
                state.onComplete = onComplete;
                outActions.Add(new PendingAction(new Func<CancellationToken, Task>(state.hji)));
            }

            internal void QueuePageGrid(string pageKey, int gridType)
            {
                ajs state = new ajs();
                state.hjr = this;
                state.pageKey = pageKey;
                state.gridType = gridType;
                outActions.Add(new PendingAction(new Func<CancellationToken, Task>(state.hjs)));
            }

            internal void QueuePageAdded(string pageKey)
            {
                ajt state = new ajt();
                state.hjt = this;
                state.pageKey = pageKey;
                outActions.Add(new PendingAction(new Func<CancellationToken, Task>(state.hju)));
            }

            internal void QueuePageRemoved(string pageKey)
            {
                aju state = new aju();
                state.hjv = this;
                state.pageKey = pageKey;
                outActions.Add(new PendingAction(new Func<CancellationToken, Task>(state.hjw)));
            }

            internal void QueuePageKeyChange(string pageKey, string newPageKey)
            {
                ajv state = new ajv();
                state.hjx = this;
                state.pageKey = pageKey;
                state.newPageKey = newPageKey;
                outActions.Add(new PendingAction(new Func<CancellationToken, Task>(state.hjy)));
            }

            internal void QueuePageData(string pageKey, byte[] data, Action onComplete)
            {
                ajw state = new ajw();
                state.hjz = this;
                state.data = data;
                state.pageKey = pageKey;
                state.onComplete = onComplete;
                outActions.Add(new PendingAction(new Func<CancellationToken, Task>(state.hkb)));
            }

            internal void QueueElementAdded(string pageKey, MeetingElement element, string filePath)
            {
                ajz state = new ajz();
                state.hkk = this;
                state.filePath = filePath;
                state.pageKey = pageKey;
                state.element = element;
                outActions.Add(new PendingAction(new Func<CancellationToken, Task>(state.hkm)));
            }

            internal void QueueElementRemoved(string pageKey, string elementKey)
            {
                akd state = new akd();
                state.hlb = this;
                state.pageKey = pageKey;
                state.elementKey = elementKey;
                outActions.Add(new PendingAction(new Func<CancellationToken, Task>(state.hlc)));
            }

            internal void QueueElementState(string pageKey, string elementKey, ElementState elementState)
            {
                ake state = new ake();
                state.hld = this;
                state.pageKey = pageKey;
                state.elementKey = elementKey;
                state.elementState = elementState;
                outActions.Add(new PendingAction(new Func<CancellationToken, Task>(state.hle)));
            }

            internal void QueueUserAction(string userUniqueId)
            {
                akf state = new akf();
                state.hlf = this;
                state.userUniqueId = userUniqueId;
                outActions.Add(new PendingAction(new Func<CancellationToken, Task>(state.hlg)));
            }

            internal void QueueUserInputRights(string userUniqueId)
            {
                akg state = new akg();
                state.hlh = this;
                state.userUniqueId = userUniqueId;
                outActions.Add(new PendingAction(new Func<CancellationToken, Task>(state.hli)));
            }

            internal void QueueRemoveUserInputRights()
            {
                // The delegate is cached in hct so repeated queueing reuses one instance instead
                // of allocating a new one each time.
                Func<CancellationToken, Task> action = hct;
                if (action == null)
                    action = hct = new Func<CancellationToken, Task>(RemoveUserInputRights);
                outActions.Add(new PendingAction(action));
            }

            internal Task RemoveUserInputRights(CancellationToken token)
            {
                // A cancelled sync skips the call and reports success rather than a cancelled
                // task.
                if (token.IsCancellationRequested)
                    return Task.CompletedTask;
                return hubProxy.Invoke("RemoveUserInputRights", Array.Empty<object>());
            }

            internal void QueuePointerInput(string userUniqueId, int deviceId, Point position, bool isDown)
            {
                akh state = new akh();
                state.hlj = this;
                state.userUniqueId = userUniqueId;
                state.deviceId = deviceId;
                state.position = position;
                state.isDown = isDown;
                outActions.Add(new PendingAction(new Func<CancellationToken, Task>(state.hlk)));
            }

            internal void QueueKeyInput(string userUniqueId, string key, bool isDown)
            {
                aki state = new aki();
                state.hll = this;
                state.userUniqueId = userUniqueId;
                state.key = key;
                state.isDown = isDown;
                outActions.Add(new PendingAction(new Func<CancellationToken, Task>(state.hlm)));
            }

            internal void ReceivePageObject(string pageKey, JsonObject jsonObject, MeetingUser user, DateTimeOffset serverTimestamp)
            {
                akj state = new akj();
                state.pageKey = pageKey;
                state.jsonObject = jsonObject;
                // Incoming actions carry the server timestamp so they can be applied in server
                // order; the sending user is not captured.
                inActions.Add(new PendingAction(serverTimestamp, new Func<CancellationToken, Task>(state.hln)));
            }

            internal void ReceiveStroke(string pageKey, StrokeData data, MeetingUser user, DateTimeOffset serverTimestamp)
            {
                akk state = new akk();
                state.pageKey = pageKey;
                state.data = data;
                inActions.Add(new PendingAction(serverTimestamp, new Func<CancellationToken, Task>(state.hlo)));
            }

            internal void ReceiveElementState(string pageKey, string elementKey, ElementState elementState, MeetingUser user, DateTimeOffset serverTimestamp)
            {
                akl state = new akl();
                state.pageKey = pageKey;
                state.elementKey = elementKey;
                state.elementState = elementState;
                inActions.Add(new PendingAction(serverTimestamp, new Func<CancellationToken, Task>(state.hlp)));
            }
        }
    }
}
