using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Threading;

#if OTHER_VERSION // the namespace of another version's start (OnStartup below), which exists nowhere
using SMART.Meeting;
#endif

using DravoVo.Utils;

using Newtonsoft.Json;

using CefSharp;
using System.Windows.Interop;
using Microsoft.AspNet.SignalR.Client;

namespace DravoVo
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application, System.ComponentModel.INotifyPropertyChanged
    {
        #region Override Methodss
#if OTHER_VERSION // another version's OnStartup (GlobalSettingManager, Container, ShieldWindow, MainWindow...); App.StartArguments.cs's is built (README)
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            DispatcherHelper.Initialize();

            Stopwatch watch = new Stopwatch();
            watch.Start();

            Container.Instance.Register<IFile, File>();
            Container.Instance.Register<IFileStream, Utils.FileStream>();
            Container.Instance.Register<IRestUtility, RestUtility>();
            Container.Instance.Register<ISecurityUtility, SecurityUtility>();

            Container.Instance.RegisterSingleton<IPackageDataSource, PackageDataSource>();
            Container.Instance.RegisterSingleton<ITaskDataSource, TaskDataSource>();
            Container.Instance.RegisterSingleton<IMailDataSource, MailDataSource>();

            GlobalSettingManager.LoadConfigSetting();
            GlobalSettingManager.Init();
            GlobalSettingManager.LoadUserSetting(string.Empty);

            // The local app data path is set after the settings loads above, so those loads cannot
            // rely on it; LogHelper.Init follows and may.
            GlobalSettingManager.LocalAppDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                string.Format("Example Vendor\\{0}", ConstValue.PROCESS_NAME));
            await LogHelper.Init();

            Logger.Info($"[{ConstValue.PROCESS_NAME}] Version: {System.Reflection.Assembly.GetExecutingAssembly().GetName().Version }");

            if (e.Args.Length > 0)
            {
                // Only the first command-line argument is kept as the import path; any further
                // arguments are ignored.
                GlobalSettingManager.AppSetting.ImportFromFilePath = e.Args[0];
            }

            if (GlobalSettingManager.AppSetting.ShowInTaskbar)
                this.MainWindow.ShowInTaskbar = true;
            else
            {
                if (!GlobalSettingManager.IsMoving)
                    DisableTaskBar();
            }

            try
            {
                // ConfigureAwait(false) means everything after this line may run off the UI
                // thread, so window work below goes through OpenWindowAsync rather than touching
                // UI objects directly.
                await GlobalSettingManager.MeetingSetting.Init().ConfigureAwait(false);
                await GlobalSettingManager.PrintCaptureSettings.Init().ConfigureAwait(false);
                if (GlobalSettingManager.IsExchangeEnv)
                    await GlobalSettingManager.MSGraphHelper.Signin().ConfigureAwait(false);

                RegisterGlobalHotKey();

                await OpenWindowAsync<CaptureWindow>(null, DispatcherPriority.Input).ConfigureAwait(false);

                // Short-circuits: AutoLogin is only attempted when auto login is enabled, and the
                // main window opens if it is disabled or the attempt does not succeed.
                if (!GlobalSettingManager.IsAutoLogin || !(await GlobalSettingManager.StoreSetting.AutoLogin()).Key.Success)
                    await this.OpenWindowAsync<MainWindow>(null, DispatcherPriority.ContextIdle).ConfigureAwait(false);

                // Spins until the meeting setting reports a nonzero cold-start time, checking
                // every 500 ms with no upper bound; if that value stays 0, startup never reaches
                // the log line or the finally block's later work.
                while (GlobalSettingManager.MeetingSetting.OverrallColdStartTime == 0)
                {
                    await Task.Delay(500).ConfigureAwait(false);
                }
                watch.Stop();
                // Logged total adds the settings' cold-start time to this method's elapsed time,
                // e.g. 1200 + 800 logs 2000.
                Logger.Info($"Shell Startup Time: {GlobalSettingManager.MeetingSetting.OverrallColdStartTime + watch.ElapsedMilliseconds}");
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            finally
            {
                // Runs whether startup succeeded or threw, so the shield window always opens;
                // ConfigureAwait(true) here differs from the false used above, so this await
                // resumes on the captured context.
                await OpenWindowAsync<ShieldWindow>().ConfigureAwait(true);
            }
        }
#endif
        #endregion

        #region Event Handler
        public async Task OnPrintCapture()
        {
            await OpenWindowAsync<CaptureWindow>(null, DispatcherPriority.Input).ConfigureAwait(false);
        }

#if OTHER_VERSION // PrintCaptureSettingWindow and a five-argument OpenWindow exist nowhere; nothing calls it
        public async Task OpenPrintCaptureSetting()
        {
            await Application.Current.Dispatcher.InvokeAsync(() => { OpenWindow(new PrintCaptureSettingWindow(), true, null, null, WindowStartupLocation.CenterOwner); }, DispatcherPriority.Normal);
        }
#endif

        public async Task OnScreenCapture()
        {
            // The capture with its feedback (App.Screenshots.cs).
            await TakeScreenshotAsync(true);
        }

        public static async Task OnAppShareMeetingOpen()
        {
            await Messenger.Default.NotifyAsync("AppShareMeetingOpen").ConfigureAwait(false);
        }

        public async Task ToggleScreencastMode()
        {
            IsScreencastActive = !IsScreencastActive;

            // The previous source is cancelled and disposed on both toggles, but the field keeps
            // the disposed instance when turning off, so the null checks alone do not guard a
            // second call.
            screencastCTS?.TryCancel();
            screencastCTS?.Dispose();
            if (!IsScreencastActive)
                return;

            screencastCTS = new CancellationTokenSource();
            var cancel = screencastCTS.Token;
            // The screen recording (App.ScreenRecording.cs) runs until the token is cancelled.
            await StartRecording(cancel);
        }
        #endregion
    }
}
