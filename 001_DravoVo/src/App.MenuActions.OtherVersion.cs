/*
 * Menu actions of the application: joining a meeting, toggling the snipping window, starting the
 * external client for a planned meeting's online link, publishing commands, opening the touch
 * keyboard, sending feedback and cleaning up on exit. The meeting launcher builds a process start
 * from registry lookups and the meeting's provider, logs each step, and logs rather than rethrows
 * any failure.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using DravoVo.Utils;

namespace DravoVo
{
    public partial class App : System.Windows.Application, System.ComponentModel.INotifyPropertyChanged
    {
        private async Task ConnectToMeeting()
        {
            // Only when this app is running the server and the current meeting is local does it
            // connect straight to that server; otherwise the user picks a meeting in the connect
            // window.
            if (ServerMeetingManager.Default.IsStarted && ApplicationManager.Default.CurrentMeeting.IsLocal)
            {
                await ClientMeetingManager.Default.TryConnectToLocalServer(true).ConfigureAwait(false);
            }
            else
            {
                await this.OpenWindowAsync<ConnectToMeetingWindow>(null, DispatcherPriority.Input).ConfigureAwait(false);
            }
        }

        private async Task SnipAsync()
        {
            // A toggle, so a second call closes an open snipping window instead of opening
            // another.
            await this.ToggleWindow<SnippingWindow>(dispatcherPriority: DispatcherPriority.Input).ConfigureAwait(false);
        }

        private void enterMeeting(PlannedMeeting plannedMeeting)
        {
            if (plannedMeeting == null) return;

            var url = plannedMeeting.JoinOnlineMeetingUrl;

            if (string.IsNullOrEmpty(url)) return;

            try
            {
                string app = null;
                string cnxClientLocation;
                var provider = plannedMeeting.MeetingProvider;

                if (provider == MeetingProvider.ConX)
                {
                    ServiceLocator.Default.Resolve<ILogger>()?.Trace("ConnectX url found");
                    // GetValue(null) below reads the key's default value, the registered open
                    // command line.
                    var rk = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"infocus-121\shell\open\command");
                    cnxClientLocation = string.Empty;

                    if (rk != null)
                    {
                        cnxClientLocation = rk.GetValue(null).ToString().Replace("\"", "");
                        // Quotes are stripped, text is cut just after the last ".exe", and the
                        // path is re-quoted with a trailing space; e.g. "C:\a\b.exe" "%1" becomes
                        // "C:\a\b.exe" followed by a space.
                        cnxClientLocation = "\"" + cnxClientLocation.Substring(0, cnxClientLocation.LastIndexOf(".exe") + 4) + "\" ";
                        ServiceLocator.Default.Resolve<ILogger>()?.Trace(cnxClientLocation);
                    }
                    // With no registered handler, app stays empty.
                    app = rk != null ? cnxClientLocation : "";
                }
                else if (provider == MeetingProvider.Skype)
                {
                    ServiceLocator.Default.Resolve<ILogger>()?.Trace("Skype url found");
                    var appPath = @"Software\Microsoft\Windows\CurrentVersion\App Paths\Lync.exe";
                    var key = Registry.LocalMachine.OpenSubKey(appPath);

                    // The "conf:sip:" prefix is added only when the client is registered under
                    // LocalMachine App Paths; otherwise the bare URL is started.
                    app = key != null ? "conf:sip:" : "";
                }

                // For the ConX provider this combined string is only logged; the process is
                // started from app and the URL below.
                var url2 = $"{app}{url}";
                ServiceLocator.Default.Resolve<ILogger>()?.Trace(url2);

                System.Diagnostics.ProcessStartInfo startInfo;

                if (plannedMeeting.MeetingProvider == MeetingProvider.ConX)
                {
                    startInfo = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = app,
                        Arguments = "\"" + plannedMeeting.JoinOnlineMeetingUrl.Replace("\"", "") + "\"",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        CreateNoWindow = false
                    };
                }
                else
                {
                    // Relative, file and UNC targets are refused before anything is started from
                    // the meeting text.
                    if (!Uri.TryCreate(url2, UriKind.Absolute, out var meetingUri) || meetingUri.IsFile || meetingUri.IsUnc)
                    {
                        ServiceLocator.Default.Resolve<ILogger>()?.Trace("Meeting url is not an absolute link");
                        return;
                    }

                    startInfo = new System.Diagnostics.ProcessStartInfo(url2);
                }

                // Set after either branch, so both launch paths ask for a maximized window.
                startInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Maximized;
                System.Diagnostics.Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
            }
        }

        private void executeCommand(string command)
        {
            // Not awaited: the caller returns at once and the message is published later on the UI
            // thread.
            Current.Dispatcher.InvokeAsync(() =>
            {
                ((Messenger)Messenger.Default).Publish(new ExecuteCommandMessage()
                {
                    Command = command
                });
            });
        }

        private Task OpenTabTipAsync()
        {
            // Runs on a thread-pool thread, so the UI thread is not blocked while the keyboard
            // opens.
            return Task.Run(() => TabTip.Open());
        }

        public void Cleanup()
        {
            // Invoke is synchronous, so all subscriptions are cleared before any layer window is
            // closed.
            Current.Dispatcher.Invoke(() => ((Messenger)Messenger.Default).Clear());

            // ToList takes a snapshot, because closing a window removes it from Current.Windows
            // during the loop.
            foreach (var layerWindow in Current.Windows.Cast<Window>().Where(win => win is LayerWindow).Select(win => (LayerWindow)win).ToList())
            {
                layerWindow.Close();
            }

            MarkerManager.Default.Dispose();
        }

        private void SendFeedback()
        {
            // Each call creates and shows a new window; earlier ones are not reused.
            var feedbackScreenshotWindow = new FeedbackScreenshotWindow();
            feedbackScreenshotWindow.Show();
        }
    }
}
