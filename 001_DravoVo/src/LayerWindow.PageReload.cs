/*
 * Reloads the window's view of the current ink page. Any earlier reload is cancelled, the page
 * state for the current whiteboard page or for normal mode is found, the background is bound, and
 * the grid is sized to the page. A whiteboard also gets its grid, background image and pen colour
 * redrawn. The page's strokes are then swapped in, and whiteboard elements are re-added, checking
 * the shared token between awaits so a newer reload stops this one.
 */
using DravoVo.Utils;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Threading;
using static System.Net.Mime.MediaTypeNames;

namespace DravoVo
{
    /// <summary>
    /// Interaction logic for LayerWindow.xaml
    /// </summary>
    public partial class LayerWindow : BaseWindow
    {
        public async Task UpdateAllPageDataCoreAsync()
        {
            // Cancelling and replacing pageCTS invalidates the token captured by any reload still
            // awaiting.
            pageCTS?.TryCancel();

            pageCTS?.Dispose();

            pageCTS = new System.Threading.CancellationTokenSource();

            var cancel = pageCTS.Token;

            // The key is "inkWhite§" plus the current page key on a whiteboard, otherwise
            // "inkNormal".
            var inkPage = this.GetStateInkPage("ink" + (this.IsWhiteboard ? $"White§{this.CurrentWhiteboardPageKey}" : "Normal"), true);

            backImage.SetBinding(Border.BackgroundProperty, new Binding(nameof(inkPage.Background))
            {
                Source = inkPage,
                Mode = BindingMode.TwoWay
            });

            mainGrid.HorizontalAlignment = HorizontalAlignment.Center;
            mainGrid.VerticalAlignment = VerticalAlignment.Center;
            mainGrid.Width = inkPage.Size.Width;
            mainGrid.Height = inkPage.Size.Height;

            mainGrid.UpdateLayout();

            UpdatePreviewFileSize();

            if (this.IsWhiteboard)
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    // A background string ending in 000000 gets a light gray grid; any other,
                    // including null, gets black.
                    var gridColor = inkPage.Background?.ToString()?.EndsWith("000000") == true ? Colors.LightGray : Colors.Black;

                    RedrawBoardGrid(gridColor, inkPage.GridType);

                    RedrawBackImage(inkPage.BackgroundFileUrl);

                    RedrawPenColorForSameBackgroundColor(inkPage.Background);
                }, DispatcherPriority.Normal);

                if (cancel.IsCancellationRequested) return;
            }

            // Detaching first keeps the handler from being attached twice when it is re-added
            // below.
            inkPage.ElementsListChanged -= this.InkPage_ElementsListChanged;

            inkCanvas.Strokes = new StrokeCollection();

            pageElements.Items.Clear();

            SelectedPageElement = null;

            await Dispatcher.InvokeAsync(new System.Action(() =>
            {
                if (cancel.IsCancellationRequested) return;

                // If the page has no strokes, the empty collection set above stays.
                if (inkPage.InkCanvas?.Strokes == null) return;

                inkCanvas.Strokes = inkPage.InkCanvas?.Strokes;

            }), DispatcherPriority.ContextIdle);

            if (cancel.IsCancellationRequested) return;

            if (this.IsWhiteboard)
            {
                inkPage.ElementsListChanged += this.InkPage_ElementsListChanged;

                foreach(var item in inkPage.ElementsList)
                {
                    if (cancel.IsCancellationRequested)
                        return;

                    await AddPageElementToUIAsync(item);
                }
            }

            // Any reload reaching here with no elements, including every non-whiteboard one, falls
            // back to FullDraw.
            if (pageElements.Items.Count <= 0)
            {
                this.WhiteboardState = WhiteboardState.FullDraw;
            }

            Utils.Utils.ReleaseMemory(true);
        }
    }
}
