/*
 * Handles three launcher-window actions: opening the shell's window switcher, editing a launcher
 * item, and ending the current meeting. Each handler turns off hit testing on the clicked element,
 * waits half a second, stops if the window is closing, and turns hit testing back on in finally,
 * so clicks during the wait are ignored. An edit replaces the original item in
 * LauncherManager.Default.Items only when the editor reports success.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DravoVo.Utils;

namespace DravoVo
{
    /// <summary>
    /// Interaction logic for LauncherWindow.xaml
    /// </summary>
    public partial class LauncherWindow : BaseWindow
    {

        private async void Tool_Contact(object sender, RoutedEventArgs e)
        {
            FrameworkElement obj = sender as FrameworkElement;
            try
            {
                obj.IsHitTestVisible = false;

                await Task.Delay(500);
                // The loop returns on its first pass, so it acts as an if: when closing began
                // during the delay, nothing opens.
                while (isClosing)
                    return;

                // Creates the Shell.Application COM object from its ProgID and calls
                // WindowSwitcher through late binding; the empty catch swallows any failure.
                Type t = Type.GetTypeFromProgID("Shell.Application");
                object o = Activator.CreateInstance(t);
                t.InvokeMember("WindowSwitcher", System.Reflection.BindingFlags.InvokeMethod, null, o, null);
            }
            catch { }
            finally
            { obj.IsHitTestVisible = true; }
        }

        //*********************************//
        //********** Editing Items ********//
        //*********************************//

        private async void EditLauncherItem(object sender, MouseButtonEventArgs ex)
        {
            // Freeze the underlying UIElement
            FrameworkElement fe = sender as FrameworkElement;
            try
            {
                fe.IsHitTestVisible = false;

                await Task.Delay(500);
                while (isClosing)
                    return;

                LauncherItem data = fe.DataContext as LauncherItem;
                if (data != null)
                {
                    Messenger.Default.Notify("AppCloseAllToolsWindow");

                    LauncherItemWindow itemWindow = new LauncherItemWindow(data);
                    // Show is non-modal, so this method runs on to finally at once and the edit
                    // result is handled later in the Closed handler.
                    itemWindow.Owner = this;
                    // Disable the owner window
                    itemWindow.DisableOwer();

                    itemWindow.Show();

                    itemWindow.Closed += delegate (object sx2, EventArgs ex2)
                    {
                        if (!itemWindow.Result)
                            return;

                        LauncherItem item = itemWindow.DataContext as LauncherItem;
                        // Remove returns false when data is no longer in the list; then the edited
                        // item is not added either, so the edit is dropped.
                        if (item != null && LauncherManager.Default.Items.Remove(data))
                        {
                            LauncherManager.Default.Items.Add(item);
                            MakeItemVisible(item);
                            return;
                        }
                    };
                }
            }
            catch { }
            finally
            {
                fe.IsHitTestVisible = true;
            }
        }

        private async void EndMeeting(object sender, MouseButtonEventArgs ex)
        {
            // Freeze the underlying UIElement
            FrameworkElement fe = sender as FrameworkElement;
            try
            {
                fe.IsHitTestVisible = false;

                await Task.Delay(500);
                while (isClosing)
                    return;

                Messenger.Default.Notify("AppCloseAllToolsWindow");

                EndMeetingWindow itemWindow = new EndMeetingWindow();
                itemWindow.Owner = this;

                // While the end-meeting dialog is visible, closing this window asks the dialog to
                // close itself first.
                CancelEventHandler closingHandler = new CancelEventHandler(delegate (object sx2, CancelEventArgs ex2)
                {
                    while (itemWindow.IsVisible)
                    {
                        itemWindow.TryClose();
                        return;
                    }
                });
                Closing += closingHandler;

                // ShowDialog blocks until the dialog closes; a null Result means no choice was
                // made, and the meeting stays open.
                itemWindow.ShowDialog();

                if (itemWindow.Result.HasValue)
                {
                    ApplicationManager.Default.CurrentMeeting.CreateRecap = itemWindow.Result;
                    await Messenger.Default.NotifyAsync("AppCloseCurrentMeeting");
                }

                Closing -= closingHandler;
            }
            catch { }
            finally
            { fe.IsHitTestVisible = true; }
        }
    }
}
