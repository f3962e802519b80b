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
        /// Signs in to the meeting server, starts the live hub connection and wires every local and
        /// server message. Returns the joined meeting, or null if the token is already cancelled,
        /// the join is cancelled or any step fails. On failure LastJoinError holds the message
        /// unless the token was cancelled.
        /// </summary>
        public async Task<Meeting> JoinMeeting(string meetingId, string meetingPin, string userName, CancellationToken liveToken, Action onServerDisconnected)
        {
            this.onServerDisconnected = onServerDisconnected;
            this.liveToken = liveToken;

            // Checked before any field is reset, so a cancelled call leaves the previous
            // connection state untouched.
            if (liveToken.IsCancellationRequested) return null;

            // Only ROOM licenses may join. This throws to the caller, because it runs before the
            // try block and so is not turned into a null result.
            if (DravoVo.License.LicenseTerms.Default.VersionType != DravoVo.License.VersionType.ROOM) throw new Exception("L23 - License Not Valid");

            // The PIN is sent without dashes, so "123-456" becomes "123456". A null PIN stays
            // null.
            meetingPin = meetingPin?.Replace("-", "");

            // Assumed server version until something else sets it.
            serverVersion = new Version(2, 0);
            initGuid = App.Current.ProductGuid();
            // Cleared first so that a failed join leaves no connection or meeting from an earlier
            // call.
            hubConnection = null;
            meeting = null;

            var osPlatform = "Windows";
            var clientApp = Assembly.GetEntryAssembly().GetName().Version.ToString();
            var devicePlatform = $"{SystemInformation.Info.Model}";
            var pin = "";

            // The dispose delegate and the cancellation callback are set before any network call,
            // so cancelling during sign-in still tears the connection down.
            dispose = DisposeMeetingConnection;
            liveToken.Register(OnLiveTokenCanceled);

            try
            {
                var uri = new Uri(meetingServerUrl);
                var serverUri = !string.IsNullOrEmpty(uri.PathAndQuery) && uri.PathAndQuery != "/" ? uri.ToString().Replace(uri.PathAndQuery, string.Empty) : uri.ToString();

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
                            PIN = meetingPin,
                            UserName = userName,
                            Pin = pin,
                            DevicePlatform = devicePlatform,
                            OSPlatform = osPlatform,
                            ClientApp = clientApp
                        },
                        liveToken);

                    // Only 200 counts as success. A 401 body is reported as raw text. Any other
                    // failure body is parsed as an { ErrorCode, Message } object, so its error
                    // text depends on the server sending that shape.
                    if (authResponse.StatusCode != HttpStatusCode.OK)
                    {
                        if (authResponse.StatusCode != HttpStatusCode.Unauthorized)
                        {
                            var error = JsonConvert.DeserializeAnonymousType(await authResponse.Content.ReadAsStringAsync(), new { ErrorCode = "", Message = "" });
                            throw new Exception($"{error.ErrorCode} - {error.Message}");
                        }

                        throw new Exception($"{authResponse.StatusCode.ToString()} - {await authResponse.Content.ReadAsStringAsync()}");
                    }

                    authToken = await authResponse.Content.ReadAsAsync<MeetingToken>();
                }

                // A loopback hub address from the server can't be reached from this device, so the
                // address the user entered is used instead.
                meetingServerUrl = authToken.MeetingServerUrl.Contains("127.0.0.1") ? serverUri : authToken.MeetingServerUrl;

                // join meeting server
                hubConnection = new HubConnection(meetingServerUrl);
                // The hub name must match the server-side hub. Every Invoke and On call below goes
                // through this proxy.
                hubProxy = hubConnection.CreateHubProxy("MeetingHub");
                // token identification
                hubConnection.Headers.Add("Authorization", $"Bearer {authToken.Token}");

                // Subscribed before Start so that state changes during the connect are seen too.
                hubConnection.StateChanged += OnHubConnectionStateChanged;
                // connect
                await hubConnection.Start(new WebSocketTransport()).TimeoutAfter(TimeSpan.FromSeconds(20));

                // The queues and the file scheduler are created only after the hub is connected,
                // so a failed connect leaves none of them.
                fileScheduler = new PriorityScheduler("FileScheduler", ThreadPriority.Lowest, 10, false);
                outActions = new PendingCollections();
                inActions = new PendingCollections();

                syncCTS = new CancellationTokenSource();
                // This token belongs to this meeting's sync work. OnMeetingCanceled is registered
                // on the live token so that it can end this work.
                meetingToken = syncCTS.Token;

                liveToken.Register(OnMeetingCanceled);

                // These are bound to instance methods after the connection exists, so the
                // meeting's file and role operations run through this hub.
                getFile = GetFile;
                setFile = SetFile;
                tryGetFileAsync = TryGetFileAsync;
                tryGetMeetingAsync = TryGetMeetingAsync;
                trySetFileAsync = TrySetFileAsync;
                removeRoleFromUser = RemoveRoleFromUser;
                addRoleToUser = AddRoleToUser;

                // A loopback hub address marks a local MobileS1 meeting. Any other address makes
                // the meeting Interactive.
                meeting = new Meeting(StringExtensions.GetShortGuid(), meetingServerUrl.Contains("127.0.0.1") ? MeetingType.MobileS1 : MeetingType.Interactive);

                meeting.SetSyncFunction((progress, token) =>
                {
                    // Each sync sends both pending queues in optimized, sorted order, serialized
                    // as JSON, and the server answers true or false.
                    return hubProxy.Invoke<bool>("Sync", progress, Meeting.SerializeToJson(inActions.OptimizedSortedCollection()), Meeting.SerializeToJson(outActions.OptimizedSortedCollection()));
                });

                // The shared address replaces loopback with this machine's LAN IP, so other
                // devices can reach it.
                var serverUrl = uri.ToString().Replace("127.0.0.1", NetworkUtils.GetLocalIp());
                // Moderator status comes from the sign-in response. Only moderators initialize the
                // meeting and fetch the client PIN.
                if (authToken.User.IsModerator)
                {
                    meeting.SetSharedConnection(new ServerConnection()
                    {
                        ServerUrl = serverUrl,
                        MeetingId = meetingId,
                        PIN = meetingPin
                    });

                    // Failure here is only logged. Joining goes on, and errors are not logged once
                    // the join is cancelled.
                    try
                    {
                        using (var tokenDelegatingHandler = new MeetingTokenDelegatingHandler(authToken.Token))
                        using (var client = HttpClientFactory.Create(tokenDelegatingHandler))
                        {
                            var width = ApplicationManager.Default.ScreenBounds.Size.Width;
                            var height = ApplicationManager.Default.ScreenBounds.Size.Height;

                            // The moderator's screen size is sent as the meeting size.
                            var response = await client.GetAsync($"{meetingServerUrl.TrimEnd('/')}/api/powerMeeting/InitializeMeeting?width={width}&height={height}", liveToken);
                            // A 401 is tolerated without an exception. Any other non-success
                            // status throws and is logged below.
                            if (response.StatusCode != HttpStatusCode.Unauthorized) response.EnsureSuccessStatusCode();
                        }
                    }
                    catch (Exception ex)
                    {
                        ILogger logger = ServiceLocator.Default.Resolve<ILogger>();
                        if (logger != null && !liveToken.IsCancellationRequested) logger.Error(ex);
                    }

                    // If this fails, the shared PIN stays the meeting PIN entered by the user, and
                    // no moderator name is set.
                    try
                    {
                        using (var tokenDelegatingHandler = new MeetingTokenDelegatingHandler(authToken.Token))
                        using (var client = HttpClientFactory.Create(tokenDelegatingHandler))
                        {
                            var response = await client.GetAsync($"{serverUri.TrimEnd('/')}/api/powerAuth/GetClientPin", liveToken);
                            if (response.StatusCode != HttpStatusCode.Unauthorized)
                            {
                                response.EnsureSuccessStatusCode();

                                // The server-issued PIN replaces the entered one in the shared
                                // connection details.
                                var clientPin = await response.Content.ReadAsAsync<string>();
                                meeting.SetModerator(authToken.User.Name);
                                // SharedConnection is the object set just above, so it is never
                                // null here.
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
                    meeting.SetSharedConnection(new ServerConnection()
                    {
                        ServerUrl = serverUrl,
                        MeetingId = meetingId,
                        PIN = meetingPin
                    });
                }

                // client messages to meeting server

                Messenger.Default.RegisterAction(meeting, "AppRunAction", new Action<string, JsonObject>(OnAppRunAction));
                Messenger.Default.RegisterAction(meeting, "AppDisconnectUser", new Action<List<string>>(OnAppDisconnectUser));
                Messenger.Default.RegisterAction(meeting, "AppSetUserCanWrite", new Action<List<string>, bool>(OnAppSetUserCanWrite));

                // Starts as a no-op, so calls made before a real handler is assigned do nothing.
                deleteDocument = document => { };

                Messenger.Default.RegisterAction(meeting, "AppAddDocument", new Action<string, Action>(OnAppAddDocument));
                Messenger.Default.RegisterAction(meeting, "AppBeforeDeleteDocument", new Action<CancelParamEventArgs<string>>(OnAppBeforeDeleteDocument));
                Messenger.Default.RegisterAction(meeting, "AppBeforeAddDocument", new Action<CancelParamEventArgs<string>>(OnAppBeforeAddDocument));
                Messenger.Default.RegisterAction(meeting, "AppDeleteDocument", new Action<string>(OnAppDeleteDocument));
                Messenger.Default.RegisterAction(meeting, "AppPageDraw", new Action<string, StrokeData>(OnAppPageDraw));
                Messenger.Default.RegisterAction(meeting, "AppClearPage", new Action<string>(OnAppClearPage));
                Messenger.Default.RegisterAction(meeting, "AppSetPageBackground", new Action<string, string, int>(OnAppSetPageBackground));
                Messenger.Default.RegisterAction(meeting, "AppSetPageBackgroundFile", new Action<string, Uri, Action>(OnAppSetPageBackgroundFile));
                Messenger.Default.RegisterAction(meeting, "AppSetPageGridType", new Action<string, int>(OnAppSetPageGridType));
                Messenger.Default.RegisterAction(meeting, "AppSelectPage", new Action<string>(OnAppSelectPage));
                Messenger.Default.RegisterAction(meeting, "AppDeletePage", new Action<string>(OnAppDeletePage));
                Messenger.Default.RegisterAction(meeting, "AppClonePage", new Action<string, string>(OnAppClonePage));
                Messenger.Default.RegisterAction(meeting, "AppSetPageThumb", new Action<string, byte[], Action>(OnAppSetPageThumb));
                Messenger.Default.RegisterAction(meeting, "AppAddElementToPage", new Action<string, MeetingElement, string>(OnAppAddElementToPage));
                Messenger.Default.RegisterAction(meeting, "AppDeleteElementFromPage", new Action<string, string>(OnAppDeleteElementFromPage));
                Messenger.Default.RegisterAction(meeting, "AppUpdatePageElement", new Action<string, string, ElementState>(OnAppUpdatePageElement));
                Messenger.Default.RegisterAction(meeting, "AppAskUserInputRights", new Action<string>(OnAppAskUserInputRights));
                Messenger.Default.RegisterAction(meeting, "AppGiveUserInputRights", new Action<string>(OnAppGiveUserInputRights));
                Messenger.Default.RegisterAction(meeting, "AppRemoveUserInputRights", new Action(OnAppRemoveUserInputRights));
                Messenger.Default.RegisterAction(meeting, "AppSetInput", new Action<string, int, Point, bool>(OnAppSetInput));
                Messenger.Default.RegisterAction(meeting, "AppSetKey", new Action<string, string, bool>(OnAppSetKey));

                // messages from to client

                hubProxy.On<string, JsonObject, MeetingUser, DateTimeOffset>("OnRunAction", OnServerRunAction);
                // Keeping the returned subscriptions lets them be disposed later. OnRunAction and
                // OnAddDocument are not kept, so they can't be removed this way.
                onDisconnect = hubProxy.On("Disconnect", OnServerDisconnect);
                onPageDraw = hubProxy.On<string, StrokeData, MeetingUser, DateTimeOffset>("OnPageDraw", OnServerPageDraw);
                onUpdatePageElement = hubProxy.On<string, string, ElementState, MeetingUser, DateTimeOffset>("OnUpdatePageElement", OnServerUpdatePageElement);
                onClearPage = hubProxy.On<string, MeetingUser, DateTimeOffset>("OnClearPage", OnServerClearPage);
                onSetPageBackground = hubProxy.On<string, string, MeetingUser, DateTimeOffset>("OnSetPageBackground", OnServerSetPageBackground);
                onSetPageGridType = hubProxy.On<string, int, MeetingUser, DateTimeOffset>("OnSetPageGridType", OnServerSetPageGridType);
                // File-bearing events arrive with Guid file ids, not content. The file itself is
                // fetched separately.
                onSetPageBackgroundFile = hubProxy.On<string, Guid, MeetingUser, DateTimeOffset>("OnSetPageBackgroundFile", OnServerSetPageBackgroundFile);
                onSelectPage = hubProxy.On<string, MeetingUser, DateTimeOffset>("OnSelectPage", OnServerSelectPage);
                onDeletePage = hubProxy.On<string, MeetingUser, DateTimeOffset>("OnDeletePage", OnServerDeletePage);
                onClonePage = hubProxy.On<string, string, MeetingUser, DateTimeOffset>("OnClonePage", OnServerClonePage);
                onSetPageThumb = hubProxy.On<string, Guid, MeetingUser, DateTimeOffset>("OnSetPageThumb", OnServerSetPageThumb);
                onAddElementToPage = hubProxy.On<string, ElementInfo, MeetingUser, DateTimeOffset>("OnAddElementToPage", OnServerAddElementToPage);
                onSetPageElementFiles = hubProxy.On<string, string, Guid, Guid, MeetingUser, DateTimeOffset>("OnSetPageElementFiles", OnServerSetPageElementFiles);
                onDeleteElementFromPage = hubProxy.On<string, string, MeetingUser, DateTimeOffset>("OnDeleteElementFromPage", OnServerDeleteElementFromPage);
                hubProxy.On<string, string, MeetingUser, DateTimeOffset>("OnAddDocument", OnServerAddDocument);
                onSetDocumentFiles = hubProxy.On<string, string, Guid, MeetingUser, DateTimeOffset>("OnSetDocumentFile", OnServerSetDocumentFile);
                onDeleteDocument = hubProxy.On<string, string, MeetingUser, DateTimeOffset>("OnDeleteDocument", OnServerDeleteDocument);
                onUserDisconnect = hubProxy.On<string, DateTimeOffset>("OnUserDisconnect", OnServerUserDisconnect);
                onUserConnect = hubProxy.On<MeetingUser, DateTimeOffset>("OnUserConnect", OnServerUserConnect);
                onAddRoleToUsers = hubProxy.On<string[], string, DateTimeOffset>("OnAddRoleToUsers", OnServerAddRoleToUsers);
                onRemoveRoleFromUsers = hubProxy.On<string[], string, DateTimeOffset>("OnRemoveRoleFromUsers", OnServerRemoveRoleFromUsers);
                onAskUserInputRights = hubProxy.On<MeetingUser, DateTimeOffset>("OnAskUserInputRights", OnServerAskUserInputRights);
                onGiveUserInputRights = hubProxy.On<MeetingUser, DateTimeOffset>("OnGiveUserInputRights", OnServerGiveUserInputRights);
                onRemoveUserInputRights = hubProxy.On<MeetingUser, DateTimeOffset>("OnRemoveUserInputRights", OnServerRemoveUserInputRights);
                onSetInput = hubProxy.On<int, Point, bool, MeetingUser, DateTimeOffset>("OnSetInput", OnServerSetInput);
                onSetKey = hubProxy.On<string, bool, MeetingUser, DateTimeOffset>("OnSetKey", OnServerSetKey);

                // Attached last, so a meeting that is disposed while joining has already gone
                // through every setup step above.
                meeting.Disposed += OnMeetingDisposed;

                return meeting;
            }
            catch (OperationCanceledException)
            {
                // A cancelled join returns null and leaves LastJoinError unchanged.
                return null;
            }
            catch (Exception ex)
            {
                if (!liveToken.IsCancellationRequested) LastJoinError = ex.Message;
                return null;
            }
        }
    }
}
