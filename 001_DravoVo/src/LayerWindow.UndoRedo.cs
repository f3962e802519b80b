/*
 * Handles three toolbar clicks on the layer window. Undo and redo pass straight to the ink canvas.
 * The return button opens a modal end-meeting dialog and, if the dialog produces a result, stores
 * it on the current meeting and sends a notification to close that meeting. Each handler turns off
 * hit testing on the clicked element and turns it back on in a finally block, so further clicks
 * are ignored during the short delay. Any exception is swallowed.
 */
using DravoVo.Utils;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Resources;
using Image = System.Windows.Controls.Image;
using Matrix = System.Windows.Media.Matrix;
using Point = System.Windows.Point;
using Clipboard = System.Windows.Clipboard;
using System.Windows.Media.Animation;
using System.Windows.Ink;

namespace DravoVo
{
    /// <summary>
    /// LayerWindow.xaml 的交互逻辑
    /// </summary>
    public partial class LayerWindow : BaseWindow
    {
        /// <summary>
        /// Hit testing stays off for at least 150 ms after the undo call, so a rapid burst of
        /// clicks produces one undo per window.
        /// </summary>
        private async void OnUndoButtonClick(object sender, RoutedEventArgs e)
        {
            var item = sender as FrameworkElement;
            try
            {
                item.IsHitTestVisible = false;
                inkCanvas.Undo();
                await Task.Delay(150);
            }
            catch
            {
            }
            finally
            {
                item.IsHitTestVisible = true;
            }
        }
        /// <summary>
        /// Works the same way as the undo handler, but calls redo.
        /// </summary>
        private async void OnRedoButtonClick(object sender, RoutedEventArgs e)
        {
            var item = sender as FrameworkElement;
            try
            {
                item.IsHitTestVisible = false;
                inkCanvas.Redo();
                await Task.Delay(150);
            }
            catch
            {
            }
            finally
            {
                item.IsHitTestVisible = true;
            }
        }
        private async void OnReturnButtonClick(object sender, RoutedEventArgs e)
        {

            var item = sender as FrameworkElement;
            try
            {
                item.IsHitTestVisible = false;
                // The 500 ms pause gives the window time to start closing; in that case the
                // handler stops here, and the finally block still re-enables the button.
                await Task.Delay(500);
                if (this.isClosing)
                {
                    return;
                }
                Messenger.Default.Notify("AppCloseAllToolsWindow");
                if (IsWhiteboard)
                {
                    // Only for whiteboards, the current page preview is refreshed before the
                    // dialog opens.
                    this.UpdateCurrentPagePreview(true);
                }
                var itemWindow = new EndMeetingWindow() { Owner = this };
                // If this window closes while the dialog is open, the dialog is closed too, so
                // ShowDialog returns.
                CancelEventHandler onClosing = (sx, ex) =>
                {
                    if (itemWindow.IsVisible)
                    {
                        itemWindow.TryClose();
                    }
                };
                this.Closing += onClosing;
                itemWindow.ShowDialog();
                var result = itemWindow.Result;
                // A null result leaves the meeting untouched. A value is stored as CreateRecap,
                // and the close-meeting notification is awaited before the closing handler is
                // detached.
                if (result.HasValue)
                {
                    ApplicationManager.Default.CurrentMeeting.CreateRecap = itemWindow.Result;
                    await Messenger.Default.NotifyAsync("AppCloseCurrentMeeting");
                }
                this.Closing -= onClosing;
            }
            catch
            {
            }
            finally
            {
                item.IsHitTestVisible = true;
            }
        }
    }
}
