/*
 * Joins a meeting for this client: it checks the license, signs in over HTTP to get a token and a
 * hub address, then opens a SignalR WebSocket connection to "MeetingHub" and builds the local
 * Meeting object. If the user is a moderator, it also asks the server to set up the meeting for
 * this screen size and fetches the PIN to share. It then connects the two directions of traffic.
 * App-side Messenger messages go to this class's Queue handlers, and hub events go to its
 * Receive/OnReceive handlers. Fields set here (tokens, schedulers, pending collections, delegates
 * and subscriptions) are shared with the other parts of the partial class.
 */
using CefSharp;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Transports;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DravoVo.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using SOLRITRA.Core.Http;
using ZXing;
using ZXing.Datamatrix;
using ZXing.OneD;
using ZXing.PDF417;
using ZXing.QrCode;
using File = System.IO.File;     
using Size = System.Drawing.Size;
using JsonObject = SOLRITRA.Core.Entities.JsonObject;

namespace DravoVo.Utils
{
    public partial class ClientMeetingManager : StartableModuleBase
    {
        /// <summary>
        /// Returns the connected Meeting, or null if the token is cancelled or any step inside the
        /// try fails. In the failure case the error text goes to LastJoinError. The license check
        /// sits before the try, so its exception reaches the caller instead of becoming null.
        /// </summary>
        public async Task<Meeting> JoinMeeting(string meetingId, string meetingPin, string userName, CancellationToken liveToken, Action onServerDisconnected)
        {
            // Stored in fields so that other members of the class can reach the disconnect
            // callback and the token after this call returns.
            this.onServerDisconnected = onServerDisconnected;
            this.liveToken = liveToken;

            // Exits before any shared state is reset, so a join that was already cancelled leaves
            // the fields untouched.
            if (liveToken.IsCancellationRequested) return null;

            if (DravoVo.License.LicenseTerms.Default.VersionType != DravoVo.License.VersionType.ROOM) throw new Exception("L23 - License Not Valid");

            // Strips dashes so that "123-456" is sent as "123456"; a null PIN stays null because
            // of the null-conditional call.
            meetingPin = meetingPin?.Replace("-", "");

            // Resets the per-meeting state before the new join, so nothing from an earlier meeting
            // is reused.
            serverVersion = new Version(2, 0);
            initGuid = SOLRITRA.Core.Common.DeviceUtils.GetDeviceUniqueId();
            hubConnection = null;
            meeting = null;

            var osPlatform = "Windows";
            // The entry assembly's version is sent below as both AppVersion and ApiVersion.
            var clientApp = Assembly.GetEntryAssembly().GetName().Version.ToString();
            var pin = "";

            // Points the shared dispose delegate at this connection's teardown method.
            dispose = DisposeMeetingConnection;
            // Cancelling liveToken will run OnLiveTokenCanceled; each call to JoinMeeting adds
            // another registration on the token it receives.
            liveToken.Register(OnLiveTokenCanceled);

            try
            {
                var uri = new Uri(meetingServerUrl);
                var serverUri = !string.IsNullOrEmpty(uri.PathAndQuery) && uri.PathAndQuery != "/" ? uri.ToString().Replace(uri.PathAndQuery, string.Empty) : uri.ToString();

                // Cleared so that a failed sign-in never leaves an earlier token in place.
                authToken = null;

                // create a delegating handler to inflate the actual client
                using (var authDelegatingHandler = new MeetingAuthDelegatingHandler())
                using (var authClient = HttpClientFactory.Create(authDelegatingHandler))
                {
                    // send to meeting server to check if client is moderator
                    var authResponse = await authClient.PostAsJsonAsync($"{serverUri.TrimEnd('/')}/api/auth",
                        new
                        {
                            MeetingId = meetingId,
                            MeetingPin = meetingPin,
                            Nickname = userName,
                            UniqueId = initGuid,
                            Pin = pin,
                            AppPlatform = osPlatform,
                            AppVersion = clientApp,
                            ApiVersion = clientApp
                        },
                        liveToken);

                    // Any status other than 200 becomes an exception, and the outer catch turns
                    // its message into LastJoinError.
                    if (authResponse.StatusCode != HttpStatusCode.OK)
                    {
                        // Error bodies other than 401 are read as JSON with ErrorCode and Message,
                        // giving text such as "code - message".
                        if (authResponse.StatusCode != HttpStatusCode.Unauthorized)
                        {
                            var error = JsonConvert.DeserializeAnonymousType(await authResponse.Content.ReadAsStringAsync(), new { ErrorCode = "", Message = "" });
                            throw new Exception($"{error.ErrorCode} - {error.Message}");
                        }

                        // A 401 reports the status name plus the raw body, e.g. "Unauthorized -
                        // <body>".
                        throw new Exception($"{authResponse.StatusCode.ToString()} - {await authResponse.Content.ReadAsStringAsync()}");
                    }

                    // The token body is read as a MeetingToken. It provides the bearer token, the
                    // hub address and the user's moderator flag used below.
                    authToken = await authResponse.Content.ReadAsAsync<MeetingToken>();
                }

                // A loopback hub address from the server can't be reached from this device, and a
                // server that balances no meetings sends none, so the address the user entered is
                // used instead.
                meetingServerUrl = string.IsNullOrEmpty(authToken.MeetingServerUrl) || authToken.MeetingServerUrl.Contains("127.0.0.1") ? serverUri : authToken.MeetingServerUrl;

                // join meeting server
                hubConnection = new HubConnection(meetingServerUrl);
                // The proxy must exist before Start, and the hubProxy.On subscriptions further
                // down are made on it.
                hubProxy = hubConnection.CreateHubProxy("MeetingHub");
                // token identification
                hubConnection.Headers.Add("Authorization", $"Bearer {authToken.Token}");

                // The handler is attached before Start so it also sees the transitions made while
                // the connection starts.
                hubConnection.StateChanged += OnHubConnectionStateChanged;
                // connect
                await hubConnection.Start(new WebSocketTransport()).TimeoutAfter(TimeSpan.FromSeconds(20));

                // These are created only after the hub is connected, for use by the queue and
                // receive handlers elsewhere in the class.
                fileScheduler = new PriorityScheduler("FileScheduler", ThreadPriority.Lowest, 10, false);
                outActions = new PendingCollections();
                inActions = new PendingCollections();

                // meetingToken comes from a new source, so syncing can be stopped separately, and
                // the CancelSync registration below also stops it when liveToken is cancelled.
                syncCTS = new CancellationTokenSource();
                meetingToken = syncCTS.Token;

                liveToken.Register(CancelSync);

                // Delegate fields let other members reach these operations without calling the
                // methods directly.
                tryGetFileAsync = TryGetFileAsync;
                tryGetMeetingAsync = GetMeeting;
                trySetFileAsync = TrySetFileAsync;
                removeRoleFromUser = RemoveRoleNotificationEvent;
                addRoleToUser = AddRoleNotificationEvent;

                // A loopback hub address marks the local server's meeting (Server). Any other
                // address makes the meeting Remote.
                meeting = new Meeting(StringExtensions.GetShortGuid(), meetingServerUrl.Contains("127.0.0.1") ? MeetingType.Server : MeetingType.Remote);

                meeting.SetSyncFunction(sync);

                var serverUrl = uri.ToString().Replace("127.0.0.1", NetworkUtils.GetLocalIp());
                // Only moderators take part in the two server calls below. Both are best effort: a
                // failure is logged and the join goes on.
                if (authToken.User.IsModerator)
                {
                    meeting.SetSharedConnection(new ServerConnection()
                    {
                        ServerUrl = serverUrl,
                        MeetingId = meetingId,
                        PIN = meetingPin
                    });

                    try
                    {
                        using (var tokenDelegatingHandler = new MeetingTokenDelegatingHandler(authToken.Token))
                        using (var client = HttpClientFactory.Create(tokenDelegatingHandler))
                        {
                            // The screen size is sent as query parameters to InitializeMeeting on
                            // the hub server address, not on the address the user entered.
                            var width = ApplicationManager.Default.ScreenBounds.Size.Width;
                            var height = ApplicationManager.Default.ScreenBounds.Size.Height;

                            var response = await client.GetAsync($"{meetingServerUrl.TrimEnd('/')}/api/powerMeeting/InitializeMeeting?width={width}&height={height}", liveToken);
                            // A 401 is tolerated without an exception; any other non-success
                            // status throws and is logged by the catch below.
                            if (response.StatusCode != HttpStatusCode.Unauthorized) response.EnsureSuccessStatusCode();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are logged only if a logger resolves and the join was not
                        // cancelled, so the log stays quiet during a cancelled join.
                        ILogger logger = ServiceLocator.Default.Resolve<ILogger>();
                        if (logger != null && !liveToken.IsCancellationRequested) logger.Error(ex);
                    }

                    // If this fails, the shared PIN stays the meeting PIN entered by the user, and
                    // the meeting is not set to be moderated from here.
                    try
                    {
                        using (var tokenDelegatingHandler = new MeetingTokenDelegatingHandler(authToken.Token))
                        using (var client = HttpClientFactory.Create(tokenDelegatingHandler))
                        {
                            // This request goes to the entered server base (serverUri), unlike
                            // InitializeMeeting, which goes to the hub address.
                            var response = await client.GetAsync($"{serverUri.TrimEnd('/')}/api/powerAuth/GetClientPin", liveToken);
                            // A 401 skips this block silently. Only a successful reply both turns
                            // on moderation and replaces the shared PIN.
                            if (response.StatusCode != HttpStatusCode.Unauthorized)
                            {
                                response.EnsureSuccessStatusCode();

                                var clientPin = await response.Content.ReadAsAsync<string>();
                                meeting.SetCanModerate(true);
                                meeting.SharedConnection.PIN = clientPin;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ILogger logger = ServiceLocator.Default.Resolve<ILogger>();
                        if (logger != null && !liveToken.IsCancellationRequested) logger.Error(ex);
                    }
                }
                else
                {
                    // Non-moderators share the address and the PIN they joined with.
                    meeting.SetSharedConnection(new ServerConnection()
                    {
                        ServerUrl = serverUrl,
                        MeetingId = meetingId,
                        PIN = meetingPin
                    });
                }

                // client messages to meeting server

                Messenger.Default.RegisterAction(meeting, "AppRunAction", new Action<string, JsonObject>(QueuePageObject));
                // Each registration ties a Messenger message name, under this meeting, to a
                // handler of this class. The Action's type parameters must match the arguments
                // that senders pass with that name.
                Messenger.Default.RegisterAction(meeting, "AppDisconnectUser", new Action<List<string>>(QueueUsersUpdate));
                Messenger.Default.RegisterAction(meeting, "AppSetUserCanWrite", new Action<List<string>, bool>(QueueWriteRights));

                // A document that the server deleted, or whose upload failed, goes from the shared
                // folder and the whiteboard (LayerWindow's AppServerOnDeleteDocument).
                deleteDocument = document => Messenger.Default.NotifyAsync("AppServerOnDeleteDocument", document).Forget(false);

                Messenger.Default.RegisterAction(meeting, "AppAddDocument", new Action<string, Action>(QueueFileShare));
                // The Before messages carry a CancelParamEventArgs<string> that reaches the
                // handler before a document is deleted or saved.
                Messenger.Default.RegisterAction(meeting, "AppBeforeDeleteDocument", new Action<CancelParamEventArgs<string>>(OnDocumentDeleting));
                Messenger.Default.RegisterAction(meeting, "AppBeforeAddDocument", new Action<CancelParamEventArgs<string>>(OnDocumentSaving));
                Messenger.Default.RegisterAction(meeting, "AppDeleteDocument", new Action<string>(QueueSharedFileRemoved));
                Messenger.Default.RegisterAction(meeting, "AppPageDraw", new Action<string, StrokeData>(QueueStroke));
                Messenger.Default.RegisterAction(meeting, "AppClearPage", new Action<string>(QueuePageReset));
                Messenger.Default.RegisterAction(meeting, "AppSetPageBackground", new Action<string, string, int>(QueuePageBackground));
                Messenger.Default.RegisterAction(meeting, "AppSetPageBackgroundFile", new Action<string, Uri, Action>(QueuePageFile));
                Messenger.Default.RegisterAction(meeting, "AppSetPageGridType", new Action<string, int>(QueuePageGrid));
                Messenger.Default.RegisterAction(meeting, "AppSelectPage", new Action<string>(QueuePageAdded));
                Messenger.Default.RegisterAction(meeting, "AppDeletePage", new Action<string>(QueuePageRemoved));
                Messenger.Default.RegisterAction(meeting, "AppClonePage", new Action<string, string>(QueuePageKeyChange));
                Messenger.Default.RegisterAction(meeting, "AppSetPageThumb", new Action<string, byte[], Action>(QueuePageData));
                Messenger.Default.RegisterAction(meeting, "AppAddElementToPage", new Action<string, MeetingElement, string>(QueueElementAdded));
                Messenger.Default.RegisterAction(meeting, "AppDeleteElementFromPage", new Action<string, string>(QueueElementRemoved));
                Messenger.Default.RegisterAction(meeting, "AppUpdatePageElement", new Action<string, string, ElementState>(QueueElementState));
                Messenger.Default.RegisterAction(meeting, "AppAskUserInputRights", new Action<string>(QueueUserAction));
                Messenger.Default.RegisterAction(meeting, "AppGiveUserInputRights", new Action<string>(QueueUserInputRights));
                Messenger.Default.RegisterAction(meeting, "AppRemoveUserInputRights", new Action(QueueRemoveUserInputRights));
                Messenger.Default.RegisterAction(meeting, "AppSetInput", new Action<string, int, Point, bool>(QueuePointerInput));
                Messenger.Default.RegisterAction(meeting, "AppSetKey", new Action<string, string, bool>(QueueKeyInput));

                // messages from to client

                hubProxy.On<string, JsonObject, MeetingUser, DateTimeOffset>("OnRunAction", ReceivePageObject);
                // The server's "Disconnect" call takes no arguments and is routed to OnDisconnect,
                // with this manager as sender.
                onDisconnect = hubProxy.On("Disconnect", () => OnDisconnect(this, EventArgs.Empty));
                // Each server event passes the sending MeetingUser and a DateTimeOffset as its
                // last two arguments. The subscriptions that are returned are kept in fields for
                // other members of the class.
                onPageDraw = hubProxy.On<string, StrokeData, MeetingUser, DateTimeOffset>("OnPageDraw", ReceiveStroke);
                onUpdatePageElement = hubProxy.On<string, string, ElementState, MeetingUser, DateTimeOffset>("OnUpdatePageElement", ReceiveElementState);
                onClearPage = hubProxy.On<string, MeetingUser, DateTimeOffset>("OnClearPage", OnReceivePageCleared);
                onSetPageBackground = hubProxy.On<string, string, MeetingUser, DateTimeOffset>("OnSetPageBackground", OnReceivePageColor);
                onSetPageGridType = hubProxy.On<string, int, MeetingUser, DateTimeOffset>("OnSetPageGridType", OnReceivePageStyle);
                onSetPageBackgroundFile = hubProxy.On<string, Guid, MeetingUser, DateTimeOffset>("OnSetPageBackgroundFile", OnReceivePageFile);
                onSelectPage = hubProxy.On<string, MeetingUser, DateTimeOffset>("OnSelectPage", OnReceiveNewPage);
                onDeletePage = hubProxy.On<string, MeetingUser, DateTimeOffset>("OnDeletePage", OnReceiveRemovePage);
                onClonePage = hubProxy.On<string, string, MeetingUser, DateTimeOffset>("OnClonePage", OnReceiveCopyPage);
                onSetPageThumb = hubProxy.On<string, Guid, MeetingUser, DateTimeOffset>("OnSetPageThumb", OnReceivePageImage);
                onAddElementToPage = hubProxy.On<string, ElementInfo, MeetingUser, DateTimeOffset>("OnAddElementToPage", OnReceiveElement);
                onSetPageElementFiles = hubProxy.On<string, string, Guid, Guid, MeetingUser, DateTimeOffset>("OnSetPageElementFiles", OnReceiveElementFile);
                onDeleteElementFromPage = hubProxy.On<string, string, MeetingUser, DateTimeOffset>("OnDeleteElementFromPage", OnReceiveRemoveElement);
                hubProxy.On<string, string, MeetingUser, DateTimeOffset>("OnAddDocument", OnReceiveFolder);
                onSetDocumentFiles = hubProxy.On<string, string, Guid, MeetingUser, DateTimeOffset>("OnSetDocumentFile", OnReceiveFile);
                onDeleteDocument = hubProxy.On<string, string, MeetingUser, DateTimeOffset>("OnDeleteDocument", OnReceiveRemoveFile);
                onUserDisconnect = hubProxy.On<string, DateTimeOffset>("OnUserDisconnect", OnReceiveUserLeft);
                onUserConnect = hubProxy.On<MeetingUser, DateTimeOffset>("OnUserConnect", OnReceiveUserJoined);
                onAddRoleToUsers = hubProxy.On<string[], string, DateTimeOffset>("OnAddRoleToUsers", OnReceiveRoleAdded);
                onRemoveRoleFromUsers = hubProxy.On<string[], string, DateTimeOffset>("OnRemoveRoleFromUsers", OnReceiveRoleRemoved);
                onAskUserInputRights = hubProxy.On<MeetingUser, DateTimeOffset>("OnAskUserInputRights", OnReceiveUserUpdated);
                onGiveUserInputRights = hubProxy.On<MeetingUser, DateTimeOffset>("OnGiveUserInputRights", OnReceiveUserChanged);
                onRemoveUserInputRights = hubProxy.On<MeetingUser, DateTimeOffset>("OnRemoveUserInputRights", OnReceiveReset);
                onSetInput = hubProxy.On<int, Point, bool, MeetingUser, DateTimeOffset>("OnSetInput", OnReceivePointer);
                onSetKey = hubProxy.On<string, bool, MeetingUser, DateTimeOffset>("OnSetKey", OnReceiveKey);

                // Disposing the meeting runs the same OnDisconnect path as the server's
                // "Disconnect" call.
                meeting.Disposed += OnDisconnect;

                // The meeting is returned only after the hub is connected and all handlers are
                // attached.
                return meeting;
            }
            catch (OperationCanceledException)
            {
                // A cancelled join returns null without setting LastJoinError.
                return null;
            }
            catch (Exception ex)
            {
                // The message is kept only when the cause was not cancellation, so that the caller
                // can show why the join failed.
                if (!liveToken.IsCancellationRequested) LastJoinError = ex.Message;
                return null;
            }
        }
    }
}
