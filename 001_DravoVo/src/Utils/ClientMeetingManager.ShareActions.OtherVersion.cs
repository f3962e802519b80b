/*
 * Sends meeting share changes to the SignalR hub and mirrors accepted ones locally.
 * ChangeRoleForUsers grants or revokes the Writer role on the server, then applies it to each user
 * through local role delegates. AddFileToSharedFolder registers an existing file as a document
 * under its parent folder's name, queuing a matching delete when cancelled after the add.
 */
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace DravoVo.Utils
{
    public partial class ClientMeetingManager : StartableModuleBase
    {
        public async Task ChangeRoleForUsers(List<string> userUniqueIds, bool canWrite)
        {
            var cancellationTokenSource = new CancellationTokenSource();
            await PendingCancellableAction(cancellationTokenSource.Token, async delegate (CancellationToken token)
            {
                // The token is checked before and after the hub call, so a cancellation skips
                // either the server request or the local update.
                if (token.IsCancellationRequested)
                    return;

                var role = "Writer";
                bool succeeded;
                if (canWrite)
                    succeeded = await hubProxy.Invoke<bool>("AddRoleToUsers", userUniqueIds, role).ConfigureAwait(false);
                else
                    succeeded = await hubProxy.Invoke<bool>("RemoveRoleFromUsers", userUniqueIds.ToArray(), role).ConfigureAwait(false);

                if (token.IsCancellationRequested)
                    return;
                // A false result leaves local roles untouched, keeping them in step with the
                // server.
                if (!succeeded)
                    return;

                if (canWrite)
                {
                    foreach (var userUniqueId in userUniqueIds)
                        addRoleToUser.Invoke(userUniqueId, role);
                }
                else
                {
                    foreach (var userUniqueId in userUniqueIds)
                        removeRoleFromUser.Invoke(userUniqueId, role);
                }
            });
        }

        public async Task AddFileToSharedFolder(string filePath, Action onComplete = null)
        {
            // onComplete is chained with ContinueWith, so it runs once the action ends, whether it
            // finished, faulted or was cancelled.
            await PendingAction(async (token) =>
            {
                if (token.IsCancellationRequested)
                    return;
                if (!new FileInfo(filePath).Exists)
                    return;

                // For "C:\share\Docs\a.txt" this gives folder "Docs" and file "a.txt".
                var folderName = Path.GetFileName(Path.GetDirectoryName(filePath));
                var fileName = Path.GetFileName(filePath);

                await hubProxy.Invoke("AddDocument", fileName, folderName).ConfigureAwait(false);

                if (!token.IsCancellationRequested)
                    return;

                // The undo step deletes the same document by name and folder; it is recorded only
                // if cancelled after the add.
                outActions.Add(new PendingAction(token2 => hubProxy.Invoke("DeleteDocument", fileName, folderName)));
            }).ContinueWith(t => onComplete?.Invoke());
        }
    }
}
