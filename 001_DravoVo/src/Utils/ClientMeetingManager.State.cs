using Microsoft.AspNet.SignalR.Client;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using SOLRITRA.Core.Http;

namespace DravoVo.Utils
{
    /// <summary>
    /// The meeting client's own state, which none of its parts declares: the connection that
    /// JoinMeeting opens and the members that its handlers and queues read and write.
    /// </summary>
    public partial class ClientMeetingManager : StartableModuleBase
    {
        private string meetingServerUrl;
        private Version serverVersion;
        private string initGuid;
        private HubConnection hubConnection;
        private IHubProxy hubProxy;
        private Meeting meeting;
        private MeetingToken authToken;
        private Action onServerDisconnected;
        private Action dispose;
        private CancellationToken liveToken;
        private CancellationToken meetingToken;
        private CancellationTokenSource syncCTS;
        private PriorityScheduler fileScheduler;
        private PendingCollections outActions;
        private PendingCollections inActions;
        private PendingAction gridTypeOutAction;
        private PendingAction selectPageOutAction;

        private Func<Guid, CancellationToken, Task<Tuple<string, byte[]>>> tryGetFileAsync;
        private Func<CancellationToken, Task<Tuple<ServerMeeting, DateTimeOffset>>> tryGetMeetingAsync;
        private Func<byte[], string, bool, CancellationToken, Task<Guid>> trySetFileAsync;
        private Action<string, string> addRoleToUser;
        private Action<string, string> removeRoleFromUser;
        private Action<string> deleteDocument;

        // The hub subscriptions that OnDisconnect disposes.
        private IDisposable onDisconnect, onPageDraw, onUpdatePageElement, onClearPage, onSetPageBackground, onSetPageGridType,
            onSetPageBackgroundFile, onSelectPage, onDeletePage, onClonePage, onSetPageThumb, onAddElementToPage,
            onSetPageElementFiles, onDeleteElementFromPage, onSetDocumentFiles, onDeleteDocument, onUserDisconnect,
            onUserConnect, onAddRoleToUsers, onRemoveRoleFromUsers, onAskUserInputRights, onGiveUserInputRights,
            onRemoveUserInputRights, onSetInput, onSetKey;

        /// <summary>
        /// Stores a file on the meeting server (api/files) and returns its id, or Guid.Empty when
        /// the server refuses it or the upload fails. With checkQuota the server is asked first
        /// whether the file fits (api/files/CanPostFile); a refusal turns file sharing off.
        /// </summary>
        private async Task<Guid> TrySetFileAsync(byte[] data, string fileName, bool checkQuota, CancellationToken cancel)
        {
            try
            {
                using (var client = HttpClientFactory.Create(new MeetingTokenDelegatingHandler(authToken.Token)))
                {
                    if (checkQuota && !(await client.GetAsync($"{meetingServerUrl.TrimEnd('/')}/api/files/CanPostFile/{data.Length}", cancel).ConfigureAwait(false)).IsSuccessStatusCode)
                    {
                        meeting.IsFileSharingEnabled = false;
                        return Guid.Empty;
                    }

                    var content = new MultipartFormDataContent { { new ByteArrayContent(data), "file", fileName } };
                    var response = await client.PostAsync($"{meetingServerUrl.TrimEnd('/')}/api/files", content, cancel).ConfigureAwait(false);
                    response.EnsureSuccessStatusCode();
                    return (await response.Content.ReadAsAsync<List<MeetingFileInfo>>().ConfigureAwait(false))[0].FileId;
                }
            }
            catch (Exception ex)
            {
                if (!cancel.IsCancellationRequested)
                    ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
                return Guid.Empty;
            }
        }

        /// <summary>
        /// IsConnected follows the hub connection; a connection that is lost for good ends the
        /// client's run as a server disconnect does.
        /// </summary>
        private void OnHubConnectionStateChanged(StateChange change)
        {
            RunInContext(() => IsConnected = change.NewState == ConnectionState.Connected);
            if (change.NewState == ConnectionState.Disconnected)
                onServerDisconnected?.Invoke();
        }

        private void OnLiveTokenCanceled() => dispose?.Invoke();

        /// <summary>
        /// The client's stop ends its meeting at once, while the fields are still that meeting's:
        /// its Disposed (OnDisconnect) clears this meeting's actions and subscriptions, not the
        /// next join's, and the board gets a fresh local meeting.
        /// </summary>
        private void DisposeMeetingConnection()
        {
            meeting?.Dispose();
            hubConnection?.Dispose();
        }

        /// <summary>
        /// The server refused the meeting token: the client's run ends as on a server disconnect,
        /// and the user signs in again by joining.
        /// </summary>
        private void AuthenticateError() => onServerDisconnected?.Invoke();

        /// <summary>
        /// The texts the meeting client shows when a transfer fails.
        /// </summary>
        private static class Translation
        {
            public const string Title = "Meeting";
            public const string FileTransferFailedText = "The meeting data could not be transferred: {0}";
        }
    }
}
