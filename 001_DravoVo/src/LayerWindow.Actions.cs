using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using DravoVo.Utils;

namespace DravoVo
{
    /// <summary>
    /// The whiteboard actions that RegisterMessengerEvents hands messages to: clearing the ink,
    /// a page cleared by the meeting, an element added from a file path and an alert.
    /// </summary>
    public partial class LayerWindow : BaseWindow
    {
        /// <summary>Clears the page on show after asking (ClearLayer), for the clear messages.</summary>
        internal void ClearStroke() => ClearLayer(true);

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

        /// <summary>The page buttons' directions.</summary>
        enum NavigationAction { Previous, Next }

        /// <summary>Opens the page before or after the current one in the pages list.</summary>
        async Task HandlePageNavigationActionAsync(NavigationAction action)
        {
            var keys = previewWhiteboardList.Select(p => p.Key).Where(k => !string.IsNullOrEmpty(k)).ToList();
            int index = keys.IndexOf(CurrentWhiteboardPageKey) + (action == NavigationAction.Next ? 1 : -1);
            if (index < 0 || index >= keys.Count) return;
            await OpenPageAsync(keys[index], true);
        }

        /// <summary>Shows the pages list above the pages button.</summary>
        Task OpenPageList()
        {
            menuPages.ShowAtPoint(GetPoint(pagesButton, PopupPosition.CenterTop), PopupPosition.CenterTop);
            return Task.CompletedTask;
        }

        /// <summary>Shows the meeting's connection (QR code, server, meeting id, PIN) above the QR button.</summary>
        Task OpenQrCodeList()
        {
            menuQr.ShowAtPoint(GetPoint(qrButton, PopupPosition.CenterTop), PopupPosition.CenterTop);
            return Task.CompletedTask;
        }

        /// <summary>
        /// A tapped element becomes the selected one and opens its tools menu over it (LayerWindow.ElementGestures's tap
        /// handler belongs to another version).
        /// </summary>
        void PageElements_ElementTap(object sender, TapItemEventArgs e)
        {
            if (!(e.Element?.DataContext is InkPageElement element) || element.IsDisposed) return;
            SelectedPageElement = element;
            element.IsSelected = true;
            OpenMenuElementTools(e.Element, GetPoint(e.Element, PopupPosition.CenterMiddle));
        }

        /// <summary>Removes the selected element from the current page and tells the meeting.</summary>
        Task DeleteElement()
        {
            InkPageElement element = SelectedPageElement;
            if (element == null) return Task.CompletedTask;
            CloseAllMenu();
            SelectedPageElement = null;
            RemoveStatePageElement(CurrentWhiteboardPageKey, element.Key);
            if (IsWhiteboard)
                Messenger.Default.Notify("AppDeleteElementFromPage", CurrentWhiteboardPageKey, element.Key);
            return Task.CompletedTask;
        }

        internal void ShowMessageBox(string message) => MessageBox.Show(this, message, Title);
    }
}
