using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using DravoVo.Utils;
using JsonObject = SOLRITRA.Core.Entities.JsonObject;

namespace DravoVo
{
    /// <summary>
    /// The meeting server's changes on the whiteboard. The meeting client (ClientMeetingManager)
    /// hands each change the server sends on as an AppServerOn* message, and the whole meeting as
    /// AppServerSyncWhiteboard when it joins or syncs again (RegisterMessengerEvents). Each is
    /// applied on the window's thread to the page's state (inkPagesState, previewWhiteboardList);
    /// the page on show draws from that state, and none is sent back to the server.
    /// </summary>
    public partial class LayerWindow : BaseWindow
    {
        /// <summary>The meeting's shared folder and file reader of the last sync (AppServerOnAddDocumentImpl).</summary>
        string rootFolder;

        Func<Guid, CancellationToken, Task<Tuple<string, byte[]>>> tryGetFileAsync;

        Task OnWindowThreadAsync(Func<Task> work)
        {
            return Dispatcher.CheckAccess() ? work() : Dispatcher.InvokeAsync(work).Task.Unwrap();
        }

        bool IsPageOnShow(string pageKey) => IsWhiteboard && pageKey == CurrentWhiteboardPageKey;

        /// <summary>Draws the grid, background image and pen colours of the page on show again.</summary>
        void RedrawPageOnShow(InkPage page)
        {
            Color gridColor = page.Background?.ToString()?.EndsWith("000000") == true ? Colors.WhiteSmoke : Colors.Black;
            RedrawBoardGrid(gridColor, page.GridType);
            RedrawBackImage(page.BackgroundFileUrl);
            RedrawPenColorForSameBackgroundColor(page.Background);
        }

        #region The whole meeting

        /// <summary>
        /// Takes the server's whiteboard: its pages (size, strokes, background, grid, image,
        /// thumbnail and elements with their files), the pages it no longer has dropped, its
        /// documents written to the meeting's shared folder, and its selected page opened. A server
        /// without pages keeps the local ones and is told of the page on show.
        /// </summary>
        internal Task SyncPagesAsync(ServerMeeting serverMeeting, Func<Guid, CancellationToken, Task<Tuple<string, byte[]>>> tryGetFile, CancellationToken cancel, IProgress<string> progress)
        {
            return OnWindowThreadAsync(async () =>
            {
                if (serverMeeting == null || cancel.IsCancellationRequested)
                    return;

                tryGetFileAsync = tryGetFile;
                rootFolder = ApplicationManager.Default.CurrentMeeting?.SharedFolder;
                EndCurrentPageDrawing();

                var pages = serverMeeting.Pages ?? new Dictionary<string, MeetingPage>();
                progress?.Report(LanguageDictionary.Default.GetValue("LayerUpdatingPages"));

                if (pages.Count == 0)
                {
                    if (IsWhiteboard && !string.IsNullOrEmpty(CurrentWhiteboardPageKey))
                        Messenger.Default.Notify("AppSelectPage", CurrentWhiteboardPageKey);
                }
                else
                {
                    var localPages = inkPagesState.Keys.Select(WhiteboardSync.PageKey).Where(k => k != null).ToList();
                    WhiteboardSync.Missing(localPages, pages.Keys).ForEach(RemovePageState);
                }

                // The pages list takes the new pages in their creation order; the selected one loads first.
                var created = pages.Select(p => new KeyValuePair<string, DateTimeOffset>(p.Key, p.Value.CreationDate)).ToList();
                WhiteboardSync.LoadOrder(created, null).ForEach(key => GetStateInkPage(WhiteboardSync.PagePrefix + key, true));
                var order = WhiteboardSync.LoadOrder(created, serverMeeting.SelectedPageKey);
                foreach (var pageKey in order)
                {
                    if (cancel.IsCancellationRequested)
                        return;
                    try
                    {
                        await SyncPageAsync(pageKey, pages[pageKey], cancel);
                    }
                    catch (Exception e) when (!(e is OperationCanceledException))
                    {
                        ServiceLocator.Default.Resolve<ILogger>()?.Error(e);
                    }
                }

                progress?.Report(LanguageDictionary.Default.GetValue("LayerUpdatingFiles"));
                foreach (var document in serverMeeting.Documents ?? new List<MeetingDocument>())
                {
                    if (cancel.IsCancellationRequested)
                        return;
                    try
                    {
                        await AppServerOnAddDocumentImpl(document, cancel);
                    }
                    catch (Exception e) when (!(e is OperationCanceledException))
                    {
                        ServiceLocator.Default.Resolve<ILogger>()?.Error(e);
                    }
                }

                string selected = serverMeeting.SelectedPageKey;
                if (string.IsNullOrEmpty(selected) || !pages.ContainsKey(selected))
                    selected = order.FirstOrDefault();
                if (selected == null)
                    return;
                if (IsWhiteboard)
                    await OpenPageAsync(selected, false);
                else
                    CurrentWhiteboardPageKey = selected;
            });
        }

        /// <summary>One server page into its state, scaled to fit this whiteboard.</summary>
        async Task SyncPageAsync(string pageKey, MeetingPage serverPage, CancellationToken cancel)
        {
            InkPage page = GetStateInkPage(WhiteboardSync.PagePrefix + pageKey, true);
            Size pageSize = serverPage.Size.IsEmpty || serverPage.Size.Width <= 0 || serverPage.Size.Height <= 0 ? page.Size : serverPage.Size;
            Size target = drawContainer.RenderSize.Width > 0 ? drawContainer.RenderSize : page.Size;
            double factor = WhiteboardSync.FitFactor(pageSize.Width, pageSize.Height, target.Width, target.Height);
            Size newSize = new Size(pageSize.Width * factor, pageSize.Height * factor);
            page.Size = newSize;

            page.ClearStrokes();
            (serverPage.Strokes ?? new List<SimpleStroke>()).ForEach(s => AddScaledStroke(page, s, factor));
            page.CreationDate = serverPage.CreationDate;
            page.Background = Utils.Converter.ToColorBrush(serverPage.Background, null, true, true);
            page.GridType = Utils.Converter.ToEnum<GridType>(serverPage.GridType, GridType.None);

            var elements = serverPage.Elements ?? new Dictionary<string, MeetingElement>();
            WhiteboardSync.Missing(page.ElementsList.Select(e => e.Key).ToList(), elements.Keys).ForEach(key => page.RemoveElement(key));
            foreach (var element in elements)
            {
                bool isNew = !page.ElementsList.Any(e => e.Key == element.Key);
                element.Value.Key = element.Key;
                element.Value.ContainerSize = pageSize;
                if (isNew)
                    page.AddElement((ElementInfo)element.Value);
                else
                    page.UpdateElement((ElementInfo)element.Value);
                if (isNew && (!Utils.Converter.IsEmpty(element.Value.FileId) || !Utils.Converter.IsEmpty(element.Value.PdfFileId)))
                {
                    byte[] file = (await GetServerFileAsync(element.Value.FileId, cancel))?.Item2;
                    byte[] pdf = (await GetServerFileAsync(element.Value.PdfFileId, cancel))?.Item2;
                    cancel.ThrowIfCancellationRequested();
                    await page.SetElementDataAsync(element.Key, file, pdf);
                }
            }

            var background = await GetServerFileAsync(serverPage.BackgroundFileId, cancel);
            cancel.ThrowIfCancellationRequested();
            await page.SetBackgroundImageAsync(background?.Item2, BackgroundFileName(background?.Item1));

            var thumb = await GetServerFileAsync(serverPage.ThumbFileId, cancel);
            cancel.ThrowIfCancellationRequested();
            var preview = previewWhiteboardList.FirstOrDefault(p => p.Key == pageKey);
            if (preview != null && thumb?.Item2 != null)
                await preview.SetPreviewDataAsync(thumb.Item2);
        }

        Task<Tuple<string, byte[]>> GetServerFileAsync(Guid fileId, CancellationToken cancel)
        {
            if (Utils.Converter.IsEmpty(fileId) || tryGetFileAsync == null)
                return Task.FromResult<Tuple<string, byte[]>>(null);
            return tryGetFileAsync(fileId, cancel);
        }

        /// <summary>A server file's name as the page's background file (in the page's own folder).</summary>
        static string BackgroundFileName(string fileName)
        {
            return string.IsNullOrEmpty(fileName) ? null : Path.GetFileName(fileName);
        }

        /// <summary>
        /// A server stroke on a page of another size: its points and the pen's width and height
        /// scale by the page's factor (as LayerWindow.ClearResize's OnContainerResized scales a resized page's strokes).
        /// </summary>
        static void AddScaledStroke(InkPage page, SimpleStroke stroke, double factor)
        {
            if (stroke?.StylusPoints == null || stroke.StylusPoints.Count == 0 || page.InkCanvas == null)
                return;
            var attributes = (stroke.DrawingAttributes ?? new DrawingAttributes()).Clone();
            attributes.Width *= factor;
            attributes.Height *= factor;
            var points = stroke.StylusPoints.Select(p => new StylusPoint(p.X * factor, p.Y * factor, p.PressureFactor));
            page.InkCanvas.Strokes.Add(new Stroke(new StylusPointCollection(points), attributes));
        }

        #endregion

        #region Pages

        /// <summary>Drops a page's state and preview (no page is opened instead, nothing is sent).</summary>
        void RemovePageState(string pageKey)
        {
            if (inkPagesState.TryRemove(WhiteboardSync.PagePrefix + pageKey, out var page))
            {
                page.PageElementUpdated -= InkPage_PageElementUpdated;
                page.ElementsListChanged -= InkPage_ElementsListChanged;
                page.Dispose();
            }
            var preview = previewWhiteboardList.FirstOrDefault(p => p.Key == pageKey);
            if (preview != null)
            {
                preview.Dispose();
                previewWhiteboardList.Remove(preview);
            }
        }

        /// <summary>
        /// Deletes whiteboard pages (keys without the inkWhite§ prefix); when the page on show goes,
        /// the first page left opens, else a new one. With notifyServer the meeting is told of each.
        /// </summary>
        void DeleteStateInkPage(IEnumerable<string> pageKeys, bool notifyServer)
        {
            var keys = pageKeys.ToList();
            keys.ForEach(RemovePageState);
            if (IsWhiteboard && !inkPagesState.ContainsKey(WhiteboardSync.PagePrefix + CurrentWhiteboardPageKey))
            {
                string next = inkPagesState.Keys.Select(WhiteboardSync.PageKey).FirstOrDefault(k => k != null) ?? GenerateNewWhitePageName();
                OpenPageAsync(next, notifyServer).Forget();
            }
            if (notifyServer)
                keys.ForEach(key => Messenger.Default.Notify("AppDeletePage", key));
        }

        /// <summary>The server selected (or added) a page: it opens here too.</summary>
        Task AppServerOnSelectPageAsync(string pageKey)
        {
            return OnWindowThreadAsync(async () =>
            {
                if (string.IsNullOrEmpty(pageKey))
                    return;
                GetStateInkPage(WhiteboardSync.PagePrefix + pageKey, true);
                if (IsWhiteboard)
                    await OpenPageAsync(pageKey, false);
                else
                    CurrentWhiteboardPageKey = pageKey;
            });
        }

        Task AppServerOnDeletePageAsync(string pageKey)
        {
            return this.UiThreadRunAsync(() => DeleteStateInkPage(new[] { pageKey }, false));
        }

        Task AppServerOnClonePageAsync(string pageKey, string newPageKey)
        {
            return OnWindowThreadAsync(() => inkPagesState.ContainsKey(WhiteboardSync.PagePrefix + newPageKey) ? Task.CompletedTask : CloneStatePage(pageKey, newPageKey));
        }

        Task AppServerOnSetPageBackgroundAsync(string pageKey, string hexColor)
        {
            return this.UiThreadRunAsync(() =>
            {
                InkPage page = GetStateInkPage(WhiteboardSync.PagePrefix + pageKey, true);
                page.Background = Utils.Converter.ToColorBrush(hexColor, null, true, true);
                if (IsPageOnShow(pageKey))
                    RedrawPageOnShow(page);
            });
        }

        Task AppServerOnSetPageGridTypeAsync(string pageKey, int gridType)
        {
            return this.UiThreadRunAsync(() =>
            {
                InkPage page = GetStateInkPage(WhiteboardSync.PagePrefix + pageKey, true);
                page.GridType = Utils.Converter.ToEnum<GridType>(gridType, GridType.None);
                if (IsPageOnShow(pageKey))
                    RedrawPageOnShow(page);
            });
        }

        /// <summary>The page's background image (null data removes it), named as the server's file.</summary>
        Task AppServerOnSetPageBackgroundFileAsync(string pageKey, byte[] data, string fileName)
        {
            return OnWindowThreadAsync(async () =>
            {
                InkPage page = GetStateInkPage(WhiteboardSync.PagePrefix + pageKey, true);
                await page.SetBackgroundImageAsync(data, BackgroundFileName(fileName));
                if (IsPageOnShow(pageKey))
                    RedrawPageOnShow(page);
            });
        }

        /// <summary>Another client's thumbnail of a page; the page on show keeps the one drawn here.</summary>
        Task AppServerOnSetPageThumbAsync(string pageKey, byte[] data)
        {
            return OnWindowThreadAsync(async () =>
            {
                var preview = previewWhiteboardList.FirstOrDefault(p => p.Key == pageKey);
                if (preview != null && data != null && !IsPageOnShow(pageKey))
                    await preview.SetPreviewDataAsync(data);
            });
        }

        #endregion

        #region Strokes and elements

        Task AppServerOnPageDrawAsync(string pageKey, StrokeData data)
        {
            return this.UiThreadRunAsync(() => ApplyInkPageStrokeData(pageKey, data));
        }

        Task AppServerOnRunActionAsync(string pageKey, JsonObject data)
        {
            return this.UiThreadRunAsync(() =>
            {
                RunInkPageAction(pageKey, data);
                if (IsPageOnShow(pageKey))
                    SetPageModified();
            });
        }

        /// <summary>An element put on a page elsewhere: its files follow (AppServerOnSetPageElementFiles).</summary>
        internal Task AppServerOnAddElementToPageAsync(string pageKey, ElementInfo elementInfo)
        {
            return this.UiThreadRunAsync(() => AddElementToStatePage(pageKey, elementInfo));
        }

        Task AppServerOnSetPageElementFilesAsync(string pageKey, string elementKey, byte[] data, byte[] pdfData)
        {
            return OnWindowThreadAsync(async () =>
            {
                InkPage page = GetStateInkPage(WhiteboardSync.PagePrefix + pageKey, false);
                if (page != null)
                    await page.SetElementDataAsync(elementKey, data, pdfData);
            });
        }

        Task AppServerOnUpdatePageElementAsync(string pageKey, string elementKey, ElementState state)
        {
            return this.UiThreadRunAsync(() => UpdateStatePageElement(pageKey, elementKey, state));
        }

        Task AppServerOnDeleteElementFromPageAsync(string pageKey, string elementKey)
        {
            return this.UiThreadRunAsync(() =>
            {
                if (SelectedPageElement?.Key == elementKey && IsPageOnShow(pageKey))
                {
                    CloseAllMenu();
                    SelectedPageElement = null;
                }
                RemoveStatePageElement(pageKey, elementKey);
            });
        }

        #endregion

        #region Documents

        /// <summary>
        /// A document written to the meeting's shared folder: a screenshot shows in the pages list
        /// before its page (as a page without a key, which the list deletes as a document).
        /// </summary>
        Task AppServerOnAddDocumentAsync(string path)
        {
            return this.UiThreadRunAsync(() =>
            {
                if (!WhiteboardSync.IsPagesListDocument(path, ApplicationManager.Default.CurrentMeeting?.ScreenshotsFolder))
                    return;
                if (previewWhiteboardList.Any(p => string.IsNullOrEmpty(p.Key) && FileUtils.IsPathEquals(p.PreviewUrl, path)))
                    return;
                // It goes before its page's preview, as a screenshot taken here does (PrintScreenAsync).
                string pageKey = WhiteboardSync.ScreenshotPageKey(path);
                var page = previewWhiteboardList.FirstOrDefault(p => pageKey != null && p.Key == pageKey);
                previewWhiteboardList.Insert(page == null ? previewWhiteboardList.Count : previewWhiteboardList.IndexOf(page), new InkPagePreview(path));
            });
        }

        /// <summary>
        /// A document deleted here or by the server: its file goes, with its preview in the pages
        /// list (AddPreview drops it).
        /// </summary>
        Task AppServerOnDeleteDocumentAsync(string path)
        {
            return this.UiThreadRunAsync(() =>
            {
                if (string.IsNullOrEmpty(path))
                    return;
                AddPreview(path);
                FileUtils.TryDeleteAsync(path, 2000, false, default(CancellationToken)).Forget(false);
            });
        }

        #endregion
    }
}
