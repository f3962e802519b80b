/*
 * Queues outgoing hub calls for page elements and user input rights as PendingAction items on
 * outActions, each checking its cancellation token before calling hubProxy. Adding an element is
 * staged: the element is announced first, then a nested action uploads its file and, for office
 * files, a rendered PDF, then a third action either links the file IDs to the element or deletes
 * it. Each stage enqueues the next only after its own awaits finish, so the hub sees the calls in
 * that order.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Xml.Serialization;
using System.Collections.Concurrent;
using Microsoft.AspNet.SignalR.Client;
using Gma.QrCodeNet.Encoding;
using System.Security.Cryptography;
using System.Timers;
using System.Net.Http;
using Newtonsoft.Json;
using System.Windows;

namespace DravoVo.Utils
{
    public partial class ClientMeetingManager : StartableModuleBase
    {
        /// <summary>
        /// Returns at once; the work runs only when the queued action executes, and the file's
        /// existence is checked then, so a file removed in the meantime drops the whole action
        /// without any hub call.
        /// </summary>
        private void AddElementToPage(string pageKey, ElementInfo element, string filePath)
        {
            outActions.Add(new PendingAction(async token =>
            {
                if (token.IsCancellationRequested)
                    return;
                if (!new FileInfo(filePath).Exists)
                    return;

                await hubProxy.Invoke("AddElementToPage", pageKey, element).ConfigureAwait(false);

                if (token.IsCancellationRequested)
                    return;

                // Captured by the nested action; Guid.Empty means "not uploaded yet", which the
                // checks below use to decide whether to upload.
                Guid fileId = Guid.Empty;
                Guid pdfFileId = Guid.Empty;

                outActions.Add(new PendingAction(async token2 =>
                {
                    if (token2.IsCancellationRequested)
                        return;
                    if (!File.Exists(filePath))
                        return;

                    if (pdfFileId == Guid.Empty)
                    {
                        byte[] pdfData = null;

                        if (FileUtils.IsOffice(filePath))
                        {
                            // The PDF is looked for as render.pdf in the tile folder of the source
                            // file; if it is missing, pdfFileId stays Guid.Empty and is still sent
                            // with the main file.
                            var pdfFilePath = Path.Combine(MultiScaleImage.GetFolderTiles(filePath), "render.pdf");
                            if (File.Exists(pdfFilePath))
                                pdfData = FileUtils.ReadAllBytes(pdfFilePath);
                        }

                        if (pdfData != null)
                        {
                            // The PDF takes the element's name with its extension replaced, e.g.
                            // "Report.docx" becomes "Report.pdf".
                            pdfFileId = await trySetFileAsync(pdfData, Path.GetFileNameWithoutExtension(element.Name) + ".pdf", true, token2).ConfigureAwait(false);
                            if (token2.IsCancellationRequested)
                                return;
                        }
                    }

                    if (fileId == Guid.Empty)
                    {
                        byte[] fileData = FileUtils.ReadAllBytes(filePath);
                        if (fileData != null)
                        {
                            fileId = await trySetFileAsync(fileData, element.Name, true, token2).ConfigureAwait(false);
                            if (token2.IsCancellationRequested)
                                return;
                        }
                    }

                    // Guid.Empty here means the file read returned null or the upload gave no ID;
                    // the element is then removed both locally, through the messenger, and on the
                    // server.
                    if (fileId != Guid.Empty)
                    {
                        outActions.Add(new PendingAction(token3 => !token3.IsCancellationRequested ?
                            hubProxy.Invoke("SetPageElementFiles", pageKey, element.Key, fileId, pdfFileId) : Task.CompletedTask));
                    }
                    else
                    {
                        Messenger.Default.Notify("AppServerOnDeleteElementFromPage", pageKey, element.Key);
                        outActions.Add(new PendingAction(token3 => !token3.IsCancellationRequested ?
                            hubProxy.Invoke("DeleteElementFromPage", pageKey, element.Key) : Task.CompletedTask));
                    }
                }));
            }));
        }

        /// <summary>
        /// Only enqueues the call; nothing is sent until the queued action runs.
        /// </summary>
        private void DeleteElementFromPage(string pageKey, string elementKey)
        {
            outActions.Add(new PendingAction(
                (token) => !token.IsCancellationRequested ? hubProxy.Invoke("DeleteElementFromPage", pageKey, elementKey) : Task.CompletedTask));
        }

        /// <summary>
        /// The hub receives the elementState object passed here when the queued action runs.
        /// </summary>
        private void UpdatePageElement(string pageKey, string elementKey, ElementState elementState)
        {
            outActions.Add(new PendingAction((token) =>
            {
                if (!token.IsCancellationRequested)
                    return hubProxy.Invoke("UpdatePageElement", pageKey, elementKey, elementState);
                return Task.CompletedTask;
            }));
        }

        /// <summary>
        /// Queued like the page calls, so it is sent in order with them.
        /// </summary>
        private void AskUserInputRights(string userUniqueId)
        {
            outActions.Add(new PendingAction(
                (token) => !token.IsCancellationRequested ? hubProxy.Invoke("AskUserInputRights", userUniqueId) : Task.CompletedTask));
        }

        private void GiveUserInputRights(string userUniqueId)
        {
            outActions.Add(new PendingAction(
                token => !token.IsCancellationRequested ? hubProxy.Invoke("GiveUserInputRights", userUniqueId) : Task.CompletedTask));
        }
    }
}
