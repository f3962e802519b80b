/*
 * Keeps the hub connection state, shuts connections down and pulls remote meeting files.
 * StateChange copies each SignalR state into IsConnected. When a disconnect happens and the
 * connection token is not cancelled, it starts a reconnect attempt without awaiting it.
 * ClosedConnection unhooks the state handler, clears the proxy and the caller's connection
 * reference, then disposes the old connection on a background task. If that disposal throws, it
 * cancels liveCTS. TrySyncAllRemoteFilesAsync syncs page files first and then document files,
 * raising one event per file that synced, and stops as soon as liveToken is cancelled.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using SOLRITRA.Core.Extensions;
using Microsoft.AspNet.SignalR.Client;

namespace SOLRITRA.Core.HubsNode
{
    /// <summary>
    /// Hub for Client Meeting Room
    /// </summary>
    public partial class HubNodeClient : IHubNodeClient, IDisposable
    {
        #region Method 

        /// <summary>
        /// True only while the background dispose in ClosedConnection runs; it is reset to false
        /// afterwards whether or not Dispose threw.
        /// </summary>
        public bool IsClosing { get; private set; }

        private void StateChange(StateChange state, CancellationToken connectionToken)
        {
            switch (state.NewState)
            {
                case ConnectionState.Connected:
                    IsConnected = true;
                    break;
                case ConnectionState.Disconnected:
                    IsConnected = false;

                    // A cancelled connection token means the shutdown was requested, so no
                    // reconnect is started.
                    if (connectionToken.IsCancellationRequested)
                        break;

                    // Not awaited, so the state-change handler returns at once while the reconnect
                    // runs.
                    this.TryConnectAsync(5000, true).Forget();
                    break;
                case ConnectionState.Connecting:
                    IsConnected = false;
                    break;
                case ConnectionState.Reconnecting:
                    IsConnected = false;
                    break;
            }
        }

        /// <summary>
        /// The connection is passed by ref so the caller's field ends up null. The handler is
        /// removed first so state changes raised during disposal never reach StateChange.
        /// </summary>
        private void ClosedConnection(ref HubConnection hubConnection, Action<StateChange> stateChange)
        {
            hubProxy = null;
            if (hubConnection != null)
            {
                hubConnection.StateChanged -= stateChange;
                IsConnected = false;
                // A ref parameter cannot be captured by a lambda, and hubConnection is nulled
                // right after, so the task disposes this local copy.
                var currHubConnection = hubConnection;
                Task.Run(() =>
                {
                    IsClosing = true;
                    try
                    {
                        currHubConnection.Dispose();
                    }
                    catch
                    {
                        // A failed dispose cancels the live token, which also makes a running
                        // TrySyncAllRemoteFilesAsync stop at its next check.
                        if (!liveToken.IsCancellationRequested)
                            liveCTS.Cancel();
                    }
                    IsClosing = false;
                }).Forget();
                hubConnection = null;
            }
        }

        public async Task TrySyncAllRemoteFilesAsync(ServerMeeting serverMeeting)
        {
            // Any exception ends the whole sync silently; files already synced and events already
            // raised stay in effect.
            try
            {
                // Pages are sorted by creation date, then the stable OrderBy below moves the
                // selected page to the front: pages A, B, C created in that order with B selected
                // are synced as B, A, C.
                var orderedPageList = serverMeeting.Pages.OrderBy(x => x.Value.CreationDate).ToList();
                var selectedPageKey = serverMeeting.SelectedPageKey;

                // Sync Pages, Thumbs and Element Files.
                foreach (var pageKey in orderedPageList.OrderBy(x => x.Key == selectedPageKey ? 0 : 1))
                {
                    if (liveToken.IsCancellationRequested)
                        return;

                    if (!pageKey.Value.BackgroundFileId.IsEmpty())
                    {
                        var backgroundFile = await TrySyncRemoteFileAsync(pageKey.Value.BackgroundFileId);
                        if (backgroundFile != null)
                            OnSetPageBackgroundFile?.Invoke(this, new OnSetPageBackgroundFileEventArgs(pageKey.Key, pageKey.Value.BackgroundFileId, meetingToken.User, DateTimeOffset.Now));
                    }

                    if (!pageKey.Value.ThumbFileId.IsEmpty())
                    {
                        var result = await TrySyncRemoteFileAsync(pageKey.Value.ThumbFileId);
                        if (result != null)
                            OnSetPageThumb?.Invoke(this, new OnSetPageThumbEventArgs(pageKey.Key, pageKey.Value.ThumbFileId, meetingToken.User, DateTimeOffset.Now));
                    }

                    foreach (var element in pageKey.Value.Elements)
                    {
                        if (liveToken.IsCancellationRequested)
                            return;

                        var meetingFile = await TrySyncRemoteFileAsync(element.Value.FileId);

                        // The PDF file is synced too, but only the main file's result decides
                        // whether the element event is raised.
                        if (!element.Value.PdfFileId.IsEmpty())
                            _ = await TrySyncRemoteFileAsync(element.Value.PdfFileId);

                        if (meetingFile == null)
                            continue;

                        OnSetPageElementFiles?.Invoke(this, new OnSetPageElementFilesEventArgs(pageKey.Key, element.Key, element.Value.FileId, element.Value.PdfFileId, meetingToken.User, DateTimeOffset.Now));
                    }
                }

                // If Documents is null, null > 0 is false, so the document loop is skipped.
                if (serverMeeting.Documents?.Count > 0)
                    // Sync Documents Files.
                    foreach (var document in serverMeeting.Documents)
                    {
                        if (liveToken.IsCancellationRequested)
                            return;

                        var meetingFile = await TrySyncRemoteFileAsync(document.FileId);
                        if (meetingFile == null)
                            continue;

                        OnSetDocumentFile?.Invoke(this, new OnSetDocumentFileEventArgs(document.Name, document.FolderName, document.FileId, meetingToken.User, DateTimeOffset.Now));
                    }
            }
            catch
            {
                // ignored
            }
        }

        #endregion
    }
}
