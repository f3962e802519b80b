using CefSharp;
#if OTHER_VERSION // the browser control (CefSharp.Wpf), which nothing here uses (README)
using CefSharp.Wpf;
#endif
using Gma.QrCodeNet.Encoding.Windows.Render;
using DravoVo.Utils;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DravoVo
{
    /// <summary>
    /// Interaction logic for Launcher.xaml
    /// </summary>
    public partial class LauncherWindow : BaseWindow
    {
        #region Variables

        /// <summary>
        /// Quick access to the app object
        /// </summary>
        private App app => (App)App.Current;
        #endregion Variables


        #region Events
        /// <summary>
        /// Open the settings window on the page given by the tag
        /// </summary>
        private async void Launcher_Click(object sender, RoutedEventArgs e)
        {
            // Each handler assumes the sender is a FrameworkElement; any other sender fails at the
            // cast check before the finally block can run.
            var element = sender as FrameworkElement;

            try
            {
                // Turning off hit testing makes the button ignore further presses until the
                // finally block restores it, so a double press starts the action only once.
                element.IsHitTestVisible = false;

                await Task.Delay(500); // Let user see animation
                // The window may have started closing during the delay, so nothing is opened or
                // started after that.
                if (isClosing) return;

                var wnd = await App.Current.OpenWindowAsync<SettingWindow>(null, DispatcherPriority.Input); // Always open on top
                // A missing tag leaves the settings window on its current page; a tag that does
                // not convert goes to page 0.
                if (wnd != null && element.Tag != null)
                    wnd.GotoPage(Converter.ToInteger(element.Tag, 0, null));
            }
            catch { }
            finally
            {
                // Runs on every path, including the early return and swallowed exceptions, so the
                // button never stays dead.
                element.IsHitTestVisible = true;
            }
        }

        /// <summary>
        /// Show the contributors window
        /// </summary>
        private async void Contributors_Click(object sender, RoutedEventArgs e)
        {
            var element = sender as FrameworkElement;

            try
            {
                element.IsHitTestVisible = false;

                await Task.Delay(500); // Let user see animation
                if (isClosing) return;

                var wnd = new ContributorsAppWindow();
                wnd.Show();
            }
            catch { }
            finally
            {
                element.IsHitTestVisible = true;
            }
        }

        private async void Btn_Click(object sender, RoutedEventArgs e)
        {
            var element = sender as FrameworkElement;

            try
            {
                element.IsHitTestVisible = false;
                await Task.Delay(500); // Let user see animation
                if (isClosing) return;

                // Starts the Windows Bluetooth file transfer wizard.
                Process.Start("fsquirt.exe");
            }
            catch { }
            finally
            {
                element.IsHitTestVisible = true;
            }
        }
        
        /// <summary>
        /// Toggle OBS Screencast
        /// </summary>
        private async void ToggleObs_Click(object sender, RoutedEventArgs e)
        {
            var element = sender as FrameworkElement;

            try
            {
                element.IsHitTestVisible = false;
                await Task.Delay(500); // Let user see animation
                if (isClosing) return;

                // The button stays disabled until the toggle finishes, so a second press cannot
                // overlap it.
                await app.ToggleScreencastMode();
            }
            catch { }
            finally
            {
                element.IsHitTestVisible = true;
            }
        }
        #endregion
    }
}
