using System.IO;
using System.Windows;
using System.Windows.Media;
using DravoVo.Utils;

namespace DravoVo
{
    /// <summary>
    /// The whiteboard actions that RegisterMessengerEvents hands messages to: clearing the ink,
    /// a page cleared by the meeting, an element added from a file path and an alert.
    /// </summary>
    public partial class LayerWindow : BaseWindow
    {
        /// <summary>
        /// Clears the ink on show: on the whiteboard the current page, as ALT+C does (the meeting
        /// is told through AppClearPage); over the desktop the overlay's strokes.
        /// </summary>
        internal void ClearStroke()
        {
            if (IsWhiteboard)
            {
                Messenger.Default.Notify("AppClearPage", CurrentWhiteboardPageKey);
                ClearPage(CurrentWhiteboardPageKey);
                SetPageModified();
            }
            else
            {
                inkCanvas.Strokes.Clear();
            }
        }

        /// <summary>Clears the strokes and elements of a whiteboard page (key without the inkWhite§ prefix).</summary>
        internal void ClearPage(string pageKey) => ClearInkPage(pageKey);

        /// <summary>The current page changed without a local stroke: its preview is drawn again, not sent.</summary>
        internal void SetPageModified() => UpdateCurrentPagePreviewAsync(false).Forget();

        /// <summary>
        /// Puts a file on the current page as an element (at the given window point, else
        /// centred) and, on the whiteboard, sends it to the meeting.
        /// </summary>
        internal async void AddElementFromPath(string path, Point? point)
        {
            try
            {
                InkPageElement element = CreateNewPageElement(Path.GetFileName(path), point);
                if (element == null) return;
                await element.SetDataAsync(File.ReadAllBytes(path));
                if (IsWhiteboard)
                    Messenger.Default.Notify("AppAddElementToPage", CurrentWhiteboardPageKey, ToMeetingElement(element), element.FileUrl);
            }
            catch { }
        }

        /// <summary>
        /// Rescales a page's ink to a new size (the window was resized): its strokes keep their
        /// place relative to the page.
        /// </summary>
        bool SaveState(bool updateServer, InkPage page, InkCanvasEx canvas, Size size)
        {
            if (canvas == null || page.Size.Width <= 0 || page.Size.Height <= 0 || size.Width <= 0 || size.Height <= 0) return false;
            var scale = new Matrix();
            scale.Scale(size.Width / page.Size.Width, size.Height / page.Size.Height);
            canvas.Strokes.Transform(scale, false);
            return true;
        }

        /// <summary>The page takes the new size, and its canvas with it.</summary>
        bool LoadState(InkPage page, InkCanvasEx canvas, Size size)
        {
            page.Size = size;
            return true;
        }

        internal void ShowMessageBox(string message) => MessageBox.Show(this, message, Title);
    }
}
