using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using SOLRITRA.Core.Http;
using SOLRITRA.Core.Hubs;

namespace DravoVo.Utils
{
    /// <summary>
    ///  This class is responsible for the client side of the meeting
    /// </summary>
    public partial class ClientMeetingManager : StartableModuleBase
    {
        private async Task<bool> sync(IProgress<string> progress, CancellationToken cancel)
        {
            // A caller that is already cancelled leaves the running sync and its token untouched.
            if (cancel.IsCancellationRequested)
                return false;

            // Cancel any existing runnning sync
            if (this.syncCTS != null)
            {
                syncCTS.TryCancel();
                this.syncCTS.Dispose();
            }

            this.syncCTS = new CancellationTokenSource();
            liveToken.Register(CancelSync);
            cancel.Register(CancelSync);

            // meetingToken now follows this sync's source, which is cancelled by the live token,
            // by the caller's token, or by the next call to sync, so the background processors
            // started in finally stop when any of these fire.
            meetingToken = syncCTS.Token;

            try
            {
                // Wait so that the hubProxy isn't in a reconnect state
                await Task.Delay(300, meetingToken);

                // Clear out all the locally pending items. This is to make sure that our local state
                // isn't messed up when we suddenly need to re-sync with the server
                outActions.Clear();
                inActions.Clear();

                progress?.Report(LanguageDictionary.Default.GetValue("UpdatingUser"));
                Version.TryParse(await hubProxy.Invoke<string>(nameof(MeetingHub.Version)), out this.serverVersion);

                var usersListData = await hubProxy.Invoke<Tuple<List<MeetingUser>, DateTimeOffset>>("GetUsers");
                // Drops queued incoming actions by the server timestamp returned with the user
                // list, so that actions already reflected in this list are not replayed on top of
                // it.
                inActions.Clear(usersListData.Item2);
                ReloadUsersNotificationEvent(usersListData);

                progress?.Report(LanguageDictionary.Default.GetValue("UpdatingWhiteboard"));
                await Task.Delay(100);

                var meeting = await tryGetMeetingAsync(this.meetingToken);
                await Messenger.Default.NotifyAsync("AppServerSyncWhiteboard", meeting.Item1, tryGetFileAsync, this.meetingToken, progress);

                return true;
            }
            catch (Exception e)
            {
                // A cancelled sync ends in an exception by design and is not logged; only failures
                // while the sync is still live are reported.
                if (!meetingToken.IsCancellationRequested)
                    ServiceLocator.Default.Resolve<ILogger>()?.Error(e);

                return false;
            }
            finally
            {
                // After sync ensure that the processes are always running after a synch! Some might have been
                // cancle during the sync
                if (!this.meetingToken.IsCancellationRequested)
                {
                    // Run the processors as well. No need to wait for them
                    outActions.StartProcessInBackground(this.meetingToken);
                    inActions.StartProcessInBackground(this.meetingToken);
                }
            }
        }

#if OTHER_VERSION // another version's upload: ServerVersion, fileTransferAccepted, Tools.Log and ConnectionState.Forbidden exist nowhere; TrySetFileAsync uploads (README)
        public async Task PostFile(Guid fileId, Guid fileToken, byte[] byteArray, IProgress<TransferProgress> progress, CancellationToken cancel)
        {
            // Built as the success report of 100 percent; the error paths reuse it and add only
            // ErrorMessage.
            var progressInfo = new TransferProgress() { PercentComplete = 100, DataReceived = "" };

            try
            {
                // The size pre-check only runs against servers at 1.4.6 or later; serverVersion
                // stays null when sync could not parse the version, and a null Version compares as
                // less, so the check is skipped and the upload is attempted directly.
                if (ServerVersion >= new Version(1, 4, 6))
                {
                    using (var client = new HttpClient())
                    {
                        var response = await client.GetAsync($"{meetingServerUrl.TrimEnd('/')}/api/files/CanPostFile/{byteArray.Length}", cancel);

                        // Any non-success reply counts as a refusal, not just 403, and turns file
                        // transfer off for this client.
                        if (!response.IsSuccessStatusCode)
                        {
                            // Reject the file and disable file sharing
                            this.fileTransferAccepted = false;
                            progressInfo.ErrorMessage = LanguageDictionary.Default.GetValue("FileUploadNotAllowed");
                            progress?.Report(progressInfo);

                            Tools.Log("Reject file (403)");
                            // Not awaited; the state change is published without delaying the
                            // return to the caller.
                            Messenger.Default.NotifyAsync("ServerConnectionStateChanged", ConnectionState.Forbidden, lastDisconnectTime);

                            return;
                        }
                    }
                }
                using (var client = new HttpClient())
                {
                    var content = new MultipartFormDataContent();
                    content.Add(new StreamContent(new MemoryStream(byteArray)), "file", "file");

                    HttpResponseMessage response = await client.PostAsync($"{meetingServerUrl.TrimEnd('/')}/api/files", content, cancel);

                    if (!response.IsSuccessStatusCode)
                    {
                        // Reject the file and disable file sharing
                        this.fileTransferAccepted = false;
                        progressInfo.ErrorMessage = LanguageDictionary.Default.GetValue("FileUploadNotAllowed");
                        progress?.Report(progressInfo);

                        Tools.Log("Reject file due to bad response from server");
                        Messenger.Default.NotifyAsync("ServerConnectionStateChanged", ConnectionState.Forbidden, lastDisconnectTime);

                        return;
                    }
                }
                progress?.Report(progressInfo);
            }
            catch (Exception e)
            {
                this.GetService<ILogger>()?.Error(e);
                progressInfo.ErrorMessage = LanguageDictionary.Default.GetValue("FileUploadError") + $" ('{e.Message}')";
                progress?.Report(progressInfo);
            }
        }

#endif

        private async Task<Tuple<string, byte[]>> TryGetFileAsync(Guid fileId, CancellationToken cancel)
        {
            try
            {
                using (var client = HttpClientFactory.Create(new MeetingTokenDelegatingHandler(authToken.Token)))
                {
                    var response = await client.GetAsync($"{meetingServerUrl.TrimEnd('/')}/api/files/{fileId}", cancel);
                    // The status code is not checked, so an error reply returns its body bytes;
                    // null is returned only when the request or read throws.
                    return Tuple.Create(response.Content.Headers.ContentDisposition?.FileName?.Trim('"'), await response.Content.ReadAsByteArrayAsync());
                }
            }
            catch (Exception t)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(t);
            }

            return null;
        }
    }
}
