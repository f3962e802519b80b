/*
 * Starts the application's services in a fixed order behind a splash window and reports whether
 * startup finished. StartAppServiceAsync shows the splash, waits for it to load, then initializes
 * each manager in turn, each from its own settings file under CommonApplicationData\AppName, and
 * waits for those that expose WaitStartup. The cancellation token is checked between stages, and
 * cancellation returns false without exiting the application. An exception logs the error unless
 * cancellation was requested, then exits the application. The splash window is closed on every
 * path, including early returns and exceptions.
 */
using System;
using System.Windows;
using DravoVo.Utils;
using System.DirectoryServices.AccountManagement;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using System.Net.Http;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Windows.Controls;
using System.IO.Compression;
using Microsoft.Exchange.WebServices.Data;
using System.Net.Http.Headers;
using Microsoft.Identity.Client;
using System.DirectoryServices;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Client.Transports;
using Microsoft.AspNet.SignalR.Client;

namespace DravoVo
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application, INotifyPropertyChanged
	{
		/// <summary>
		/// Returns true only when every stage ran without cancellation or exception; the caller
		/// must pass a token that can still be cancelled while the splash loads.
		/// </summary>
		async System.Threading.Tasks.Task<bool> StartAppServiceAsync(bool checkSolritraAccount, CancellationToken token)
		{
			if (token.IsCancellationRequested)
			{
				return false;
			}

			ILogger logger = ServiceLocator.Default.Resolve<ILogger>();

			SplashWindow splashWindow = null;

			try
			{
				try
				{
					logger?.Trace("Start Application Services");

					var splashTCS = new TaskCompletionSource<bool>();

					splashWindow = new SplashWindow();
					splashWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
					splashWindow.Topmost = true;

					// The handler is declared first and assigned afterwards so that the lambda can
					// unsubscribe itself, so it completes the task at most once.
					RoutedEventHandler loaded = null;
					loaded = (sender, e) =>
					{
						splashWindow.Loaded -= loaded;
						splashTCS.TrySetResult(true);
					};
					splashWindow.Loaded += loaded;

					splashWindow.Show();
					splashWindow.TryActivate();
					splashWindow.TryFocus();

					// Whichever happens first, the Loaded event (true) or cancellation (false),
					// decides the result; TrySetResult makes the later call a no-op instead of
					// throwing.
					token.Register(() => splashTCS.TrySetResult(false));

					bool isSplashShown = await splashTCS.Task;

					// A false result here means cancellation came before the splash loaded.
					if (!isSplashShown)
					{
						return false;
					}

					if (token.IsCancellationRequested)
					{
						return false;
					}

					VoiceManager.Revitalize();

					ClientMeetingManager.Revitalize();

					ServerMeetingManager.Revitalize();

					splashWindow?.SetMessage(LanguageDictionary.Default.GetValue("AppInitApplication"));

					MetroManager.Default.Initialize();

					if (token.IsCancellationRequested)
					{
						return false;
					}

					splashWindow?.SetMessage(LanguageDictionary.Default.GetValue("AppInitLauncher"));

					// The path is the common application data folder plus the app name and file,
					// for example C:\ProgramData\<AppName>\launcher_setting.data on a typical
					// Windows install.
					await LauncherManager.Default.InitializeAsync(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\" + OwnerCustomizations.AppName + @"\launcher_setting.data");

					if (token.IsCancellationRequested)
					{
						return false;
					}

					// The splash text depends on InRemagoMode, but the same AirServerManager
					// initialization runs in both modes.
					splashWindow?.SetMessage(InRemagoMode ? LanguageDictionary.Default.GetValue("AppInitiAirServer") : LanguageDictionary.Default.GetValue("AppInitScreenShare"));

					await AirServerManager.Default.InitializeAsync(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\" + OwnerCustomizations.AppName + @"\air_server.data");

					await AirServerManager.Default.WaitStartup();

					if (token.IsCancellationRequested)
					{
						return false;
					}

					splashWindow?.SetMessage(LanguageDictionary.Default.GetValue("AppInitMarker"));

					await MarkerManager.Default.InitializeAsync(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\" + OwnerCustomizations.AppName + @"\pen_setting.data");

					await MarkerManager.Default.WaitStartup();

					if (token.IsCancellationRequested)
					{
						return false;
					}

					splashWindow?.SetMessage(LanguageDictionary.Default.GetValue("AppInitConnector"));

					await ClientMeetingManager.Default.InitializeAsync(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\" + OwnerCustomizations.AppName + @"\client_meeting.data");

					await ClientMeetingManager.Default.WaitStartup();

					if (token.IsCancellationRequested)
					{
						return false;
					}

					splashWindow?.SetMessage(LanguageDictionary.Default.GetValue("AppInitPreferences"));

					// ApplicationManager must be initialized before the HasSolritraAccount check
					// further down reads it.
					await ApplicationManager.Default.InitializeAsync(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\" + OwnerCustomizations.AppName + @"\application_setting.data");

					if (token.IsCancellationRequested)
					{
						return false;
					}

					splashWindow?.SetMessage(LanguageDictionary.Default.GetValue("AppInitServer"));

					await ServerMeetingManager.Default.InitializeAsync(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\" + OwnerCustomizations.AppName + @"\server_meeting.data");

					await ServerMeetingManager.Default.WaitStartup();

					if (token.IsCancellationRequested)
					{
						return false;
					}

					splashWindow?.SetMessage(LanguageDictionary.Default.GetValue("AppInitSpeech"));

					await VoiceManager.Default.InitializeAsync(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\" + OwnerCustomizations.AppName + @"\voice_setting.data");

					await VoiceManager.Default.WaitStartup();

					if (token.IsCancellationRequested)
					{
						return false;
					}

					// Verification runs only when the caller asks for it and an account is
					// present; its result is not checked, so a failed verification does not stop
					// startup.
					if (checkSolritraAccount && ApplicationManager.Default.HasSolritraAccount)
					{
						splashWindow?.SetMessage(LanguageDictionary.Default.GetValue("AppInitSOLRITRA"));

						await ApplicationManager.Default.TryVerifySolritraAccountAsync();
					}

					RegisterStartApplicationCommands(token);

					// isSplashShown is always true at this point, because a false value already
					// returned earlier.
					return isSplashShown;
				}
				catch (Exception ex)
				{
					// After cancellation, an exception is treated as a result of the shutdown and
					// is not logged, but the application still exits.
					if (!token.IsCancellationRequested)
					{
						logger?.Error(ex);
					}

					ExitApplication();
				}

				// Reached only after an exception has been handled and ExitApplication has been
				// called.
				return false;
			}
			finally
			{
				// スプラッシュを閉じる
				splashWindow?.TryClose();

				// Logged on every exit path, including cancellation and failure.
				logger?.Trace("End Application Services");
			}
		}
	}
}
