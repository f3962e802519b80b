/*
 * Routes page-level work to ink pages, looking each page up by the "inkWhite§" prefix plus its
 * page key. It also removes screenshot previews. Stroke data and actions pass true to
 * GetStateInkPage, while clearing passes false and returns when no page comes back. After a clear,
 * the current whiteboard page is repainted: grid, background image and pen colour, in that order.
 * Every method swallows its exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DravoVo.Utils;
using System.Windows.Media.Animation;
using JsonObject = SOLRITRA.Core.Entities.JsonObject;

namespace DravoVo
{
    public partial class LayerWindow : BaseWindow
    {
        public static void AddPreview(string filePath)
        {
            try
            {
                // Only files inside the current meeting's screenshots folder are handled. The
                // first preview with an empty key and the same path is the one disposed and
                // removed.
                if (FileUtils.IsPathEquals(Path.GetDirectoryName(filePath), ApplicationManager.Default.CurrentMeeting?.ScreenshotsFolder))
                {
                    var preview = previewWhiteboardList.FirstOrDefault(p => string.IsNullOrEmpty(p.Key) && FileUtils.IsPathEquals(p.PreviewUrl, filePath));
                    if (preview != null)
                    {
                        preview.Dispose(); // under finalizer cause an main thread blocking for deleting files         
                        previewWhiteboardList.Remove(preview); 
                    }
                }

            }
            catch
            {
            }
        }

        private void RunInkPageAction(string pageKey, JsonObject data)
        {
            try
            {
                // Actions are run on the page returned for the prefixed key, and a null page is
                // skipped.
                InkPage page = this.GetStateInkPage(string.Concat("inkWhite§", pageKey), true);
                if (page != null)
                    page.RunAction(data);
            }
            catch
            {
            }
        }

        private void ApplyInkPageStrokeData(string pageKey, StrokeData data)
        {
            try
            {
                InkPage page = this.GetStateInkPage(string.Concat("inkWhite§", pageKey), true);
                if (page != null)
                    page.OnStrokeData(data);
            }
            catch
            {
            }
        }

        private void ClearInkPage(string pageKey)
        {
            try
            {
                InkPage page = this.GetStateInkPage(string.Concat("inkWhite§", pageKey), false);
                if (page == null)
                    return;

                page.Clear();

                // The redraw happens only while the whiteboard is showing and the cleared page is
                // the current one.
                if (this.IsWhiteboard && page.Key == this.CurrentWhiteboardPageKey)
                {
                    // A background whose text ends in "000000", such as black "#FF000000", gets a
                    // LightGray grid; any other background, or none, gets Black.
                    Color gridColor = page.Background?.ToString()?.EndsWith("000000") == true ? Colors.LightGray : Colors.Black;
                    this.RedrawBoardGrid(gridColor, page.GridType);
                    this.RedrawBackImage(page.BackgroundFileUrl);
                    this.RedrawPenColorForSameBackgroundColor(page.Background);
                }
            }
            catch
            {
            }
        }
    }
}
