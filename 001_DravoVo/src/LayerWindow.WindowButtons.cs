/*
 * Click handlers for the window's buttons, all following one pattern: the clicked button stops
 * taking mouse input, a half-second delay passes, and the action is skipped if isClosing was set
 * meanwhile. Otherwise a Messenger notification is sent or a process is started. Exceptions are
 * discarded, and the button is made clickable again on every path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using DravoVo.Utils;
using SWF = System.Windows.Forms;

namespace DravoVo
{
    // Token: 0x020002A6 RID: 678
    public partial class LayerWindow : BaseWindow
    {
        // Token: 0x06000BDE RID: 3038 RVA: 0x00078FE8 File Offset: 0x000771E8
        private async void OpenFileExplorer_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            try
            {
                // Hit testing stays off through the delay and the action, so repeated clicks can't
                // start the same action more than once.
                button.IsHitTestVisible = false;
                await Task.Delay(500);
                // The window may have begun closing during the delay, so this check comes after
                // the await rather than before it.
                if (this.isClosing)
                {
                    return;
                }
                this.CloseAllMenu();
                // Unlike the settings handler, this notification is awaited, so the button stays
                // disabled until the awaited notification completes.
                await Messenger.Default.NotifyAsync("AppShareMeetingOpen", Array.Empty<object>());
            }
            catch
            {
            }
            finally
            {
                // This also runs on the early return, so a click made while closing still leaves
                // the button usable.
                button.IsHitTestVisible = true;
            }
        }

        // Token: 0x06000BE2 RID: 3042 RVA: 0x00079080 File Offset: 0x00077280
        private async void OpenSettingWindow_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            try
            {
                button.IsHitTestVisible = false;
                await Task.Delay(500);
                if (this.isClosing)
                {
                    return;
                }
                Messenger.Default.Notify("LauncherWindowSettingOpen", Array.Empty<object>());
            }
            catch
            {
            }
            finally
            {
                button.IsHitTestVisible = true;
            }
        }

        // Token: 0x06000BE4 RID: 3044 RVA: 0x000790C4 File Offset: 0x000772C4
        private async void OpenSkypeWindow_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            try
            {
                button.IsHitTestVisible = false;
                await Task.Delay(500);
                if (this.isClosing)
                {
                    return;
                }
                Process.Start(new ProcessStartInfo(ApplicationManager.Default.SkypeExeName)
                {
                    WindowStyle = ProcessWindowStyle.Normal
                });
                await this.MoveOnTopAllSkypeWindows();
            }
            catch
            {
            }
            finally
            {
                button.IsHitTestVisible = true;
            }
        }
    }
}
