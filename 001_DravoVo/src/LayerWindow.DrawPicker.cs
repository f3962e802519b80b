/*
 * Handles three toolbar buttons on the layer window. Each handler turns off hit testing on the
 * clicked button, waits 250 ms, and stops if the window is closing. It then sets WhiteboardState
 * from the button's Tag, opens the menuAdd popup above the button, or sends messenger
 * notifications to close tool windows and request the recap dialog.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using DravoVo.Utils;
using System.Windows.Forms;
using System.Windows.Threading;

namespace DravoVo
{
    /// <summary>
    /// Interaction logic for LayerWindow.xaml
    /// </summary>
    public partial class LayerWindow : BaseWindow
    {

        private async void DrawPicker_Callback(object sender, RoutedEventArgs e)
        {
            var button = sender as System.Windows.Controls.Button;

            try
            {
                button.IsHitTestVisible = false;

                await Task.Delay(250);

                if (isClosing)
                    return;

                // The Tag holds the target state, and FullDraw is passed as the fallback value for
                // the conversion.
                WhiteboardState whiteboardState = Converter.ToEnum<WhiteboardState>(button.Tag, WhiteboardState.FullDraw);

                WhiteboardState = whiteboardState;
            }
            catch
            {

            }
            finally
            {
                // This runs on the early return and after exceptions too, so the button becomes
                // clickable again.
                button.IsHitTestVisible = true;
            }
        }

        #region off/on Tools

        private async void MenuAdd_Visible(object sender, RoutedEventArgs e)
        {
            var button = sender as System.Windows.Controls.Button;

            try
            {
                button.IsHitTestVisible = false;

                await Task.Delay(250);

                if (isClosing)
                    return;

                // The popup is anchored 42 units above the button's centre in mainGrid
                // coordinates. For example, a centre of (100, 300) gives (100, 258).
                var cotu = button.GetBounds(mainGrid).Center();

                menuAdd.ShowAtPoint(new Point(cotu.X, cotu.Y - 42), PopupPosition.CenterTop);

                // The handler is declared as null first so the lambda can unsubscribe itself. The
                // button stays disabled until the menu becomes hidden.
                DependencyPropertyChangedEventHandler visibilityChanged = null;
                visibilityChanged =
                    (sx, ex) =>
                    {
                        if (menuAdd.IsVisible == false)
                        {
                            menuAdd.IsVisibleChanged -= visibilityChanged;
                            button.IsHitTestVisible = true;
                        }
                    };

                menuAdd.IsVisibleChanged += visibilityChanged;
            }
            catch
            {
                // There is no finally block because, on success, the visibility handler restores
                // the button.
                button.IsHitTestVisible = true;
            }
        }

        private async void CaptureTools_Callback(object sender, RoutedEventArgs e)
        {
            var button = sender as System.Windows.Controls.Button;

            try
            {
                button.IsHitTestVisible = false;

                await Task.Delay(250);

                if (isClosing)
                    return;

                Messenger.Default.Notify("AppCloseAllToolsWindow");

                // This call is awaited, so the button stays disabled until the notification's task
                // completes.
                await Messenger.Default.NotifyAsync("AppShowRecapDialog", 1);
            }
            catch
            {

            }
            finally
            {
                button.IsHitTestVisible = true;
            }
        }

        #endregion
    }
}
