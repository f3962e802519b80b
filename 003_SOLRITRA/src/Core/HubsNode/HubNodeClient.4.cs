using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using SOLRITRA.Core.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace SOLRITRA.Core.HubsNode
{
    public partial class HubNodeClient : IHubNodeClient, IDisposable
    {
        /// <summary>
        /// The hub call is started but not awaited, so a failure on the server never reaches this
        /// catch. True only means the call was started, or that there was no proxy to call.
        /// </summary>
        public bool SetWebConferenceStatus(bool isActive)
        {
            try
            {
                // ConfigureAwait on an unawaited task has no effect here. Only exceptions thrown
                // while starting the call are caught.
                hubProxy?.Invoke<bool>("SetWebConferenceStatus", isActive).ConfigureAwait(false);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// If autoStart is set, the connection loop starts in the background and the constructor
        /// does not wait for it.
        /// </summary>
        public HubNodeClient(Guid id, HubNodeConnection connection, bool autoStart = false)
        {
            // The token created here is checked by the connect loop and by each metadata refresh,
            // so cancelling liveCTS stops both.
            liveCTS = new CancellationTokenSource();
            liveToken = liveCTS.Token;

            _connection = connection;
            _id = id;

            if (autoStart)
                TryConnectAsync().Forget();
        }

        /// <summary>
        /// A single random device user id is shared by every client in the process. It lasts for
        /// the process lifetime and is never persisted.
        /// </summary>
        static HubNodeClient()
        {
            var uniqueId = Guid.NewGuid();

            // The "N" format gives 32 hex digits with no hyphens.
            _deviceUserId = uniqueId.ToString("N");
        }

        /// <summary>
        /// The pause between attempts is 10 s when retry is set and 1 s otherwise. The delay
        /// argument is applied before every attempt, not only the first. The loop ends only when
        /// liveToken is cancelled.
        /// </summary>
        public async Task<bool> TryConnectAsync(int delay = 0, bool retry = false)
        {
            // This value is both the wait after a null token and the wait after each attempt. With
            // retry set, a failed attempt therefore waits 10 s + 10 s.
            int milliseconds = retry ? 10 * 1000 : 1000;

            do
            {
                if (delay > 0)
                    await Task.Delay(delay, liveToken);

                if (liveToken.IsCancellationRequested)
                    return false;

                Util.Try(() =>
                {
                    MeetingToken meetingToken = null;

                    // This blocks the calling thread until the token task finishes. Wait throws if
                    // liveToken is cancelled first.
                    GetAccessTokenAsync(liveToken).ContinueWith(t =>
                        meetingToken = t.Result
                    ).Wait(liveToken);

                    if (liveToken.IsCancellationRequested)
                        return;

                    // A null token means the token fetch was cancelled, so sleep and try again.
                    if (meetingToken == null)
                        Thread.Sleep(milliseconds);
                    else
                    {
                        // The server reads these query-string keys by name, so their spelling must
                        // match. IsOwner is sent as "True" or "False", the result of
                        // bool.ToString.
                        var qs = new Dictionary<string, string>
                        {
                            ["MeetingId"] = _connection.Id.ToString(),
                            ["UserId"] = meetingToken.UserActor.Id.ToString(),
                            ["IsOwner"] = (meetingToken.UserActor.Role == UserRole.Owner).ToString(),
                            ["AccessToken"] = Encoding.UTF8.GetString(meetingToken.Data)
                        };
                        hubProxy = _connection.CreateProxy("MeetingHub", qs);
                        return;
                    }
                });

                await Task.Delay(TimeSpan.FromMilliseconds(milliseconds));
            } while (!liveToken.IsCancellationRequested);

            return true;
        }

        /// <summary>
        /// Returns null when cancel fires. Callers treat null as "try again", not as an error.
        /// </summary>
        private async Task<MeetingToken> GetAccessTokenAsync(CancellationToken cancel)
        {
            ulong hash;

            // If cancel fires while the hash is being fetched, BreakRequested is set on the store
            // so that GetUserHashAsync can stop early.
            using (var store = new UserStore())
            using (new DisposingTaskCancel(cancel, token =>
            {
                if (token.IsCancellationRequested)
                    store.BreakRequested = true;
            }))
                hash = await store.GetUserHashAsync();

            // The token is not built once cancellation is requested, even when a hash has arrived.
            if (cancel.IsCancellationRequested)
                return null;

            // The token is bound to this process's device user id, so every client in the process
            // presents the same device identity.
            var serverUser = new ServerUser(_deviceUserId);
            var token = serverUser.CreateTokenFromHash(hash);

            return token;
        }

        /// <summary>
        /// Each handler only records the sender's action time. Cancelling the token unsubscribes
        /// every handler registered here.
        /// </summary>
        private void AddAddonEvents(IHubProxy hubProxy, CancellationToken cancel)
        {
            var onSetHubInput = hubProxy.On<string, int, Point, bool, MeetingUser, DateTimeOffset>("OnSetHubInput",
                               (pageId, id, point, isDown, user, time) => user.ActionReceived(time));

            var onAskUserHubInputRights = hubProxy.On<string, MeetingUser, DateTimeOffset>("OnAskUserHubInputRights",
                               (userToken, user, time) => user.ActionReceived(time));

            var onGiveUserHubInputRights = hubProxy.On<string, MeetingUser, DateTimeOffset>("OnGiveUserHubInputRights",
                               (userToken, user, time) => user.ActionReceived(time));

            var onRemoveUserHubInputRights = hubProxy.On<string, MeetingUser, DateTimeOffset>("OnRemoveUserHubInputRights",
                               (userToken, user, time) => user.ActionReceived(time));

            var onSetHubKey = hubProxy.On<string, string, bool, MeetingUser, DateTimeOffset>("OnSetHubKey",
                               (pageId, key, isDown, user, time) => user.ActionReceived(time));

            // This unsubscribes everything when the token is cancelled. If the token is already
            // cancelled, Register runs the callback at once, so the handlers are removed
            // immediately.
            cancel.Register(() =>
            {
                onSetHubInput.Dispose();
                onAskUserHubInputRights.Dispose();
                onGiveUserHubInputRights.Dispose();
                onRemoveUserHubInputRights.Dispose();
                onSetHubKey.Dispose();
            });
        }

        private void AddPagesEvents(IHubProxy hubProxy, CancellationToken cancel)
        {
            var onDeletePages = hubProxy.On<string, MeetingUser, DateTimeOffset>("OnDeletePage",
                                    (pageId, user, time) => user.ActionReceived(time));

            var onSelectPage = hubProxy.On<string, MeetingUser, DateTimeOffset>("OnSelectPage",
                                    (clientPageId, user, time) => user.ActionReceived(time));

            var onPageDraw = hubProxy.On<string, StrokeData, MeetingUser, DateTimeOffset>("OnPageDraw",
                                    (pageId, drawData, user, time) => user.ActionReceived(time));

            var onClearPage = hubProxy.On<string, MeetingUser, DateTimeOffset>("OnClearPage",
                                    (pageId, user, time) => user.ActionReceived(time));

            var onClonePage = hubProxy.On<string, string, MeetingUser, DateTimeOffset>("OnClonePage",
                                    (pageId, newPageId, user, time) => user.ActionReceived(time));

            var onUpdatePageElement = hubProxy.On<string, string, ElementState, MeetingUser, DateTimeOffset>("OnUpdatePageElement",
                                    (pageId, elementId, elState, user, time) => user.ActionReceived(time));

            var onAddElementToPage = hubProxy.On<string, ElementInfo, MeetingUser, DateTimeOffset>("OnAddElementToPage",
                                    (pageId, elementInfo, user, time) => user.ActionReceived(time));

            var onDeleteElementFromPage = hubProxy.On<string, string, MeetingUser, DateTimeOffset>("OnDeleteElementFromPage",
                                    (pageId, elementId, user, time) => user.ActionReceived(time));

            var onRunAction = hubProxy.On<string, JsonObject, MeetingUser, DateTimeOffset>("OnRunAction",
                                    (pageId, json, user, time) => user.ActionReceived(time));

            var onSetPageBackgroundFile = hubProxy.On<string, Guid, MeetingUser, DateTimeOffset>("OnSetPageBackgroundFile",
                                    (pageId, fileId, user, time) => user.ActionReceived(time));

            var onSetPageBackground = hubProxy.On<string, string, MeetingUser, DateTimeOffset>("OnSetPageBackground",
                                    (pageId, background, user, time) => user.ActionReceived(time));

            var onSetPageThumb = hubProxy.On<string, Guid, MeetingUser, DateTimeOffset>("OnSetPageThumb",
                                    (pageId, fileId, user, time) => user.ActionReceived(time));

            var onSetPageGridType = hubProxy.On<string, int, MeetingUser, DateTimeOffset>("OnSetPageGridType",
                                    (pageId, gridType, user, time) => user.ActionReceived(time));

            // The empty handler keeps the Disconnect call from the server from going unhandled by
            // this proxy.
            var onDisconnect = hubProxy.On("Disconnect", () => { });


            var onSetPageElementFiles = hubProxy.On<string, string, Guid, Guid, MeetingUser, DateTimeOffset>("OnSetPageElementFiles",
                                    (pageId, elId, fileId, imgId, user, time) => user.ActionReceived(time));

            var onSetWebConferenceStatus = hubProxy.On<bool, MeetingUser, DateTimeOffset>("OnSetWebConferenceStatus",
                                    (isActive, user, time) => user.ActionReceived(time));

            cancel.Register(() =>
            {
                onPageDraw.Dispose();
                onDeletePages.Dispose();
                onSelectPage.Dispose();
                onClearPage.Dispose();
                onClonePage.Dispose();
                onUpdatePageElement.Dispose();
                onAddElementToPage.Dispose();
                onDeleteElementFromPage.Dispose();
                onRunAction.Dispose();
                onSetPageBackgroundFile.Dispose();
                onSetPageBackground.Dispose();
                onSetPageThumb.Dispose();
                onSetPageGridType.Dispose();
                onDisconnect.Dispose();
                onSetPageElementFiles.Dispose();
                onSetWebConferenceStatus.Dispose();
            });
        }

        private void AddDocumentsEvents(IHubProxy hubProxy, CancellationToken cancel)
        {
            var onAddDocument = hubProxy.On<string, string, MeetingUser, DateTimeOffset>("OnAddDocument",
                                    (pageId, documentId, user, time) => user.ActionReceived(time));

            var onDeleteDocument = hubProxy.On<string, string, MeetingUser, DateTimeOffset>("OnDeleteDocument",
                                    (pageId, documentId, user, time) => user.ActionReceived(time));

            // The server event name is "OnSetDocumentFile", singular, while the variable name is
            // plural.
            var onSetDocumentFiles = hubProxy.On<string, string, Guid, MeetingUser, DateTimeOffset>("OnSetDocumentFile",
                                    (pageId, documentId, fileId, user, time) => user.ActionReceived(time));

            cancel.Register(() =>
            {
                onAddDocument.Dispose();
                onDeleteDocument.Dispose();
                onSetDocumentFiles.Dispose();
            });
        }

        private async Task AddUsersEventsAsync(IHubProxy hubProxy, CancellationToken cancel)
        {
            var onGetAllClientsInfo = hubProxy.On<List<MeetingUser>, DateTimeOffset>("OnGetAllClientsInfo",
                                              (list, timeMeeting) =>
                                              {
                                                  // Actor ids are formatted with "N" so they match the
                                                  // property keys.
                                                  var livingActors = MeetingItem.Actors.Select(a => a.Id.ToString("N"));

                                                  // The meeting properties are trimmed against the
                                                  // live actor list whenever the server sends the full
                                                  // client list.
                                                  var leftProperties = _connection.MeetingItem.Properties.Except(p => livingActors.Contains(p.Key));
                                                  _connection.MeetingItem.Properties.RemoveRange(leftProperties);
                                              });

            var onSetMeetingProperty = hubProxy.On<string, string, string, DateTimeOffset>("OnSetMeetingProperty",
                                              (senderUserId, propName, propValue, time) =>
                                              {
                                                  // The last value received wins. Messages are applied
                                                  // in arrival order, not by their timestamp.
                                                  _connection.MeetingItem.Properties.Update(propName, propValue);
                                              });

            var onDeleteMeetingProperty = hubProxy.On<string, string, DateTimeOffset>("OnDeleteMeetingProperty",
                                              (senderUserId, propName, time) =>
                                              {
                                                  _connection.MeetingItem.Properties.Remove(propName);
                                              });

            // This lock serializes refreshes, so only one metadata update runs at a time.
            var metadataLock = new AwaitableLock();

            // Each trigger waits 1 s inside the lock before refreshing. A burst of N events
            // therefore produces N refreshes, spaced at least 1 s apart.
            async Task DoEventOnce()
            {
                await metadataLock.WaitAsync();
                try
                {
                    using (new DisposingTaskCancel(cancel))
                    using (new DisposingTaskCancel(liveCTS.Token))
                    {
                        // If cancel fires during this delay, Task.Delay throws, and the finally
                        // block still releases the lock.
                        await Task.Delay(1000, cancel);
                        if (cancel.IsCancellationRequested)
                            return;

                        await _connection.MeetingItem.UpdateClientsMetadataAsync();
                    }
                }
                finally
                {
                    metadataLock.Release();
                }
            }

            // The refresh is fire-and-forget so the hub's receive callback is not blocked for the
            // 1 s delay.
            var onUpdateMetadata = hubProxy.On<string,DateTimeOffset>("OnUpdateMetadata",
                                                (senderUserId, time) => DoEventOnce().Forget()
                                               );

            cancel.Register(() =>
            {
                onGetAllClientsInfo.Dispose();
                onSetMeetingProperty.Dispose();
                onDeleteMeetingProperty.Dispose();
                onUpdateMetadata.Dispose();
            });
            // Asks the server for the full client list right after the handlers are registered, so
            // the reply is not missed.
            await hubProxy.Invoke("RequestAllClientsInfo");
            // Starts an initial metadata refresh without waiting for any OnUpdateMetadata event.
            DoEventOnce().Forget();
        }
    }
}
