/*
 * Holds the application's license state in one observable object, keeps it in an encrypted file
 * and keeps it in step with a licensing server. InitializeAsync must run first: it loads the file,
 * records its path and computes Status, and until then SaveToFileAsync returns false. After that,
 * each change to a property not marked JsonIgnore schedules a short-delayed save, each new save
 * cancels the pending one, and readWriteLock keeps the read and the writes apart. Activation,
 * deactivation, update and trial requests post to the server and then apply the returned license
 * data on the caller's SynchronizationContext, where CheckStatus derives Status from Key,
 * ExpirationDate and the forward-only ClockTime. CheckIntegrityAsync re-checks the stored serial
 * in the background: it clears the license when the serial is refused and retries later on other
 * failures.
 */
using Newtonsoft.Json;
using Galvitia.SOLRITRA.Connectors;
using DravoVo.Utils;
using UHWID;
using Crypto = SOLRITRA.Core.Common.Crypto;
using System;
using System.Configuration;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;

namespace DravoVo.License
{
    public partial class LicenseTerms : ObservableObject
    {
        /// <summary>
        /// Raised with the exception that made an activation, deactivation, update or trial request
        /// fail, just before that exception is rethrown to the caller.
        /// </summary>
        public event ParamEventHandler<Exception> ActivateException;
        /// <summary>
        /// These four events fire from the matching setters only when the value really changes,
        /// right after PropertyChanged.
        /// </summary>
        public event EventHandler StatusChanged;
        public event EventHandler VersionChanged;
        public event EventHandler IsExceedingChanged;
        public event EventHandler IsTrialChanged;
        /// <summary>
        /// Token source of the save that is waiting or writing now. Each SaveToFileAsync call
        /// cancels it and replaces it, so a burst of property changes normally ends in a single
        /// write.
        /// </summary>
        private CancellationTokenSource cancelSave;
        /// <summary>
        /// Shared by the activate, deactivate and update calls, so starting one cancels the one
        /// before it. Response callbacks check this token and skip applying their data once it is
        /// cancelled.
        /// </summary>
        private CancellationTokenSource cancelActivateRequest;
        /// <summary>
        /// Path passed to InitializeAsync. While it is null or empty, SaveToFileAsync returns false
        /// without writing.
        /// </summary>
        private string sharedFile;
        /// <summary>
        /// Held while InitializeAsync reads the file and while SaveToFileAsync writes it, so a save
        /// cannot overlap the initial read.
        /// </summary>
        private readonly SingleSemaphore readWriteLock;

        /// <summary>
        /// Used to populate this object from the stored file and to parse server error bodies.
        /// SaveToFileAsync serializes without these settings.
        /// </summary>
        [JsonIgnore]
        private static JsonSerializerSettings DefaultSerializerSettings;

        /// <summary>
        /// Built by the static constructor; Default hands out this one lazily created instance.
        /// </summary>
        private static readonly Lazy<LicenseTerms> defaultInstance;

        /// <summary>
        /// The licensing host, unless a setting points the requests at another server (such as one
        /// on this machine): the LICENSE_SERVER_URL environment variable, else the LicenseServerUrl
        /// app setting.
        /// </summary>
        [JsonIgnore]
        public string ServerUrl => Environment.GetEnvironmentVariable("LICENSE_SERVER_URL") ?? ConfigurationManager.AppSettings["LicenseServerUrl"] ?? LicensingHostUrl();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string LicensingHostUrl()
        {
            // The server path depends on whether the app runs in Galvitia mode.
            if (((App) App.Current).InRemagoMode)
                return "https://licensing.example/rest/V1/smart/";
            else
                return "https://licensing.example/rest/V1/oem/";
        }

        public static LicenseTerms Default => defaultInstance.Value;

        private string _serial;
        /// <summary>
        /// The serial sent with seat and check requests. Like every persisted property, a real
        /// change schedules a save through OnPropertyChanged.
        /// </summary>
        public string Serial
        {
            get => _serial;
            set
            {
                if (_serial == value)
                    return;

                _serial = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Holds the license ID from a successful server response. It is set to null when the
        /// license is inactive, deactivated or refused, and CheckStatus treats a null or empty Key
        /// as Invalid.
        /// </summary>
        private string _key;
        public string Key
        {
            get => _key;
            private set
            {
                if (_key == value)
                    return;

                _key = value;
                OnPropertyChanged();
            }
        }

        private bool _IsTrial;
        public bool IsTrial
        {
            get => _IsTrial;
            private set
            {
                if (_IsTrial == value)
                    return;

                _IsTrial = value;
                OnPropertyChanged();
                IsTrialChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private bool _IsExceeding;
        /// <summary>
        /// When true, ExpirationDate comes from the response's exceeding expiration instead of the
        /// license's own expiration date.
        /// </summary>
        public bool IsExceeding
        {
            get => _IsExceeding;
            private set
            {
                if (_IsExceeding == value)
                    return;

                _IsExceeding = value;
                OnPropertyChanged();
                IsExceedingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private DateTimeOffset? _expirationDate;
        public DateTimeOffset? ExpirationDate
        {
            get => _expirationDate;
            private set
            {
                if (_expirationDate == value)
                    return;

                _expirationDate = value;
                OnPropertyChanged();
                // ExpireRemainingDays is computed from this value, so listeners are told it
                // changed too.
                OnPropertyChanged(nameof(ExpireRemainingDays));
            }
        }

        private DateTimeOffset _clockTime;
        /// <summary>
        /// The latest time the app has recorded. It is persisted, so CheckStatus can still notice
        /// an expiry after the system clock has been set back.
        /// </summary>
        public DateTimeOffset ClockTime
        {
            get => _clockTime;
            private set
            {
                // The value only moves forward; an earlier value is ignored. Example: with
                // ClockTime at 10:00, setting 09:30 keeps 10:00, while setting 11:00 stores 11:00.
                if (_clockTime == value || value < _clockTime)
                    return;

                _clockTime = value;
                OnPropertyChanged();
            }
        }

        private VersionType _versionType;
        public VersionType VersionType
        {
            get => _versionType;
            private set
            {
                if (_versionType == value)
                    return;

                _versionType = value;
                OnPropertyChanged();

                // Alte Platform
                Messenger.Default.Notify("AppVersionChanged", _versionType);

                // Neue Plattform
                VersionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private LicenseStatus _status;

        /// <summary>
        /// Whole days left, truncated toward zero by the int cast. An expiry 10.7 days ahead gives
        /// 10, 0.4 days past gives 0, and 1.2 days past gives -1.
        /// </summary>
        [JsonIgnore]
        public int? ExpireRemainingDays
        {
            get
            {
                if (ExpirationDate != null)
                    return (int)(ExpirationDate - DateTime.UtcNow).Value.TotalDays;

                // Without an expiration date the result is int.MaxValue, so this nullable property
                // never returns null.
                return int.MaxValue;
            }
        }

        /// <summary>
        /// Never stored; CheckStatus computes it again after loading the file and after each server
        /// response.
        /// </summary>
        [JsonIgnore]
        public LicenseStatus Status
        {
            get => _status;
            private set
            {
                if (_status == value)
                    return;

                _status = value;
                OnPropertyChanged();

                // Alte Platform
                Messenger.Default.Notify("AppStatusChanged", _status);
                
                // Neue Plattform
                this.StatusChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private bool _IsBusy;
        [JsonIgnore]
        public bool IsBusy
        {
            get => _IsBusy;
            private set
            {
                if (_IsBusy == value)
                    return;

                _IsBusy = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Besides raising PropertyChanged, this schedules a save for every persisted property. A
        /// name with no public property, or a property marked JsonIgnore (Status, IsBusy,
        /// ExpireRemainingDays), only raises the event. The save is not awaited; with its default 5
        /// ms delay, a run of changes such as the ones Clear makes cancel each other's pending
        /// saves, and normally only the last one writes.
        /// </summary>
        public override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            // Nicht speichern bei JsonIgnore
            if (!(GetType().GetProperty(propertyName) is PropertyInfo property) || Attribute.IsDefined(property, typeof(JsonIgnoreAttribute)))
                return;

            // Datei aktualisieren
            SaveToFileAsync().Forget(true);
        }

        /// <summary>
        /// Loads the stored state into this instance, then records the path and computes Status. An
        /// empty path returns at once, so saving stays disabled and Status is left as it is.
        /// </summary>
        public async Task InitializeAsync(string sharedFilePath)
        {
            // Falls vorhanden, einlesen
            if (string.IsNullOrEmpty(sharedFilePath))
                return;

            try
            {
                await readWriteLock.WaitAsync();

                if (File.Exists(sharedFilePath))
                {
                    // Datei einlesen
                    string content = await Task.Run(() =>
                    {
                        // FileShare.ReadWrite lets the read go ahead even when another handle has
                        // the file open for writing.
                        using (FileStream stream = File.Open(sharedFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (StreamReader streamReader = new StreamReader(stream))
                            return streamReader.ReadToEnd();
                    });

                    // The file text is decrypted with the device UID and the resulting JSON is
                    // written onto this existing instance, so properties missing from the file
                    // keep their current values. A decrypt or parse failure is swallowed by the
                    // empty catch below.
                    if (!string.IsNullOrWhiteSpace(content))
                        JsonConvert.PopulateObject(Crypto.Decrypt(content, UHWIDEngine.UID), this, DefaultSerializerSettings);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // The path is set only after loading, so any save triggered by setters during
                // PopulateObject still finds no path and writes nothing; the file is not rewritten
                // with the data just read from it.
                sharedFile = sharedFilePath;
                readWriteLock.TryRelease();
                // Runs even after a failed read, so Status always reflects whatever Key and dates
                // are now held.
                CheckStatus();
            }
        }

        // Lizenzierung abmelden
        public void Clear()
        {
            // The pending request is cancelled first. Its response callback checks the token, so
            // it cannot write license data back after the reset below.
            CancelActivation();
            IsTrial = false;
            IsExceeding = false;
            Serial = null;
            ExpirationDate = null;
            VersionType = VersionType.NONE;
            Status = LicenseStatus.Invalid;
            // ClockTime cannot move backward, so this moves it up to the present rather than
            // resetting it.
            ClockTime = DateTimeOffset.Now;
            Key = null;
        }

        // Lizenzierung abbrechen
        public void CancelActivation()
        {
            // The cancelled request's response callback then returns without applying anything.
            cancelActivateRequest?.TryCancel();
            cancelActivateRequest?.Dispose();
        }

        // Lizenzierung Aktivieren
        public Task<bool> ActivateLicenseAsync()
        {
            // Any earlier request is cancelled and disposed before a fresh token is made, so only
            // the latest request's response is applied.
            cancelActivateRequest?.TryCancel();
            cancelActivateRequest?.Dispose();
            cancelActivateRequest = new CancellationTokenSource();
            CancellationToken cancel = cancelActivateRequest.Token;
            // true marks the seat as active in the request.
            return ActivateDeactivateLicenseAsync(true, cancel);
        }

        // Lizenzierung deaktivieren
        public Task<bool> DeactivateLicenseAsync()
        {
            cancelActivateRequest?.TryCancel();
            cancelActivateRequest?.Dispose();
            cancelActivateRequest = new CancellationTokenSource();
            CancellationToken cancel = cancelActivateRequest.Token;
            // false marks the seat as inactive, and the response handling then clears Key and
            // Serial whatever the server returns.
            return ActivateDeactivateLicenseAsync(false, cancel);
        }

        public Task<bool> UpdateLicenseAsync()
        {
            cancelActivateRequest?.TryCancel();
            cancelActivateRequest?.Dispose();
            cancelActivateRequest = new CancellationTokenSource();
            CancellationToken cancel = cancelActivateRequest.Token;
            // null leaves the seat's Active field unset in the request; the response is applied in
            // the same way as for activation.
            return ActivateDeactivateLicenseAsync(null, cancel);

        }
        // Testlizenzierung Aktivieren
        public Task ActivateTrialLicenseAsync(VersionType version)
        {
            cancelActivateRequest = new CancellationTokenSource();
            CancellationToken cancel = cancelActivateRequest.Token;
            return ActivateTrialLicenseAsync(version, cancel);
        }

        /// <summary>
        /// Asks the server whether the stored serial is still valid for this device and applies the
        /// answer. A zero timeDelay (the default) checks at once; a positive one waits first, and
        /// the check is abandoned if the token is cancelled during that wait.
        /// </summary>
        public async Task CheckIntegrityAsync(CancellationToken cancel, TimeSpan timeDelay = default)
        {
            // ClockTime moves forward even when there is no serial to check.
            ClockTime = DateTimeOffset.Now;

            // Ohne Seriennummer nichts zu prüfen
            if (string.IsNullOrEmpty(Serial))
                return;

            if (timeDelay.TotalMilliseconds > 0)
            {
                await Extensions.TryDelay(timeDelay, cancel);

                if (cancel.IsCancellationRequested)
                    return;
            }

            Exception error = null;
            bool retry = false;

            try
            {
                string serial = Serial;
                string deviceID = UHWIDEngine.UID;
                SynchronizationContext context = SynchronizationContext.Current;
                // The serial, device UID and current SynchronizationContext are read here, on the
                // calling thread. CheckLicense runs on the thread pool with blocking calls and
                // sends its results back through that context.
                await Task.Run(() => CheckLicense(serial, deviceID, context, cancel), cancel);
            }
            catch (ServiceException ex)
            {
                // A ServiceException means the server answered with a code other than 500, which
                // is taken as a refusal of this serial: the license is cleared at once and no
                // retry is scheduled.
                error = ex;
                Key = null;
                Serial = null;
                Status = LicenseStatus.Invalid;
            }
            catch (Exception ex)
            {
                // Any other failure, such as a network fault, a timeout, a 500 or an error with no
                // code, is logged below and retried later.
                error = ex;
                retry = true;
            }

            // After cancellation, nothing is logged, restarted or retried.
            if (cancel.IsCancellationRequested)
                return;

            if (error != null)
            {
                ILogger logger = ServiceLocator.Default.Resolve<ILogger>();
                if (logger != null)
                    logger.Error(error);
            }

            // Key is empty after a refusal, after a response marking the license inactive, or when
            // it was never set. The state is saved before the restart so the next start loads the
            // cleared license; SaveToFileAsync(null) still waits its default 5 ms.
            if (string.IsNullOrEmpty(Key))
            {
                // Lizenz entfernt: speichern und neu starten
                await SaveToFileAsync(null);
                DravoVo.Utils.Utils.RestartApplication();
            }
            else if (retry)
            {
                // Erneut prüfen in 10 - 30 Minuten
                TimeSpan nextDelay = TimeSpan.FromMinutes(new Random((int)DateTimeOffset.Now.Ticks).Next(10, 30));
                // Next excludes its upper bound, so the wait is 10 to 29 whole minutes; for
                // example, Next returning 17 gives 17 minutes. The next check is started without
                // awaiting and with the same token, so cancelling that token ends the whole chain.
                CheckIntegrityAsync(cancel, nextDelay).Forget(true);
            }
        }

        /// <summary>
        /// Either applies an OK response through context or throws, and CheckIntegrityAsync decides
        /// from the exception type whether to clear the license or retry.
        /// </summary>
        private void CheckLicense(string serial, string deviceID, SynchronizationContext context, CancellationToken cancel)
        {
            using (LicenseDelegatingHandler handler = new LicenseDelegatingHandler())
            using (HttpClient httpClient = HttpClientFactory.Create(handler))
            {
                string url = ServerUrl + "license/check";
                HttpResponseMessage httpResponse = httpClient.PostAsJsonAsync(url, new CheckRequest
                {
                    Serial = serial,
                    DeviceUUID = deviceID
                }, cancel).Result;

                string responseStr = httpResponse.Content?.ReadAsStringAsync().Result;

                if (httpResponse.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    // Send runs the delegate on the captured context and waits for it to finish,
                    // so the setters, their events and the saves they schedule run on the caller's
                    // thread before CheckLicense returns.
                    context.Send(new SendOrPostCallback(delegate (object d)
                    {
                        if (cancel.IsCancellationRequested)
                            return;

                        var license = JsonConvert.DeserializeObject<LicenseResponse>(responseStr);

                        Key = license.ID.ToString();
                        IsTrial = license.LicenseData.Trial;
                        IsExceeding = license.Exceeding;
                        ClockTime = DateTimeOffset.Now;
                        // Because IsExceeding has just been set, an exceeding license takes its
                        // exceeding expiration instead of its own. The chosen date is converted to
                        // local time, and a missing one leaves ExpirationDate null, which
                        // CheckStatus treats as no end date.
                        DateTime? expirationDate = IsExceeding ? license.ExceedingExpiration : license.LicenseData.ExpirationDate;
                        ExpirationDate = expirationDate.HasValue ? (DateTimeOffset)expirationDate.Value.ToLocalTime() : default(DateTimeOffset?);

                        // A response marking the license inactive clears Key and Serial, even
                        // though the ID was stored just above.
                        if (license.Active == false)
                        {
                            Key = null;
                            Serial = null;
                        }

                        // Status must be current before the version test below reads it.
                        CheckStatus();

                        var version = TypeCodeToVersion(license.LicenseData.TypeCode);
                        // An active license always takes the server's edition. Otherwise the
                        // edition changes only when the server's value is lower in the enum's
                        // order than the current one, so a license that is not active can lose an
                        // edition but never gain one.
                        if (Status == LicenseStatus.Active || version < VersionType)
                            VersionType = version;
                    }), null);
                    return;
                }

                string error = null;
                string code = null;
                try
                {
                    // An unparsable error body leaves both error and code null.
                    var exceptionObject = JsonConvert.DeserializeObject<ErrorResponse>(responseStr, DefaultSerializerSettings);
                    error = exceptionObject?.Message;
                    code = exceptionObject?.Code;
                }
                catch
                {
                }

                // Serverfehler: später erneut versuchen
                if (code == "500" || string.IsNullOrEmpty(code))
                    throw new Exception("Internal Server Error");

                // Reached only with a code other than 500, and it becomes a ServiceException that
                // makes CheckIntegrityAsync clear the license. A 500 or a missing code, such as a
                // 502 whose body is an HTML page, throws a plain Exception above, which is
                // retried. The message falls back to the HTTP reason phrase.
                throw new ServiceException(code, error ?? httpResponse.ReasonPhrase);
            }
        }

        /// <summary>
        /// Writes the whole state, serialized and encrypted with the device UID, to sharedFile
        /// after a delay, and returns true only when the content was written. A null delay means 5
        /// ms, and zero or a negative value writes without waiting.
        /// </summary>
        public async Task<bool> SaveToFileAsync(TimeSpan? delay = default)
        {
            if (string.IsNullOrEmpty(sharedFile))
                return false;

            // Superseding the pending save ends its delay or lock wait with a cancellation, so
            // only the newest save writes.
            cancelSave?.TryCancel();

            cancelSave = new CancellationTokenSource();
            CancellationToken cancel = cancelSave.Token;

            try
            {
                if (!delay.HasValue)
                    delay = TimeSpan.FromMilliseconds(5);

                if (delay.Value.TotalMilliseconds > 0)
                    await Task.Delay(delay.Value, cancel);

                await readWriteLock.WaitAsync(cancel);

                string directoryPart = Path.GetDirectoryName(sharedFile);
                // Creates the folder on first save if it does not exist.
                if (!Directory.Exists(directoryPart))
                    Directory.CreateDirectory(directoryPart);

                return await Task.Run(() =>
                {
                    if (cancel.IsCancellationRequested)
                        return false;

                    string content = Crypto.Encrypt(JsonConvert.SerializeObject(this, Formatting.Indented), UHWIDEngine.UID);

                    // FileMode.Create creates the file or truncates the existing one;
                    // FileShare.ReadWrite matches the sharing used when reading.
                    using (FileStream stream = File.Open(sharedFile, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                    using (StreamWriter streamWriter = new StreamWriter(stream))
                    {
                        if (cancel.IsCancellationRequested)
                            return false;

                        streamWriter.Write(content);
                    }

                    return true;
                });
            }
            catch (Exception e)
            {
                // A cancelled delay or wait is expected when a newer save takes over, so it is not
                // logged. Other failures are logged when an ILogger is registered, and both cases
                // return false.
                if (!cancel.IsCancellationRequested)
                {
                    ILogger logger = ServiceLocator.Default.Resolve<ILogger>();
                    if (logger != null)
                        logger.Error(e);
                }

                return false;
            }
            finally
            {
                readWriteLock.TryRelease();
            }
        }

        /// <summary>
        /// With no Key the status is Invalid, and with a Key but no ExpirationDate it is Active.
        /// Otherwise it is Expired once the expiry lies before the current time or before
        /// ClockTime. Example: an expiry on the 10th, ClockTime stored on the 12th, and the system
        /// clock set back to the 8th gives Expired, because the expiry is still ahead of now but
        /// earlier than ClockTime.
        /// </summary>
        private void CheckStatus()
        {
            if (!string.IsNullOrEmpty(Key))
            {
                if (ExpirationDate == null)
                    Status = LicenseStatus.Active;
                else
                    Status = ExpirationDate.Value - DateTimeOffset.Now < TimeSpan.Zero || ExpirationDate.Value - ClockTime < TimeSpan.Zero ? LicenseStatus.Expired : LicenseStatus.Active;
            }
            else
                Status = LicenseStatus.Invalid;
        }

        /// <summary>
        /// Unknown codes and null map to NONE. Each trial code from VersionToTypeCode maps back to
        /// the same edition here.
        /// </summary>
        private VersionType TypeCodeToVersion(string typeCode)
        {
            switch (typeCode)
            {
                case "WS":
                case "WT":
                case "TS":
                case "TC":
                    return VersionType.CONNECTED;

                case "WR":
                case "TR":
                    return VersionType.ROOM;

                case "WP":
                case "TP":
                    return VersionType.PERSONAL;

                default:
                    return VersionType.NONE;
            }
        }

        /// <summary>
        /// The trial type code the server gives each edition (the trial codes TypeCodeToVersion reads).
        /// </summary>
        private string VersionToTypeCode(VersionType version)
        {
            switch (version)
            {
                case VersionType.CONNECTED:
                    return "TC";
                case VersionType.ROOM:
                    return "TR";
                case VersionType.PERSONAL:
                    return "TP";
                default:
                    // NONE and any other value give null, which the trial request then sends as
                    // its TypeCode.
                    return null;
            }
        }

        /// <summary>
        /// activate is sent as the seat's Active value: true activates, false deactivates and null
        /// updates. On success the response is applied in the same way as in CheckLicense.
        /// </summary>
        private async Task<bool> ActivateDeactivateLicenseAsync(bool? activate, CancellationToken cancel)
        {
            SynchronizationContext context = SynchronizationContext.Current;

            try
            {
                // The seat URL combines ServerUrl with the escaped Serial. A null Serial makes
                // Uri.EscapeUriString throw ArgumentNullException, which the catch below reports
                // through ActivateException like any other failure.
                using (var httpClient = HttpClientFactory.Create(new LicenseDelegatingHandler()))
                {
                    // Request aufbauen
                    string url = ServerUrl + "license/" + Uri.EscapeUriString(Serial) + "/seat";
                    // InstalledVersion is filled only in InRemagoMode, from the entry assembly's
                    // version; DeviceName is the machine's computer description or name.
                    var request = new ActivationRequest
                    {
                        Seat = new ActivationSeat
                        {
                            DeviceName = SystemUtils.GetMachineComputerDescriptionOrName(),
                            DeviceUUID = UHWIDEngine.UID,
                            Active = activate,
                            InstalledVersion = App.Current.InRemagoMode ? Assembly.GetEntryAssembly().GetName().Version.ToString() : null
                        }
                    };

                    // Request senden
                    var httpResponse = await httpClient.PostAsJsonAsync(url, request, cancel);

                    var responseStr = httpResponse.Content?.ReadAsStringAsync().Result;

                    bool httpResponseIsOK = httpResponse.StatusCode == System.Net.HttpStatusCode.OK;
                    if (!httpResponseIsOK)
                    {
                        var status = httpResponse.StatusCode;
                        string error = null;
                        string code = null;
                        try
                        {
                            var exceptionObject = Newtonsoft.Json.JsonConvert.DeserializeObject<ErrorResponse>(responseStr, DefaultSerializerSettings);
                            error = exceptionObject?.Message;
                            code = exceptionObject?.Code;
                        }
                        catch
                        {

                        }

                        var innererrormessage = httpResponse.ReasonPhrase;
                        // Unlike CheckLicense, a missing code falls back to the HTTP status name.
                        // For example, a 404 with an unreadable body gives the code NotFound with
                        // the reason phrase as the message, and every non-OK answer becomes a
                        // ServiceException.
                        throw new ServiceException(code ?? status.ToString(), error ?? innererrormessage);
                    }

                    context.Send(new SendOrPostCallback(delegate (object d)
                    {
                        if (cancel.IsCancellationRequested)
                            return;

                        var license = JsonConvert.DeserializeObject<LicenseResponse>(responseStr);

                        Key = license.ID.ToString();
                        IsTrial = license.LicenseData.Trial;
                        IsExceeding = license.Exceeding;
                        ClockTime = DateTimeOffset.Now;
                        DateTime? expirationDate = IsExceeding ? license.ExceedingExpiration : license.LicenseData.ExpirationDate;
                        ExpirationDate = expirationDate.HasValue ? (DateTimeOffset)expirationDate.Value.ToLocalTime() : default(DateTimeOffset?);

                        // A deactivation clears Key and Serial whatever the response says, so
                        // CheckStatus then sets Status to Invalid.
                        if (activate == false || license.Active == false)
                        {
                            Key = null;
                            Serial = null;
                        }

                        CheckStatus();

                        var version = TypeCodeToVersion(license.LicenseData.TypeCode);
                        if (Status == LicenseStatus.Active || version < VersionType)
                            VersionType = version;
                    }), null);

                    // This is true whenever it is reached, because every non-OK status has already
                    // thrown above.
                    return httpResponseIsOK;
                }
            }
            catch (Exception ex)
            {
                // The licence screen shows why the server refused.
                ActivateException?.Invoke(this, new ParamEventArgs<Exception>(ex));
                // The exception still reaches the caller after the event has been raised.
                throw;
            }
        }

        /// <summary>
        /// Follows the same flow as the seat request, but posts to the trial endpoint with a type
        /// code instead of a serial.
        /// </summary>
        private async Task<bool> ActivateTrialLicenseAsync(VersionType version, CancellationToken cancel)
        {
            SynchronizationContext context = SynchronizationContext.Current;

            try
            {
                using (HttpClient httpClient = HttpClientFactory.Create(new LicenseDelegatingHandler()))
                {
                    string url = ServerUrl + "license/trial";
                    // DeviceName here is Environment.MachineName, not the computer description
                    // that the seat request sends.
                    HttpResponseMessage httpResponse = await httpClient.PostAsJsonAsync(url, new TrialRequest
                    {
                        TypeCode = VersionToTypeCode(version),
                        Seat = new Seat
                        {
                            DeviceName = Environment.MachineName,
                            DeviceUUID = UHWIDEngine.UID
                        }
                    }, cancel);

                    var responseStr = httpResponse.Content?.ReadAsStringAsync().Result;

                    bool httpResponseIsOK = httpResponse.StatusCode == System.Net.HttpStatusCode.OK;
                    if (!httpResponseIsOK)
                    {
                        var status = httpResponse.StatusCode;
                        string error = null;
                        string code = null;
                        try
                        {
                            var exceptionObject = Newtonsoft.Json.JsonConvert.DeserializeObject<ErrorResponse>(responseStr, DefaultSerializerSettings);
                            error = exceptionObject?.Message;
                            code = exceptionObject?.Code;
                        }
                        catch
                        {

                        }

                        var innererrormessage = httpResponse.ReasonPhrase;
                        throw new ServiceException(code ?? status.ToString(), error ?? innererrormessage);
                    }

                    context.Send(new SendOrPostCallback(delegate (object d)
                    {
                        if (cancel.IsCancellationRequested)
                            return;

                        var license = JsonConvert.DeserializeObject<LicenseResponse>(responseStr);

                        Key = license.ID.ToString();
                        IsTrial = license.LicenseData.Trial;
                        IsExceeding = license.Exceeding;
                        // The serial is only known from the response here, because a trial request
                        // sends none.
                        Serial = license.LicenseData.Serial;
                        ClockTime = DateTimeOffset.Now;
                        DateTime? expirationDate = IsExceeding ? license.ExceedingExpiration : license.LicenseData.ExpirationDate;
                        ExpirationDate = expirationDate.HasValue ? (DateTimeOffset)expirationDate.Value.ToLocalTime() : (DateTimeOffset?)null;

                        if (license.Active == false)
                        {
                            Key = null;
                            Serial = null;
                        }

                        CheckStatus();

                        var newVersion = TypeCodeToVersion(license.LicenseData.TypeCode);
                        if (Status == LicenseStatus.Active || newVersion < VersionType)
                            VersionType = newVersion;
                    }), null);

                    return httpResponseIsOK;
                }
            }
            catch (Exception ex)
            {
                // The licence screen shows why the server refused.
                ActivateException?.Invoke(this, new ParamEventArgs<Exception>(ex));
                throw;
            }
        }


        /// <summary>
        /// Each command is created on first read and reused after that, so every binding shares one
        /// instance.
        /// </summary>
        [JsonIgnore]
        public AsyncRelayCommand ActivateLicenseCommand
        {
            get
            {
                if (_activateLicenseCommand == null)
                    _activateLicenseCommand = new AsyncRelayCommand(OnActivateLicense);
                return _activateLicenseCommand;
            }
        }
        private AsyncRelayCommand _activateLicenseCommand;
        private Task OnActivateLicense(object obj)
        {
            return ActivateLicenseAsync();
        }

        [JsonIgnore]
        public AsyncRelayCommand DeactivateLicenseCommand
        {
            get
            {
                if (_deactivateLicenseCommand == null)
                    _deactivateLicenseCommand = new AsyncRelayCommand(OnDeactivateLicense);
                return _deactivateLicenseCommand;
            }
        }
        private AsyncRelayCommand _deactivateLicenseCommand;
        private Task OnDeactivateLicense(object obj)
        {
            return DeactivateLicenseAsync();
        }

        [JsonIgnore]
        public AsyncRelayCommand ActivateTrialLicenseCommand
        {
            get
            {
                if (_activateTrialLicenseCommand == null)
                    _activateTrialLicenseCommand = new AsyncRelayCommand(OnActivateTrialLicense);
                return _activateTrialLicenseCommand;
            }
        }
        private AsyncRelayCommand _activateTrialLicenseCommand;
        private Task OnActivateTrialLicense(object obj)
        {
            // The command parameter is converted to a VersionType, with NONE passed as the
            // default; NONE turns into a null TypeCode in the trial request.
            return ActivateTrialLicenseAsync(Converter.ToEnum(obj, VersionType.NONE));
        }

        public LicenseTerms()
        {
            readWriteLock = new SingleSemaphore();
            // The backing field is set directly instead of through the setter, so construction
            // raises no PropertyChanged and schedules no save.
            _clockTime = DateTimeOffset.Now;
        }

        static LicenseTerms()
        {
            defaultInstance = new Lazy<LicenseTerms>(() => new LicenseTerms());
            // ISO dates in local time with AllFieldsContractResolver, used for the file load and
            // for parsing error bodies.
            DefaultSerializerSettings = new JsonSerializerSettings
            {
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                DateTimeZoneHandling = DateTimeZoneHandling.Local,
                ContractResolver = new AllFieldsContractResolver()
            };
        }
    }
}
