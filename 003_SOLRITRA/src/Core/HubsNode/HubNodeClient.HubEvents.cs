/*
 * Connects a hub node to a meeting server over SignalR and turns the server's page, document and
 * hub-input calls into .NET events. The constructor stores the connection settings and a live
 * cancellation source, and can start connecting at once. Logging in is an HTTP POST to api/Auth
 * that returns the meeting token used for the hub connection. For each received call, the
 * registration methods first stamp the calling user's action time and then raise the matching
 * event. Every handler they add is tied to a CancellationToken, so cancelling that token removes
 * the whole group together.
 */
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using SOLRITRA.Core.Extensions;
using SOLRITRA.Core.Http;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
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
        /// Tells the server whether the web conference is active, without waiting for its reply.
        /// True only means the call was issued, or that no proxy exists, in which case nothing is
        /// sent. A failure of the returned task is not observed here, so false comes back only when
        /// Invoke throws before returning its task.
        /// </summary>
        public bool SetWebConferenceStatus(bool isActive)
        {
            try
            {
                hubProxy?.Invoke<bool>("SetWebConferenceStatus", isActive).ConfigureAwait(false);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The live cancellation source is created before any connect attempt, so TryConnectAsync
        /// and later logins can rely on liveToken. With autoStart the connection is started without
        /// waiting for it, so the constructor returns before it is connected.
        /// </summary>
        public HubNodeClient(Guid id, HubNodeConnection connection, bool autoStart = false)
        {
            liveCTS = new CancellationTokenSource();
            liveToken = liveCTS.Token;

            _connection = connection;
            _id = id;

            if (autoStart)
                TryConnectAsync().Forget();
        }

        /// <summary>
        /// Runs once per process, so every HubNodeClient shares one device id that changes on each
        /// run. The "N" format gives the Guid as 32 hex digits with no hyphens.
        /// </summary>
        static HubNodeClient()
        {
            var uniqueId = Guid.NewGuid();

            _deviceUserId = uniqueId.ToString("N");
        }

        /// <summary>
        /// Logs in at the hub node's api/Auth with its moderator PIN, as a moderator whose nickname
        /// starts with HUB_, which the server answers with a token that holds the Hub role.
        /// </summary>
        private async Task<MeetingToken> GetAccessTokenAsync(CancellationToken cancel)
        {
            // ApiVersion is null when the process has no managed entry assembly.
            var authData = new MeetingAuthData
            {
                MeetingId = _connection.MeetingId,
                MeetingPin = _connection.MeetingPin,
                Nickname = "HUB_" + NetworkUtils.GetMachineComputerDescriptionOrName(),
                DeviceUniqueId = _deviceUserId,
                ApiVersion = Assembly.GetEntryAssembly()?.GetName().Version.ToString()
            };

            // The request is signed with the key the server's MeetingAuthFilter checks.
            using (var authDelegatingHandler = new MeetingAuthDelegatingHandler())
            using (var authClient = HttpClientFactory.Create(authDelegatingHandler))
            {
                // Trimming the trailing slash keeps a ServerUrl that ends in "/" from producing a
                // double slash before api/Auth. Only the POST observes the cancel token; reading
                // the body below does not.
                var response = await authClient.PostAsJsonAsync(_connection.ServerUrl.TrimEnd('/') + "/api/Auth", authData, cancel);
                // A non-success status throws HttpRequestException, so the caller gets no token at
                // all rather than an empty one.
                response.EnsureSuccessStatusCode();
                // The handler and client are created and disposed within each login, so no HTTP
                // state is kept between logins.
                var token = await response.Content.ReadAsAsync<MeetingToken>();

                // A server that names no meeting address is reached where the node logged in.
                if (string.IsNullOrEmpty(token.MeetingServerUrl))
                    token.MeetingServerUrl = _connection.ServerUrl;

                return token;
            }
        }

        /// <summary>
        /// A token the hub node refuses is renewed by logging in again.
        /// </summary>
        private async Task EnsureInstanceActiveAsync()
        {
            // The new token replaces meetingToken, and the login stops when liveCTS is cancelled.
            // A failed login throws out of this method and leaves the old token in place.
            meetingToken = await GetAccessTokenAsync(liveToken);
        }

        /// <summary>
        /// Each handler records the sender's action time and raises the event of the same name.
        /// Cancelling the token unsubscribes every handler registered here.
        /// </summary>
        private void AddAddonEvents(IHubProxy hubProxy, CancellationToken cancel)
        {
            // Every handler calls ActionReceived on the user before raising its event, so
            // subscribers already see the updated action time. Each On call returns a subscription
            // that is kept only so it can be disposed below.
            var onSetHubInput = hubProxy.On<string, int, Point, bool, MeetingUser, DateTimeOffset>("OnSetHubInput",
                               (pageId, id, point, isDown, user, time) => { user.ActionReceived(time); OnSetHubInput?.Invoke(this, new OnSetHubInputEventArgs(pageId, id, point, isDown, user, time)); });

            var onAskUserHubInputRights = hubProxy.On<string, MeetingUser, DateTimeOffset>("OnAskUserHubInputRights",
                               (userToken, user, time) => { user.ActionReceived(time); OnAskUserHubInputRights?.Invoke(this, new OnAskUserHubInputRightsEventArgs(userToken, user, time)); });

            var onGiveUserHubInputRights = hubProxy.On<string, MeetingUser, DateTimeOffset>("OnGiveUserHubInputRights",
                               (userToken, user, time) => { user.ActionReceived(time); OnGiveUserHubInputRights?.Invoke(this, new OnGiveUserHubInputRightsEventArgs(userToken, user, time)); });

            var onRemoveUserHubInputRights = hubProxy.On<string, MeetingUser, DateTimeOffset>("OnRemoveUserHubInputRights",
                               (userToken, user, time) => { user.ActionReceived(time); OnRemoveUserHubInputRights?.Invoke(this, new OnRemoveUserHubInputRightsEventArgs { DeviceUniqueId = userToken, CallerUser = user, ServerTimestamp = time }); });

            var onSetHubKey = hubProxy.On<string, string, bool, MeetingUser, DateTimeOffset>("OnSetHubKey",
                               (pageId, key, isDown, user, time) => { user.ActionReceived(time); OnSetHubKey?.Invoke(this, new OnSetHubKeyEventArgs(pageId, key, isDown, user, time)); });

            // If the token is already cancelled, Register runs this at once, so the handlers are
            // removed as soon as they are added.
            cancel.Register(() =>
            {
                onSetHubInput.Dispose();
                onAskUserHubInputRights.Dispose();
                onGiveUserHubInputRights.Dispose();
                onRemoveUserHubInputRights.Dispose();
                onSetHubKey.Dispose();
            });
        }

        /// <summary>
        /// Registers the handlers for page, element, background and conference-status calls, using
        /// the same pattern as AddAddonEvents, and removes them all when cancel fires.
        /// </summary>
        private void AddPagesEvents(IHubProxy hubProxy, CancellationToken cancel)
        {
            var onDeletePages = hubProxy.On<string, MeetingUser, DateTimeOffset>("OnDeletePage",
                                    (pageId, user, time) => { user.ActionReceived(time); OnDeletePage?.Invoke(this, new OnDeletePageEventArgs(pageId, user, time)); });

            var onSelectPage = hubProxy.On<string, MeetingUser, DateTimeOffset>("OnSelectPage",
                                    (clientPageId, user, time) => { user.ActionReceived(time); OnSelectPage?.Invoke(this, new OnSelectPageEventArgs(clientPageId, user, time)); });

            var onPageDraw = hubProxy.On<string, StrokeData, MeetingUser, DateTimeOffset>("OnPageDraw",
                                    (pageId, drawData, user, time) => { user.ActionReceived(time); OnPageDraw?.Invoke(this, new OnPageDrawEventArgs(pageId, drawData, user, time)); });

            var onClearPage = hubProxy.On<string, MeetingUser, DateTimeOffset>("OnClearPage",
                                    (pageId, user, time) => { user.ActionReceived(time); OnClearPage?.Invoke(this, new OnClearPageEventArgs(pageId, user, time)); });

            var onClonePage = hubProxy.On<string, string, MeetingUser, DateTimeOffset>("OnClonePage",
                                    (pageId, newPageId, user, time) => { user.ActionReceived(time); OnClonePage?.Invoke(this, new OnClonePageEventArgs(pageId, newPageId, user, time)); });

            var onUpdatePageElement = hubProxy.On<string, string, ElementState, MeetingUser, DateTimeOffset>("OnUpdatePageElement",
                                    (pageId, elementId, elState, user, time) => { user.ActionReceived(time); OnUpdatePageElement?.Invoke(this, new OnUpdatePageElementEventArgs(pageId, elementId, elState, user, time)); });

            var onAddElementToPage = hubProxy.On<string, ElementInfo, MeetingUser, DateTimeOffset>("OnAddElementToPage",
                                    (pageId, elementInfo, user, time) => { user.ActionReceived(time); OnAddElementToPage?.Invoke(this, new OnAddElementToPageEventArgs(pageId, elementInfo, user, time)); });

            var onDeleteElementFromPage = hubProxy.On<string, string, MeetingUser, DateTimeOffset>("OnDeleteElementFromPage",
                                    (pageId, elementId, user, time) => { user.ActionReceived(time); OnDeleteElementFromPage?.Invoke(this, new OnDeleteElementFromPageEventArgs(pageId, elementId, user, time)); });

            var onRunAction = hubProxy.On<string, JsonObject, MeetingUser, DateTimeOffset>("OnRunAction",
                                    (pageId, json, user, time) => { user.ActionReceived(time); OnRunAction?.Invoke(this, new OnRunActionEventArgs(pageId, json, user, time)); });

            var onSetPageBackgroundFile = hubProxy.On<string, Guid, MeetingUser, DateTimeOffset>("OnSetPageBackgroundFile",
                                    (pageId, fileId, user, time) => { user.ActionReceived(time); OnSetPageBackgroundFile?.Invoke(this, new OnSetPageBackgroundFileEventArgs(pageId, fileId, user, time)); });

            var onSetPageBackground = hubProxy.On<string, string, MeetingUser, DateTimeOffset>("OnSetPageBackground",
                                    (pageId, background, user, time) => { user.ActionReceived(time); OnSetPageBackground?.Invoke(this, new OnSetPageBackgroundEventArgs(pageId, background, user, time)); });

            var onSetPageThumb = hubProxy.On<string, Guid, MeetingUser, DateTimeOffset>("OnSetPageThumb",
                                    (pageId, fileId, user, time) => { user.ActionReceived(time); OnSetPageThumb?.Invoke(this, new OnSetPageThumbEventArgs(pageId, fileId, user, time)); });

            // The grid type arrives as an int and is cast to GridType without a range check, so a
            // number with no named member is passed on as it is.
            var onSetPageGridType = hubProxy.On<string, int, MeetingUser, DateTimeOffset>("OnSetPageGridType",
                                    (pageId, gridType, user, time) => { user.ActionReceived(time); OnSetPageGridType?.Invoke(this, new OnSetPageGridTypeEventArgs(pageId, (GridType)gridType, user, time)); });

            // Disconnect gets an empty handler that raises no event and does not touch any user's
            // action time.
            var onDisconnect = hubProxy.On("Disconnect", () => { });


            var onSetPageElementFiles = hubProxy.On<string, string, Guid, Guid, MeetingUser, DateTimeOffset>("OnSetPageElementFiles",
                                    (pageId, elId, fileId, imgId, user, time) => { user.ActionReceived(time); OnSetPageElementFiles?.Invoke(this, new OnSetPageElementFilesEventArgs(pageId, elId, fileId, imgId, user, time)); });

            var onSetWebConferenceStatus = hubProxy.On<bool, MeetingUser, DateTimeOffset>("OnSetWebConferenceStatus",
                                    (isActive, user, time) => { user.ActionReceived(time); OnSetWebConferenceStatus?.Invoke(this, new OnSetWebConferenceStatusEventArgs(isActive, user, time)); });

            // The list here must match the subscriptions above; a handler left out of it would
            // stay registered after cancellation.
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

        /// <summary>
        /// Registers the handlers for adding and deleting documents and for setting a document's
        /// file, each raising its event after stamping the user's action time.
        /// </summary>
        private void AddDocumentsEvents(IHubProxy hubProxy, CancellationToken cancel)
        {
            var onAddDocument = hubProxy.On<string, string, MeetingUser, DateTimeOffset>("OnAddDocument",
                                    (pageId, documentId, user, time) => { user.ActionReceived(time); OnAddDocument?.Invoke(this, new OnAddDocumentEventArgs(pageId, documentId, user, time)); });

            var onDeleteDocument = hubProxy.On<string, string, MeetingUser, DateTimeOffset>("OnDeleteDocument",
                                    (pageId, documentId, user, time) => { user.ActionReceived(time); OnDeleteDocument?.Invoke(this, new OnDeleteDocumentEventArgs(pageId, documentId, user, time)); });

            // The server method name is singular, OnSetDocumentFile, and it raises
            // OnSetDocumentFile, although the local variable is plural.
            var onSetDocumentFiles = hubProxy.On<string, string, Guid, MeetingUser, DateTimeOffset>("OnSetDocumentFile",
                                    (pageId, documentId, fileId, user, time) => { user.ActionReceived(time); OnSetDocumentFile?.Invoke(this, new OnSetDocumentFileEventArgs(pageId, documentId, fileId, user, time)); });

            // Cancelling the token passed in removes these three handlers, just as with the page
            // and hub-input groups.
            cancel.Register(() =>
            {
                onAddDocument.Dispose();
                onDeleteDocument.Dispose();
                onSetDocumentFiles.Dispose();
            });
        }
    }
}
