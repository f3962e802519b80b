/*
 * Holds the application's settings as one lazily created, process-wide instance and ties them to
 * the global Messenger bus. Each property change goes to OnPropertyChanged, which broadcasts
 * "AppModulePropertyChanged" with the sender, the property name and the current value. The handler
 * registered in ActivateApplicationCommands takes that broadcast and re-sends the value as a
 * message named after the property; for some desktop-related names it also asks the desktop to
 * refresh. Other named messages, such as voice commands and menu show or hide, arrive the opposite
 * way and set properties. The constructor sets defaults first, then registers these handlers, then
 * assigns values that may raise notifications.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace DravoVo.Utils
{
    public partial class ApplicationManager : JsonSetting
    {
        #region Events

        public event EventHandler CurrentMeetingChanged;

        #endregion

        #region Instance

        /// <summary>
        /// While true, OnPropertyChanged still raises the base notification but skips the Messenger
        /// broadcast; it is set only around the re-send of this instance's own CurrentCulture
        /// change.
        /// </summary>
        private bool stopNotifyPropertyChanged;
        private Dictionary<string, string> lastSendVariables;
        /// <summary>
        /// ExecutionAndPublication lets only one thread run the factory, so the constructor's
        /// handler registrations and SessionSwitch subscription happen once, even if Default is
        /// first read from several threads at once.
        /// </summary>
        private static readonly Lazy<ApplicationManager> defaultInstance = new Lazy<ApplicationManager>(() => new ApplicationManager(), LazyThreadSafetyMode.ExecutionAndPublication);
        private DesktopMenuType _DesktopMenuType;
        private AsyncRelayCommand _clearCommand;
        private DrawingMode _drawingMode;
        private int _colorIndex;
        private CultureInfo _currentCulture;
        private DrawingColor _drawingColor1;
        private DrawingColor _drawingColor2;
        private DrawingColor _drawingColor3;
        private DrawingColor _drawingColor4;
        private DrawingColor _DrawingColor5;
        private DrawingColor _DrawingColor6;
        private bool _ShowTutorial;
        private bool _TutorialAsHomePage;
        private bool _HideWhiteboardButtonWithCalendar;
        private int _documentQuality;
        private bool _showCameraCapture;
        private string _meetingRoomName;
        private bool _autoOpenShareMeetingWindows;
        private bool _ShowPastMeetings;
        private PlannedMeeting _currentShareMeeting;
        private string _BrowserDefaultUrl;
        private System.Windows.Size _browserSize;
        private DrawingType _drawingType;
        private bool _restartRequired;
        private bool _windowsRestartRequired;
        private bool _KioskMode;
        private string _emailSender;
        private string _SMTPServer;
        private string _SMTPPort;
        private string _SMTPPassword;
        private bool _SMTPEnalbleSSL;
        private int _SMTPTimeout;
        private bool _IsSMTPSettingComplete;
        private int _MaxElementPerPage;
        private int _MaxBrowserPerPage;
        private bool _ShowMyDocumentsInRecap;
        private bool _ShowAllStorageDevicesInRecap;
        private bool _ShowMyDocumentsInFileManager;
        private PageScreenshotsPosition _PageScreenshotsPosition;
        private bool _ShowAllStorageDevicesInFileManager;
        private System.Drawing.Rectangle _ScreenBounds;
        private bool _RecMultiFlagActive;
        private bool _IsMultiDisplayAvailable;
        private bool _ExtendMultiDisplay;
        private bool _RecMultiDisplay;
        private Meeting _currentMeeting;
        private string _Username;
        private bool _ManageItemsInLauncher;
        private string _password;
        private bool? _HideDesktop;
        private bool _showWindowsStartMenu;
        private bool _launcerAlwaysVisible;
        private bool _showStatusBar;
        private bool _showMeetingRoomName;
        private bool _showClock;
        private bool _TimeIn24Hour;
        private bool _ShowPrinter;
        private bool _EnableDesktopWriting;
        private bool _QrAlwaysVisible;
        private bool _ShowPopupStartPlannedMeeting;
        private bool _ForceEndSessionAfterCountdown;
        private bool _UltrasonicSendingEnable;
        private bool _UltrasonicListeningEnable;
        private CalendarServiceType _CalendarServiceType;
        private string _SOLRITRACalendarServerUrl;
        private string _SOLRITRACalendarUser;
        private string _SOLRITRACalendarUserPassword;
        private string _ExchangeCalendarServerUrl;
        private string _ExchangeCalendarUser;
        private string _ExchangeCalendarUserPassword;
        private bool _CalendarShowMeetingSubject;
        private bool _CalendarShowMeetingID;
        private bool _CalendarShowMeetingDuration;
        private bool _CalendarShowMeetingOrganizer;
        private bool _CalendarShowMeetingParticipants;
        private int _CalendarRefreshMinutes;
        private ExchangeConnectionMode _ExchangeConnectionMode;
        private Microsoft.Exchange.WebServices.Data.ExchangeVersion _ExchangeVersion;
        private string _ExchangeDomainName;
        private string _ExchangeUserName;
        private bool _calendarServiceReady;
        private bool _calendarServiceBusy;
        private bool? _calendarConnectionOk;
        private string _calendarConnectionStatus;
        private bool _calendarTestRunning;
        private string _calendarTestResult;
        private CancellationTokenSource serviceCreationCTS;
        private bool _IsSkypeAvailable;
        private string _SkypeExeName;
        private bool _ShowSkypeButton;
        private bool _IsChromeAvailable;
        private bool _ClearChromeCache;
        private bool _DisableWebCam;

        public static ApplicationManager Default
        {
            get
            {
                return ApplicationManager.defaultInstance.Value;
            }
        }

        /// <summary>
        /// Reports whether Default has been built without reading Value, so callers can check
        /// without triggering the constructor and its side effects.
        /// </summary>
        public static bool IsDefaultCreated()
        {
            return ApplicationManager.defaultInstance.IsValueCreated;
        }

        /// <summary>
        /// Defaults are written to backing fields, so they bypass property setters; only
        /// CurrentCulture and MeetingRoomName are assigned through properties, and those
        /// assignments come after the field defaults.
        /// </summary>
        public ApplicationManager() : base(true)
        {
            _DesktopMenuType = DesktopMenuType.RoundMenu;
            this.lastSendVariables = new Dictionary<string, string>();
            _ShowTutorial = true;
            _TutorialAsHomePage = true;
            _documentQuality = 150;    
            _showCameraCapture = true;
            _BrowserDefaultUrl = "http://www.google.com";
            _browserSize = new System.Windows.Size(1920d, 1080d);
            _MaxElementPerPage = 10;
            _MaxBrowserPerPage = 2;
            _ShowMyDocumentsInRecap = true;
            _ShowMyDocumentsInFileManager = true;
            _ManageItemsInLauncher = true;
            _showWindowsStartMenu = true;
            _launcerAlwaysVisible = true;
            _showStatusBar = true;
            _showMeetingRoomName = true;
            _showClock = true;
            _TimeIn24Hour = true;
            _ShowPrinter = true;
            _ShowPopupStartPlannedMeeting = true;
            _UltrasonicListeningEnable = true;    
            _ExchangeCalendarServerUrl = "https://outlook.office365.com/EWS/Exchange.asmx";
            _CalendarShowMeetingSubject = true;
            _CalendarShowMeetingID = true;
            _CalendarShowMeetingDuration = true;
            _CalendarShowMeetingOrganizer = true;
            _CalendarShowMeetingParticipants = true;
            _CalendarRefreshMinutes = 5;
            _ExchangeVersion = Microsoft.Exchange.WebServices.Data.ExchangeVersion.Exchange2016;
            _ShowSkypeButton = true;
            _SMTPTimeout = 100000;
            // Starts from the thread's culture; ActivateApplicationCommands then replaces it with
            // the VoiceManager culture when that one is set.
            CurrentCulture = CultureInfo.CurrentCulture;
            ActivateVoiceCommands();
            // Must run after the _DesktopMenuType default above, because it captures the current
            // menu type as the one that "MenuShow" restores.
            ActivateApplicationCommands();
            RegisterMessengerHandlers();
            // Assigned through the property after the handlers are registered, so any change
            // notification this raises can already reach the "AppModulePropertyChanged" handler.
            this.MeetingRoomName = Utils.GetAppSettingsKey<string>("LastMeetingRoomName");
            // The user-name lookup runs in the background; the constructor does not wait for it.
            ControlExtensions.Forget(TryGetUserNameAsync(), true);
            SystemEvents.SessionSwitch += OnSessionSwitch;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Rewrites stored JSON from an older layout before it is loaded. The result is assigned to
        /// data only at the end, so any exception leaves the input returned unchanged, including
        /// the key rename. JObject.Add throws when the key already exists, so if a new calendar key
        /// is already present the whole upgrade is discarded.
        /// </summary>
        protected override string UpgradeSettings(string data)
        {
            try
            {
                // This is a plain text replace on the quoted name, so it renames that string
                // wherever it appears, values included, before parsing.
                string str = (string)data.Replace("\"MenageItemsInLauncher\"", "\"ManageItemsInLauncher\"");
                JObject jObject = JObject.Parse(str);
                // The password is decrypted and encrypted again; it is removed first because Add
                // would throw on the existing key.
                if (jObject["Password"] != null)
                {
                    string str2 = EncryptionHelper.Decrypt(((JToken)jObject["Password"]).ToObject<string>());
                    jObject.Remove("Password");
                    jObject.Add("Password", (JToken)EncryptionHelper.Encrypt(str2));
                }
                // The SMTP password is decrypted and written back as plain text under the same
                // key.
                if (jObject.SelectToken("SMTPPassword") != null)
                {
                    string str2 = (string)EncryptionHelper.Decrypt(jObject.SelectToken("SMTPPassword").ToObject<string>());
                    jObject.Remove("SMTPPassword");
                    jObject.Add("SMTPPassword", (JToken)str2);
                }
                // A missing "CalendarServiceType" token makes SelectToken return null, and
                // ToObject then throws, so the catch returns the original data; Microsoft_Exchange
                // is passed to ToEnum as the fallback.
                CalendarServiceType calendarServiceType = Converter.ToEnum<CalendarServiceType>((object)jObject.SelectToken("CalendarServiceType").ToObject<int>(), CalendarServiceType.Microsoft_Exchange);
                // For the default service type, the legacy "CalendarServerUrl", "CalendarUser" and
                // "CalendarUserPassword" values are copied into the Exchange-specific keys, and
                // the password is encrypted again.
                if (calendarServiceType == default(CalendarServiceType))
                {
                    jObject.Add("ExchangeCalendarServerUrl", jObject["CalendarServerUrl"]);
                    jObject.Add("ExchangeCalendarUser", jObject.SelectToken("CalendarUser"));
                    jObject.Add("ExchangeCalendarUserPassword", (JToken)EncryptionHelper.Encrypt(EncryptionHelper.Decrypt(jObject.SelectToken("CalendarUserPassword").ToObject<string>())));
                }
                else if (calendarServiceType == CalendarServiceType.SOLRITRA_Enterprise)
                {
                    jObject.Add("SOLRITRACalendarServerUrl", jObject.SelectToken("CalendarServerUrl"));
                    jObject.Add("SOLRITRACalendarUser", jObject.SelectToken("CalendarUser"));
                    // The SOLRITRA password is stored decrypted, unlike the Exchange password above.
                    jObject.Add("SOLRITRACalendarUserPassword", (JToken)EncryptionHelper.Decrypt(jObject.SelectToken("CalendarUserPassword").ToObject<string>()));
                }
                data = jObject.ToString();
            }
            catch
            {
            }
            return data;
        }

        /// <summary>
        /// Runs for every session switch reason, such as lock, unlock or user change, and re-reads
        /// the user name in the background.
        /// </summary>
        protected virtual void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            ControlExtensions.Forget(TryGetUserNameAsync(), true);
        }

        /// <summary>
        /// The base notification always fires, so bindings update even while the Messenger
        /// broadcast is suppressed.
        /// </summary>
        public override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);
            if (this.stopNotifyPropertyChanged)
                return;
            // The lookup ignores case and also searches static and non-public properties, so a
            // name that differs only in case still resolves.
            PropertyInfo property = this.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.IgnoreCase);
            // An unknown property name still broadcasts, with null as the value.
            object newValue = property == null ? (object)null : property.GetValue((object)this);
            // The payload order (sender, name, value) must match the Action<object, string,
            // object> handlers registered in ActivateApplicationCommands.
            Messenger.Default.Notify("AppModulePropertyChanged", new object[3]
            {
        (object) this,
        (object) propertyName,
        newValue
            });
        }

        /// <summary>
        /// The settings of what the desktop shows have changed: its screens rebuild their items.
        /// </summary>
        private void RefreshDesktopItems() => Messenger.Default.Notify("AppRefreshDesktopItems");

        /// <summary>
        /// The recap dialog request is sent asynchronously with argument 1, and its task is not
        /// awaited.
        /// </summary>
        private void CreateRecap() => Messenger.Default.NotifyAsync("AppShowRecapDialog", 1).Forget(true);

        /// <summary>
        /// Maps each spoken command message to a property change: a message like "DrawingColor3"
        /// sets DrawingColor to DrawingColor3 as it stands when the message arrives, not when it
        /// was registered.
        /// </summary>
        private void ActivateVoiceCommands()
        {
            Messenger.Default.RegisterAction((object)this, "DrawingColor1", (Delegate)new Action(() => this.DrawingColor = this.DrawingColor1));
            Messenger.Default.RegisterAction((object)this, "DrawingColor2", (Delegate)new Action(() => this.DrawingColor = this.DrawingColor2));
            Messenger.Default.RegisterAction((object)this, "DrawingColor3", (Delegate)new Action(() => this.DrawingColor = this.DrawingColor3));
            Messenger.Default.RegisterAction((object)this, "DrawingColor4", (Delegate)new Action(() => this.DrawingColor = this.DrawingColor4));
            Messenger.Default.RegisterAction((object)this, "DrawingColor5", (Delegate)new Action(() => this.DrawingColor = this.DrawingColor5));
            Messenger.Default.RegisterAction((object)this, "DrawingColor6", (Delegate)new Action(() => this.DrawingColor = this.DrawingColor6));
            Messenger.Default.RegisterAction((object)this, "DrawingHighlighter", (Delegate)new Action(() => this.DrawingMode = DrawingMode.Highlighter));
            Messenger.Default.RegisterAction((object)this, "DrawingEraser", (Delegate)new Action(() => this.DrawingMode = DrawingMode.Eraser));
            Messenger.Default.RegisterAction((object)this, "DrawingMarker", (Delegate)new Action(() => this.DrawingMode = DrawingMode.Marker));
            Messenger.Default.RegisterAction((object)this, "DrawingPen", (Delegate)new Action(() => this.DrawingMode = DrawingMode.Pen));
            // These two registrations pass no owner object, unlike the others here; starting
            // drawing sends true on "AppSearchCommands" and stopping sends false.
            Messenger.Default.RegisterAction("AppDrawingModeStart", (Delegate)new Action(() => Messenger.Default.Send<bool>(true, "AppSearchCommands")));
            Messenger.Default.RegisterAction("AppDrawingModeStop", (Delegate)new Action(() => Messenger.Default.Send<bool>(false, "AppSearchCommands")));
            // Entering mouse mode sends the same true value that starting drawing sends.
            Messenger.Default.RegisterAction((object)this, "CursorInMouseMode", (Delegate)new Action(() => Messenger.Default.Send<bool>(true, "AppSearchCommands")));
        }

        private void ActivateApplicationCommands()
        {
            // The voice culture wins only if one already exists; otherwise the culture set in the
            // constructor stays.
            if (VoiceManager.Default.CurrentCulture != null)
                this.CurrentCulture = VoiceManager.Default.CurrentCulture;
            // Re-sends each broadcast value as a message named after the property, so listeners
            // can subscribe to one setting by its name.
            Messenger.Default.RegisterAction((object)this, "AppModulePropertyChanged", (Delegate)new Action<object, string, object>((sender, propertyName, propertyValue) =>
           {
               // Suppression covers only the synchronous Send, so any property change raised while
               // CurrentCulture is being re-sent does not loop back into another broadcast.
               if (object.Equals(sender, (object)this) && propertyName == "CurrentCulture")
                   this.stopNotifyPropertyChanged = true;
               Messenger.Default.Send<object>(propertyValue, propertyName);
               if (object.Equals(sender, (object)this) && propertyName == "CurrentCulture")
                   this.stopNotifyPropertyChanged = false;
               // Only these setting names trigger a desktop item refresh; every other property is
               // only re-sent.
               switch (propertyName)
               {
                   case "MeetingRoomName":
                   case "ShowSecondDisplayIcon":
                   case "ShowVirtualKeyboardIcon":
                   case "ShowMyDocumentsInRecap":
                   case "ShowAllStorageDevicesInRecap":
                   case "ShowMyDocumentsInFileManager":
                   case "ShowAllStorageDevicesInFileManager":
                       this.RefreshDesktopItems();
                       break;
               }
           }));
            // The lambda contains no await; it fills CurrentCulture from VoiceManager only when no
            // culture is set yet.
            Messenger.Default.RegisterAction((object)this, "AppSpeechRecognizerStarting", (Delegate)new Func<Task>(async () =>
           {
               if (this.CurrentCulture == null)
                   this.CurrentCulture = VoiceManager.Default.CurrentCulture;
           }));
            // Same body as the handler registered above: it re-sends the value by property name
            // and refreshes desktop items for the same set of names.
            Messenger.Default.RegisterAction((object)this, "AppModulePropertyChanged", (Delegate)new Action<object, string, object>((sender, propertyName, propertyValue) =>
           {
               if (object.Equals(sender, (object)this) && propertyName == "CurrentCulture")
                   this.stopNotifyPropertyChanged = true;
               Messenger.Default.Send<object>(propertyValue, propertyName);
               if (object.Equals(sender, (object)this) && propertyName == "CurrentCulture")
                   this.stopNotifyPropertyChanged = false;
               switch (propertyName)
               {
                   case "MeetingRoomName":
                   case "ShowSecondDisplayIcon":
                   case "ShowVirtualKeyboardIcon":
                   case "ShowMyDocumentsInRecap":
                   case "ShowAllStorageDevicesInRecap":
                   case "ShowMyDocumentsInFileManager":
                   case "ShowAllStorageDevicesInFileManager":
                       this.RefreshDesktopItems();
                       break;
               }
           }));
            Messenger.Default.RegisterAction((object)this, "IconsDesktopShow", (Delegate)new Action(() => this.DesktopMenuType = DesktopMenuType.IconMenu));
            Messenger.Default.RegisterAction((object)this, "IconsDesktopHide", (Delegate)new Action(() => this.DesktopMenuType = DesktopMenuType.None));
            // The value is captured once, when handlers are registered. For example, with
            // RoundMenu at construction, "IconsDesktopShow" sets IconMenu and "MenuHide" sets
            // None, but "MenuShow" restores RoundMenu, not IconMenu.
            DesktopMenuType lastDesktopMenuType = this.DesktopMenuType;
            Messenger.Default.RegisterAction((object)this, "MenuShow", (Delegate)new Action(() => this.DesktopMenuType = lastDesktopMenuType));
            Messenger.Default.RegisterAction((object)this, "MenuHide", (Delegate)new Action(() => this.DesktopMenuType = DesktopMenuType.None));
            Messenger.Default.RegisterAction((object)this, "CreateRecap", (Delegate)new Action(() => CreateRecap()));
        }

        #endregion
    }
}
