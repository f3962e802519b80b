using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DravoVo.Utils;
using ZXing;
using ZXing.Common;

namespace DravoVo
{
    /// <summary>
    /// Interaction logic for ConnectToMeetingWindow.xaml
    /// </summary>
    public partial class ConnectToMeetingWindow : BaseWindow
    {
        /// <summary>
        /// Handles Stop during a scan: cancels it and resets lastFindIndex, so the next search
        /// starts again from host 0.
        /// </summary>
        private async void StopFindButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            try
            {
                button.IsHitTestVisible = false;
                // The 500 ms wait keeps repeated clicks from piling up while the button ignores
                // hit tests; the window may close meanwhile, hence the isClosing check.
                await Task.Delay(500);
                if (isClosing)
                    return;

                findCTS?.TryCancel();
                findCTS?.Dispose();
                // Without this reset the next search would continue after the last hub found
                // instead of from the start.
                lastFindIndex = 0;

                StopFindButton.Visibility = Visibility.Collapsed;
                FindButton.Visibility = Visibility.Visible;
            }
            catch
            {
                // ignored
            }
            finally
            {
                button.IsHitTestVisible = true;
            }
        }

#if OTHER_VERSION // repeats of the fields in ConnectToMeetingWindow.xaml.cs
        private CancellationTokenSource findCTS;
        private int lastFindIndex = 0;
#endif
        /// <summary>
        /// Scans hosts lastFindIndex..255 of the local /24 subnet on port 8033 and stops at the
        /// first hub that answers.
        /// </summary>
        private async void FindButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            try
            {
                button.IsHitTestVisible = false;
                await Task.Delay(500);
                if (isClosing)
                    return;

                findCTS?.TryCancel();
                findCTS?.Dispose();

                findCTS = new CancellationTokenSource();
                var cancel = findCTS.Token;

                StopFindButton.Visibility = Visibility.Visible;
                FindButton.Visibility = Visibility.Collapsed;

                FindProgress.Text = $"{LanguageDictionary.Default.GetValue("GlobalSearching")}...";

                // ResetFindControls runs when a Stop or a newer search cancels this token.
                cancel.Register(ResetFindControls);
                // Captured on the UI thread so the worker can post progress and results back to
                // it.
                var context = SynchronizationContext.Current;

                var result = await Task.Run(() =>
                {
                    try
                    {
                        string ip = StringExtensions.LeftToLast(NetworkUtils.GetLocalIp(), ".", true, StringComparison.OrdinalIgnoreCase);
                        int index = NetworkUtils.FindHub(ip, lastFindIndex, 8033, perc => context?.Post(_ =>
                        {
                            if (!cancel.IsCancellationRequested)
                                FindProgress.Text =
                                    $"{LanguageDictionary.Default.GetValue("GlobalSearching")}... {perc}%";
                        }, null), cancel);

                        if (index < 0)
                        {
                            // A search that reached the last host wraps the next one back to 0; a
                            // cancelled one resumes where it was.
                            if (!cancel.IsCancellationRequested)
                                lastFindIndex = 0;
                            return false;
                        }

                        var currIP = ip + index.ToString();
                        context?.Post(_ =>
                        {
                            if (cancel.IsCancellationRequested)
                                return;
                            ServerUrl.Text = "http://" + currIP + ":8033";
                            FindProgress.Text = "";
                            PIN.SetPassword("");
                            PIN.Focus();
                        }, null);

                        // The next search resumes after this hub, e.g. a hub at .20 makes
                        // it start at .21.
                        lastFindIndex = index + 1;
                        return true;
                    }
                    catch
                    {
                        // ignored
                    }

                    return false;
                }, cancel);

                // A cancelled search returns without touching the buttons here, but the finally
                // block still resets them.
                if (cancel.IsCancellationRequested)
                    return;

                StopFindButton.Visibility = Visibility.Collapsed;
                FindButton.Visibility = Visibility.Visible;
                FindProgress.Text = "";

                // The not-found dialog shows only when nothing was found and the scan has wrapped
                // back to 0.
                if (!result && lastFindIndex == 0)
                {
                    PromptDialog.ShowInfo(this,
                        DravoVo.Utils.LanguageDictionary.Default.GetValue("ConnectMeetingUrlNotFound"), null);
                }
            }
            catch
            {
                // ignored
            }
            finally
            {
                StopFindButton.Visibility = Visibility.Collapsed;
                FindButton.Visibility = Visibility.Visible;
                FindProgress.Text = "";

                button.IsHitTestVisible = true;
            }
        }
    }
}
