/*
 * Holds the calendar, Exchange, SOLRITRA and browser/camera settings of the application manager as
 * change-notifying properties. Each setter returns early on an equal value, stores the backing
 * field and raises OnPropertyChanged. Changing an Exchange connection setting also calls
 * UpdateCalendarService, which recomputes HasCalendar and either unregisters the calendar service
 * or, after a short delay, rebuilds it. UpdateSolritraAccount derives HasSolritraAccount from the
 * license state and the stored credentials. TryVerifySolritraAccountAsync resets the verification
 * state before running the license check, so callers first see it as unknown and then see the new
 * result.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using DravoVo.License;
using DravoVo.Properties;
using DravoVo.Utils;
using ExchangeVersion = Microsoft.Exchange.WebServices.Data.ExchangeVersion;

namespace DravoVo.Utils
{
    public partial class ApplicationManager : JsonSetting
    {
        #region Login & Exchange Connection
        #region context menu calendar options

        /// <summary>
        /// Persisted display toggle; the equal-value guard used by this and every later setter
        /// keeps bindings from getting notifications when nothing changed.
        /// </summary>
        public bool CalendarShowMeetingSubject
        {
            get { return _CalendarShowMeetingSubject; }
            set
            {
                if (_CalendarShowMeetingSubject == value) return;
                _CalendarShowMeetingSubject = value;
                OnPropertyChanged(nameof(CalendarShowMeetingSubject));
            }
        }

        public bool CalendarShowMeetingID
        {
            get { return _CalendarShowMeetingID; }
            set
            {
                if (_CalendarShowMeetingID == value) return;
                _CalendarShowMeetingID = value;
                OnPropertyChanged(nameof(CalendarShowMeetingID));
            }
        }

        public bool CalendarShowMeetingDuration
        {
            get { return _CalendarShowMeetingDuration; }
            set
            {
                if (_CalendarShowMeetingDuration == value) return;
                _CalendarShowMeetingDuration = value;
                OnPropertyChanged(nameof(CalendarShowMeetingDuration));
            }
        }

        public bool CalendarShowMeetingOrganizer
        {
            get { return _CalendarShowMeetingOrganizer; }
            set
            {
                if (_CalendarShowMeetingOrganizer == value) return;
                _CalendarShowMeetingOrganizer = value;
                OnPropertyChanged(nameof(CalendarShowMeetingOrganizer));
            }
        }

        public bool CalendarShowMeetingParticipants
        {
            get { return _CalendarShowMeetingParticipants; }
            set
            {
                if (_CalendarShowMeetingParticipants == value) return;
                _CalendarShowMeetingParticipants = value;
                OnPropertyChanged(nameof(CalendarShowMeetingParticipants));
            }
        }

        /// <summary>
        /// Persisted refresh interval in minutes, kept within 1 to 1440.
        /// </summary>
        public int CalendarRefreshMinutes
        {
            get { return _CalendarRefreshMinutes; }
            set
            {
                // The guard compares the raw value, not the clamped one. With 1440 stored, setting
                // 2000 passes the guard, stores 1440 again and still raises a notification.
                if (_CalendarRefreshMinutes == value) return;
                //1440 (= 24 * 60) min = 1 day
                _CalendarRefreshMinutes = Math.Min(1440, Math.Max(1, value));
                OnPropertyChanged(nameof(CalendarRefreshMinutes));
            }
        }
        #endregion

        /// <summary>
        /// Runtime state marked JsonIgnore, so Newtonsoft.Json leaves it out when the settings are
        /// serialized; it is recomputed each run.
        /// </summary>
        [JsonIgnore]
        public bool HasCalendar { get; private set; }
        [JsonIgnore]
        public bool HasSolritraAccount { get; private set; }
        /// <summary>
        /// Three states: null means not checked or just cleared; true or false is the result of the
        /// last license check.
        /// </summary>
        [JsonIgnore]
        public bool? IsSolritraAccountVerified { get; private set; }
        [JsonIgnore]
        public string SolritraAccountSubscriptionName { get; private set; }
        [JsonIgnore]
        public bool BingSearchEnabled { get; private set; }
        [JsonIgnore]
        public string LastSolritraErrorMessage { get; private set; }

        /// <summary>
        /// Each Exchange setting below calls UpdateCalendarService with its default 100 ms delay.
        /// Each call cancels the pending creation of the call before it, so a burst of quick edits
        /// produces one service creation.
        /// </summary>
        public ExchangeConnectionMode ExchangeConnectionMode
        {
            get { return _ExchangeConnectionMode; }
            set
            {
                if (_ExchangeConnectionMode == value) return;
                _ExchangeConnectionMode = value;
                OnPropertyChanged(nameof(ExchangeConnectionMode));
                UpdateCalendarService();
            }
        }

        public ExchangeVersion ExchangeVersion
        {
            get { return _ExchangeVersion; }
            set
            {
                if (_ExchangeVersion == value) return;
                _ExchangeVersion = value;
                OnPropertyChanged(nameof(ExchangeVersion));
                UpdateCalendarService();
            }
        }

        public string ExchangeDomainName
        {
            get { return _ExchangeDomainName; }
            set
            {
                if (_ExchangeDomainName == value) return;
                _ExchangeDomainName = value;
                OnPropertyChanged(nameof(ExchangeDomainName));
                UpdateCalendarService();
            }
        }

        public string ExchangeUserName
        {
            get { return _ExchangeUserName; }
            set
            {
                if (_ExchangeUserName == value) return;
                _ExchangeUserName = value;
                OnPropertyChanged(nameof(ExchangeUserName));
                UpdateCalendarService();
            }
        }

        /// <summary>
        /// Passes the token on to the license check and returns the verification result it leaves
        /// behind.
        /// </summary>
        public async Task<bool?> TryVerifySolritraAccountAsync(CancellationToken cancel = default(CancellationToken))
        {
            ClearSolritraAccountVerified();

            // The account is checked against the calendar server, as CheckSolritraLicenseAsync does.
            await CheckSolritraLicenseAsync(cancel).ConfigureAwait(false);

            // Always true here, since the check assigns a value; notifications
            // are raised again because values changed after ClearSolritraAccountVerified.
            if (IsSolritraAccountVerified.HasValue)
            {
                OnPropertyChanged(nameof(IsSolritraAccountVerified));
                OnPropertyChanged(nameof(SolritraAccountSubscriptionName));
            }

            return IsSolritraAccountVerified;
        }

        /// <summary>
        /// Assigning all three in one chained statement runs each property's setter.
        /// </summary>
        public void ClearSolritraAccount()
        {
            // Clears all three SOLRITRA credentials; an empty URL, user or password makes
            // UpdateCalendarService and UpdateSolritraAccount treat the account as not set up.
            SOLRITRACalendarServerUrl = SOLRITRACalendarUser = SOLRITRACalendarUserPassword = null;
        }

        void UpdateSolritraAccount()
        {
            // Operator precedence makes this A && (ROOM || url && user) && password. A ROOM
            // version needs only the password. Any other version needs URL, user and password. If
            // the license problem is "no licenses left", the result is false whatever is set.
            var hasSolritraAccount = Settings.Default.UserLicenseProblem != UserLicenseProblems.UserApp_FullLicense_None_Licenses_Left && (LicenseTerms.Default.VersionType == VersionType.ROOM || !string.IsNullOrEmpty(SOLRITRACalendarServerUrl) && !string.IsNullOrEmpty(SOLRITRACalendarUser)) && !string.IsNullOrEmpty(SOLRITRACalendarUserPassword);

            if (HasSolritraAccount != hasSolritraAccount)
            {
                HasSolritraAccount = hasSolritraAccount;
                OnPropertyChanged(nameof(HasSolritraAccount));
                // Runs only when the flag actually flips, so repeated calls with the same
                // credentials do not rebuild the buttons.
                RefreshShareMeetingButtons();
            }

            // Runs on every call, not only when HasSolritraAccount changes, so a configured account
            // after initialization always clears CurrentShareMeeting.
            if (isInitialized && HasSolritraAccount)
                CurrentShareMeeting = null;
        }

        /// <summary>
        /// Resets the verified flag, subscription name and Bing search to unknown or off, with one
        /// notification for each property.
        /// </summary>
        void ClearSolritraAccountVerified()
        {
            IsSolritraAccountVerified = null;
            OnPropertyChanged(nameof(IsSolritraAccountVerified));

            SolritraAccountSubscriptionName = null;
            OnPropertyChanged(nameof(SolritraAccountSubscriptionName));

            BingSearchEnabled = false;
            OnPropertyChanged(nameof(BingSearchEnabled));
        }

        /// <summary>
        /// When serviceCreationDelay is zero or negative and the configuration is complete, no
        /// service is registered or unregistered here. Only the pending creation is cancelled and
        /// HasCalendar is updated.
        /// </summary>
        void UpdateCalendarService(int serviceCreationDelay = 100)
        {
            // SOLRITRA_Enterprise needs server URL, user and password. Exchange AutoDiscover needs only
            // calendar user and password; any other connection mode also needs domain name and
            // user name.
            var hasCalendar = CalendarServiceType == CalendarServiceType.SOLRITRA_Enterprise ? !String.IsNullOrEmpty(SOLRITRACalendarServerUrl) && !String.IsNullOrEmpty(SOLRITRACalendarUser) && !String.IsNullOrEmpty(SOLRITRACalendarUserPassword) : ExchangeConnectionMode == ExchangeConnectionMode.OnLine ? !String.IsNullOrEmpty(ExchangeCalendarUser) && !String.IsNullOrEmpty(ExchangeCalendarUserPassword) : !String.IsNullOrEmpty(ExchangeCalendarUser) && !String.IsNullOrEmpty(ExchangeCalendarUserPassword) && !(string.IsNullOrEmpty(ExchangeDomainName)) && !String.IsNullOrEmpty(ExchangeUserName);

            // Cancelling the earlier token stops its delayed continuation from running, so only
            // the newest configuration builds a service.
            var cancelSrc = serviceCreationCTS;
            if (cancelSrc != null)
                cancelSrc.TryCancel();
            serviceCreationCTS?.Dispose();

            if (!hasCalendar)
            {
                // Incomplete credentials remove any registered calendar service right away, with
                // no delay.
                ServiceLocator.Default.Unregister<ICalendarService>();
            }
            else if (serviceCreationDelay > 0)
            {
                serviceCreationCTS = new CancellationTokenSource();
                var cancel = serviceCreationCTS.Token;
                // OnlyOnRanToCompletion skips the continuation when the delay was cancelled.
                // FromCurrentSynchronizationContext throws if the calling thread has no
                // synchronization context, so this must be called from such a thread, for example
                // the UI thread.
                Task.Delay(serviceCreationDelay, cancel).ContinueWith(tsk =>
                {
                    if (serviceCreationCTS != null)
                    {
                        // Registers the service the settings now choose and tells the calendar.
                        CalendarServiceType_Changed(tsk);
                        // HasCalendar is raised again after the service exists, because the
                        // synchronous notification below came before the registration.
                        OnPropertyChanged(nameof(HasCalendar));
                    }
                }, default(CancellationToken), TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.FromCurrentSynchronizationContext());
            }

            // The flag changes at once, ahead of the delayed service creation. For example, typing
            // the last missing password sets HasCalendar to true now, and the service follows
            // about 100 ms later.
            if (HasCalendar != hasCalendar)
            {
                HasCalendar = hasCalendar;
                OnPropertyChanged(nameof(HasCalendar));
            }
        }
        #endregion

        #region Skype Integration
        /// <summary>
        /// Runtime availability flag, not serialized. Its public setter lets other code report what
        /// it detects.
        /// </summary>
        [JsonIgnore]
        public bool IsSkypeAvailable
        {
            get { return _IsSkypeAvailable; }
            set
            {
                if (_IsSkypeAvailable == value) return;
                _IsSkypeAvailable = value;
                OnPropertyChanged(nameof(IsSkypeAvailable));
            }
        }

        /// <summary>
        /// Runtime executable name, not serialized like the flag above.
        /// </summary>
        [JsonIgnore]
        public string SkypeExeName
        {
            get { return _SkypeExeName; }
            set
            {
                if (_SkypeExeName == value) return;
                _SkypeExeName = value;
                OnPropertyChanged(nameof(SkypeExeName));
            }
        }

        /// <summary>
        /// Persisted user choice; unlike IsSkypeAvailable it has no JsonIgnore.
        /// </summary>
        public bool ShowSkypeButton
        {
            get { return _ShowSkypeButton; }
            set
            {
                if (_ShowSkypeButton == value) return;
                _ShowSkypeButton = value;
                OnPropertyChanged(nameof(ShowSkypeButton));
            }
        }
        #endregion
        #region Chrome Integration

        /// <summary>
        /// Runtime availability flag, not serialized.
        /// </summary>
        [JsonIgnore]
        public bool IsChromeAvailable
        {
            get { return _IsChromeAvailable; }
            set
            {
                if (_IsChromeAvailable == value) return;
                _IsChromeAvailable = value;
                OnPropertyChanged(nameof(IsChromeAvailable));
            }
        }

        /// <summary>
        /// Persisted option; the setter only stores the value and notifies.
        /// </summary>
        public bool ClearChromeCache
        {
            get { return _ClearChromeCache; }
            set
            {
                if (_ClearChromeCache == value) return;
                _ClearChromeCache = value;
                OnPropertyChanged(nameof(ClearChromeCache));
            }
        }
        #endregion
        #region WebCam Integration
        /// <summary>
        /// Persisted option; like the other settings here, it is serialized because it has no
        /// JsonIgnore.
        /// </summary>
        public bool DisableWebCam
        {
            get { return _DisableWebCam; }
            set
            {
                if (_DisableWebCam == value) return;
                _DisableWebCam = value;
                OnPropertyChanged(nameof(DisableWebCam));
            }
        }
        #endregion
    }
}
