using Artefact.Animation;
using DravoVo.Utils;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using File = System.IO.File;

namespace DravoVo
{
    public partial class LayerWindow
    {
        /// <summary>
        /// Loads the element's content into the item; if the element's file does not exist yet,
        /// waits for the element's next DataChanged and tries again.
        /// </summary>
        private async Task SetListBoxItemContent(ListBoxItem listBoxItem)
        {
            InkPageElement inkPageElement = listBoxItem?.DataContext as InkPageElement;

            if (inkPageElement == null) {
                return;
            }

            if (inkPageElement.IsDisposed) {
                return;
            }

            if (File.Exists(inkPageElement.FileUrl)) {
                Action updateLayout = () => {
                    listBoxItem.UpdateLayout();
                };

                bool hasSize = inkPageElement.Size.Width > 0 && inkPageElement.Size.Height > 0;

                var content = await inkPageElement.TryCreateContentAsync(listBoxItem, updateLayout);

                // The element can be disposed while content creation is awaited, so this is
                // checked again before the item is touched.
                if (inkPageElement.IsDisposed) {
                    return;
                }

                if (content == null) {
                    // With this factory type a failed load removes the element from the page; any
                    // other type shows an error on the item.
#if OTHER_VERSION // RemoveElementFromCurrentInkPage and AddError (ErrorContent) belong to another version (README)
                    if (inkPageElement.FactoryType == "MagocastElementFactory") {
                        RemoveElementFromCurrentInkPage(listBoxItem, true);
                    } else {
                        AddError(listBoxItem, "ErrorMessage");
                    }
#endif

                    return;
                }

                listBoxItem.SizeChanged -= ListBoxItem_UpdateZoomAndSize;

                DateTime lastWriteTime = File.GetLastWriteTime(inkPageElement.FileUrl);

                // Layout is refreshed only when the file is newer than the recorded write date or
                // the element has no positive width and height yet.
                if (lastWriteTime > inkPageElement.WriteDate || !hasSize) {
                    inkPageElement.SetWriteDate(lastWriteTime);
                    listBoxItem.UpdateLayout();
                    updateLayout?.Invoke();
                }

                EventHandler<bool> inFullscreenChanged = (s, e) => {
                    if (inkPageElement.InFullscreen) {
                        BrowseToFullScreen(inkPageElement, false, 0.6);
                    }
                };

                // Detaches the fullscreen handler when the content unloads, so the element does
                // not keep the item alive.
                RoutedEventHandler onUnloaded = (s, e) =>
                {
                    inkPageElement.InFullscreenChanged -= inFullscreenChanged;
                };

                inkPageElement.InFullscreenChanged += inFullscreenChanged;

                // The element may already be fullscreen before the handler is attached, and no
                // change event would come for that state.
                if (inkPageElement.InFullscreen) {
                    BrowseToFullScreen(inkPageElement, false, 0.6);
                }

                // Both handlers leave the touch and manipulation events unhandled, so they keep
                // routing to other handlers.
                EventHandler<TouchEventArgs> htEv = (s, e) =>
                {
                    e.Handled = false;
                };

                EventHandler<ManipulationStartedEventArgs> msEv = (s, e) =>
                {
                    e.Handled = false;
                };

                listBoxItem.InsertRouteEventHandler("ManipulationStarted", msEv, 0);

                content.InsertRouteEventHandler("PreviewTouchDown", htEv, 0);

                content.InsertRouteEventHandler("Unloaded", onUnloaded, 0);
            } else {
                EventHandler dataChanged = null;
                // The handler detaches itself first, so each data change triggers only one reload
                // attempt.
                dataChanged = (s, e) => {
                    inkPageElement.DataChanged -= dataChanged;
                    // The returned task is not awaited, so the handler returns before the retry
                    // finishes.
                    SetListBoxItemContent(listBoxItem);
                };

                inkPageElement.DataChanged += dataChanged;

                listBoxItem.Unloaded += (s, e) => {
                    inkPageElement.DataChanged -= dataChanged;
                };
            }
        }

#if OTHER_VERSION // a repeat of SetListBoxItemContent (an error template) that rests on RemoveElementFromCurrentInkPage of another version; the first copy is built (README)
        /// <summary>
        /// Shows the named template in place of the content for 1.5 seconds, then fades the item
        /// out over 0.4 seconds and removes its element from the page.
        /// </summary>
        public async void SetListBoxItemContent(ListBoxItem listBoxItem, string templateName = "emptyTemplate")
        {
            var inkPageElement = listBoxItem.DataContext as InkPageElement;

            if (inkPageElement == null)
                return;

            if (inkPageElement.IsDisposed)
                return;

            listBoxItem.SizeChanged -= ListBoxItem_UpdateZoomAndSize;

            var cnt = listBoxItem.FindRecursiveChildByName<Grid>("contentCnt", 1000);

            cnt.Children.Clear();

            var ctrl = new ContentControl {
                Name = "content",
                Background = Brushes.LightGray,
                ContentTemplate = TryFindResource(templateName) as DataTemplate,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            cnt.Children.Add(ctrl);

            listBoxItem.IsHitTestVisible = true;

            await Task.Delay(1500);

            listBoxItem.AutoAlphaTo(0, 0.4, AnimationTransitions.SineEaseInOut, 0).OnComplete((s, h) => {
                RemoveElementFromCurrentInkPage(listBoxItem, false);
            });
        }
#endif
    }
}
