/*
 * Click handlers for the layer window's user list and element menu. Each one turns off hit testing
 * on the clicked control, waits briefly, acts, and turns hit testing back on in a finally block,
 * so further clicks are ignored while it runs. One sends a write-permission change for the
 * selected users through Messenger. The others either open the element tools popup at the button's
 * icon or reset the element's display flags.
 */
#region | Imports |

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using DravoVo.Utils;

#endregion

namespace DravoVo
{
    public partial class LayerWindow : BaseWindow
    {
        private async void ReloadEWS_Click(object sender, RoutedEventArgs e)
        {
            FrameworkElement element = sender as FrameworkElement;

            try
            {
                element.IsHitTestVisible = false;

                await Task.Delay (250);

                IEnumerable<MeetingUser> selectedUsers = this.listUsers.SelectedItems.Cast<MeetingUser>();
                List<string> userIds = selectedUsers.Select(user => user.UserUniqueId).ToList();
                // canWrite is true when any selected user is not a writer, so a mixed selection
                // grants writing to everyone. For example, one writer plus one non-writer gives
                // true, and two writers give false.
                bool canWrite = selectedUsers.Any(user => !user.IsWriter);

                // Receivers get the id list and the flag packed in an object array under this
                // string key.
                Messenger.Default.Notify("AppSetUserCanWrite", new object[] { userIds, canWrite });
            }
            finally
            {
                element.IsHitTestVisible = true;
            }
        }
        private async void OpenMenuElement_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            button.IsHitTestVisible = false;

            try
            {
                Path path = ((Button)sender).FindRecursiveChild<Path>(null, 1000, false);

                path.Bounce(0.6);

                InkPageElement pageElement = ((Button)sender).DataContext as InkPageElement;

                await Task.Delay(250);

                // The element may have been disposed during the delay, so it is checked after the
                // await.
                if (pageElement == null || pageElement.IsDisposed) return;

                ListBoxItem parrent = ((Button)sender).FindRecursiveParent<ListBoxItem>(null, 1000, false);

                // The popup is anchored at the icon's centre, measured in toolsContainer
                // coordinates.
                Point cp2 = path.GetBounds(this.toolsContainer).Center();
                OpenMenuElementTools(parrent, cp2, PopupPosition.CenterMiddle);
            }
            finally
            {
                button.IsHitTestVisible = true;
            }
        }

        private async void ChooseElement_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            button.IsHitTestVisible = false;

            try
            {
                InkPageElement pageElement = button.DataContext as InkPageElement;

                await Task.Delay(500);

                // The null check comes after the delay, so a button with no element still stays
                // disabled for the full wait.
                if (pageElement == null) return;

                if (pageElement.IsDisposed)
                    return;

                this.CloseAllMenu();

                // These three flags are cleared only after all menus are closed.
                pageElement.InFullscreen = false;
                pageElement.Browsable = false;
                pageElement.Editable = false;
            } finally
            {
                button.IsHitTestVisible = true;
            }
        }
    }
}
