namespace DravoVo
{
    using Microsoft.WindowsAPICodePack.Shell;
    using DravoVo;
    using DravoVo.TouchUtils;
    using DravoVo.Utils;
    using System;
    using System.ComponentModel;
    using System.Globalization;
    using System.Linq;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Interop;
    using System.Windows.Threading;
    using p = Properties;
    using System.Windows.Forms;

    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application, INotifyPropertyChanged
    {
        #region Member Variables

        /// <summary>
        /// custom notification icon
        /// </summary>
        private NotifyIcon nIcon;

        /// <summary>
        /// client connection with server
        /// </summary>
        private ServerConnection startServerConnection;

        /// <summary>
        /// Culture data being used.
        /// </summary>
        private CultureInfo _CurrentCulture = null;

        /// <summary>
        /// UltrasonicMode enum value
        /// </summary>
        private UltrasonicMode _UltrasonicMode = UltrasonicMode.NotConfigured;

        /// <summary>
        /// InRemagoMode to track remago connectivity enabled
        /// </summary>
        private bool _InRemagoMode = false;

        /// <summary>
        /// to start reMago regardless of resolution
        /// </summary>
        private bool startForceReMago;

        /// <summary>
        /// SMARTInDriverModeEnabled set on the basis of installation driver string
        /// </summary>
        private bool _SmartInDriverMode = false;

        /// <summary>
        /// SMARTPrefColourEnabled set on the basis of value swprefcolourenabled from bootnotify and
        /// installation driver string
        /// </summary>
        private bool _SmartPrefColourEnabled = false;

        /// <summary>
        /// touch device type
        /// </summary>
        private TouchUtils.TouchDeviceType _touchDeviceType = TouchDeviceType.Default;

        #endregion

        #region Properties

        /// <summary>
        /// TouchDeviceType enum values - Default, Smart6000, Smart7000, Bliss
        /// </summary>
        public TouchDeviceType TouchDeviceType
        {
            // Unlike most flags in this class, the device type has a public setter.
            set
            {
                // Notifications are raised only on a real change, so assigning the same device
                // type again leaves bindings untouched.
                if (_touchDeviceType != value)
                {
                    _touchDeviceType = value;
                    OnPropertyChanged("TouchDeviceType");
                    // InMelviNorBoard has no setter and is computed from TouchDeviceType, so
                    // bindings to it are refreshed only by this extra notification whenever the
                    // device type changes.
                    OnPropertyChanged("InMelviNorBoard");
                }
            }

            get
            {
                return _touchDeviceType;
            }
        }

        /// <summary>
        /// InMelviNorBoard property
        /// </summary>
        public bool InMelviNorBoard
        {
            // This value is recomputed on every read and stores nothing of its own.
            get
            {
                // True for the Smart7000, Smart6000 and SmartMX touch device types; every other
                // value, including Default, gives false.
                return (TouchDeviceType == TouchDeviceType.Smart7000) ||
                    (TouchDeviceType == TouchDeviceType.Smart6000) ||
                    (TouchDeviceType == TouchDeviceType.SmartMX);
            }
        }

        #endregion
        /// <summary>
        /// token for live updates cancellation
        /// </summary>
        private CancellationTokenSource screencastCTS;

        /// <summary>
        /// token to cancel whole application operations
        /// </summary>
        private CancellationTokenSource applicationCTS;

        /// <summary>
        /// No access modifier is given, so this field is private like the other token sources.
        /// </summary>
        CancellationTokenSource meetingCTS;

        /// <summary>
        /// start delay for workconnect
        /// </summary>
        private int startDelay;

        /// <summary>
        /// License Upgradable
        /// </summary>
        private bool _LicenseUpgradable = false;

        /// <summary>
        /// mutex instance
        /// </summary>
        private static Mutex mutex;

        /// <summary>
        /// Raised through OnPropertyChanged with the property name as a string, so each string must
        /// match its property name exactly or bindings will not update.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// gets application instance
        /// </summary>
        public static new App Current { get { return System.Windows.Application.Current as App; } }

        /// <summary>
        /// this property is used to determine whether or not the app is running as 32 or 64 bit.
        /// </summary>
        public bool Is64BitProcess
        {
            get
            {
                // look for if we are running in 64bit mode or not.
                return Environment.Is64BitProcess;
            }
        }

        /// <summary>
        /// property to get and set (culture)data in application 
        /// </summary>
        public CultureInfo CurrentCulture
        {
            // Reads return null until a culture has been assigned.
            get { return _CurrentCulture; }
            set
            {
                // Replacing null here means the language comparison below never dereferences a
                // null value.
                if (value == null)
                {
                    // A null culture falls back to "en-US", so after the first assignment
                    // CurrentCulture is never null, though it stays null until something assigns
                    // it.
                    value = new CultureInfo("en-US");
                }

                // Cultures are compared by two-letter language name only, so switching from
                // "en-US" to "en-GB" keeps the old culture object and raises no notification; only
                // a change of language is applied.
                if (_CurrentCulture == null ||
                    _CurrentCulture.TwoLetterISOLanguageName != value.TwoLetterISOLanguageName)
                {
                    _CurrentCulture = value;
                    OnPropertyChanged("CurrentCulture");
                    // Listeners outside the binding system hear of the culture change through the
                    // messenger, and only when the language actually changed, after the bound
                    // property has been notified.
                    Messenger.Default.Notify("AppCultureChanged", value);
                }
            }
        }

        /// <summary>
        /// Ultrasonic mode
        /// </summary>
        public UltrasonicMode UltrasonicMode
        {
            get { return _UltrasonicMode; }
            // The setter is private, so the mode can change only from within App; other code may
            // read it and bind to it but cannot change it.
            private set
            {
                // Every setter in this class returns early on an unchanged value, so
                // PropertyChanged fires only for real transitions and bound screens do not refresh
                // needlessly.
                if (_UltrasonicMode == value)
                {
                    return;
                }

                _UltrasonicMode = value;
                OnPropertyChanged("UltrasonicMode");
            }
        }

        /// <summary>
        /// InRemagoMode value with change notification
        /// </summary>
        public bool InRemagoMode
        {
            get { return _InRemagoMode; }
            private set
            {
                if (_InRemagoMode == value)
                {
                    return;
                }

                _InRemagoMode = value;
                OnPropertyChanged("InRemagoMode");
            }
        }

        /// <summary>
        /// SmartInDriverMode value with change notification
        /// </summary>
        public bool SmartInDriverMode
        {
            get { return _SmartInDriverMode; }
            private set
            {
                if (_SmartInDriverMode == value)
                {
                    return;
                }

                _SmartInDriverMode = value;
                OnPropertyChanged("SmartInDriverMode");
            }
        }

        /// <summary>
        /// SmartPrefColourEnabled value with change notification
        /// </summary>
        public bool SmartPrefColourEnabled
        {
            get { return _SmartPrefColourEnabled; }
            private set
            {
                if (_SmartPrefColourEnabled == value)
                {
                    return;
                }

                _SmartPrefColourEnabled = value;
                OnPropertyChanged("SmartPrefColourEnabled");
            }
        }

        /// <summary>
        /// Value to determine if license can be upgradable to premium
        /// </summary>
        public bool LicenseUpgradable
        {
            get { return _LicenseUpgradable; }
            private set
            {
                if (_LicenseUpgradable == value)
                {
                    return;
                }

                _LicenseUpgradable = value;

                OnPropertyChanged("LicenseUpgradable");
            }
        }

        /// <summary>
        /// If running as a launcher application AND the configuration data is valid, then this property
        /// will be set to TRUE, else it will be set to FALSE.
        /// </summary>
        private bool _IsClient;
        /// <summary>
        /// IsClient starts false and stays false until App sets it; the private setter keeps
        /// outside code from marking the instance as a client.
        /// </summary>
        public bool IsClient
        {
            get { return _IsClient; }
            private set
            {
                if (_IsClient == value)
                {
                    return;
                }

                _IsClient = value;

                OnPropertyChanged("IsClient");
            }
        }

        /// <summary>
        /// Stores if we are available to launch the apllication
        /// Set to true after boot notify recieved.
        /// </summary>
        private bool _IsLauncherAvailable;
        /// <summary>
        /// IsLauncherAvailable starts false; its setter is private, so only App can make the
        /// launcher available.
        /// </summary>
        public bool IsLauncherAvailable
        {
            get { return _IsLauncherAvailable; }
            private set
            {
                if (_IsLauncherAvailable == value)
                {
                    return;
                }

                _IsLauncherAvailable = value;

                OnPropertyChanged("IsLauncherAvailable");
            }
        }

        /// <summary>
        ///  set to true after properties are loaded from ini file for running workConnect as desktop application.  
        /// </summary>
        private bool _IsDesktopMenuAvailable;
        /// <summary>
        /// IsDesktopMenuAvailable starts false; only App can change it, through the private setter.
        /// </summary>
        public bool IsDesktopMenuAvailable
        {
            get { return _IsDesktopMenuAvailable; }
            private set
            {
                if (_IsDesktopMenuAvailable == value)
                {
                    return;
                }

                _IsDesktopMenuAvailable = value;

                OnPropertyChanged("IsDesktopMenuAvailable");
            }
        }
        /// <summary>
        /// Holds a reference to the OwnerCustomizations INI file setting for this instance.
        /// </summary>
        private OwnerCustomizations _OwnerCustomizations;
        public OwnerCustomizations OwnerCustomizations
        {
            get { return _OwnerCustomizations; }
            private set
            {
                // Customizations are compared by reference, so assigning a different instance with
                // equal settings still raises a notification.
                if (_OwnerCustomizations == value)
                {
                    return;
                }

                _OwnerCustomizations = value;

                OnPropertyChanged("OwnerCustomizations");
            }
        }

        private bool _IsMagoCastActive;
        public bool IsMagoCastActive
        {
            get { return _IsMagoCastActive; }
            private set
            {
                if (_IsMagoCastActive == value)
                {
                    return;
                }

                _IsMagoCastActive = value;
                OnPropertyChanged("IsMagoCastActive");
            }
        }

        private bool _isSnippingActive;
        public bool IsSnippingActive
        {
            get { return _isSnippingActive; }
            private set
            {
                if (_isSnippingActive == value)
                {
                    return;
                }

                _isSnippingActive = value;
                OnPropertyChanged("IsSnippingActive");
            }
        }

        private bool _isScreencastActive;
        public bool IsScreencastActive
        {
            get { return _isScreencastActive; }
            private set
            {
                if (_isScreencastActive == value)
                {
                    return;
                }

                _isScreencastActive = value;
                OnPropertyChanged("IsScreencastActive");
            }
        }

        private bool _isWhiteboardActive;
        public bool IsWhiteboardActive
        {
            get { return _isWhiteboardActive; }
            // This setter is public, unlike the other tool flags, so code outside App can switch
            // the whiteboard state directly.
            set
            {
                if (_isWhiteboardActive == value)
                {
                    return;
                }

                _isWhiteboardActive = value;
                // Binding listeners are notified before the tray menu item is ticked, so a failure
                // while updating the menu cannot stop the notification.
                OnPropertyChanged("IsWhiteboardActive");

                //set checked for notify icon
                System.Windows.Forms.MenuItem menu = nIcon?.ContextMenu?.MenuItems?.OfType<MenuItem>()?.FirstOrDefault(x => x.Name.Equals("smartMenuShowAllPages"));
                // The tray icon, its context menu or the named item may be absent, so the tick is
                // applied only when the lookup finds the item; the property value and notification
                // are updated either way.
                if (menu != null)
                {
                    menu.Checked = value;
                }
            }
        }

        /// <summary>
        /// raising the property changed event
        /// </summary>
        /// <param name="propertyName"></param>
        private void OnPropertyChanged(string propertyName)
        {
            // Without a subscriber, PropertyChanged is null and invoking it would throw, so the
            // event is raised only after this check.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// connect to server command
        /// </summary>
        private AsyncRelayCommand _ConnectToServerCommand;

        public AsyncRelayCommand ConnectToServerCommand
        {
            get
            {
                // The command is created on first read and the same instance is returned
                // afterwards, so every binding shares one command object.
                if (_ConnectToServerCommand == null)
                {
                    _ConnectToServerCommand = new AsyncRelayCommand(OnConnectToServer);
                }

                return _ConnectToServerCommand;
            }
        }

        /// <summary>
        /// Method implementation for connect to server command
        /// </summary>
        /// <param name="value"></param>
        private async Task OnConnectToServer(object value)
        {
            // As App.MenuActions.OtherVersion.cs's ConnectToMeeting: the local server's meeting when it runs and no
            // other meeting is joined (its TryConnectToLocalServer is the built CloseRemoteMeeting),
            // else the meeting dialog.
            if (ServerMeetingManager.Default.IsStarted && ApplicationManager.Default.CurrentMeeting.IsLocal)
            {
                await ClientMeetingManager.Default.CloseRemoteMeeting(true).ConfigureAwait(false);
            }
            else
            {
                await this.OpenWindowAsync<ConnectToMeetingWindow>(null, DispatcherPriority.Input).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// to toggle snipping command
        /// </summary>
        private AsyncRelayCommand _toggleSnippingCommand;

        /// <summary>
        /// readonly property for toggle snipping
        /// </summary>
        public AsyncRelayCommand ToggleSnippingCommand
        {
            get
            {
                if (_toggleSnippingCommand == null)
                {
                    // Created on first read and reused afterwards, so every binding works through
                    // one command instance.
                    _toggleSnippingCommand = new AsyncRelayCommand(OnToggleSnipping);
                }

                return _toggleSnippingCommand;
            }
        }

        /// <summary>
        /// Onn toggle snipping method with typical async await statements
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private async Task OnToggleSnipping(object value)
        {
            // The result of the toggle is awaited but never read, so the command finishes only
            // when the snipping toggle completes.
            Task<bool> requestTask = WindowSnipper.ToggleSnipping();

            await requestTask;
        }

        /// <summary>
        /// Keyboard command
        /// </summary>
        private AsyncRelayCommand _showKeyboardCommand;

        /// <summary>
        /// readonly property for toggle keyboard
        /// </summary>
        public AsyncRelayCommand ShowKeyboardCommand
        {
            get
            {
                if (_showKeyboardCommand == null)
                {
                    // Created on first read and reused afterwards, like the other commands.
                    _showKeyboardCommand = new AsyncRelayCommand(OnShowKeyboard);
                }

                return _showKeyboardCommand;
            }
        }

        /// <summary>
        /// to show keyboard
        /// </summary>
        /// <param name="value"></param>
        private Task OnShowKeyboard(object value) => Task.Factory.StartNew(() =>
                                {
                                    // The keyboard call runs on a task started through
                                    // Task.Factory.StartNew, so the calling thread is not blocked
                                    // while the keyboard is shown.
                                    TabTip.Open();
                                });

        /// <summary>
        /// to toggle magocast
        /// </summary>
        private AsyncRelayCommand _toggleMagocastCommand;

        /// <summary>
        /// to toggle screenCast
        /// </summary>
        private AsyncRelayCommand _toggleScreencastCommand;

        /// <summary>
        /// to open screenCast command
        /// </summary>
        private AsyncRelayCommand _OpenCaptureCommand;

        /// <summary>
        /// to toggle whiteBoard
        /// </summary>
        private AsyncRelayCommand _toggleWhiteboardCommand;

        /// <summary>
        /// to toggle screenCapture
        /// </summary>
        private AsyncRelayCommand _screenCaptureCommand;

        /// <summary>
        /// to toggle meetings
        /// </summary>
        private AsyncRelayCommand _shareMeetingCommand;

        public AsyncRelayCommand ToggleMagocastCommand => _toggleMagocastCommand ?? (_toggleMagocastCommand = new AsyncRelayCommand(OnToggleMagocast));

        public AsyncRelayCommand ToggleScreencastCommand => _toggleScreencastCommand ?? (_toggleScreencastCommand = new AsyncRelayCommand(value => ToggleScreencastMode()));

        public AsyncRelayCommand OpenCaptureCommand => _OpenCaptureCommand ?? (_OpenCaptureCommand = new AsyncRelayCommand(value => OnPrintCapture()));

        public AsyncRelayCommand ToggleWhiteboardCommand => _toggleWhiteboardCommand ?? (_toggleWhiteboardCommand = new AsyncRelayCommand(OnToggleWhiteboard));

        public AsyncRelayCommand ScreenCaptureCommand => _screenCaptureCommand ?? (_screenCaptureCommand = new AsyncRelayCommand(value => OnScreenCapture()));

        public AsyncRelayCommand ShareMeetingCommand => _shareMeetingCommand ?? (_shareMeetingCommand = new AsyncRelayCommand(value => OnAppShareMeetingOpen()));

        /// <summary>
        /// Stops the cast that runs (as the meeting's end does, App.MeetingEnd.cs); a cast is started by
        /// its sender window, which exists nowhere (README).
        /// </summary>
        private Task OnToggleMagocast(object value)
        {
            if (IsMagoCastActive)
            {
                Messenger.Default.Notify("AppStopMagocast");
                IsMagoCastActive = false;
            }
            return Task.CompletedTask;
        }

        private async Task OnToggleWhiteboard(object value)
        {
            await Dispatcher.InvokeAsync(() => { IsWhiteboardActive = !IsWhiteboardActive; }, DispatcherPriority.Send);
        }

        /// <summary>
        /// CancellationTokenSource for ultrasonic actions
        /// </summary>
        private CancellationTokenSource ultrasonicCTS;

        /// <summary>
        /// event ApplicationStartCompleted
        /// </summary>
        public event EventHandler ApplicationStartCompleted;
    }
}
