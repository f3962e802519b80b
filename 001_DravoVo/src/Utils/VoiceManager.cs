/*
 * Runs continuous speech-command recognition as a singleton module. The background Start job
 * resolves a recognition language, loads that language's XML command list into Dictionary and
 * compiles one list constraint per command. It then listens until the token is cancelled or
 * internalResetCommands signals a restart. While the job runs, messenger actions registered in the
 * constructor reach it through internalResetCommands and internalPhraseDetected; both are null
 * otherwise, so those actions do nothing. internalLock is held while languages and commands load
 * and is taken by Stop and LoadOnlyDictionaryAsync, so loading, stopping and a dictionary-only
 * load do not overlap. A recognized phrase becomes a DetectedPhraseCommand that is raised,
 * forwarded and spoken when its confidence is high enough.
 */
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Xml.Linq;
using Windows.Globalization;
using Windows.Media.SpeechRecognition;
using Windows.Media.SpeechSynthesis;
using Windows.Media.Capture;
using Microsoft.Win32;
using Windows.Devices.Enumeration;
using Windows.Media.Devices;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Media;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using System.Runtime;

namespace DravoVo.Utils
{
    /// <summary>
    /// Among this class's own public properties, only StopKeys, SelectedLanguage, ConfidenceLevel
    /// and CommandFeedback lack JsonIgnore, so they are the ones left to JSON serialization.
    /// </summary>
    public class VoiceManager : StartableModuleBase
    {
        #region Privates

        /// <summary>
        /// Caches the listen window between opening and closing; it is set to null on close, so the
        /// next open searches the application's windows again.
        /// </summary>
        private ListenWindow listenWindow;

        /// <summary>
        /// Held by Start while it loads and compiles, and released while the session listens; Stop
        /// and LoadOnlyDictionaryAsync wait on it too.
        /// </summary>
        protected SingleSemaphore internalLock = new SingleSemaphore();

        /// <summary>
        /// Set only while Start runs, where it speaks the command's response; a detection at any
        /// other time is raised but not spoken.
        /// </summary>
        private Action<DetectedPhraseCommand> internalPhraseDetected;

        /// <summary>
        /// Set only while Start runs; true also reloads the dictionary before the session restarts,
        /// false restarts with the current one.
        /// </summary>
        private Action<bool> internalResetCommands;

        #endregion

        #region Attributes

        /// <summary>
        /// Phrases added by StopPhraseCommand; passed to PhraseCommand.Read at each dictionary load
        /// and to PhraseCommand.Find at each detection.
        /// </summary>
        private ConcurrentObservableCollection<string> stopKeys;
        public ConcurrentObservableCollection<string> StopKeys
        {
            get { return stopKeys; }
            private set { stopKeys = value; }
        }

        /// <summary>
        /// Display names offered for selection: "Default" first, then each supported grammar
        /// language, plus the saved name when no supported language has it.
        /// </summary>
        private ConcurrentObservableCollection<string> languages;
        [JsonIgnore]
        public ConcurrentObservableCollection<string> Languages
        {
            get { return languages; }
            private set { languages = value; }
        }

        /// <summary>
        /// Replaced in full by UpdateDictionary and then sorted by Index; its Snapshot feeds both
        /// the constraints and the lookups at detection.
        /// </summary>
        private ConcurrentObservableCollection<PhraseCommand> dictionary;        
        [JsonIgnore]
        public ConcurrentObservableCollection<PhraseCommand> Dictionary
        {
            get { return dictionary; }
            private set { dictionary = value; }
        }

        /// <summary>
        /// Each recognized command stays here for three seconds, or less when
        /// processCancellationToken is cancelled first.
        /// </summary>
        private ConcurrentObservableCollection<DetectedPhraseCommand> detectedPhrases;
        [JsonIgnore]
        public ConcurrentObservableCollection<DetectedPhraseCommand> DetectedPhrases
        {
            get { return detectedPhrases; }
            private set { detectedPhrases = value; }
        }

        #endregion

        #region Events
        /// <summary>
        /// Raised in the context for a detection at or above ConfidenceLevel; a handler that sets
        /// Cancel keeps the response from being spoken.
        /// </summary>
        public event CancelParamEventHandler<DetectedPhraseCommand> PhraseDetected;
        #endregion
    
        #region Availability
        /// <summary>
        /// Computed on first read and cached for the instance's lifetime; true when at least one
        /// audio capture device exists.
        /// </summary>
        private bool? isAvailable;
        [JsonIgnore]
        public override bool IsAvailable
        {
            get
            {
                if (!isAvailable.HasValue)
                {
                    // Result blocks the reading thread until the device enumeration completes.
                    isAvailable = DeviceInformation.FindAllAsync(MediaDevice.GetAudioCaptureSelector()).AsTask().Result.Any();
                }

                return isAvailable.Value;
            }
        }
        #endregion


        #region Singleton
        #region Default 

        /// <summary>
        /// With PublicationOnly, concurrent first reads may each construct an instance, but only
        /// one is published; the finalizer unregisters the messenger actions of any extra instance.
        /// </summary>
        private static readonly ResetLazy<VoiceManager> defaultInstance = new ResetLazy<VoiceManager>(() => new VoiceManager(), LazyThreadSafetyMode.PublicationOnly, null);
        public static VoiceManager Default
        {
            get
            {
                return defaultInstance.Value;
            }
        }

        /// <summary>
        /// Resets only an existing instance, so the next Default access creates a fresh one; the
        /// dropped instance's message receivers go with it, so that only the new one reacts.
        /// </summary>
        public static void Revitalize()
        {
            if (defaultInstance.IsValueCreated)
            {
                // Value is read before Reset, so it still returns the instance being dropped.
                Messenger.Default.UnregisterAction(defaultInstance.Value);
                defaultInstance.Reset();
            }
        }

        /// <summary>
        /// Lets callers check for an instance without creating one, as reading Default would.
        /// </summary>
        public static bool IsDefaultCreated()
        {
            return defaultInstance.IsValueCreated;
        } 
        #endregion
        #endregion

        #region Constructors

        public VoiceManager()
        {
            threadApartmentState = ApartmentState.MTA;
            threadPriority = ThreadPriority.BelowNormal;

            AutoStart = true;

            StopKeys = new ConcurrentObservableCollection<string>();

            Languages = new ConcurrentObservableCollection<string>();
            // The field initializer has already run, so this seeds the list with "Default" until
            // UpdateLanguages fills it.
            Languages.Add(SelectedLanguage);

            Dictionary = new ConcurrentObservableCollection<PhraseCommand>();

            DetectedPhrases = new ConcurrentObservableCollection<DetectedPhraseCommand>();

            // Every detection whose Command is not empty is also sent through the messenger under
            // that command's name.
            PhraseDetected += PhraseToMessanger;
            ActivateApplicationCommands();
        }

        ~VoiceManager()
        {
            // Removes the actions registered in ActivateApplicationCommands when an instance is
            // collected without Revitalize.
            Messenger.Default.UnregisterAction(this);
        }
        #endregion

        #region Events

        /// <summary>
        /// The event args are passed on as they are, so a receiver registered under the command
        /// name can set Cancel and stop the spoken response.
        /// </summary>
        private void PhraseToMessanger(object sender, CancelParamEventArgs<DetectedPhraseCommand> e)
        {
            string action = e.Parameter.Command;
            if (!string.IsNullOrEmpty(action))
            {
                Messenger.Default.Notify(action, e);
            }
        }

        #endregion

        #region Application commands

        /// <summary>
        /// All actions are registered with this as owner, so UnregisterAction(this) in Revitalize
        /// and the finalizer removes every one of them.
        /// </summary>
        private void ActivateApplicationCommands()
        {
            //Restart
            Messenger.Default.RegisterAction(this, "AppSpeechRecognizerRestart", new Action(() =>
            {
                // A null delegate means the recognition job is not running, so there is no session
                // to restart.
                if (internalResetCommands == null) return;

                internalResetCommands(false);
            }));

            //Update
            Messenger.Default.RegisterAction(this, "AppSpeechRecognizerUpdateAndRestart", new Action(() =>
            {
                if (internalResetCommands == null) return;

                internalResetCommands(true);
            }));

            //Module initialized
            Messenger.Default.RegisterAction(this, "AppSpeechRecognizerInitialized", new Func<object, Task>(async (obj) =>
            {
                // Any VoiceManager sender is ignored, including this one's own Start and
                // LoadOnlyDictionaryAsync; other senders stop this module. The tcs lets the
                // returned Task complete only after the awaited StopAsync has finished inside the
                // context.
                if (obj is VoiceManager) return;

                var tcs = new TaskCompletionSource<bool>();

                RunInContext(new Action(async () =>
                {
                    await StopAsync();

                    tcs.TrySetResult(true);
                }));

                await tcs.Task.ConfigureAwait(false);
            }));

            //Module disposed
            Messenger.Default.RegisterAction(this, "AppSpeechRecognizerDisposed", new Func<object, Task>(async (obj) =>
            {
                // Unlike the Initialized action, this one reacts to other VoiceManager instances.
                // An active module restarts, passing half a second to StartAsync, or marks
                // startOnResume while the power mode is Suspend.
                if (Equals(obj, this)) return;

                if (!IsActive) return;

                if (powerMode == PowerModes.Suspend)
                {
                    startOnResume = true;
                    return;
                }

                var tcs = new TaskCompletionSource<bool>();

                RunInContext(() =>
                {
                    // The start task is not awaited; tcs completes as soon as it has been
                    // launched.
                    ControlExtensions.Forget(StartAsync(TimeSpan.FromSeconds(.5)), true);

                    tcs.TrySetResult(true);
                });

                await tcs.Task.ConfigureAwait(false);
            }));

            //Other modules
            Messenger.Default.RegisterAction(this, "AppModulePropertyChanged", new Action<object, string, object>((module, propertyName, propertyValue) =>
            {
                // Both properties decide which commands UpdateDictionary keeps, so either change
                // forces a reload and a restart.
                if ((module is AirServerManager) && (propertyName == "IsRunning"))
                {
                    if (internalResetCommands == null) return;

                    internalResetCommands(true);
                }
                else if ((module is ApplicationManager) && (propertyName == "EnableDesktopWriting"))
                {
                    if (internalResetCommands == null) return;

                    internalResetCommands(true);
                }
            }));
        }
        #endregion

        #region Overrides

        protected override async Task OnInitialized(bool populated)
        {
            if (!isDisposed)
            {
                // With AutoStart off, the dictionary is still loaded here, so Dictionary and
                // CurrentCulture are filled without a recognition session.
                if (!AutoStart)
                    await LoadOnlyDictionaryAsync();

                await base.OnInitialized(populated).ConfigureAwait(false);
            }
        }

        private async Task LoadOnlyDictionaryAsync()
        {
            // Cancelling the previous token makes an earlier load that is still running stop at
            // its next check before the token is replaced.
            if (this.processCancellationToken != null)
                Extensions.TryCancel(this.processCancellationToken);

            if (this.processCancellationToken != null)
                this.processCancellationToken.Dispose();

            this.processCancellationToken = new CancellationTokenSource();

            CancellationToken ctoken = this.processCancellationToken.Token;

            try
            {
                await this.internalLock.WaitAsync(ctoken);

                // A short cancellable pause; a cancellation during it ends the load at the check
                // below.
                await Extensions.TryDelay(10, ctoken);

                if (ctoken.IsCancellationRequested) return;

                var languageSelection = UpdateLanguages();

                // The Initialized/Disposed pair brackets the load the same way Start brackets its
                // session, so other receivers see a start followed by a stop.
                Messenger.Default.Notify("AppSpeechRecognizerInitialized", this);

                UpdateDictionary(languageSelection);

                await Messenger.Default.NotifyAsync("AppSpeechRecognizerStarting", this);

                if (ctoken.IsCancellationRequested) return;

                this.Dictionary.Sort(el => el.Index, ListSortDirection.Ascending);

                // Set directly here, whereas Start sets it through RunInContext.
                CurrentCulture = new System.Globalization.CultureInfo(languageSelection.LanguageTag);

                Messenger.Default.Notify("AppSpeechRecognizerDisposed", this);
            }
            catch (Exception exc)
            {
                // Errors are logged and not rethrown; the finally block releases the lock on every
                // path.
                var logger = ServiceLocator.Default.Resolve<ILogger>();
                if (logger != null)
                    logger.Error(exc);
            }
            finally
            {
                this.internalLock.TryRelease();
            }
        }

        #endregion

        #region Listening

        private void RecognitionResultGenerated(SpeechContinuousRecognitionSession sender, SpeechContinuousRecognitionResultGeneratedEventArgs args)
        {
            // A result without a constraint matched none of the command lists, so it is ignored.
            if (args.Result.Constraint == null) return;

            // Results are acted on only while Listen is on, which ToggleListenCommand switches.
            if (!_listen) return;

            try
            {
                var cancellationToken = new CancellationTokenSource();

                string key = args.Result.Constraint.Tag;
                string text = args.Result.Text;

                // RawConfidence runs from 0 to 1 and is truncated after scaling: 0.257 gives 25,
                // which meets the default level of 25.
                int confidence = (int)(args.Result.RawConfidence * 100);

                // The key is the constraint's Tag, which Start sets to the command name; the
                // recognized text picks the phrase within that command.
                var command = PhraseCommand.Find(Dictionary.Snapshot, StopKeys, key, text);

                if (command == null) return;

                var detectedCommand = new DetectedPhraseCommand();
                detectedCommand.CopyPropertiesFrom(command);

                detectedCommand.Feedback = CommandFeedback;
                detectedCommand.Confidence = confidence;
                DetectedPhrases.Add(detectedCommand);

                // Listening ends after any recognition, so each activation of Listen handles one
                // command.
                RunInContext(() => { Listen = false; });

                if (confidence >= ConfidenceLevel)
                {
                    detectedCommand.Status = DetectetionStatus.InConfidence;

                    var ex = new CancelParamEventArgs<DetectedPhraseCommand>(detectedCommand);
                    RunInContext(() => { PhraseDetected?.Invoke(this, ex); });

                    if (!ex.Cancel)
                        internalPhraseDetected?.Invoke(ex.Parameter);
                }

                // Removal from DetectedPhrases happens after 3000 ms or when
                // processCancellationToken is cancelled, whichever comes first.
                cancellationToken.Token.Register(() => DetectedPhrases.Remove(detectedCommand));
                processCancellationToken.Token.Register(() => cancellationToken.Cancel());
                cancellationToken.CancelAfter(3000);
            }
            catch
            {
            }
            finally
            {
                // Also clears Listen when no command matched or an exception was swallowed; the
                // call is posted and not awaited.
                RunInContextAsync(() => { Listen = false; }, default(CancellationToken));
            }
        }

        #endregion

        #region Recognition and synthesis

        /// <summary>
        /// The recognizer's job: loads the languages and the dictionary, listens continuously for
        /// the dictionary's phrases (one constraint per command, tagged with the command) until the
        /// module stops, and starts the session again when the commands are reset. While it runs,
        /// a detected command's response is spoken when the feedback is speech, and the listen
        /// window follows Listen.
        /// </summary>
        protected override void Start(CancellationToken token, Observable<bool> moduleStarted)
        {
            if (token.IsCancellationRequested) return;

            // Woken by token cancellation or by internalResetCommands; updateDictionary starts
            // true, so the first pass loads the commands.
            var reset = new AutoResetEvent(false);
            var updateDictionary = true;
            token.Register(() => reset.Set());
            // Keeps the listen window in step with Listen only while the job runs; it is removed
            // in the finally block.
            PropertyChangedEventHandler listenChanged = (s, e) =>
            {
                if (e.PropertyName == nameof(Listen))
                    RunInContext(() => OpenCloseListenWindow(Listen));
            };

            try
            {
                this.internalLock.Wait(token);

                Messenger.Default.Notify("AppSpeechRecognizerInitialized", this);

                internalResetCommands = update =>
                {
                    // OR-ing keeps a pending reload: a true request followed by a false one before
                    // the loop wakes still reloads.
                    updateDictionary |= update;
                    reset.Set();
                };
                internalPhraseDetected = command => Speak(command.Response);
                PropertyChanged += listenChanged;

                // Resolved once per job, so a new SelectedLanguage applies only after the module
                // restarts.
                var language = UpdateLanguages();

                while (!token.IsCancellationRequested)
                {
                    if (updateDictionary)
                    {
                        updateDictionary = false;
                        var culture = UpdateDictionary(language);
                        this.Dictionary.Sort(el => el.Index, ListSortDirection.Ascending);
                        RunInContext(() => { CurrentCulture = culture; });
                    }

                    Messenger.Default.NotifyAsync("AppSpeechRecognizerStarting", this).Wait(token);

                    using (var recognizer = new SpeechRecognizer(language))
                    {
                        // Paused and variable entries are skipped. Entries sharing a Command form
                        // one constraint tagged with that command: "open menu", "show menu" and
                        // "open menu" under MenuShow give one two-phrase constraint tagged
                        // MenuShow.
                        foreach (var command in Dictionary.Snapshot.Where(item => !item.IsVariable && !item.IsPaused).GroupBy(item => item.Command))
                            recognizer.Constraints.Add(new SpeechRecognitionListConstraint(command.Select(item => item.Phrase).Distinct().ToList(), command.Key));

                        recognizer.CompileConstraintsAsync().WaitResult(token);
                        recognizer.ContinuousRecognitionSession.ResultGenerated += RecognitionResultGenerated;
                        recognizer.StartContinuousRecognitionSession(token);

                        // Signalled after each session starts, including the sessions that follow
                        // a restart.
                        moduleStarted.Value = true;

                        // The lock guards the loads only: Stop takes it before it cancels.
                        this.internalLock.TryRelease();
                        reset.WaitOne();
                        this.internalLock.Wait();

                        // Detaching the handler before cancelling means this session's results no
                        // longer reach RecognitionResultGenerated.
                        recognizer.ContinuousRecognitionSession.ResultGenerated -= RecognitionResultGenerated;
                        recognizer.CancelContinuousRecognitionSession();
                    }
                }
            }
            finally
            {
                // Clearing both delegates makes the messenger actions and detections do nothing
                // once the job ends; the Disposed message lets other instances restart; the lock
                // is released on every exit.
                PropertyChanged -= listenChanged;
                internalResetCommands = null;
                internalPhraseDetected = null;
                RunInContextAsync(() => { Listen = false; }).Forget(true);
                Messenger.Default.Notify("AppSpeechRecognizerDisposed", this);
                this.internalLock.TryRelease();
            }
        }

        /// <summary>
        /// Says a command's response, in the current culture, when the feedback is speech.
        /// </summary>
        private void Speak(string text)
        {
            if (CommandFeedback != CommandFeedback.Speech || string.IsNullOrWhiteSpace(text)) return;

            try
            {
                using (var synthesizer = new SpeechSynthesizer())
                {
                    // A voice is used only when its language exactly equals the culture name, such
                    // as "de-DE"; otherwise the synthesizer keeps its default voice.
                    var voice = SpeechSynthesizer.AllVoices.FirstOrDefault(v => v.Language == CurrentCulture?.Name);
                    if (voice != null)
                        synthesizer.Voice = voice;

                    // The synthesized stream is copied into a MemoryStream for SoundPlayer to
                    // play.
                    using (var stream = synthesizer.SynthesizeTextToStreamAsync(text).WaitResult())
                    using (var player = new SoundPlayer(new MemoryStream(stream.ToArray())))
                        player.Play();
                }
            }
            catch (Exception exc)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(exc);
            }
        }

        protected override void Stop()
        {
            try
            {
                // Blocks until any load in Start or LoadOnlyDictionaryAsync has released the lock.
                this.internalLock.Wait();

                base.Stop();
            }
            finally
            {
                this.internalLock.TryRelease();
            }
        }

        private Language UpdateLanguages()
        {
            string currentSelectedLanguage = null;

            // The selection is read through RunInContext, and the value is used at once below.
            RunInContext(() => { currentSelectedLanguage = _selectedLanguage; });

            var systemCulture = System.Globalization.CultureInfo.InstalledUICulture;
            var installedLanguages = SpeechRecognizer.SupportedGrammarLanguages.ToList();
            Language selectedLanguage = null;
            var devices = new List<string>();

            foreach (var item in installedLanguages)
            {
                // The first language is always taken, then replaced by each later match: a
                // case-insensitive display-name match, or with "Default" the installed UI
                // culture's tag. With en-US then de-DE supported, "Default" and a de-DE UI
                // culture, en-US is taken first and de-DE replaces it. The last match wins.
                if (devices.Count == 0 ||
                    string.Equals(item.DisplayName, currentSelectedLanguage, StringComparison.OrdinalIgnoreCase) ||
                    (currentSelectedLanguage == "Default" && item.LanguageTag == systemCulture.IetfLanguageTag))
                {
                    selectedLanguage = item;
                }

                devices.Add(item.DisplayName);
            }

            devices.Insert(0, "Default");

            // Keeps a saved name that no supported language has in the list, so the selection can
            // still be shown.
            if (!devices.Any(device => string.Equals(device, currentSelectedLanguage, StringComparison.OrdinalIgnoreCase)))
                devices.Add(currentSelectedLanguage);

            Languages.UpdateWithRange(devices, null, UpdateRangeMode.All);

            // Reached only when no grammar language is supported at all, since the first one is
            // always taken otherwise.
            if (selectedLanguage == null)
                throw new Exception(LanguageDictionary.Default.GetValue("LoggerLanguageNotFound"));

            // Writes the resolved display name back (and so saves it) when the saved name was not
            // found. The write-back is posted to the context without waiting, and past the setter:
            // the job already runs in this language, and the setter's restart would wait for the
            // lock this job holds on the thread the job next needs.
            if (currentSelectedLanguage != "Default" && selectedLanguage.DisplayName != currentSelectedLanguage)
                ControlExtensions.Forget(RunInContextAsync(() => { _selectedLanguage = selectedLanguage.DisplayName; OnPropertyChanged(nameof(SelectedLanguage)); }, default(CancellationToken)), true);

            return selectedLanguage;
        }

        private CultureInfo UpdateDictionary(Windows.Globalization.Language language)
        {
            try
            {
                var culture = new System.Globalization.CultureInfo(language.LanguageTag);

                // The file is named by the two-letter language code: a de-DE language reads
                // voice_commands/de.xml under the base directory.
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"voice_commands", culture.TwoLetterISOLanguageName + ".xml");

                var commands = PhraseCommand.Read(path, StopKeys);

                // Each filter drops commands for features that are currently unavailable or
                // switched off; the AirServer and desktop-writing checks are why their changes
                // trigger a reload.
                if (AirServerManager.Default.IsRunning == false)
                {
                    commands.RemoveAll(x => x.Command.StartsWith("AirServer"));
                }

                if (!App.Current.IsLauncherAvailable)
                {
                    commands.RemoveAll(x => x.Command.Equals("IconsDesktopShow") || x.Command.Equals("IconsDesktopHide"));
                }

                if (!((App)App.Current).IsDesktopMenuAvailable)
                {
                    commands.RemoveAll(x => ((string)x.Command).Equals("MenuShow") || x.Command.Equals("MenuHide"));
                }

                if (!ApplicationManager.Default.EnableDesktopWriting)
                {
                    commands.RemoveAll(x => x.Command.Equals("CursorInMouseMode"));
                }

                this.Dictionary.UpdateWithRange(commands, null, UpdateRangeMode.All);

                // Posted without waiting; true when the file yielded no commands or every one was
                // filtered out.
                ControlExtensions.Forget(RunInContextAsync(() => { HasDictionaryError = commands.Count <= 0; }, default(CancellationToken)), true);

                return culture;
            }
            catch (Exception exc)
            {
                // Exceptions reach the caller: LoadOnlyDictionaryAsync logs them, and in Start
                // they end the job through its finally block.
                throw exc;
            }
        }
        #endregion

        #region Attributes

        private string _selectedLanguage = "Default";
        public string SelectedLanguage
        {
            get
            {
                return _selectedLanguage;
            }
            set
            {
                if (_selectedLanguage == value) return;

                _selectedLanguage = value;

                OnPropertyChanged(nameof(SelectedLanguage));

                // A running job keeps its resolved language until it restarts.
                SetRestartRequiredIfStarted();
            }
        }

        private int _confidenceLevel = 25;
        public int ConfidenceLevel
        {
            get
            {
                return _confidenceLevel;
            }
            set
            {
                if (_confidenceLevel == value) return;

                // Clamped to 0–100: 150 is stored as 100 and -5 as 0.
                _confidenceLevel = Math.Max(Math.Min(100, value), 0);

                OnPropertyChanged(nameof(ConfidenceLevel));
            }
        }

        private bool _listen;
        [JsonIgnore]
        public bool Listen
        {
            get
            {
                return _listen;
            }
            // Only this class changes it: through ToggleListenCommand, after each recognition and
            // when the job ends.
            private set
            {
                if (_listen == value) return;

                _listen = value;

                OnPropertyChanged(nameof(Listen));
            }
        }

        private bool _hasDictionaryError;
        [JsonIgnore]
        public bool HasDictionaryError
        {
            get
            {
                return _hasDictionaryError;
            }
            private set
            {
                if (_hasDictionaryError == value) return;

                _hasDictionaryError = value;

                OnPropertyChanged(nameof(HasDictionaryError));
            }
        }

        /// <summary>
        /// Reuses a ListenWindow that is already open; otherwise creates one owned by the first
        /// visible LayerWindow, or by no window when none is visible.
        /// </summary>
        private void OpenCloseListenWindow(bool value)
        {
            if (value)
            {
                if (listenWindow == null)
                {
                    listenWindow = Application.Current.Windows.Cast<Window>()
                        .Where(win => win is ListenWindow)
                        .Select(win => (ListenWindow)win)
                        .FirstOrDefault();
                }

                if (listenWindow == null)
                {
                    listenWindow = new ListenWindow();

                    var layerWindow = Application.Current.Windows.Cast<Window>()
                        .Where(win => win is LayerWindow && win.IsVisible == true)
                        .Select(win => (LayerWindow)win)
                        .FirstOrDefault();

                    listenWindow.Owner = layerWindow;
                }

                listenWindow.Show();
            }
            else
            {
                if (listenWindow != null)
                {
                    listenWindow.TryClose();
                }

                // The cache is cleared even when no window was open, so the next open searches
                // again.
                listenWindow = null;
            }
        }

        private RelayCommand _toggleListenCommand;
        [JsonIgnore]
        public RelayCommand ToggleListenCommand
        {
            get
            {
                if (_toggleListenCommand == null)
                {
                    // Created on first read and reused afterwards.
                    _toggleListenCommand = new RelayCommand(OnToggleListen);
                }

                return _toggleListenCommand;
            }
        }

        private void OnToggleListen(object value)
        {
            Listen = !Listen;
        }

        /// <summary>
        /// Speak uses it to choose a voice by exact name.
        /// </summary>
        private CultureInfo _currentCulture;
        [JsonIgnore]
        public CultureInfo CurrentCulture
        {
            get
            {
                return _currentCulture;
            }
            private set
            {
                if (_currentCulture == value) return;

                _currentCulture = value;

                OnPropertyChanged(nameof(CurrentCulture));
            }
        }

        /// <summary>
        /// Speech makes Speak talk; the value is also copied into each detection's Feedback.
        /// </summary>
        private CommandFeedback _commandFeedback = CommandFeedback.Speech;
        public CommandFeedback CommandFeedback
        {
            get
            {
                return _commandFeedback;
            }
            set
            {
                if (_commandFeedback == value) return;

                _commandFeedback = value;

                OnPropertyChanged(nameof(CommandFeedback));
            }
        }
        #endregion

        #region Stop Keys

        /// <summary>
        /// Adds a phrase once, since duplicates return early; Find sees it at the next detection
        /// and Read at the next load.
        /// </summary>
        public void StopPhraseCommand(PhraseCommand obj)
        {
            if (obj == null) return;

            if (StopKeys.Contains(obj.Phrase)) return;

            this.StopKeys.Add(obj.Phrase);

            this.OnPropertyChanged(nameof(this.StopKeys));
        }

        public void StartPhraseCommand(PhraseCommand obj)
        {
            if (obj == null) return;

            if (this.StopKeys == null) return;

            // A change is raised only when the phrase was present.
            if (this.StopKeys.Remove(obj.Phrase))
            {
                this.OnPropertyChanged(nameof(this.StopKeys));
            }
        }

        #endregion

        #region Microphone
        /// <summary>
        /// True when capture initializes and exposes an audio device controller; any exception
        /// during initialization gives false.
        /// </summary>
        private async Task<bool> IsMicrophoneAvailable()
        {
            bool available = false;

            try
            {
                var mediaCapture = new MediaCapture();

                await mediaCapture.InitializeAsync();

                if (mediaCapture.AudioDeviceController != null)
                    available = true;
            }
            catch
            {
            }

            return available;
        }
        #endregion
    }
}
