using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using DravoVo.Utils;

namespace DravoVo
{
    public partial class LayerWindow : BaseWindow
    {
#if OTHER_VERSION // rests on CheckCanAddNewBrowserToCurrentPage, which stays out (InkPageElement.OriginalLink exists nowhere) (README)
        /// <summary>
        /// Keeps hit testing off on the clicked button while the element is being added, so
        /// repeated clicks cannot start a second add, and restores it in the finally block.
        /// </summary>
        private async void OpenBrowser_Click(object sender, RoutedEventArgs e)
        {
            var fe = sender as FrameworkElement;
            try
            {
                fe.IsHitTestVisible = false;

                // Waits 250 ms before acting, so the window may have started closing meanwhile;
                // the isClosing check below stops the add in that case.
                await Task.Delay(250);

                if (this.isClosing)
                {
                    return;
                }

                if (CheckCanAddNewElementToCurrentPage() && CheckCanAddNewBrowserToCurrentPage())
                {
                    CloseAllMenu();

                    var inkPageElement = CreateNewPageElement("mp_browser.url", null, 30u);

                    // Declared as null first so the lambda can refer to itself and unsubscribe,
                    // making the handler run only once for this element.
                    EventHandler<ListBoxItem> contentCreated = null;
                    contentCreated = (sx, listBoxItem) =>
                    {
                        inkPageElement.ContentCreated -= contentCreated;

                        // Bounds are relative to drawContainer. The menu anchors at the horizontal
                        // centre, 10 units below the bottom: bounds from x 100 to 300 with bottom
                        // 200 give the point (200, 210).
                        var rect = listBoxItem.GetBounds(this.drawContainer);

                        OpenMenuElementTools(listBoxItem, new Point(rect.Center().X, rect.Bottom + 10), PopupPosition.CenterBottom);
                    };
                    // Subscribes before SetDataAsync so a ContentCreated raised while the data is
                    // being set still reaches the handler.
                    inkPageElement.ContentCreated += contentCreated;

                    WhiteboardState = WhiteboardState.ElementsMove;

                    SelectedPageElement = inkPageElement;

                    var contentData = System.Text.Encoding.UTF8.GetBytes(ApplicationManager.Default.BrowserDefaultUrl);

                    // Sends the default browser URL as UTF-8 bytes.
                    await inkPageElement.SetDataAsync(contentData, null);
                }
            }
            catch
            {
            }
            finally
            {
                fe.IsHitTestVisible = true;
            }
        }
#endif

        private async void OpenMarker_Click(object sender, RoutedEventArgs e)
        {
            var fe = sender as FrameworkElement;
            try
            {
                fe.IsHitTestVisible = false;

                await Task.Delay(250);

                if (this.isClosing)
                {
                    return;
                }

                if (CheckCanAddNewElementToCurrentPage())
                {
                    CloseAllMenu();

                    var inkPageElement = CreateNewPageElement("mp_note.marker", null, 30u);

                    EventHandler<ListBoxItem> contentCreated = null;
                    contentCreated = (sx, listBoxItem) =>
                    {
                        inkPageElement.ContentCreated -= contentCreated;

                        var rect = listBoxItem.GetBounds(this.drawContainer);

                        OpenMenuElementTools(listBoxItem, new Point(rect.Center().X, rect.Bottom + 10), PopupPosition.CenterBottom);
                    };
                    inkPageElement.ContentCreated += contentCreated;

                    WhiteboardState = WhiteboardState.ElementsMove;

                    SelectedPageElement = inkPageElement;

                    // Sends the text "600;600" as UTF-8 bytes.
                    var contentData = System.Text.Encoding.UTF8.GetBytes($"600;600");

                    await inkPageElement.SetDataAsync(contentData, null);
                }
            }
            catch
            {
            }
            finally
            {
                fe.IsHitTestVisible = true;
            }
        }

#if OTHER_VERSION // rests on CheckCanAddNewBrowserToCurrentPage, which stays out (InkPageElement.OriginalLink exists nowhere) (README)
        /// <summary>
        /// This handler has no catch, so an exception leaves the async void method after the
        /// finally block re-enables the button.
        /// </summary>
        private async void OpenNote_Click(object sender, RoutedEventArgs e)
        {
            var fe = sender as FrameworkElement;
            try
            {
                fe.IsHitTestVisible = false;

                if (CheckCanAddNewElementToCurrentPage() && CheckCanAddNewBrowserToCurrentPage())
                {
                    while (this.isClosing)
                    {
                        await Task.Delay(250);
                    }

                    CloseAllMenu();

                    var inkPageElement = CreateNewPageElement("mp_note.txt", null, 30u);

                    EventHandler<ListBoxItem> contentCreated = null;
                    contentCreated = (sx, listBoxItem) =>
                    {
                        inkPageElement.ContentCreated -= contentCreated;

                        var rect = listBoxItem.GetBounds(this.drawContainer);

                        OpenMenuElementTools(listBoxItem, new Point(rect.Center().X, rect.Bottom + 10), PopupPosition.CenterBottom);
                    };
                    inkPageElement.ContentCreated += contentCreated;

                    WhiteboardState = WhiteboardState.ElementsMove;

                    SelectedPageElement = inkPageElement;

                    var contentData = System.Text.Encoding.UTF8.GetBytes($"600;600");

                    await inkPageElement.SetDataAsync(contentData, null);
                }
            }
            finally
            {
                fe.IsHitTestVisible = true;
            }
        }
#endif
    }
}
