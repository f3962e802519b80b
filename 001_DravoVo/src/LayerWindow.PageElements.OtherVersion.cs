/*
 * Manages the lifetime of page elements in the layer window: it copies ink strokes onto a canvas,
 * removes elements, and creates new ones from a URI or a file path. Strokes from every renderable
 * page whose canvas holds data for the current UID are converted into the target canvas's
 * coordinates. In whiteboard mode, drawing and deletion are also sent through Messenger under the
 * current whiteboard page key. Both creation paths return the element before its bytes have
 * finished loading.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Artefact.Animation;
using DravoVo.Utils;

namespace DravoVo
{
    public partial class LayerWindow
    {
        private void RedrawAllPageElementsOnInkCanvas(InkCanvasEx canvas)
        {
            // Only pages that can render and whose canvas has data for the current UID contribute
            // strokes.
            foreach (var drawingDetail in drawingDetails.Where(item => item.Page.CanRender && item.InkCanvas.HasDataPoint(CurrentUID.ToString("B"))))
            {
                foreach (StrokeData strokeData in drawingDetail.InkCanvas.GetStrokeDataPoints())
                {
                    // Strokes that already belong to the target canvas are skipped, so they are
                    // not drawn twice.
                    if (drawingDetail.InkCanvas == canvas)
                    {
                        continue;
                    }
                    StrokeData visual = TrasformToVisual(strokeData, drawingDetail.InkCanvas, canvas);
                    canvas.DrawData(visual);
                    if (IsWhiteboard)
                    {
                        Messenger.Default.Notify("AppPageDraw", new object[] { CurrentWhiteboardPageKey, visual });
                    }
                }
            }
        }

        private async void DisposeElement(ListBoxItem listBoxItem, bool notifyToServer)
        {
            listBoxItem.IsHitTestVisible = false;
            ManipulationUtils.StopManipulation(listBoxItem);
            listBoxItem.RenderTransform.StopEase(MatrixTransform.MatrixProperty);
            // The 0.4-second fade and the 400 ms delay below match, so the content is cleared only
            // after the item is invisible.
            listBoxItem.AutoAlphaTo(0.0, 0.4, AnimationTransitions.SineEaseInOut, 0.0);
            await Task.Delay(400);
            menuElementTools.Close();
            var contentCnt = listBoxItem.FindRecursiveChildByName<Grid>("contentCnt");
            contentCnt.Children.Clear();
            var page = (InkPageElement)listBoxItem.DataContext;
            InkPage parent = null;
            // This gives "inkWhite§" plus the page key in whiteboard mode, and "inkNormal"
            // otherwise.
            string uid = "ink" + (this.IsWhiteboard ? "White§" + this.CurrentWhiteboardPageKey : "Normal");
            parent = GetStateInkPage(uid, true);
            page.InFullscreen = false;
            page.Dispose();
            InkCanvasEx innerInks = listBoxItem.FindRecursiveChildByName<InkCanvasEx>("innerInks");
            innerInks.Visibility = Visibility.Hidden;
            // Removal is reported only when it succeeds, in whiteboard mode, and when the caller
            // asks for it.
            if (parent.RemoveElement(page.Key))
            {
                if (IsWhiteboard && notifyToServer)
                {
                    Messenger.Default.Notify("AppDeleteElementFromPage", new object[] { CurrentWhiteboardPageKey, page.Key });
                }
            }
            Utils.Utils.ReleaseMemory(false);
        }

        public async Task<InkPageElement> CreateNewPageElement(string name, Point? point, Uri uri)
        {
            try
            {
                // When the current page cannot take another element, this returns null.
                if (!this.CheckCanAddNewElementToCurrentPage())
                {
                    return null;
                }
                InkPageElement element = this.CreateNewPageElement(name, point, 30u);
                // The element is selected and put into move mode before its bytes arrive.
                this.WhiteboardState = WhiteboardState.ElementsMove;
                this.SelectedPageElement = element;
                byte[] byteFromUriAsync = await ImageUtils.GetByteFromUriAsync(uri, CancellationToken.None);
                // The data load is not awaited, so the element is returned while it is still
                // filling.
                element.SetDataAsync(byteFromUriAsync, null).Forget();
                return element;
            }
            catch
            {
                // Any failure, including the download, gives null instead of an exception.
                return null;
            }
        }

        public async Task<InkPageElement> CreateNewPageElement(string filePath, Point? point)
        {
            if (!this.CheckCanAddNewElementToCurrentPage())
            {
                return null;
            }

            string name = Path.GetFileName(filePath);
            InkPageElement element = this.CreateNewPageElement(name, point, 30u);
            // The file is read on the thread pool. Because this overload has no try/catch, read
            // errors reach the caller.
            byte[] byteFromUriAsync = await Task.Run(() => ImageUtils.GetByteFromUri(new Uri(filePath), CancellationToken.None));
            element.SetDataAsync(byteFromUriAsync, null).Forget();
            return element;
        }
    }
}
