/*
 * Holds the user-facing settings of ApplicationManager as change-notifying properties: each setter
 * returns early on an unchanged value and otherwise stores it and raises PropertyChanged.
 * Assigning CurrentMeeting disposes the outgoing meeting, clears browser state and installs a
 * replacement, creating a new local meeting when given null, so the field is non-null after any
 * assignment. The user name is resolved once, asynchronously, from the domain display name or the
 * Windows account name. Calendar settings call UpdateCalendarService after a real change, and the
 * SOLRITRA ones also rebuild the account and clear its verification. The licence version type
 * restricts both the calendar service type and the SOLRITRA server URL.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Drawing.Imaging;
using System.Management;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json;
using NLog;
using DravoVo.License;
using Timer = System.Timers.Timer;

namespace DravoVo.Utils
{
    public partial class ApplicationManager : JsonSetting
    {
        #region JSON SETTINGS

        /// <summary>
        /// Marked JsonIgnore, so the meeting is runtime state only and is never written to or read
        /// from the persisted settings.
        /// </summary>
        [JsonIgnore]
        public Meeting CurrentMeeting
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _currentMeeting;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                // A non-null value equal to the current meeting is ignored, but null always
                // continues, so assigning null while a meeting is set swaps in a fresh local
                // meeting every time.
                if (object.Equals(_currentMeeting, value) && value != null)
                    return;

                if (_currentMeeting != null)
                {
                    // Unsubscribing before Dispose means disposing the outgoing meeting cannot
                    // re-enter Meeting_Disposed and queue yet another reset.
                    _currentMeeting.Disposed -= Meeting_Disposed;
                    _currentMeeting.Dispose();

                    // Cookies are cleared whenever a non-null meeting is replaced; history is
                    // cleared as well only when ClearChromeCache is on.
                    WebBrowserUtils.ClearCefCookies();

                    if (ClearChromeCache)
                    {
                        WebBrowserUtils.ClearChromeHistory();
                    }
                }

                if (value == null)
                {
                    // Null is replaced by a new Local meeting with a short GUID id, so readers of
                    // CurrentMeeting after this setter never see null.
                    value = new Meeting(StringExtensions.GetShortGuid(), MeetingType.Local);
                }

                _currentMeeting = value;
                // Subscribing here lets a dispose of the active meeting from elsewhere swap it out
                // through Meeting_Disposed.
                _currentMeeting.Disposed += new EventHandler(Meeting_Disposed);

                // Listeners are told in a fixed order: the property binding first, then the share
                // buttons are refreshed, then CurrentMeetingChanged is raised, all after the new
                // meeting is subscribed.
                OnPropertyChanged(nameof(CurrentMeeting));

                RefreshShareMeetingButtons();

                CurrentMeetingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Meeting_Disposed(object sender, EventArgs e)
        {
            // The sender must still be the current meeting; a meeting that was already replaced
            // (and so unsubscribed) is ignored, which keeps a late notification from resetting a
            // newer meeting.
            if (object.Equals(CurrentMeeting, sender))
            {
                // Assigning null goes through the setter above, which creates a new local meeting
                // in place of the disposed one.
                RunInContext(() => CurrentMeeting = null);
            }
        }

        /// <summary>
        /// Read-only and JSON-ignored; it stays null until TryGetUserNameAsync fills it.
        /// </summary>
        [JsonIgnore]
        public string Username => _Username;

        /// <summary>
        /// The display name of the signed-in user in the domain; null when the computer is not in
        /// a domain or the domain can't be reached.
        /// </summary>
        private static Task<string> GetActiveDomainUsernameAsync() => Task.Run(() =>
        {
            try
            {
                // On Windows a domain name equal to the machine name means a local account, so no
                // directory lookup is attempted.
                if (string.Equals(Environment.UserDomainName, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                    return null;
                // Any failure from the directory lookup, such as an unreachable domain, falls into
                // the catch and yields null rather than faulting the task.
                return System.DirectoryServices.AccountManagement.UserPrincipal.Current?.DisplayName;
            }
            catch
            {
                return null;
            }
        });

        [MethodImpl(MethodImplOptions.NoInlining)]
        private async Task TryGetUserNameAsync()
        {
            // The lookup runs on a pool thread via Task.Run, so awaiting it keeps slow directory
            // calls off the caller.
            var userOnDomain = await GetActiveDomainUsernameAsync();
            // Checked after the await, so only the first resolution is stored; a name already set
            // by the time the lookup returns is kept.
            if (_Username == null)
            {
                // Falls back to the Windows account name, so a local or unreachable-domain user
                // still gets a name, for example the logon name instead of a display name.
                _Username = userOnDomain ?? Environment.UserName;
                // The resolved name is also pushed into the meeting already open, since it may
                // have been created before the lookup finished.
                if (this.CurrentMeeting != null)
                    this.CurrentMeeting.Username = _Username;
                OnPropertyChanged(nameof(Username));
            }
        }

        public bool ManageItemsInLauncher
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _ManageItemsInLauncher;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                // The same guard as in the other boolean settings: an unchanged value raises no
                // notification, so bindings writing the same value back do not loop.
                if (_ManageItemsInLauncher == value)
                    return;

                _ManageItemsInLauncher = value;
                OnPropertyChanged(nameof(ManageItemsInLauncher));
            }
        }

        public string Password
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _password;

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                if (_password == value)
                    return;

                _password = value;
                OnPropertyChanged(nameof(Password));
            }
        }

        public bool HideDesktop
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _HideDesktop ?? false;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                // Only a stored value can match, so the first assignment always proceeds; with
                // nothing stored, setting false still stores false and raises PropertyChanged.
                if (_HideDesktop.HasValue && _HideDesktop.Value == value)
                    return;

                var visible = !value;

                var hasValue = _HideDesktop.HasValue;

                Task.Run(() =>
                {
                    if (hasValue)
                    {
                        try
                        {
                        }
                        catch (Exception ex)
                        {
                            LogManager.GetCurrentClassLogger().Error(new Exception("Couldn't trigger hide/show desktop / menu.", ex));
                        }
                    }
                });

                // The new value and its notification are applied on the calling thread without
                // waiting for the background task started above.
                _HideDesktop = value;
                OnPropertyChanged(nameof(HideDesktop));
            }
        }

        public bool ShowWindowsStartMenu
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => this._showWindowsStartMenu;

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                if (this._showWindowsStartMenu == value)
                    return;

                this._showWindowsStartMenu = value;
                OnPropertyChanged("ShowWindowsStartMenu");
            }
        }

        public bool LauncerAlwaysVisible
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => this._launcerAlwaysVisible;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                if (this._launcerAlwaysVisible == value)
                    return;

                this._launcerAlwaysVisible = value;

                OnPropertyChanged(nameof(LauncerAlwaysVisible));

                // Besides the property binding, the new value is broadcast under the
                // "AppLauncerAlwaysVisibleChanged" message so listeners outside this object can
                // react.
                Messenger.Default.Notify("AppLauncerAlwaysVisibleChanged", value);
            }
        }

        public bool ShowStatusBar
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _showStatusBar;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                if (_showStatusBar == value)
                    return;

                _showStatusBar = value;

                OnPropertyChanged("ShowStatusBar");
            }
        }

        public bool ShowMeetingRoomName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _showMeetingRoomName;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                if (_showMeetingRoomName == value)
                    return;

                _showMeetingRoomName = value;
                OnPropertyChanged(nameof(ShowMeetingRoomName));
            }
        }

        public bool ShowClock
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _showClock;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                if (_showClock == value)
                    return;

                _showClock = value;

                OnPropertyChanged(nameof(ShowClock));
            }
        }

        public bool TimeIn24Hour
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _TimeIn24Hour;

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                if (_TimeIn24Hour == value)
                    return;

                _TimeIn24Hour = value;

                OnPropertyChanged("TimeIn24Hour");
            }
        }

        public bool ShowPrinter
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _ShowPrinter;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                if (_ShowPrinter == value)
                    return;

                _ShowPrinter = value;


                OnPropertyChanged("ShowPrinter");
            }
        }

        public bool EnableDesktopWriting
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _EnableDesktopWriting;

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                if (_EnableDesktopWriting == value)
                    return;

                _EnableDesktopWriting = value;

                OnPropertyChanged("EnableDesktopWriting");
            }
        }

        public bool QrAlwaysVisible
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _QrAlwaysVisible;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                if (_QrAlwaysVisible == value)
                    return;

                _QrAlwaysVisible = value;
                OnPropertyChanged(nameof(QrAlwaysVisible));
            }
        }

        public bool ShowPopupStartPlannedMeeting
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _ShowPopupStartPlannedMeeting;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                if (_ShowPopupStartPlannedMeeting == value)
                    return;

                _ShowPopupStartPlannedMeeting = value;

                OnPropertyChanged(nameof(ShowPopupStartPlannedMeeting));
            }
        }

        public bool ForceEndSessionAfterCountdown
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _ForceEndSessionAfterCountdown;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                if (_ForceEndSessionAfterCountdown == value)
                    return;

                _ForceEndSessionAfterCountdown = value;
                OnPropertyChanged(nameof(ForceEndSessionAfterCountdown));
            }
        }




        /// <summary>
        /// The two ultrasonic switches are independent; each raises only its own notification.
        /// </summary>
        public bool UltrasonicSendingEnable
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _UltrasonicSendingEnable;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                if (_UltrasonicSendingEnable == value)
                    return;
                _UltrasonicSendingEnable = value;
                OnPropertyChanged("UltrasonicSendingEnable");
            }
        }

        public bool UltrasonicListeningEnable
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _UltrasonicListeningEnable;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                if (_UltrasonicListeningEnable == value)
                    return;

                _UltrasonicListeningEnable = value;
                OnPropertyChanged("UltrasonicListeningEnable");
            }
        }

        public CalendarServiceType CalendarServiceType
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // Any licence other than CONNECTED is pinned to Exchange; the getter also rewrites
                // the stored value so a persisted SOLRITRA choice cannot survive under such a licence.
                if (LicenseTerms.Default.VersionType != VersionType.CONNECTED)
                {
                    // Assigning the field inside the getter means reading the property is enough
                    // to overwrite a persisted non-Exchange value.
                    _CalendarServiceType = CalendarServiceType.Microsoft_Exchange;
                }

                return _CalendarServiceType;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {

                if (LicenseTerms.Default.VersionType != VersionType.CONNECTED)
                {
                    // Coerced before the equality check, so setting SOLRITRA under a non-CONNECTED
                    // licence becomes a no-op when Exchange is already stored.
                    value = CalendarServiceType.Microsoft_Exchange;
                }

                // Compared after coercion, so any attempt to set another service under a
                // non-CONNECTED licence ends here once Exchange is stored.
                if (_CalendarServiceType == value)
                    return;

                _CalendarServiceType = value;
                OnPropertyChanged(nameof(CalendarServiceType));

                // Refreshes the calendar service only after a real change of type.
                UpdateCalendarService(100);
            }
        }

        public string SOLRITRACalendarServerUrl
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                var versionType = LicenseTerms.Default.VersionType;

                // Under a ROOM licence the URL reads as empty, but the stored field is left alone,
                // so a later change of licence shows the saved URL again.
                if (versionType == VersionType.ROOM)
                {
                    return string.Empty;
                }

                return this._SOLRITRACalendarServerUrl;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                // The guard compares against the backing field, not the getter, so under a ROOM
                // licence a new URL is still stored and triggers the refresh, even though reads
                // return empty.
                if (_SOLRITRACalendarServerUrl == value)
                    return;

                this._SOLRITRACalendarServerUrl = value;
                OnPropertyChanged(nameof(SOLRITRACalendarServerUrl));

                // Changing the server, user or password rebuilds the SOLRITRA account and drops its
                // verified state, so the connection must be verified again with the new
                // credentials.
                UpdateCalendarService(100);
                UpdateSolritraAccount();
                ClearSolritraAccountVerified();
            }
        }

        public string SOLRITRACalendarUser
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => this._SOLRITRACalendarUser;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                // Same rule as the other SOLRITRA settings: only a real change rebuilds the account and
                // clears verification.
                if (_SOLRITRACalendarUser != value)
                {
                    // The field is stored before the refresh calls so they see the new user.
                    this._SOLRITRACalendarUser = value;
                    OnPropertyChanged(nameof(SOLRITRACalendarUser));

                    UpdateCalendarService(100);
                    UpdateSolritraAccount();
                    ClearSolritraAccountVerified();
                }
            }
        }

        public string SOLRITRACalendarUserPassword
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => this._SOLRITRACalendarUserPassword;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                // A password equal to the stored one skips the rebuild, so the account keeps its
                // verified state.
                if (_SOLRITRACalendarUserPassword == value)
                    return;

                this._SOLRITRACalendarUserPassword = value;
                OnPropertyChanged(nameof(SOLRITRACalendarUserPassword));

                UpdateCalendarService(100);
                UpdateSolritraAccount();
                ClearSolritraAccountVerified();
            }
        }

        public string ExchangeCalendarServerUrl
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => this._ExchangeCalendarServerUrl;

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                if (_ExchangeCalendarServerUrl == value)
                    return;

                this._ExchangeCalendarServerUrl = value;

                // The equality check above ran against the raw input, so assigning an empty or
                // whitespace value when the default is already stored still passes it, resets to
                // the default, and raises the notification and refresh again.
                if (string.IsNullOrWhiteSpace(_ExchangeCalendarServerUrl))
                    this._ExchangeCalendarServerUrl = "https://outlook.office365.com/EWS/Exchange.asmx";

                OnPropertyChanged(nameof(ExchangeCalendarServerUrl));

                UpdateCalendarService(100);
            }
        }

        public string ExchangeCalendarUser
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => this._ExchangeCalendarUser;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                if (_ExchangeCalendarUser == value)
                    return;

                this._ExchangeCalendarUser = value;
                OnPropertyChanged(nameof(ExchangeCalendarUser));

                // Exchange credential changes refresh the calendar service but, unlike the SOLRITRA
                // settings, keep no verification state to clear.
                UpdateCalendarService(100);
            }
        }

        public string ExchangeCalendarUserPassword
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => this._ExchangeCalendarUserPassword;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                if (_ExchangeCalendarUserPassword == value)
                    return;

                this._ExchangeCalendarUserPassword = value;
                OnPropertyChanged(nameof(ExchangeCalendarUserPassword));

                // Unlike the SOLRITRA password, only the calendar service is refreshed here.
                UpdateCalendarService(100);
            }
        }

        #endregion
    }
}
