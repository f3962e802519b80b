using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Http;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;
using System.IO;

namespace DravoVo.Utils
{
    public partial class ClientMeetingManager : StartableModuleBase
    {
        /// <summary>
        /// Queues an upload, then queues a second action that tells the hub about the stored file.
        /// The hub call never runs in the same pass as the upload; it is added to outActions only
        /// after the upload returns, so it runs after whatever was already queued.
        /// </summary>
        public void SetDocumentFile(string filePath, Action onComplete)
        {
            var fileName = Path.GetFileName(filePath);
            // Takes only the name of the file's immediate parent folder. For "C:\m\docs\a.pdf"
            // this gives "docs", and the hub gets ("a.pdf", "docs").
            var folderName = Path.GetFileName(Path.GetDirectoryName(filePath));

            outActions.Add(new PendingAction(async (token2) =>
            {
                if (token2.IsCancellationRequested)
                    return;

                // A missing or unreadable file drops the whole request silently, and onComplete is
                // never called.
                if (!File.Exists(filePath))
                    return;

                byte[] buffer = FileUtils.ReadAllBytes(filePath);
                if (buffer == null)
                    return;

                var fileId = await trySetFileAsync(buffer, fileName, true, token2).ConfigureAwait(false);

                if (token2.IsCancellationRequested)
                    return;

                // An empty Guid means the upload failed. In that case the local copy is removed
                // and the hub is asked to delete the document, instead of registering it.
                if (fileId != Guid.Empty)
                {
                    outActions.Add(new PendingAction((token3) =>
                    {
                        if (token3.IsCancellationRequested)
                            return Task.CompletedTask;

                        return hubProxy.Invoke("SetDocumentFile", fileName, folderName, fileId)
                            .ContinueWith(t =>
                            {
                                // onComplete runs only when the hub call finishes successfully. It
                                // does not run on fault or cancellation, and it runs on a
                                // thread-pool thread.
                                if (onComplete != null)
                                    onComplete();
                            }, TaskContinuationOptions.OnlyOnRanToCompletion);
                    }));
                }
                else
                {
                    deleteDocument(filePath);

                    outActions.Add(new PendingAction((token3) =>
                    {
                        if (token3.IsCancellationRequested)
                            return Task.CompletedTask;

                        return hubProxy.Invoke("DeleteDocument", fileName, folderName);
                    }));
                }
            }));
        }

        /// <summary>
        /// A null fileUri, or content that cannot be read, still sends SetPageBackgroundFile with
        /// Guid.Empty. The hub call is always queued unless the token is cancelled.
        /// </summary>
        public void SetPageBackgroundFile(string pageKey, Uri fileUri, Action onComplete)
        {
            outActions.Add(new PendingAction(async (token) =>
            {
                if (token.IsCancellationRequested)
                    return;

                var fileId = Guid.Empty;

                if (fileUri != null)
                {
                    byte[] buffer = null;
                    if (fileUri.IsFile)
                        buffer = FileUtils.ReadAllBytes(fileUri.LocalPath);
                    else
                        buffer = ImageUtils.GetByteFromUri(fileUri);

                    if (buffer != null)
                    {
                        // The extension comes from the URI path, so a remote URI with no extension
                        // uploads a name with none.
                        var ext = Path.GetExtension(fileUri.LocalPath);

                        fileId = await trySetFileAsync(buffer, "background_" + FileUtils.CleanFileName(pageKey) + ext, true, token).ConfigureAwait(false);

                        if (token.IsCancellationRequested)
                            return;

                        // A failed upload notifies listeners with null values, and Guid.Empty is
                        // still sent to the hub afterwards.
                        if (fileId == Guid.Empty)
                            Messenger.Default.Notify("AppServerOnSetPageBackgroundFile", pageKey, null, null);
                    }
                }

                outActions.Add(new PendingAction((token2) =>
                {
                    if (token2.IsCancellationRequested)
                        return Task.CompletedTask;

                    return hubProxy.Invoke("SetPageBackgroundFile", pageKey, fileId)
                        .ContinueWith(t =>
                        {
                            if (onComplete != null)
                                onComplete();
                        }, TaskContinuationOptions.OnlyOnRanToCompletion);
                }));
            }));
        }

        public void DeleteDocumentFile(string filePath)
        {
            outActions.Add(new PendingAction((token) =>
            {
                if (token.IsCancellationRequested)
                    return Task.CompletedTask;

                var mpinfoFile = filePath + ".mpinfo";

                if (File.Exists(mpinfoFile))
                {
                    // Clears read-only or hidden flags first, because File.Delete throws on a
                    // read-only file.
                    File.SetAttributes(mpinfoFile, FileAttributes.Normal);
                    File.Delete(mpinfoFile);
                }

                var dir = Path.GetFileName(Path.GetDirectoryName(filePath));

                var fileName = Path.GetFileName(filePath);
                return hubProxy.Invoke("DeleteDocument", fileName, dir);
            }));
        }

#if OTHER_VERSION // another version's queueing: the page key from a CurrentMeeting with FilePath/SubPath/CurrentViewing* and errors through _evtHelper, which exist nowhere (README)
        /// <summary>
        /// Any exception thrown while building the key or queueing the action is reported through
        /// _evtHelper instead of reaching the caller.
        /// </summary>
        public void PageDraw(StrokeData data)
        {
            try
            {
                if (CurrentMeeting == null || string.IsNullOrEmpty(CurrentMeeting.FilePath))
                    return;

                // The key is the meeting path plus SubPath. When a file is being viewed, the key
                // is replaced by the viewing path plus the viewing sub-path.
                var pageKey = CurrentMeeting.FilePath;
                if (!string.IsNullOrEmpty(CurrentMeeting.SubPath))
                    pageKey = Path.Combine(pageKey, CurrentMeeting.SubPath);

                if (!string.IsNullOrEmpty(CurrentMeeting.CurrentViewingFilePath))
                    pageKey = Path.Combine(CurrentMeeting.CurrentViewingFilePath, CurrentMeeting.CurrentViewingSubPath);

                // These queueing calls take locker, while the file methods above add to outActions
                // without it.
                lock (locker)
                {
                    outActions.Add(new PendingAction((token) =>
                    {
                        if (token.IsCancellationRequested)
                            return Task.CompletedTask;
                        return hubProxy.Invoke<bool>("PageDraw", pageKey, data);
                    }));
                }
            }
            catch (Exception ex)
            {
                _evtHelper.FireEvent(this, ex.Message);
            }
        }

        public void ClearPage(string pageKey)
        {
            try
            {
                lock (locker)
                {
                    outActions.Add(new PendingAction((token) =>
                    {
                        if (token.IsCancellationRequested)
                            return Task.CompletedTask;
                        return hubProxy.Invoke("ClearPage", pageKey);
                    }));
                }
            }
            catch (Exception ex)
            {
                _evtHelper.FireEvent(this, ex.Message);
            }
        }

        public void SetPageBackground(string pageKey, string color)
        {
            try
            {
                lock (locker)
                {
                    outActions.Add(new PendingAction((token) =>
                    {
                        if (token.IsCancellationRequested)
                            return Task.CompletedTask;
                        return hubProxy.Invoke("SetPageBackground", pageKey, color);
                    }));
                }
            }
            catch (Exception ex)
            {
                _evtHelper.FireEvent(this, ex.Message);
            }
        }
#endif
    }
}
