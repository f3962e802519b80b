/*
 * Holds the application's settings as change-notifying properties on the ApplicationManager
 * partial class. Most setters store the new value and raise OnPropertyChanged only when it differs
 * from the stored one; [JsonIgnore] marks runtime-only state that is not serialized. Some setters
 * do more than store the value. KioskMode starts an async install or uninstall of the custom shell
 * once isInitialized is set, and restores the old value if that fails. The SMTP setters recompute
 * IsSMTPSettingComplete, the page-count setters clamp their input, and ExtendMultiDisplay flags a
 * restart.
 */
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DravoVo.Utils
{
	public partial class ApplicationManager : JsonSetting
	{
		public string BrowserDefaultUrl
		{
			get { return _BrowserDefaultUrl; }
			set
			{
				if (_BrowserDefaultUrl != value)
				{
					_BrowserDefaultUrl = value;
					OnPropertyChanged("BrowserDefaultUrl");
				}
			}
		}
		public Size BrowserSize
		{
			get { return _browserSize; }
			set
			{
				if (_browserSize != value)
				{
					_browserSize = value;
					OnPropertyChanged("BrowserSize");
				}
			}
		}
		public DrawingType DrawingType
		{
			get { return _drawingType; }
			set
			{
				if (_drawingType != value)
				{
					_drawingType = value;
					OnPropertyChanged("DrawingType");
				}
			}
		}

		/// <summary>
		/// Whether the start found a SMART display; runtime state only, never saved.
		/// </summary>
		[JsonIgnore]
		public bool IsSmartDeviceConnected { get; private set; }

		/// <summary>
		/// Unlike the other setters there is no equality check, so every call raises the
		/// notification, even when the value is unchanged.
		/// </summary>
		public void SetSmartDeviceConnected(bool value)
		{
			IsSmartDeviceConnected = value;
			OnPropertyChanged(nameof(IsSmartDeviceConnected));
		}

		[JsonIgnore]
		public bool RestartRequired
		{
			get { return _restartRequired; }
			private set
			{
				if (_restartRequired != value)
				{
					_restartRequired = value;
					OnPropertyChanged("RestartRequired");
				}
			}
		}
		/// <summary>
		/// Changes made while isInitialized is false leave the flag alone, so only changes after
		/// startup ask for a restart.
		/// </summary>
		public void SetRestartRequiredIfStarted()
		{
			if (isInitialized) RestartRequired = true;
		}

		[JsonIgnore]
		public bool WindowsRestartRequired
		{
			get { return _windowsRestartRequired; }
			set
			{
				if (_windowsRestartRequired != value)
				{
					_windowsRestartRequired = value;
					OnPropertyChanged("WindowsRestartRequired");
				}
			}
		}
		/// <summary>
		/// Works the same way as SetRestartRequiredIfStarted, but this flag also has a public
		/// setter, so it can be set or cleared directly.
		/// </summary>
		public void SetWindowsRestartRequiredIfStarted()
		{
			if (isInitialized) WindowsRestartRequired = true;
		}

		public bool KioskMode
		{
			get { return _KioskMode; }
			set
			{
				if (_KioskMode != value)
				{
					// The previous value is kept so the continuation below can restore it if the
					// shell change fails.
					bool oldValue = _KioskMode;
					_KioskMode = value;
					OnPropertyChanged("KioskMode");
					// Before initialization only the field changes and no shell install or
					// uninstall is started.
					if (isInitialized)
					{
						Task<bool> customShellStateChange = value ? CustomShell.InstallAsync() : CustomShell.UninstallAsync();
						// The rollback writes the field directly instead of going through this
						// setter, so it does not start a second install or uninstall.
						customShellStateChange.ContinueWith((task) =>
						{
							// If the shell change reports failure, the field goes back to the old
							// value and a change notification is raised for it.
							if (task.Result == false)
							{
								_KioskMode = oldValue;
								OnPropertyChanged("KioskMode");
							}
						});
					}
				}
			}
		}

		public string EmailSender
		{
			get { return _emailSender; }
			set
			{
				if (_emailSender != value)
				{
					// A non-blank value that does not match the address pattern is stored as null,
					// so a value such as "abc" clears the sender; blank values are stored
					// unchanged. The equality check above uses the raw input, not the normalized
					// value.
					if (!StaticHelpers.IsNullEmptyOrWhiteSpace(value) && !StaticHelpers.IsMatching(value, @"^\w+([-+.']\w+)*@\w+([-.]\w+)*\.\w+([-.]\w+)*$")) value = null;
					_emailSender = value;
					OnPropertyChanged("EmailSender");
					// Each change to sender, server, port or password recomputes
					// IsSMTPSettingComplete; the SSL and timeout setters do not.
					CheckSMTPSettings();
				}
			}
		}
		public string SMTPServer
		{
			get { return _SMTPServer; }
			set
			{
				if (_SMTPServer != value)
				{
					_SMTPServer = value;
					OnPropertyChanged("SMTPServer");
					CheckSMTPSettings();
				}
			}
		}
		public string SMTPPort
		{
			get { return _SMTPPort; }
			set
			{
				if (_SMTPPort != value)
				{
					_SMTPPort = value;
					OnPropertyChanged("SMTPPort");
					CheckSMTPSettings();
				}
			}
		}
		public string SMTPPassword
		{
			get { return _SMTPPassword; }
			set
			{
				if (_SMTPPassword != value)
				{
					_SMTPPassword = value;
					OnPropertyChanged("SMTPPassword");
					CheckSMTPSettings();
				}
			}
		}
		public bool SMTPEnalbleSSL
		{
			get { return _SMTPEnalbleSSL; }
			set
			{
				if (_SMTPEnalbleSSL != value)
				{
					_SMTPEnalbleSSL = value;
					OnPropertyChanged("SMTPEnalbleSSL");
				}
			}
		}

		/// <summary>
		/// The SMTP sender and login: the one the settings keep as EmailSender.
		/// </summary>
		[JsonIgnore]
		public string SMTPUsername => EmailSender;

		/// <summary>
		/// The time in milliseconds a mail may take to send (SmtpClient.Timeout).
		/// </summary>
		public int SMTPTimeout
		{
			get { return _SMTPTimeout; }
			set
			{
				if (_SMTPTimeout != value)
				{
					_SMTPTimeout = value;
					OnPropertyChanged("SMTPTimeout");
				}
			}
		}

		[JsonIgnore]
		public bool IsSMTPSettingComplete
		{
			get { return _IsSMTPSettingComplete; }
			private set
			{
				if (_IsSMTPSettingComplete != value)
				{
					_IsSMTPSettingComplete = value;
					OnPropertyChanged("IsSMTPSettingComplete");
				}
			}
		}

		/// <summary>
		/// Sender and server must not be blank. Port and password only need to be non-empty, so a
		/// port of " " counts as present. For example, a sender and server with port "587" and an
		/// empty password give false.
		/// </summary>
		private void CheckSMTPSettings()
		{
			if (StaticHelpers.IsNullEmptyOrWhiteSpace(EmailSender) || StaticHelpers.IsNullEmptyOrWhiteSpace(SMTPServer))
			{
				IsSMTPSettingComplete = false;
				return;
			}
			IsSMTPSettingComplete = !string.IsNullOrEmpty(SMTPPort) && !string.IsNullOrEmpty(SMTPPassword);
		}

		public int MaxElementPerPage
		{
			get { return _MaxElementPerPage; }
			set
			{
				if (_MaxElementPerPage != value)
				{
					// The value is clamped to the range 2 to 100, so 150 becomes 100 and 0 becomes
					// 2. Because the check above compares the raw input, setting 150 when 100 is
					// already stored still raises a notification.
					_MaxElementPerPage = Math.Min(100, Math.Max(2, value));
					OnPropertyChanged("MaxElementPerPage");
				}
			}
		}

		public int MaxBrowserPerPage
		{
			get { return _MaxBrowserPerPage; }
			set
			{
				if (_MaxBrowserPerPage == value) return;
				// The value is clamped to the range 2 to 10, so 1 becomes 2 and 25 becomes 10.
				_MaxBrowserPerPage = Math.Min(10, Math.Max(2, value));
				OnPropertyChanged("MaxBrowserPerPage");
			}
		}

		public bool ShowMyDocumentsInRecap
		{
			get { return _ShowMyDocumentsInRecap; }
			set
			{
				if (_ShowMyDocumentsInRecap != value)
				{
					_ShowMyDocumentsInRecap = value;
					OnPropertyChanged("ShowMyDocumentsInRecap");
				}
			}
		}

		public bool ShowAllStorageDevicesInRecap
		{
			get { return _ShowAllStorageDevicesInRecap; }
			set
			{
				if (_ShowAllStorageDevicesInRecap != value)
				{
					_ShowAllStorageDevicesInRecap = value;
					OnPropertyChanged("ShowAllStorageDevicesInRecap");
				}
			}
		}

		public bool ShowMyDocumentsInFileManager
		{
			get { return _ShowMyDocumentsInFileManager; }
			set
			{
				if (_ShowMyDocumentsInFileManager != value)
				{
					_ShowMyDocumentsInFileManager = value;
					OnPropertyChanged("ShowMyDocumentsInFileManager");
				}
			}
		}

		public PageScreenshotsPosition PageScreenshotsPosition
		{
			get { return _PageScreenshotsPosition; }
			set
			{
				if (_PageScreenshotsPosition == value) return;

				_PageScreenshotsPosition = value;

				OnPropertyChanged("PageScreenshotsPosition");
			}
		}

		public bool ShowAllStorageDevicesInFileManager
		{
			get { return _ShowAllStorageDevicesInFileManager; }
			set
			{
				if (_ShowAllStorageDevicesInFileManager != value)
				{
					_ShowAllStorageDevicesInFileManager = value;
					OnPropertyChanged("ShowAllStorageDevicesInFileManager");
				}
			}
		}

		/// <summary>
		/// Screen bounds are runtime state and are not serialized.
		/// </summary>
		[JsonIgnore]
		public System.Drawing.Rectangle ScreenBounds
		{
			get { return _ScreenBounds; }
			set
			{
				if (_ScreenBounds == value) return;
				if (_ScreenBounds.X == value.X && _ScreenBounds.Y == value.Y && _ScreenBounds.Width == value.Width && _ScreenBounds.Height == value.Height) return;
				_ScreenBounds = value;
				OnPropertyChanged("ScreenBounds");
			}
		}

		[JsonIgnore]
		public bool RecMultiFlagActive
		{
			get { return _RecMultiFlagActive; }
			set
			{
				if (_RecMultiFlagActive != value)
				{
					_RecMultiFlagActive = value;
					OnPropertyChanged("RecMultiFlagActive");
				}
			}
		}

		[JsonIgnore]
		public bool IsMultiDisplayAvailable
		{
			get { return _IsMultiDisplayAvailable; }
			set
			{
				if (_IsMultiDisplayAvailable != value)
				{
					_IsMultiDisplayAvailable = value;
					OnPropertyChanged("IsMultiDisplayAvailable");
				}
			}
		}

		public bool ExtendMultiDisplay
		{
			get { return _ExtendMultiDisplay; }
			set
			{
				if (_ExtendMultiDisplay != value)
				{
					_ExtendMultiDisplay = value;
					// The restart flag is set before this property's notification, so handlers of
					// ExtendMultiDisplay already see the updated RestartRequired.
					SetRestartRequiredIfStarted();
					OnPropertyChanged("ExtendMultiDisplay");
				}
			}
		}

		public bool RecMultiDisplay
		{
			get { return _RecMultiDisplay; }
			set
			{
				if (_RecMultiDisplay == value) return;
				_RecMultiDisplay = value;
				OnPropertyChanged("RecMultiDisplay");
			}
		}
	}
}
