/*
 * Sends a text command over a named pipe and manages single-instance windows, all on the WPF
 * dispatcher. The pipe sender races a blocking connect against a one-second delay, writes one
 * line, and logs any failure instead of throwing. The window helpers look up the first open window
 * of type T in the application's Windows collection. They either bring it forward, close it
 * (toggle), or create one through InternalOpenWindow.
 */
#region Usings

using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Mime;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using DravoVo.Utils;
using Application = System.Windows.Application;
using ExchangeSettings = DravoVo.Properties.Settings;

#endregion

namespace DravoVo
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application, INotifyPropertyChanged
    {
        #region Methods

        /// <summary>
        /// Exceptions, including the connect timeout, are caught and logged here, so callers
        /// awaiting this task never see a failure.
        /// </summary>
        private async Task PasteTextToRDPWindow(string serverName, string pipeName, string command)
        {
            try
            {
                using (NamedPipeClientStream namedPipeClient = new NamedPipeClientStream(serverName, pipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
                {
                    // Connect() without a timeout blocks until the server accepts, so it runs on
                    // the thread pool where it can be raced against a delay.
                    Task connectTask = Task.Run(() => namedPipeClient.Connect());

                    using (CancellationTokenSource connectTimeoutCancellationTokenSource = new CancellationTokenSource())
                    {
                        Task connectTimeoutTask = Task.Delay(TimeSpan.FromSeconds(1), connectTimeoutCancellationTokenSource.Token);

                        // Example: if the server has not accepted within one second, the delay
                        // wins, TimeoutException is thrown and the catch logs it.
                        Task firstTask = await Task.WhenAny(connectTask, connectTimeoutTask);

                        if (firstTask == connectTask)
                        {
                            connectTimeoutCancellationTokenSource.Cancel();
                            // Awaiting the finished connect task rethrows any connect error into
                            // the catch below.
                            await connectTask;
                        }
                        else
                        {
                            throw new TimeoutException();
                        }
                    }

                    StreamWriter streamWriter = new StreamWriter(namedPipeClient);
                    // WriteLineAsync appends its own line terminator, so the command is followed
                    // by two newlines.
                    await streamWriter.WriteLineAsync(command + Environment.NewLine);
                    // Flushing pushes the buffered text into the pipe before the using block
                    // disposes the client.
                    streamWriter.Flush();
                }
            }
            catch (Exception ex)
            {
                ILogger Logger = ServiceLocator.Default.Resolve<ILogger>();
                // If the locator yields no logger, the error is dropped.
                Logger?.Error(ex);
            }
        }

        public async Task<T> OpenWindowAsync<T>(MenuItem menuItem, DispatcherPriority priority = DispatcherPriority.Normal) where T : Window
        {
            T window = null;
            // The lambda runs on the UI thread, which owns the Windows collection. The window is
            // assigned inside it and read only after the await completes.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // When several windows of type T are open, only the first one found is used.
                window = Windows.Cast<Window>().Where(win => win is T).Select(win => (T)win).FirstOrDefault();
                if (window != null)
                {
                    window.TryActivate();
                    window.TryFocus();
                    return;
                }
                window = InternalOpenWindow<T>(menuItem);
            }, priority);
            return window;
        }

        private RoutedEventHandler CreateItemCheckedHandler<T>(MenuItem menuItem) where T : Window
        {
            return (sender, e) =>
            {
                // With a null menu item the handler does nothing.
                if (menuItem != null)
                {
                    menuItem.Checked = true;
                    return;
                }
            };
        }

        private void ToggleWindow<T>(MenuItem menuItem) where T : Window
        {
            // Invoke is synchronous, so the caller waits until the close or open finishes.
            Application.Current.Dispatcher.Invoke(() =>
            {
                T window = Windows.Cast<Window>().Where(win => win is T).Select(win => (T)win).FirstOrDefault();
                if (window != null)
                {
                    try
                    {
                        // Any exception from Close is swallowed, and the call returns without
                        // opening a new window.
                        window.Close();
                    }
                    catch
                    {
                    }
                    return;
                }
                InternalOpenWindow<T>(menuItem);
            });
        }

        #endregion
    }
}
