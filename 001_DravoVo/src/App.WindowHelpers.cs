using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using DrawingRectangle = System.Drawing.Rectangle;
using DravoVo.Utils;
using static DravoVo.Utils.ApplicationManager;
using Exception = System.Exception;
using WpfApplication = System.Windows.Application;
using WinFormsMenuItem = System.Windows.Forms.MenuItem;

namespace DravoVo
{
    public partial class App : WpfApplication, INotifyPropertyChanged
    {
        /// <summary>
        /// Sets the UI Culture.
        /// </summary>
        /// <param name="value"></param>
        private void SetUICulture(CultureInfo value)
        {
            CultureInfo.DefaultThreadCurrentUICulture = value;
            CultureInfo.DefaultThreadCurrentCulture = value;
            CultureInfo.CurrentUICulture = value;
            CultureInfo.CurrentCulture = value;
        }

#if OTHER_VERSION // another version's member, resting on what exists nowhere; nothing calls it (README)
        /// <summary>
        /// Update ultrasonic sending or receiving.
        /// </summary>
        /// <param name="listening"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateUltrasonic(bool listening)
        {
            const string Key1 = "<ULTRASONIC_HOST_KEY>";
            const string Key0 = "<ULTRASONIC_CLIENT_KEY>";

            // Stop ultrasonic, if currently sending.
            if (ultrasonicCTS != null)
            {
                ultrasonicCTS.TryCancel();

                ultrasonicCTS.Dispose();
            }

            // Stop any existing Usonic process.
            Utils.Utils.EndProcessTree("USonic.exe");

            // Receive ultrasonic.
            if (listening)
            {
                // Skip, if not enabled.
                if (!ApplicationManager.Default.UltrasonicListeningEnable)
                {
                    return;
                }

                // Get logger.
                var logger = ServiceLocator.Default.Resolve<ILogger>();

                // Log message.
                if (logger != null)
                {
                    logger.Trace("Ultrasonic Initializing (RECEIVING MODE)");
                }

                string args;
                if (IsClient)
                {
                    args = string.Format("-k:{0}", Key0);
                }
                else
                {
                    args = string.Format("-k:{0}", Key1);
                }

                Task.Factory.StartNew(() =>
                {
                    SendPipeCommandAsync("localhost", "ChangeUSIndex", args);
                }, TaskCreationOptions.LongRunning).Forget(true);
            }
            else if (ApplicationManager.Default.UltrasonicSendingEnable)
            {
                // Current meeting.
                var meeting = App.Current.OutlookManager.Meeting;

                // Skip, if not defined.
                if (meeting == null || !meeting.IsActive || meeting.SharedConnection == null)
                {
                    return;
                }

                // Get logger.
                var logger = ServiceLocator.Default.Resolve<ILogger>();

                // Log message.
                if (logger != null)
                {
                    logger.Trace("Ultrasonic Initializing (SENDING MODE)");
                }

                string decKey = Key1;
                if (IsClient)
                {
                    decKey = Key0;
                }

                // Get the number only.
                string url = meeting.SharedConnection.ServerUrl;
                string hUrl = "";

                if (url.StartsWith("https://"))
                {
                    hUrl = "s" + url.Substring("https://".Length);
                }
                else
                {
                    hUrl = "h" + url.Substring("http://".Length);
                }

                // Result.
                url = meeting.SharedConnection.MeetingId.Replace("-", "") + meeting.SharedConnection.EnvironmentSuffix + hUrl;

                string args = string.Format("-k:{0} -s:{1} -d:1000", decKey, url);

                // Execute separate process.
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        Task.Delay(2000).Wait();
                        SendPipeCommandAsync("localhost", "ChangeUSIndex", args);
                    }
                    catch { }

                }, TaskCreationOptions.LongRunning).Forget(true);
            }
        }
#endif

        private const int PIPE_RETRY_DELAY = 100;
        private const int PIPE_TIMEOUT = 500;
        public static async Task SendPipeCommandAsync(string serverName, string pipeName, string command)
        {
            using (var client = new NamedPipeClientStream(serverName, pipeName, PipeDirection.Out, PipeOptions.None, System.Security.Principal.TokenImpersonationLevel.None))
            {
                while (!client.IsConnected)
                {
                    try
                    {
                        client.Connect(PIPE_TIMEOUT);
                    }
                    catch (TimeoutException)
                    {
                        var info = new ProcessStartInfo();
                        info.FileName = AppDomain.CurrentDomain.BaseDirectory + @"/USonic/USonic.exe";
                        info.CreateNoWindow = true;

                        Process myProcess = Process.Start(info);
                    }
                    catch (IOException e)
                    {
                        if (e.Message != "All pipe instances are busy.") throw;
                    }

                    if (!client.IsConnected) await Task.Delay(PIPE_RETRY_DELAY);
                }

                try
                {
                    using (var streamWriter = new StreamWriter(client, Encoding.Unicode, 1024))
                    {
                        try
                        {
                            await streamWriter.WriteLineAsync(command).ConfigureAwait(false);
                        }
                        catch
                        {

                        }
                        await streamWriter.FlushAsync().ConfigureAwait(false);
                        try
                        {
                            client.WaitForPipeDrain();
                        }
                        catch (IOException)
                        {
                        }
                        catch (InvalidOperationException)
                        {
                        }
                    }
                }
                catch
                {
                }
            }
        }

#if OTHER_VERSION
        private Task ToggleWindow<T>(WinFormsMenuItem menuItem = null, DispatcherPriority priority = DispatcherPriority.Input)
            where T : Window
        {
            return WpfApplication.Current.Dispatcher.InvokeAsync(() =>
                {
                    var window = WpfApplication.Current.MainWindow as MainWindow;

                    if (window.IsLoading == false)
                    {
                        var windowActive = Propellant.ServiceLocator.Current.GetInstance<T>();
                        if (windowActive != null && (windowActive as Window).Visibility == Visibility.Visible && menuItem == null)
                        {
                            CloseWindowAsync<T>();
                        }

                        if (windowActive == null)
                        {
                            InternalOpenWindow<T>(menuItem);
                        }
                        else if ((windowActive as Window).Visibility == Visibility.Hidden && menuItem != null)
                        {
                            (windowActive as Window).TryShow();
                            menuItem.Checked = true;
                        }
                    }
                }, priority).Task;
        }
#endif

        public async Task<T> OpenWindowAsync<T>(WinFormsMenuItem menuItem = null, DispatcherPriority priority = DispatcherPriority.Input)
            where T : Window
        {
            return await WpfApplication.Current.Dispatcher.InvokeAsync(() =>
                {
                    return InternalOpenWindow<T>(menuItem);
                }, priority).Task;
        }

        /// <summary>
        /// Raised when a window that OpenWindowAsync opened is loaded, and when it is unloaded.
        /// </summary>
        public event EventHandler Loaded, Unloaded;

        private T InternalOpenWindow<T>(WinFormsMenuItem menuItem = null)
            where T : Window
        {
            var window = Activator.CreateInstance(typeof(T)) as T;
            var property = this.GetType().GetProperty($"Is{typeof(T).Name.Replace("Window", "Active")}");

            window.Loaded += (sx, ex) =>
            {
                try
                {
                    Debug.WriteLine($"{DateTime.Now}\t" + typeof(T).ToString() + " : Loaded");
                    if (menuItem != null) menuItem.Checked = true;
                    Loaded?.Invoke(this, null);
                }
                catch
                {
                }
            };

            window.Unloaded += (sx, ex) =>
            {
                try
                {
                    Debug.WriteLine($"{DateTime.Now}\t" + typeof(T).ToString() + " : Unloaded");
                    if (menuItem != null) menuItem.Checked = false;
                    Unloaded?.Invoke(this, null);
                }
                catch
                {
                }
            };

            window.TryShow();
            window.TryActivate();
            window.TryFocus();

            if (property != null)
            {
                property.SetValue(this, true);
            }

            return window;
        }

        public async Task<bool> CloseWindowAsync<T>(DispatcherPriority priority = DispatcherPriority.Input, Func<Window, bool> filter = null) 
            where T : Window
        {
            var action = WpfApplication.Current.Dispatcher.InvokeAsync(() =>
            {
                var window = Windows.OfType<T>().FirstOrDefault();
                if (window != null)
                {
                    var property = this.GetType().GetProperty($"Is{typeof(T).Name.Replace("Window", "Active")}");

                    try
                    {
                        window.Close();
                    }
                    catch { }
                    window = null;

                    if (property != null)
                    {
                        property.SetValue(this, false);
                    }
                    return true;
                }

                return false;
            }, priority);
            await action.Task;

            return (bool)action.Result;
        }

        public async Task<bool> IsWindowOpenAsync<T>(DispatcherPriority priority = DispatcherPriority.Input)
            where T : Window
        {
            var action = WpfApplication.Current.Dispatcher.InvokeAsync(() =>
            {
                var window = Windows.OfType<T>().FirstOrDefault();
                return window != null;
            }, priority);
            await action.Task;

            return (bool)action.Result;
        }

        public static Bitmap GetBitmapScreenshot(DrawingRectangle bounds, bool showFeedback = true)
        {
            Bitmap screenshot = null;
            try
            {
                Messenger.Default.Notify("AppScreencaptureStarted");

#if OTHER_VERSION // ThrowScreenshotNotification exists nowhere (README)
                App.Current.ThrowScreenshotNotification();
#endif

                screenshot = SystemUtils.CaptureScreen(bounds.Left, bounds.Top, bounds.Width, bounds.Height);
            }
            finally
            {
                Messenger.Default.Notify("AppScreencaptureEnded");
            }

            if (showFeedback)
            {
                WpfApplication.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                }));
            }

            return screenshot;
        }

        public static Bitmap GetBitmapScreenshot(Screen screen, DrawingRectangle cropRect)
        {
            try
            {
                Messenger.Default.Notify("AppScreencaptureStarted");

                // Screenshot
                var bounds = ApplicationManager.Default.ScreenBounds;

#if OTHER_VERSION // ThrowScreenshotNotification exists nowhere (README)
                App.Current.ThrowScreenshotNotification();
#endif

                var screenshot = SystemUtils.CaptureScreen(bounds.Left, bounds.Top, bounds.Width, bounds.Height);

                try
                {
                    var cropimg = new Bitmap(cropRect.Width, cropRect.Height);

                    using (var resultimg = Graphics.FromImage(cropimg))
                    {
                        resultimg.DrawImage(screenshot, new DrawingRectangle(0, 0, cropimg.Width, cropimg.Height), cropRect, GraphicsUnit.Pixel);

                        return cropimg;
                    }
                }
                finally
                {
                    if (screenshot != null) screenshot.Dispose();
                }
            }
            finally
            {
                Messenger.Default.Notify("AppScreencaptureEnded");
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private Task RunPipeServerAsync()
        {
            return Task.Run(async () =>
            {
                while (true)
                {
                    try
                    {
                    }
                    catch (Exception)
                    {
                    }
                }
            });
        }
    }
}
