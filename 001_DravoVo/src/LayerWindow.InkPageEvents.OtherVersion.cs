/*
 * Handles page-level events for the layer window: element deletion, page background colour and
 * image changes, preview image updates, element updates and whiteboard tab removal. Whiteboard
 * pages live in the shared inkPagesState dictionary under "inkWhite§" plus the page key, while
 * previewWhiteboardList items use the bare page key. Most handlers run through dispatcher_Invoke,
 * so UI objects are touched on the dispatcher thread. When the affected page is eqb's current
 * whiteboard page, they redraw it or switch pages in whiteboard mode. Otherwise they only set
 * eqb.CurrentWhiteboardPageKey.
 */
using NLog;
using Remago.SOLRITRA.Connectors.Entities;
using Remago.SOLRITRA.EWS;
using DravoVo.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace DravoVo
{
    /// <summary>
    /// LayerWindow.xaml 的互動邏輯
    /// </summary>
    public partial class LayerWindow : BaseWindow
    {
        /// <summary>
        /// 刪除platform20240424
        /// </summary>
        /// <param name="pageKey"></param>
        /// <param name="inkPageElement"></param>
        public void inkPageElement_DeleteElement(string pageKey, InkPageElement inkPageElement)
        {
            // Both notifications carry the page key and element key, and their tasks go to Forget
            // rather than being awaited, so this method does not wait for their handlers.
            DravoVo.Utils.Messenger.Default.NotifyAsync("AppDeleteElementFromPage", pageKey, inkPageElement.Key).Forget(true);
            DravoVo.Utils.Messenger.Default.NotifyAsync("AppServerOnDeleteElementFromPage", pageKey, inkPageElement.Key).Forget(true);

            // The handler is registered with inkPageElement as its owner. When AppStopMagocast
            // fires, it calls UnregisterAction for that same element and then raises
            // AppStopMagocast again itself.
            Messenger.Default.Register("AppStopMagocast", (null), inkPageElement, new EventHandler((sx, ex) =>
            {
                Messenger.Default.UnregisterAction(inkPageElement);
                Messenger.Default.Notify("AppStopMagocast");
            }));
        }

        public void inkPage_PageColorStyleChanged(string pageKey, string color)
        {
            dispatcher_Invoke((Action)delegate
            {
                try
                {
                    var inkPage = eqb.GetStateInkPage("inkWhite§" + pageKey, true);
                    if (inkPage != null)
                    {
                        // Converter.ToColorBrush is given Brushes.White as its fallback brush.
                        inkPage.Background = Converter.ToColorBrush(color, Brushes.White, true, true);

                        if (inkPage.Key == eqb.CurrentWhiteboardPageKey)
                        {
                            // The grid colour follows the background's string form. "#FF000000"
                            // ends in "000000", so the grid is drawn LightGray. "#FFFFFFFF", or a
                            // null background, gives a Black grid.
                            bool gridBlackWhite = inkPage.Background?.ToString()?.EndsWith("000000") == true;
                            eqb.RedrawBoardGrid(gridBlackWhite ? Colors.LightGray : Colors.Black, inkPage.GridType);
                            eqb.RedrawBackImage(inkPage.BackgroundFileUrl);
                            eqb.RedrawPenColorForSameBackgroundColor(inkPage.Background);
                        }
                    }
                }
                catch { }
            });
        }

        internal void EditImagePreview(string pageKey, byte[] data)
        {
            // This runs on a thread-pool task instead of the dispatcher, and any exception inside
            // it is discarded.
            Task.Run(() =>
            {
                try
                {
                    // Previews are matched on the bare page key, without the "inkWhite§" prefix.
                    var imagePreview = previewWhiteboardList.FirstOrDefault(p => p.Key == pageKey);
                    if (imagePreview != null)
                    {
                        imagePreview.SetPreviewDataAsync(data).Forget(true);
                    }
                }
                catch { }
            });
        }

        public void InkPage_PageElementUpdated(string pageKey)
        {
            dispatcher_Invoke((Action)delegate
            {
                try
                {
                    // In whiteboard mode, the updated page is opened only when it is not already
                    // current, with forceToOpen false.
                    if (eqb.IsWhiteboard)
                    {
                        if (eqb.CurrentWhiteboardPageKey != pageKey)
                        {
                            eqb.OpenPageAsync(pageKey, forceToOpen: false)
                                .Forget(true);
                        }
                    }
                    else
                    {
                        // Outside whiteboard mode, nothing is opened; the key is only recorded so
                        // that this page is current later.
                        eqb.CurrentWhiteboardPageKey = pageKey;
                    }
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// 由control server請求而觸發
        /// </summary>
        /// <param name="data"></param>
        /// <param name="fileName"></param>
        /// <param name="pageKey"></param>
        /// <returns></returns>
        internal async Task<bool> SetPageBackgroundFromRequest(byte[] data, string fileName, string pageKey)
        {
            try
            {
                var inkPage = eqb.GetStateInkPage("inkWhite§" + pageKey, true);      //此為從白板提取，所以要讀取inkWhite§
                if (inkPage != null)
                {
                    await inkPage.SetBackgroundImageAsync(data, fileName);
                    // The background image is redrawn only when whiteboard mode is on and this
                    // page is the one shown.
                    if (eqb.IsWhiteboard && inkPage.Key == eqb.CurrentWhiteboardPageKey)
                    {
                        eqb.RedrawBackImage(inkPage.BackgroundFileUrl);
                    }
                }
            }
            catch
            {
            }

            // The method returns true even when the page is not found or an exception was
            // discarded.
            return true;
        }

        /// <summary>
        /// 刪除現有的白板頁籤內容，並釋放固隱及記憶體
        /// </summary>
        /// <param name="pageKey"></param>
        internal void DeleteWhiteTab(string pageKey)
        {
            this.dispatcher_Invoke(() =>
            {
                try
                {
                    if (inkPagesState.TryRemove("inkWhite§"+pageKey, out var inkPage))
                    {
                        // The page's PageElementUpdated event is unsubscribed from eqb's handler
                        // before the page is disposed.
                        inkPage.PageElementUpdated -= eqb.InkPage_PageElementUpdated;
                        inkPage.Dispose();
                    }

                    var whiteBroadItem = previewWhiteboardList.FirstOrDefault(p => p.Key == pageKey);
                    if (whiteBroadItem != null)
                    {
                        // Removing the preview from the list before disposing it keeps a disposed
                        // item out of the list.
                        previewWhiteboardList.Remove(whiteBroadItem);
                        whiteBroadItem.Dispose();
                    }

                    if (pageKey == eqb.CurrentWhiteboardPageKey)
                    {
                        // The next page is the first remaining "inkWhite§" entry. For example,
                        // "inkWhite§p2" gives "p2". ConcurrentDictionary does not define its
                        // enumeration order, so "first" is not a fixed choice. If no whiteboard
                        // page is left, eqb generates a new page name.
                        var whitePages = inkPagesState.Where(i => i.Key.StartsWith("inkWhite§"));
                        var nextPageKey = whitePages.Any()
                            ? whitePages.First().Key.Substring("inkWhite§".Length)
                            : eqb.GenerateNewWhitePageName();

                        if (eqb.IsWhiteboard)
                        {
                            // This call passes true as the second argument, whereas
                            // InkPage_PageElementUpdated passes forceToOpen false.
                            eqb.OpenPageAsync(nextPageKey, true).Forget(true);
                        }
                        else
                        {
                            eqb.CurrentWhiteboardPageKey = nextPageKey;
                        }
                    }
                }
                catch
                {
                }
            });
        }
    }

}
