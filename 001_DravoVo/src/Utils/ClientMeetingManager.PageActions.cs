using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Artefact;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Transports;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Windows.Threading;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Windows.Ink;
using System.Windows.Input;
using System.Media;
using System.Drawing;
using System.Xml.Linq;
using NLog;
using System.Windows.Shapes;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Path = System.Windows.Shapes.Path;

namespace DravoVo.Utils
{
    public partial class ClientMeetingManager : StartableModuleBase
    {
#if OTHER_VERSION // another version's tools and element order: ColorsEnabled, the pending color/erasing/highlighting actions and liveMeetingViewModel exist nowhere, nor do the hub methods they call (README)
        /// <summary>
        /// Updates the desired color.
        /// </summary>
        /// <param name="color">The new color value.</param>
        public void SetColor(int color)
        {
            // When colours are disabled the call is dropped entirely, and nothing is queued for
            // later.
            if (this.ColorsEnabled)
            {
                Task.Run(async () =>
                {
                    // Drops the stored pending colour action, if any, so an older queued value is
                    // not sent after this one.
                    if (this.colorOutAction != null)
                    {
                        this.outActions.Remove(this.colorOutAction);
                    }

                    // Sent directly on a background task, not through outActions, so it is not
                    // subject to the queue's cancellation token.
                    await this.hubProxy.Invoke<dynamic>("SetColor", color);
                });
            }
        }

        /// <summary>
        /// Sets the erasing status
        /// </summary>
        /// <param name="erasing">If we are erasing.</param>
        public void SetErasing(bool erasing)
        {
            Task.Run(async () =>
            {
                // Drops any stored pending erasing action before sending the new state.
                if (this.erasingOutAction != null)
                {
                    this.outActions.Remove(this.erasingOutAction);
                }

                await this.hubProxy.Invoke<dynamic>("SetErasing", erasing);
            });
        }

        /// <summary>
        /// Sets the highlighter status
        /// </summary>
        /// <param name="highlighting">If we are highlighting.</param>
        public void SetHighlighting(bool highlighting)
        {
            Task.Run(async () =>
            {
                // Drops any stored pending highlighting action before sending the new state.
                if (this.highlightingOutAction != null)
                {
                    this.outActions.Remove(this.highlightingOutAction);
                }

                await this.hubProxy.Invoke<dynamic>("SetHighlighting", highlighting);
            });
        }

        /// <summary>
        /// Reorders the elements on the current page.
        /// </summary>
        /// <param name="instanceOrder">The new ordering of instances.</param>
        /// <param name="instancesToDelete">The instances to delete from the page.</param>
        public void ReorderPageElements(List<string> instanceOrder, List<string> instancesToDelete)
        {
            Task.Run(async () =>
            {
                // CurrentPage is read when the task runs, not when this method is called, so a
                // page change in between targets the newer page.
                await this.hubProxy.Invoke<dynamic>("SetPageElementOrder", this.liveMeetingViewModel.CurrentPage.Id,
                    instanceOrder, instancesToDelete);
            });
        }
#endif

        public void SetPageGridType(string pageKey, int gridType)
        {
            // Removes the stored grid-type action, if any, before queuing the new one; the new
            // action is not stored in that field here.
            if (this.gridTypeOutAction != null)
            {
                this.outActions.Remove(this.gridTypeOutAction);
            }

            // The queued action checks the token when it runs and does nothing if cancellation was
            // already requested.
            this.outActions.Add(new PendingAction(token =>
            {
                return !token.IsCancellationRequested
                    ? this.hubProxy.Invoke("SetPageGridType", pageKey, gridType)
                    : Task.CompletedTask;
            }));
        }

        public void SelectPage(string pageKey)
        {
            // Removes the stored select-page action, if any, before queuing the new selection.
            if (this.selectPageOutAction != null)
            {
                this.outActions.Remove(this.selectPageOutAction);
            }

            this.outActions.Add(new PendingAction(token =>
            {
                return !token.IsCancellationRequested
                    ? this.hubProxy.Invoke("SelectPage", pageKey)
                    : Task.CompletedTask;
            }));
        }

#if OTHER_VERSION // another version's annotation messages: Send and MessageMeetingElementsReady exist nowhere, nor does the hub's DeleteStroke (README)
        // messages sent back to server

        // Class: MeetingAnnotationManager
        /// <summary>
        /// Events called when the server acknowledges that the annotations
        /// for a new stroke are ready to be sent.
        /// </summary>
        /// <param name="pageKey">The page containing the strokes.</param>
        /// <param name="layerKey">The key of the annotation layer storing the strokes.</param>
        /// <param name="internalIds">The new internal IDs that we should use.</param>
        /// <param name="changeIncrement">How much to bump the change value.</param>
        /// <param name="createIfMissing">Whether to create new strokes if it doesn't exist.</param>
        private void ElementsReady(string pageKey, string layerKey, string[] internalIds, int changeIncrement, bool createIfMissing)
        {
            // repeating the message to the local MeetingAnnotationManager instance.
            this.Send(new MessageMeetingElementsReady
            {
                PageKey = pageKey,
                LayerKey = layerKey,
                InternalIds = internalIds,
                ChangeIncrement = changeIncrement,
                CreateIfMissing = createIfMissing
            });
        }

        /// <summary>
        /// Tells the native code to delete a stroke.
        /// </summary>
        /// <param name="pageKey">The page on which to delete the stroke.</param>
        /// <param name="strokeId">The ID of the stroke to delete.</param>
        private async void DeleteStroke(string pageKey, string strokeId, string internalId, string changeIncrement)
        {
            // This is async void, so exceptions from the invoke are not returned to any caller.
            await this.hubProxy.Invoke<dynamic>("DeleteStroke", pageKey, strokeId, internalId, changeIncrement);
        }

        // END messages sent back to server
#endif

        #region Live Clipboard (LMWhiteboard) Manipulation

#if OTHER_VERSION // another version's uploads through a dataCoordinator and MeetingElement.InternalId, which exist nowhere (README)
        public void SetPageBackgroundFile(string[] fileData, string pageKey, Action onComplete)
        {
            // Two-stage send: this action uploads the file, and only a successful upload queues a
            // second action that points the page at the stored file. The second action is queued
            // behind anything already pending.
            this.outActions.Add(new PendingAction(async token => {
                if (token.IsCancellationRequested)
                {
                    return;
                }
                Guid fileId = await this.dataCoordinator.TrySetFileAsync(fileData, "preview_" + FileUtils.CleanFileName(pageKey, "_", false) + ".jpg", false, token).ConfigureAwait(false);
                // The upload may take a while, so cancellation is checked again before anything
                // else is queued.
                if (token.IsCancellationRequested)
                {
                    return;
                }
                // An empty Guid means the upload produced no stored file, so the server is never
                // told and onComplete never runs.
                if (fileId != Guid.Empty)
                {
                    this.outActions.Add(new PendingAction(token2 =>
                    {
                        // onComplete fires only when the invoke ran to completion; a faulted or
                        // cancelled call skips it.
                        return !token2.IsCancellationRequested
                            ? this.hubProxy.Invoke("SetPageBackgroundFile", pageKey, fileId).ContinueWith(t => onComplete(), TaskContinuationOptions.OnlyOnRanToCompletion)
                            : Task.CompletedTask;
                    }));
                }
            }));
        }
#endif

        public void SetPageThumb(byte[] data, string pageKey, Action onComplete)
        {
            // Same two-stage upload-then-notify sequence as SetPageBackgroundFile, under the same
            // preview file name for the page, but onComplete may be null here.
            this.outActions.Add(new PendingAction(async token => {
                if (token.IsCancellationRequested)
                {
                    return;
                }
                Guid fileId = await this.trySetFileAsync(data, "preview_" + FileUtils.CleanFileName(pageKey, "_", false) + ".jpg", false, token).ConfigureAwait(false);
                if (token.IsCancellationRequested)
                {
                    return;
                }
                if (fileId != Guid.Empty)
                {
                    this.outActions.Add(new PendingAction(token2 =>
                    {
                        // The null-conditional call lets callers pass no completion callback.
                        return !token2.IsCancellationRequested
                            ? this.hubProxy.Invoke("SetPageThumb", pageKey, fileId).ContinueWith(t => onComplete?.Invoke(), TaskContinuationOptions.OnlyOnRanToCompletion)
                            : Task.CompletedTask;
                    }));
                }
            }));
        }

        public void ClonePage(string pageKey, string newPageKey)
        {
            // newPageKey is chosen by the caller; the server receives both keys together in a
            // single call.
            this.outActions.Add(new PendingAction(token =>
            {
                return !token.IsCancellationRequested
                    ? this.hubProxy.Invoke("ClonePage", pageKey, newPageKey)
                    : Task.CompletedTask;
            }));
        }

        public void DeletePage(string pageKey)
        {
            this.outActions.Add(new PendingAction(token =>
            {
                return !token.IsCancellationRequested
                    ? this.hubProxy.Invoke("DeletePage", pageKey)
                    : Task.CompletedTask;
            }));
        }

        /// <summary>
        /// Deletes a single element from a page enabling it to potentially
        /// be linked by other pages/ document links
        /// </summary>
        /// <param name="pageKey">The page to remove the element from.</param>
        /// <param name="element">The element to remove.</param>
        public void DeleteElementFromPage(string pageKey, MeetingElement element)
        {
            // Only element.Key is sent, and it is read when the action runs, not when it is
            // queued.
            this.outActions.Add(new PendingAction(token =>
            {
                return !token.IsCancellationRequested
                    ? this.hubProxy.Invoke("DeleteElementFromPage", pageKey, element.Key)
                    : Task.CompletedTask;
            }));
        }

#if OTHER_VERSION // another version's uploads through a dataCoordinator and MeetingElement.InternalId, which exist nowhere (README)
        public void SetThumb(byte[] data, string pageKey, MeetingElement element, bool checkEquality, Action onComplete)
        {
            this.outActions.Add(new PendingAction(async token =>
            {
                Guid fileId;
                // Uploads repeat until the element has a non-empty InternalId or the token is
                // cancelled; each pass uploads the data again, and the server is told about the
                // thumb only once, after which the loop ends.
                do
                {
                    fileId = await this.dataCoordinator.TrySetFileAsync(data, "preview_" + FileUtils.CleanFileName(pageKey, "_", false) + ".jpg", false, token).ConfigureAwait(false);
                    if (token.IsCancellationRequested)
                    {
                        break;
                    }
                    if (element.InternalId != Guid.Empty)
                    {
                        // Yields before invoking, so the rest of this action resumes
                        // asynchronously rather than inline on the upload's completion.
                        await Task.Yield();
                        // onComplete runs only if the invoke finishes without fault or
                        // cancellation, and it is not null-checked here, unlike in SetPageThumb.
                        await this.hubProxy.Invoke("SetElementThumb", pageKey, element.Key, fileId).ContinueWith(t => onComplete(), TaskContinuationOptions.OnlyOnRanToCompletion);
                        break;
                    }
                }
                while (!token.IsCancellationRequested);
            }));
        }
#endif
        #endregion
    }
}
