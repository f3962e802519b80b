using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

using Artefact;

using DravoVo.Utils;

using WP = System.Windows.Point;
using Path = System.IO.Path;

namespace DravoVo {
    /// <summary>
    /// Logique d'interaction pour Layer.xaml
    /// </summary>
    public partial class LayerWindow : BaseWindow {

        string GenerateNewWhitePageName() {
            string name = "1";
            int number = 0;

            // Only keys with the "inkWhite§" prefix are whiteboard pages. The ordinal sort works
            // because page numbers are zero-padded to three digits, so "010" sorts after "009".
            var names = inkPagesState?.Keys?.Where(key => key.StartsWith("inkWhite§")).OrderBy(key => key);
            if (names?.Count() > 0) {
                // The page number is the text between the prefix and the first "-". int.Parse
                // throws if that text is not numeric, for example on a key without a number.
                number = int.Parse(names.Last().Substring("inkWhite§".Length).LeftToFirst("-"));
                // If the last page parses as 0, the count of whiteboard pages is used as the base
                // instead. With 4 pages the new page is then number 5.
                if (number == 0) {
                    number = names.Count();
                }
            }

            int id = number + 1;
            name = id.ToString();
            // Pads the number to at least three digits, so 7 becomes "007". Numbers of 1000 or
            // more keep all their digits.
            while (name.Length < 3) {
                name = "0" + name;
            }

            // The GUID suffix keeps keys unique even when two pages get the same number.
            return $"{name}-{Guid.NewGuid()}";
        }

        async Task UpdateCurrentPagePreviewAsync(bool updateServer = true, DispatcherPriority priority = DispatcherPriority.ContextIdle) {
            UpdateCurrentPagePreview(updateServer);
        }

        void UpdateCurrentPagePreview(bool updateServer = true) {
            var page = previewWhiteboardList.FirstOrDefault(x => x.Key == CurrentWhiteboardPageKey);
            if (page == null) {
                return;
            }
            byte[] data = GetCurrentPreviewData();
            page.SetPreviewDataAsync(data).Forget();
            if (updateServer && data != null) {
                Messenger.Default.Notify("AppSetPageThumb", page.Key, data);
            }
        }

        byte[] GetCurrentPreviewData() {
            // Uses the smaller of the two ratios so the whole container fits the preview size and
            // keeps its aspect ratio. A zero render size makes this divide by zero and gives
            // Infinity.
            double scale = Math.Min(previewSize.Width / drawContainer.RenderSize.Width, previewSize.Height / drawContainer.RenderSize.Height);
            var state = WhiteboardState;
            var element = SelectedPageElement;
            // The page is rendered in full-draw mode with no selection, so selection visuals stay
            // out of the thumbnail. The previous state and selection are restored afterwards.
            WhiteboardState = WhiteboardState.FullDraw;
            SelectedPageElement = null;
            var data = ImageUtils.GetPngImage(drawContainer, scale);
            WhiteboardState = state;
            SelectedPageElement = element;
            return data;
        }

        InkPage GetStateInkPage(string key, bool createIfNotExist = true) {
            InkPage page;
            // Pages are created lazily. When createIfNotExist is false and the key is missing,
            // null is returned.
            if (!inkPagesState.TryGetValue(key, out page) && createIfNotExist) {
                string id;
                if (key.Contains("§")) {
                    // The page id is the text after "§". Keys without "§" all share the id
                    // "normal".
                    id = key.RightToFirst("§");
                } else {
                    id = "normal";
                }
                string guid = Path.Combine(Path.GetTempPath(), StringExtensions.GetShortGuid());
                // Whiteboard pages are stored in the meeting's pages folder. Other pages, or
                // whiteboard pages when there is no meeting, go to a fresh temp folder.
                string tmp = key.StartsWith("inkWhite§") ? ApplicationManager.Default.CurrentMeeting?.PagesFolder : guid;
                string dir = Path.Combine(tmp ?? guid, "Page-" + id);

                page = new InkPage(id, dir);
                page.Size = key.StartsWith("inkWhite§") ? drawContainer.RenderSize : RenderSize;
                inkPagesState.Add(key, page);
                if (key.StartsWith("inkWhite§")) {
                    page.PageElementUpdated += InkPage_PageElementUpdated;

                    // A whiteboard page starts with a blank white thumbnail, scaled to the preview
                    // size, until a real preview is rendered.
                    var size = ImageUtils.TransformSize(page.Size, previewSize, false);
                    var imgData = ImageUtils.BitmapSourceToByte(
                        ImageUtils.GetColorTexture((int)size.Width, (int)size.Height, Colors.White));

                    var previewPage = new InkPagePreview(Path.Combine(dir, "preview.jpg")){ Key = id };
                    previewPage.SetPreviewDataAsync(imgData).Forget();
                    previewWhiteboardList.Add(previewPage);
                }
            }
            return page;
        }

        async Task RestoreFromStateAsync(bool updateServer) {
            InkPage page = GetStateInkPage(CurrentWhiteboardPageKey, true);
            page.Clear();
#if OTHER_VERSION // another element model (DrawableElement) that exists nowhere (README)
            SelectedPageElement?.DrawableElement.CancelDrag(default(WP).ToPoint());
#endif
            pageElements.Items.Clear();

            // The page on show: the overlay's canvas draws on its strokes, and on the whiteboard
            // its elements fill the list, its grid and background image are drawn, and its background
            // colour follows the page's.
            InkPage shown = GetStateInkPage(IsWhiteboard ? "inkWhite§" + CurrentWhiteboardPageKey : "inkNormal", true);
            inkCanvas.Strokes = shown.InkCanvas.Strokes;
            if (IsWhiteboard) {
                backImage.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding(nameof(InkPage.Background)) { Source = shown });
                shown.ElementsListChanged -= InkPage_ElementsListChanged;
                shown.ElementsListChanged += InkPage_ElementsListChanged;
                foreach (var element in shown.ElementsList.ToList()) {
                    await AddPageElementToUIAsync(element);
                }
                RedrawBoardGrid(shown.Background?.ToString()?.EndsWith("000000") == true ? Colors.LightGray : Colors.Black, shown.GridType);
                RedrawBackImage(shown.BackgroundFileUrl);
            }
        }

#if OTHER_VERSION // another version's handler: LayerWindow.ElementList's InkPage_ElementsListChanged is built (README)
        async void InkPage_ElementsListChanged(object sender, NotifyCollectionChangedEventArgs e) {
            await RestoreFromStateAsync(updateServer: false);
        }
#endif

        private void PagePreview_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            UpdatePageButtons();
        }

        void UpdatePageButtons() {
            if (!IsWhiteboard) {
                return;
            }
            // Every preview in the list counts, the meeting's screenshots (previews without a key)
            // too.
            var pageEnumerable = previewWhiteboardList.Select((page, index) => new { Value = page, Index = index });
            var total = pageEnumerable?.Count() ?? 0;
            if (total <= 1) {
                prevPageButton.IsEnabled = false;
                nextPageButton.IsEnabled = false;
                return;
            }
            // If the current page has no preview, the index is -1. Then "next" is enabled and
            // "previous" is not.
            var index = pageEnumerable.FirstOrDefault(x => x.Value.Key == CurrentWhiteboardPageKey)?.Index ?? -1;
            var max = pageEnumerable.Max(x => x.Index);
            var min = pageEnumerable.Min(x => x.Index);
            prevPageButton.IsEnabled = total > 1 && index > min;
            nextPageButton.IsEnabled = total > 1 && index < max;
        }

#if OTHER_VERSION // another version's: LayerWindow.ElementList's AddPageElementToUIAsync is built (README)
        async Task AddPageElementToUIAsync(InkPageElement element) {
            if (element.Type == ElementType.File && ApplicationManager.Default.HttpRest != null) {
                try {
                    var path = element.Content.ToString();
                    // A path that is not a local file is treated as relative to the server. An
                    // empty path is rebuilt from the meeting path and the element content.
                    if (!File.Exists(path)) {
                        if (string.IsNullOrEmpty(path)) {
                            path = ApplicationManager.Default.HttpRest.GetBbServer() + ApplicationManager.Default.CurrentMeeting.FullPath + element.PageElement.Content;
                        } else {
                            path = ApplicationManager.Default.HttpRest.GetBbServer() + path;
                        }
                    }
                    var localnewPath = await ApplicationManager.Default.HttpRest.DownloadFileFromLEco(ApplicationManager.Default.CurrentMeeting.PagesFolder, path).ConfigureAwait(false);
                    // If a matching file element is already listed, it is not added a second time.
                    if (elementsList.Any(e => e.Type == ElementType.File && e.Content == element.PageElement.Content)) {
                        return;
                    }
                    // ConfigureAwait(false) can resume off the UI thread, so changes to the
                    // element and UI are sent back to the dispatcher.
                    await Dispatcher.InvokeAsync(() => {
                        if (localnewPath != null) {
                            element.PageElement.Content = Path.GetFileName(localnewPath);
                            SetElementContents(element.PageElement, (Path.Combine(ApplicationManager.Default.CurrentMeeting.PagesFolder, element.Content.ToString()), 0));
                        }
                    });
                } catch(Exception) {
                    Logger.Warn("Unknown error at Download File :"+element.Content.ToString());
                }
            }
        }
#endif


        void UpdatePreviewFileSize() {
            // Both ratios use Width, so scale is 258 / width. A 1290-wide grid gives scale 0.2 and
            // a preview 258 wide.
            var scale = Math.Min(258.0 / mainGrid.Width, 258.0 / mainGrid.Width);
            PreviewSize = new Size(mainGrid.Width * scale, mainGrid.Height * scale);
        }

        int MakePreviewPageVisible(string pageKey) {
            if (!listPages.IsVisible) {
                return -1;
            }
            var pageEnumerable = previewWhiteboardList.Select((page, index) => new { Value = page, Index = index }).FirstOrDefault(x => x.Value.Key == pageKey);
            if (pageEnumerable != null) {
                listPages.ScrollIntoView(pageEnumerable.Value);
                return pageEnumerable.Index;
            } else {
                return -1;
            }
        }
        async Task OpenPageAsync(string key, bool updateServer) {
#if OTHER_VERSION // the user preferences (CurrentUser) exist nowhere (README)
            CurrentUser.Pref.LastWhiteBoardKey = key;
#endif

#if OTHER_VERSION // the zoom mode (IsZoomOriginal, ToggleWhiteboardMode, Zoom) exists nowhere (README)
            if (!IsWhiteboard) {
                // Outside whiteboard mode, a key that already has state needs the zoomed mode. An
                // unknown key needs the original zoom mode.
                if (inkPagesState.TryGetValue(key, out var page)) {
                    if (!IsZoomOriginal) {
                        ToggleWhiteboardMode();
                    }
                } else {
                    if (IsZoomOriginal) {
                        ToggleWhiteboardMode();
                    }
                }
            }
#endif

            CurrentWhiteboardPageKey = key;
            // The meeting's other clients open it too (the server adds a page it doesn't hold).
            if (updateServer && IsWhiteboard)
                Messenger.Default.Notify("AppSelectPage", key);
            if (IsWhiteboard) {
#if OTHER_VERSION // the zoom (Zoom) exists nowhere (README)
                Zoom = 1;
#endif
                IsEnabled = true;
                SetValue(FocusManager.FocusedElementProperty, mainGrid);
                await RestoreFromStateAsync(updateServer: updateServer);
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Optimized);
                // The delay gives the restored page time to lay out and render before the
                // thumbnail is captured.
                await Task.Delay(200);
                await UpdateCurrentPagePreviewAsync();

                mainGrid.MinWidth = 258.0;

                UpdatePreviewFileSize();
            }
            MakePreviewPageVisible(CurrentWhiteboardPageKey);
            UpdatePageButtons();
        }

        void StopCurrentDrawing() {
            drawingDetails.Clear();
            // Only pending strokes whose ids start with this user's UID plus "_" are cancelled.
            inkCanvas.CancelPendingDrawing(UID + "_");
            EndDrawing();
            if (SelectedPageElement != null) {
                var sender = pageElements.ItemContainerGenerator.ContainerFromItem(SelectedPageElement) as FrameworkElement;
                if (sender != null) {
                    ManipulationUtils.StopManipulation(sender);
                }
            }
        }

        void CloseAllMenu() {
            var dd = toolsContainer.FindRecursiveChilds<PopupMenu>();
            dd?.ForEach(x => x.Close());
        }

        void EndCurrentPageDrawing() {
            StopCurrentDrawing();
            // Every element on the page writes its current state back before the tools reset.
#if OTHER_VERSION // InkPageElement.UpdateOnPage belongs to another element model and exists nowhere (README)
            pageElements.Items.Cast<InkPageElement>().ForEach(e => {
                e.UpdateOnPage();
            });
#endif
            CloseAllMenu();
            WhiteboardState = WhiteboardState.FullDraw;
            SelectedPageElement = null;
        }

        void EnableMultiTouchDraw() {
            // The ink canvas stops taking hit tests so that touch and mouse input reach the window
            // handlers instead.
            inkCanvas.IsHitTestVisible = false;
            PreviewTouchDown += OnTouchDown;
            PreviewTouchMove += OnTouchMove;
            PreviewTouchUp += OnTouchUp;
#if OTHER_VERSION // OnMouseMove's pointer data (GetPointer) exists nowhere (README)
            MouseMove += OnMouseMove;
#endif
        }

        void ClearWhiteboard() {
            // Keys are copied to a list first, because removing entries while enumerating the
            // dictionary would throw.
            inkPagesState.Where(key => key.Key.StartsWith("inkWhite§")).ToList().ForEach(e => inkPagesState.Remove(e.Key));
            int i;
            // Previews are disposed and removed from the end, so the indices still to be visited
            // do not shift.
            for (i = previewWhiteboardList.Count - 1; i >= 0; i--) {
                previewWhiteboardList[i].Dispose();
                previewWhiteboardList.RemoveAt(i);
            };
            mainGrid.HorizontalAlignment = HorizontalAlignment.Center;
            mainGrid.VerticalAlignment = VerticalAlignment.Center;
            // The grid is resized to the window and its layout is updated before the preview size
            // is computed from its width.
            mainGrid.Width = ActualWidth;
            mainGrid.Height = ActualHeight;
            mainGrid.UpdateLayout();
            UpdatePreviewFileSize();
            if (IsWhiteboard) {
                // All whiteboard keys were removed just before, so the new name always gets number
                // 001.
                var name = GenerateNewWhitePageName();
                OpenPageAsync(name, true).Forget();
            } else {
                CurrentWhiteboardPageKey = GenerateNewWhitePageName();
            }
        }
    }
}
