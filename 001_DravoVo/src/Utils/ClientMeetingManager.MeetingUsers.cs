using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.AspNet.SignalR.Client;
using Windows.Data.Json;
using SOLRITRA.Core.Http;
using JsonObject = SOLRITRA.Core.Entities.JsonObject;

namespace DravoVo.Utils
{
    public partial class ClientMeetingManager : StartableModuleBase
    {
#if OTHER_VERSION // another version's file transfer over synchronous getFile/setFile delegates and a FileReceived event (FileEventArgs), which exist nowhere; nothing calls them (README)
        private async Task GetFile(Guid fileId, Func<Guid, CancellationToken, Tuple<string, byte[]>> getFile, CancellationToken cancel = default)
        {
            var logger = ILogger;
            var keyValue = new KeyValuePair<string, object>("FileId", fileId);
            try
            {
                var result = await Task.Run(() =>
                {
                    // A token already cancelled before the task starts makes Task.Run throw
                    // instead of running this, and that exception lands in the general catch
                    // below.
                    if (cancel.IsCancellationRequested) return null;

                    logger?.Trace("Get file", keyValue);

                    var file = getFile.Invoke(fileId, cancel);

                    logger?.Trace("File received successfully", keyValue, new KeyValuePair<string, object>("FileLength", file?.Item2?.Length));

                    return file;
                }, cancel);

                // A null result means cancellation before the fetch, or getFile returned null; no
                // event is raised in either case.
                if (result == null) return;

                FileReceived(null, new FileEventArgs() { FileId = fileId, FileName = result.Item1, FileData = result.Item2 });
            }
            catch (WebException webException)
            {
                // Only a 401 starts re-authentication. Other web errors end here without a log
                // entry or a message box.
                if ((webException.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized) AuthenticateError();
            }
            catch (Exception ex)
            {
                ILogger?.Error("File transfer failed", keyValue, new KeyValuePair<string, object>("Exception", ex));

                MessageBox.Show(string.Format(Translation.FileTransferFailedText, ex.Message), Translation.Title);
            }
        }

        private async Task<Guid?> SetFile(byte[] byteArray, string fileName, Func<byte[], string, CancellationToken, Guid> setFile, CancellationToken cancel = default)
        {
            var logger = ILogger;
            var keyValue = new KeyValuePair<string, object>("FileName", fileName);
            try
            {
                var id = await Task.Run(() =>
                {
                    // Guid.Empty signals cancellation to the caller. Null is returned only after
                    // an exception.
                    if (cancel.IsCancellationRequested) return Guid.Empty;

                    logger?.Trace("Set file", keyValue);

                    var fileId = setFile.Invoke(byteArray, fileName, cancel);

                    logger?.Trace("File sent successfully", keyValue, new KeyValuePair<string, object>("FileId", fileId));

                    return fileId;
                }, cancel);

                return id;
            }
            catch (WebException webException)
            {
                // Only a 401 starts re-authentication. Other web errors fall through and return
                // null without a log entry or message.
                if ((webException.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized) AuthenticateError();
            }
            catch (Exception ex)
            {
                ILogger?.Error("File transfer failed", keyValue, new KeyValuePair<string, object>("Exception", ex));

                MessageBox.Show(string.Format(Translation.FileTransferFailedText, ex.Message), Translation.Title);
            }

            return null;
        }

#endif

        private async Task<Tuple<ServerMeeting, DateTimeOffset>> GetMeeting(CancellationToken cancel = default)
        {
            var logger = ServiceLocator.Default.Resolve<ILogger>();
            Tuple<ServerMeeting, DateTimeOffset> result = null;
            try
            {
                return await Task.Run(() =>
                {
                    if (cancel.IsCancellationRequested) return null;

                    logger?.Trace("Get Meeting");

                    using (var tokenHandler = new MeetingTokenDelegatingHandler(authToken.Token))
                    using (var client = HttpClientFactory.Create(tokenHandler))
                    {
                        // Blocking on Result wraps failures in AggregateException, so they reach
                        // the general catch rather than the WebException branch.
                        var response = Task.Run(() => client.GetAsync(meetingServerUrl.TrimEnd('/') + "/api/Meeting/GetMeeting", cancel)).Result;

                        // A 401 skips EnsureSuccessStatusCode, leaves the result null and starts
                        // re-authentication. Any other non-success status throws.
                        if (response.StatusCode != HttpStatusCode.Unauthorized)
                        {
                            response.EnsureSuccessStatusCode();

                            // A 401 response skips this read, so the method returns null.
                            result = Task.Run(() => response.Content.ReadAsAsync<Tuple<ServerMeeting, DateTimeOffset>>()).Result;
                        }
                        else
                        {
                            AuthenticateError();
                        }
                    }

                    logger?.Trace("File received successfully");

                    return result;
                }, cancel);
            }
            catch (WebException webException)
            {
                if ((webException.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized) AuthenticateError();
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(Translation.FileTransferFailedText, ex.Message), Translation.Title);
            }
            return null;
        }

        private void RemoveRoleNotificationEvent(string userUniqueId, string roleName)
        {
            var user = Users?.FirstOrDefault(u => string.Equals(u.UserUniqueId, userUniqueId, StringComparison.OrdinalIgnoreCase));
            if (user == null) return;

            // Role names match case-insensitively. RemoveAll drops every duplicate spelling of the
            // role, and the change event fires only when something was present.
            if (user.Roles?.Contains(roleName, StringComparer.OrdinalIgnoreCase) ?? false)
            {
                user.Roles.RemoveAll(n => n.Equals(roleName, StringComparison.OrdinalIgnoreCase));

                user.RaiseUserChanged();
            }

            // The local user's write permission is reapplied even when the role list did not
            // change.
            if (string.Equals(userUniqueId, authToken.User.UserUniqueId, StringComparison.OrdinalIgnoreCase))
            {
                meeting.SetCanWrite(user.IsWriter);
            }
        }

        private void AddRoleNotificationEvent(string userUniqueId, string roleName)
        {
            var user = Users?.FirstOrDefault(u => string.Equals(u.UserUniqueId, userUniqueId, StringComparison.OrdinalIgnoreCase));
            if (user == null) return;

            // A role already present in any letter case is not added again, so the list holds no
            // duplicates from this path.
            if (user.Roles == null || !user.Roles.Contains(roleName, StringComparer.OrdinalIgnoreCase))
            {
                // A null role list is created on demand rather than treated as an error.
                if (user.Roles == null) user.Roles = new List<string>();

                user.Roles.Add(roleName);

                user.RaiseUserChanged();
            }

            // Only the local user's role changes affect the meeting's write permission.
            if (string.Equals(userUniqueId, authToken.User.UserUniqueId, StringComparison.OrdinalIgnoreCase))
            {
                meeting.SetCanWrite(user.IsWriter);
            }
        }

        private void ReloadUsersNotificationEvent(Tuple<List<MeetingUser>, DateTimeOffset> usersListData)
        {
            // This runs on the UI dispatcher so that the user collection and meeting state are
            // changed on that thread.
            RunInContext(() =>
            {
                // Writer mode is cleared before the list is replaced, so the incoming users decide
                // it afresh.
                AllClientsInWriterMode = false;
                Users.UpdateWithRange(usersListData.Item1, null, UpdateRangeMode.All);
                // This picks any writer, not necessarily the local user. When there is no writer,
                // SetCanWrite is not called and the previous permission stays.
                var user = Users.FirstOrDefault(u => u.IsWriter);
                if (user != null)
                {
                    meeting.SetCanWrite(user.IsWriter);
                }
            });
        }

        private async Task InvokeAction(string pageKey, JsonObject jsonObject, CancellationToken token = default)
        {
            // Cancellation is checked only before the call. The hub invocation itself does not
            // observe the token.
            if (token.IsCancellationRequested) return;
            await hubProxy.Invoke("RunAction", pageKey, jsonObject);
        }

        private Task DisconnectUsers(List<string> userUniqueIds, CancellationToken token = default)
        {
            // A cancelled token yields a completed task, so callers cannot tell a skip from a
            // successful disconnect.
            if (token.IsCancellationRequested) return Task.CompletedTask;
            return hubProxy.Invoke("DisconnectUsers", userUniqueIds);
        }
    }
}
