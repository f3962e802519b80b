/*
 * Runs the WPF application's startup. It replaces the application-wide cancellation source, stores
 * a DPI factor in the resources, checks the touch hardware and driver mode, chooses the owner
 * customizations and reads the client flag from the registry. After the language and the license
 * are initialized, it either starts the server connection directly or shows the license window and
 * starts only once the license is active, shutting down otherwise. Cancelling the token stops the
 * four meeting and voice managers and closes the license window.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using DravoVo.License;
using DravoVo.TouchUtils;
using DravoVo.Utils;

namespace DravoVo
{
	public partial class App : Application, INotifyPropertyChanged
	{
		public async void Application_Startup(object sender, StartupEventArgs e)
		{
			var logger = ServiceLocator.Default.Resolve<ILogger>();
			logger?.Trace("Start Application");

			// Any earlier source is cancelled and disposed before a new one is made, so work tied
			// to its token stops and every later registration uses the new token.
			if (applicationCTS is not null)
			{
				Extensions.TryCancel(applicationCTS);
			}
			applicationCTS?.Dispose();
			applicationCTS = new CancellationTokenSource();
			var token = applicationCTS.Token;

			float factor;
			using (var graphics = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
			{
				// For example, at 144 DPI the factor is 96/144 ≈ 0.667, so ThinThickness stays one
				// device pixel wide; at 96 DPI it is 1.
				factor = 96.0f / graphics.DpiX;
			}
			Current.Resources["FactorDPI"] = factor;
			Current.Resources["ThinThickness"] = new Thickness(factor);

			GetTouchDeviceType(true);
			if (TouchDeviceType != TouchDeviceType.Unknown)
			{
				logger?.Trace("TouchDeviceType SET TO " + TouchDeviceType);
				SmartInDriverMode = CheckSMARTServiceInDriverMode();
				if (!SmartInDriverMode)
				{
					Action<int, int>? checkDriver = null;
					// checkDriver is declared as null first so the lambda can pass itself to
					// CheckDriverMode, which calls it again for each retry.
					checkDriver = (attempts, delaySeconds) => CheckDriverMode(attempts, delaySeconds, checkDriver);
					checkDriver(10, 4);
				}
			}

			if (startForceReMago || CheckInRemagoMode())
			{
				InRemagoMode = true;
				OwnerCustomizations = OwnerCustomizations.GetGalvitiaCustomizations();
				logger?.Trace("In REMAGO Mode");
			}
			else
			{
				InRemagoMode = false;
				OwnerCustomizations = OwnerCustomizations.GetSmartCustomizations();
				logger?.Trace("In SMART Mode");
			}

			var basesmartRegistryKey = @"SOFTWARE\" + OwnerCustomizations.RegNameKey + @"\" + OwnerCustomizations.AppName + @"\Client";
			using (var key = Registry.LocalMachine.OpenSubKey(basesmartRegistryKey, false))
			{
				// Only the key's presence matters; none of its values are read.
				this.IsClient = key is null ? false : true;
			}

			MapNetFolderWindow.RemoveAllMappedDrive();

			IsDesktopMenuAvailable = IsClient || !IsSMARTInkInstalled();
			if (IsClient)
			{
				LicenseUpgradable = false;
			}
			else
			{
				// Only an owner whose demo version type differs from the default can upgrade its
				// license.
				LicenseUpgradable = OwnerCustomizations.DemoVersionType != default(VersionType);
			}

			await InitializeLanguageAsync();

			ControlExtensions.Forget(StartServicePipeMonitoring(), true);
			TryKillFFmpegProcess();

			// Cancelling the token later stops the managers that this startup goes on to start.
			token.Register(() => OnApplicationCancelled());

			await LicenseTerms.Default.InitializeAsync(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\" + OwnerCustomizations.AppName + @"\license.lic");

			// Kept in a variable so the Unloaded handler can unsubscribe it once the window's
			// activation starts the app.
			EventHandler versionChanged = (_, _) =>
			{
				HandleLicensedVersion(logger);
			};
			LicenseTerms.Default.VersionChanged += versionChanged;

			ResetLauncherProperty();

			// Starts the services, settings and windows; forceConnection asks for a meeting to join first.
			Func<bool, ServerConnection?, Task<bool>> startApp = (forceConnection, startServerConnection) =>
			{
				return ConnectToServer(forceConnection, startServerConnection, token);
			};

			logger?.Trace("License status " + LicenseTerms.Default.Status);

			// An active license starts normally, and the integrity check runs only if that start
			// succeeds. A license that can't be upgraded starts with a forced connection. A
			// pending server connection starts without waiting. In every other case the license
			// window is shown.
			if (LicenseTerms.Default.Status == LicenseStatus.Active)
			{
				if (await startApp(false, startServerConnection))
				{
					ControlExtensions.Forget(LicenseTerms.Default.CheckIntegrityAsync(token, TimeSpan.FromSeconds(5)), false);
				}
			}
			else if (!LicenseUpgradable)
			{
				await startApp(true, startServerConnection);
			}
			else if (startServerConnection is not null)
			{
				ControlExtensions.Forget(startApp(true, startServerConnection), true);
			}
			else
			{
				var window = new LicenseWindow();
				window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
				ControlExtensions.TryShow(window);
				ControlExtensions.TryActivate(window);
				ControlExtensions.TryFocus(window);

				// Closing the window without an active license ends the application.
				RoutedEventHandler unloaded = (_, _) =>
				{
					if (LicenseTerms.Default.Status != LicenseStatus.Active)
					{
						Current.Shutdown();
					}
					else
					{
						LicenseTerms.Default.VersionChanged -= versionChanged;
						// Activated in the window: the program starts.
						ControlExtensions.Forget(startApp(false, startServerConnection), true);
					}
				};

				EventHandler? licenseStatusChanged = null;
				// Declared as null first so the handler can unsubscribe itself; the close is sent
				// through the window's Dispatcher.
				licenseStatusChanged = (_, _) =>
				{
					if (LicenseTerms.Default.Status == LicenseStatus.Active)
					{
						LicenseTerms.Default.StatusChanged -= licenseStatusChanged;
						window.Dispatcher.Invoke(() => window.Close());
					}
				};
				LicenseTerms.Default.StatusChanged += licenseStatusChanged;

				window.Unloaded += unloaded;

				token.Register(() => window.Dispatcher.Invoke(() =>
				{
					// Unloaded is removed before the close, so closing on cancellation neither
					// shuts down nor starts the app.
					window.Unloaded -= unloaded;
					LicenseTerms.Default.StatusChanged -= licenseStatusChanged;
					window.Close();
				}));
			}
		}

		/// <summary>
		/// Checks again, after delaySeconds, whether the board service runs in driver mode; while it
		/// doesn't, retry is called with one attempt less, until no attempt is left.
		/// </summary>
		private async void CheckDriverMode(int attempts, int delaySeconds, Action<int, int> retry)
		{
			await Task.Delay(TimeSpan.FromSeconds(delaySeconds));
			SmartInDriverMode = CheckSMARTServiceInDriverMode();
			// Starting from 10, the call with attempts equal to 1 is the last, so there are at
			// most ten delayed checks, about 40 seconds.
			if (!SmartInDriverMode && attempts > 1)
			{
				retry(attempts - 1, delaySeconds);
			}
		}

		/// <summary>
		/// Ends a screen recorder (ffmpeg) left running by an earlier run.
		/// </summary>
		private void TryKillFFmpegProcess()
		{
			Utils.Utils.EndProcessTree("ffmpeg.exe");
		}

		/// <summary>
		/// The application's operations are cancelled (it is exiting): the modules the start
		/// started are stopped, so that their processes end with it.
		/// </summary>
		private void OnApplicationCancelled()
		{
			ServiceLocator.Default.Resolve<ILogger>()?.Trace("Application cancelled");
			// The stops are started without being awaited.
			AirServerManager.Default.StopAsync().Forget(true);
			ClientMeetingManager.Default.StopAsync().Forget(true);
			ServerMeetingManager.Default.StopAsync().Forget(true);
			VoiceManager.Default.StopAsync().Forget(true);
		}
	}
}
