using Newtonsoft.Json;

using DravoVo.License;
using DravoVo.Utils;

using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;

namespace DravoVo {
    /// <summary>
    /// Interaktionslogik für App.xaml
    /// </summary>
    public partial class App : Application, INotifyPropertyChanged {

        /// <summary>
        /// Startup order matters: the single-instance check runs before base.OnStartup, so a second
        /// copy shuts down without starting services or windows. When that copy holds a pending
        /// server connection, it is sent to the running copy first.
        /// </summary>
        protected async override void OnStartup( StartupEventArgs e ) {

            // initialize service locator
            ServiceLocator.Default.Resolve<ILogger>();

            this.ReadCommandLineArgs();

            // create mutex name
            var entryAssembly = Assembly.GetExecutingAssembly();
            var assemblyName = entryAssembly.GetName();
            // The name comes from the assembly's type GUID and assembly name. The "Local\" prefix
            // limits the single-instance check to the current session. Doubled braces emit literal
            // braces around each part.
            var mutex_name = string.Format(CultureInfo.InvariantCulture, @"Local\{{{0}}}{{{1}}}", entryAssembly.GetType().GUID, assemblyName.Name );

            // create mutex and check if it's already owned elsewhere
            App.mutex = new Mutex( true, mutex_name, out var is_first_instance );

            // Only the copy that created the mutex gets is_first_instance as true. Every later
            // copy exits here.
            if( !is_first_instance ) {
                if( this.startServerConnection != null ) {
                    // The pipe name is this process name plus "PipeServer", so it only matches a
                    // running copy with the same executable name.
                    await SendPipeCommandAsync( ".", Process.GetCurrentProcess().ProcessName + "PipeServer", "connectToServer:" + JsonConvert.SerializeObject( this.startServerConnection ) );
                }
                Application.Current.Shutdown();
                return;
            }

            base.OnStartup( e );

            if( this.startDelay > 0 ) {
                // startDelay is in seconds. Zero or less skips the wait.
                await Task.Delay( TimeSpan.FromSeconds( this.startDelay ) );
            }

            this.AddKnowTypes();

            this.StartApplication();
        }

        private EventHandler CreateApplicationStartedHandler( string value ) {
            EventHandler applicationStarted = null;
            applicationStarted = ( sender, ex ) => {
                // The handler removes itself before doing any work, so the element is added at
                // most once per handler.
                this.ApplicationStartCompleted -= applicationStarted;
                if ( !ServerMeetingManager.Default.IsRunning ) {
                    Messenger.Default.Notify( "AppWhiteboardAddElementFromPath", new object[] { value, null } );
                    return;
                }
                // While a server meeting runs, adding waits until the local client is
                // synchronized.
                ServerMeetingManager.Default.WhenLocalClientIsSyncronizedRunAction( () =>
                {
                    Messenger.Default.Notify( "AppWhiteboardAddElementFromPath", new object[] { value, null } );
                });
            };
            return applicationStarted;
        }

        /// <summary>
        /// Reads the start arguments, written as the pipe's commands are ("name:value"):
        /// "connectToServer:" and a server connection as JSON (the meeting to join),
        /// "addFileToWhiteboard:" and a file to put on the whiteboard once the start is done,
        /// "startDelay:" and the seconds to wait before starting, and "forceReMago".
        /// </summary>
        private void ReadCommandLineArgs() {
            foreach( var arg in Environment.GetCommandLineArgs().Skip( 1 ) ) {
                try {
                    if( arg.StartsWith( "connectToServer:", StringComparison.OrdinalIgnoreCase ) )
                        this.startServerConnection = JsonConvert.DeserializeObject<ServerConnection>( arg.Substring( 16 ).Trim() );
                    else if( arg.StartsWith( "addFileToWhiteboard:", StringComparison.OrdinalIgnoreCase ) )
                        this.ApplicationStartCompleted += this.CreateApplicationStartedHandler( arg.Substring( 20 ) );
                    else if( arg.StartsWith( "startDelay:", StringComparison.OrdinalIgnoreCase ) )
                        this.startDelay = Converter.ToInteger( arg.Substring( 11 ).Trim() );
                    else if( arg.Equals( "forceReMago", StringComparison.OrdinalIgnoreCase ) )
                        this.startForceReMago = true;
                }
                catch {
                }
            }
        }

        /// <summary>
        /// Names the program's own types that meetings send as JsonObject (the whiteboard's
        /// InkAction) as the meeting server names them, so that they are read back as that type.
        /// </summary>
        private void AddKnowTypes() {
            global::SOLRITRA.Core.Common.TypeResolver.Default.AddOrUpdateKnowTypes( "InkAction", typeof( InkAction ) );
        }

        /// <summary>
        /// Runs the start: branding, language, the licence check, then the services, settings and
        /// windows (Application_Startup).
        /// </summary>
        private void StartApplication() {
            this.Application_Startup( this, null );
        }

        /// <summary>
        /// Opens the program's windows: the LayerWindow overlay, the desktop menu that the settings
        /// choose, and the launcher when the licence or the settings keep it visible.
        /// </summary>
        private async Task StartAppWindowsAsync( CancellationToken token ) {
            if( token.IsCancellationRequested )
                return;
            await this.OpenWindowAsync<LayerWindow>();
            this.SwitchMenu( ApplicationManager.Default.DesktopMenuType );
            // The menu follows the setting, which also hides and shows it (ApplicationManager's
            // AppHideDesktopMenu and AppShowDesktopMenu); an open lateral menu (any type but None
            // and RoundMenu, as SwitchMenu counts them) stays the one menu and moves itself
            // between the sides.
            Messenger.Default.RegisterAction( this, "AppDesktopMenuTypeChanged", new Action<DesktopMenuType>( value => this.Dispatcher.InvokeAsync( async () => {
                bool lateral = value != DesktopMenuType.None && value != DesktopMenuType.RoundMenu;
                if( !lateral || !await this.IsWindowOpenAsync<LateralMenuWindow>() )
                    this.SwitchMenu( value );
            } ) ) );
            if( this.IsLauncherAvailable || ApplicationManager.Default.LauncerAlwaysVisible )
                await this.OpenWindowAsync<LauncherWindow>();
        }

        private async Task<bool> ConnectToServer(bool forceConnection, ServerConnection connection, CancellationToken token) {
            if (!await this.StartAppServiceAsync(true, token))
                return false;

            if (forceConnection || connection != null) {
                Messenger.Default.Notify("AppCloseAllToolsWindow");

                var itemWindow = new ConnectToMeetingWindow(connection);
                // Cancelling the token closes the dialog on its own dispatcher thread.
                token.Register(() => itemWindow.Dispatcher.Invoke(() => itemWindow.Close()));

                // A cancelled dialog exits the app only for a forced connection. Otherwise it
                // still returns true without starting the app windows.
                if (itemWindow.ShowDialog() != true)
                {
                    if (forceConnection)
                        this.ExitApplication();
                    return true;
                }

                if (forceConnection) {
                    // For a forced connection, the app closes when the current meeting is
                    // disposed.
                    ApplicationManager.Default.CurrentMeeting.Disposed += (sx, ex) =>
                    {
                        App.Current.Dispatcher.Invoke(() =>
                        {
                            this.ExitApplication();
                        }
                        );
                    };
                }
            }

            await this.StartAppWindowsAsync(token);

            this.ApplicationStartCompleted?.Invoke(this, EventArgs.Empty);

            return true;
        }

        private void HandleLicensedVersion(ILogger logger)
        {
            if (LicenseTerms.Default.VersionType != default(VersionType))
            {
                if (logger != null)
                {
                    logger.Trace($"License version {LicenseTerms.Default.VersionType}");
                }
            }

            this.ResetLauncherProperty();
        }

        private void ExitIfLicenseInactive(object sender, RoutedEventArgs ex)
        {
            // Any status other than Active closes the application.
            if (LicenseTerms.Default.Status != LicenseStatus.Active)
            {
                this.ExitApplication();
            }
        }
    }
}
