/*
 * Click handlers for the meeting lockout menu buttons in the layer window. Each handler turns off
 * hit testing on the clicked element, waits briefly, does its work, and turns hit testing back on
 * in a finally block. One handler opens a new white page. Another flips writer mode for every
 * client and broadcasts the change with the current user ids. The third broadcasts a disconnect
 * for the users selected in the list.
 */
using Artefact.Animation;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Ink;
using DravoVo.Utils;
using Brush = System.Windows.Media.Brush;
using Size = System.Windows.Size;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Artefact;
using ZXing;
using System.Windows.Media.Animation;
using Brushes = System.Windows.Media.Brushes;
using System.Windows.Controls.Primitives;
using System.Windows.Interactivity;
using System.Windows.Threading;
using Debugger = System.Diagnostics.Debugger;
using System.Xml.Serialization;
using Remago.SOLRITRA.EWS;
using System.Diagnostics.Eventing.Reader;

namespace DravoVo
{
    public partial class LayerWindow : BaseWindow
    {
        private async void btnMeetingLockoutOpenMenu_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var btn = sender as FrameworkElement;
            try
            {
                btn.IsHitTestVisible = false;
                // If the window starts closing during the delay, the handler returns without
                // opening a page, and the finally block still restores hit testing.
                await Task.Delay(500);

                if (isClosing)
                    return;

                // The open is started before the menu lookup, so the page begins opening while the
                // menu is handled, and it is awaited in both branches.
                var openTask = OpenPageAsync(GenerateNewWhitePageName(), true);
                var menu = btn.FindRecursiveParentByName<PopupMenu>("menuPages", 1000, false);
                if (menu != null)
                {
                    // The pages menu is shown here, and the list is scrolled to the bottom only
                    // after the open task completes.
                    menuPages.AutoAlphaCollapsedTo(1);
                    await openTask;
                    listPages.ScrollToBottom();
                }
                else
                {
                    await openTask;
                }
            }
            finally
            {
                btn.IsHitTestVisible = true;
            }
        }
        private async void btnMeetingLockoutSetPermissions_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var btn = sender as FrameworkElement;
            try
            {
                btn.IsHitTestVisible = false;
                await Task.Delay(250);

                // The notification below carries the value just toggled, so it announces the new
                // mode.
                ClientMeetingManager.Default.AllClientsInWriterMode = !ClientMeetingManager.Default.AllClientsInWriterMode;

                // ToList takes a snapshot of the users' ids at the moment of the toggle.
                var users = ClientMeetingManager.Default.Users.Select(a => a.UserUniqueId).ToList();

                Messenger.Default.Notify("AppSetUserCanWrite", users, ClientMeetingManager.Default.AllClientsInWriterMode);
            }
            catch { }
            finally
            {
                btn.IsHitTestVisible = true;
            }
        }
        private async void btnMeetingLockoutDisconnectUser_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var btn = sender as FrameworkElement;
            try
            {
                btn.IsHitTestVisible = false;
                await Task.Delay(250);

                // An empty selection still sends a notification, with an empty list.
                var users = listUsers.SelectedItems.Cast<MeetingUser>().Select(a => a.UserUniqueId).ToList();
                Messenger.Default.Notify("AppDisconnectUser", users);
            }
            catch { }
            finally
            {
                btn.IsHitTestVisible = true;
            }
        }
    }
}
