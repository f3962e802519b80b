/*
 * Provides a window for dictating a text note by voice. A dedicated STA background thread runs a
 * Windows Runtime continuous speech recognition session. Each accepted result is appended to a
 * shared StringBuilder and mirrored into the MyNote text box on the UI thread. A result that
 * contains one of the save or close phrases read from VoiceManager ends dictation: the window
 * hides, raises an internal event that gives spoken or on-screen feedback, saves the note if
 * asked, and closes. Saving writes the text and a screenshot into the current meeting's folder and
 * announces both through Messenger. Starting, stopping and restarting all go through
 * InitializeSpeech and DisposeSpeechAsync, and speechLock serialises disposal, session start and
 * command feedback.
 */
using NLog;
using DravoVo.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Windows.Globalization;
using Windows.Media.SpeechRecognition;
using Windows.Media.SpeechSynthesis;

namespace DravoVo
{
    public partial class TextNoteWindow : BaseWindow
    {
        /// <summary>
        /// Confirmed dictated text; hypotheses are displayed after it but never added.
        /// InitializeSpeech rebuilds it from the note minus any selection, and it stays null until
        /// the first initialization, which TextBox_SelectionChanged checks.
        /// </summary>
        private StringBuilder speechStringBuilder;
        /// <summary>
        /// Its token is handed to the speech thread; cancelling it releases that thread's final
        /// wait and makes the command handler stop early. DisposeSpeech cancels and disposes it.
        /// </summary>
        private CancellationTokenSource speechCTS;
        private Thread speechThread;
        /// <summary>
        /// Held while DisposeSpeech runs, while a session starts, and while command feedback plays,
        /// so disposal cannot overlap either of the other two.
        /// </summary>
        private SingleSemaphore speechLock = new SingleSemaphore();
        /// <summary>
        /// Filled on the speech thread from VoiceManager before the recognizer exists;
        /// GetCommandFromText reads the two phrase lists when results arrive, which only happens
        /// after that point.
        /// </summary>
        private string currentSelectedLanguage;
        private List<string> closePhrases;
        private List<string> savePhrases;

        /// <summary>
        /// Subscribed by the speech thread for the life of one session and raised on a pool thread
        /// by RecognitionResultGenerated once a save or close phrase is heard.
        /// </summary>
        private event ParamEventHandler<CommandType> internalCommandDetected;

        /// <summary>
        /// Defaults to false; it becomes true when a session starts or text is shown, and false
        /// when the speech thread finishes.
        /// </summary>
        public static readonly DependencyProperty IsListeningProperty = DependencyProperty.Register("IsListening", typeof(bool), typeof(TextNoteWindow), new PropertyMetadata(false));
        public bool IsListening
        {
            get { return (bool)GetValue(IsListeningProperty); }
            set { SetValue(IsListeningProperty, value); }
        }

        /// <summary>
        /// Defaults to true while CanStop defaults to false; InitializeSpeech swaps both at once,
        /// and the speech thread swaps them back when it ends.
        /// </summary>
        public static readonly DependencyProperty CanStartProperty = DependencyProperty.Register("CanStart", typeof(bool), typeof(TextNoteWindow), new PropertyMetadata(true));
        public bool CanStart
        {
            get { return (bool)GetValue(CanStartProperty); }
            private set { SetValue(CanStartProperty, value); }
        }
        public static readonly DependencyProperty CanStopProperty = DependencyProperty.Register("CanStop", typeof(bool), typeof(TextNoteWindow), new PropertyMetadata(false));
        public bool CanStop
        {
            get { return (bool)GetValue(CanStopProperty); }
            private set { SetValue(CanStopProperty, value); }
        }

        /// <summary>
        /// Defaults to "Stopped"; every change runs OnStatusChanged, which clears IsPrivacyError.
        /// </summary>
        public static readonly DependencyProperty StatusProperty = DependencyProperty.Register("Status", typeof(string), typeof(TextNoteWindow), new PropertyMetadata("Stopped", OnStatusChanged));
        public string Status
        {
            get { return (string)GetValue(StatusProperty); }
            set { SetValue(StatusProperty, value); }
        }
        /// <summary>
        /// Uses an as-cast, so this only works on TextNoteWindow instances, which is the only owner
        /// type registered above.
        /// </summary>
        private static void OnStatusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => (d as TextNoteWindow).IsPrivacyError = false;

        public static readonly DependencyProperty IsPrivacyErrorProperty = DependencyProperty.Register("IsPrivacyError", typeof(bool), typeof(TextNoteWindow), new PropertyMetadata(false));
        public bool IsPrivacyError
        {
            get { return (bool)GetValue(IsPrivacyErrorProperty); }
            private set { SetValue(IsPrivacyErrorProperty, value); }
        }

        public TextNoteWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Registers Messenger handlers, caps the height, hooks key and selection events, focuses
        /// the note, and then starts speech without awaiting it, so loading never waits on the
        /// recognizer.
        /// </summary>
        protected override void OnLoaded()
        {
            base.OnLoaded();
            CenterToMainScreen(0);

            TouchUtils.MousePointerDevice.RegisterEvents(this);

            Microsoft.Win32.SystemEvents.PowerModeChanged += new Microsoft.Win32.PowerModeChangedEventHandler(OnPowerModeChanged);

            // Clears the cancel flag, then hides, saves and closes. SaveNote reads MyNote.Text
            // before it returns its task, so the text is captured before TryClose runs even though
            // the save is not awaited.
            Messenger.Default.RegisterAction(this, "WindowTextNoteSave", new Action<ICancel>(ex =>
            {
                ex.Cancel = false;
                this.TryHide();
                SaveNote().Forget();
                this.TryClose();
            }));

            // When another sender announces an initialized recognizer, this window stops its own;
            // a message whose object is this window is ignored. The stop runs on the UI thread and
            // the handler awaits it through the TaskCompletionSource.
            Messenger.Default.RegisterAction(this, "AppSpeechRecognizerInitialized", new Func<object, Task>(async (obj) =>
            {
                if (object.Equals(obj, this))
                    return;

                var tcs = new TaskCompletionSource<bool>();
                this.UiThreadRun(async () =>
                {
                    await StopSpeechRecognizer();
                    tcs.TrySetResult(true);
                });
                await tcs.Task.ConfigureAwait(false);
            }));

            // get current screen; this is rquired for multi-monitor systems
            System.Windows.Forms.Screen screen = System.Windows.Forms.Screen.FromHandle(this.Handle);
            // Screen height in pixels times FactorDPI, minus 100; for example, a 1080-pixel screen
            // with a factor of 1.0 gives 980.
            MaxHeight = ((screen.Bounds.Height) * FactorDPI) - 100;

            // Any key press stops dictation, leaving the keyboard for manual editing.
            this.PreviewKeyDown += InternalStopRecognition;
            MyNote.LostFocus -= InternalStopRecognition;
            // Selecting text rebuilds the dictation buffer so that new speech replaces the
            // selection.
            MyNote.SelectionChanged += TextBox_SelectionChanged;

            MyNote.Focus();

            this.InitializeSpeech().Forget();
        }

        /// <summary>
        /// Unhooks the static power event so the window is not kept referenced, then stops speech
        /// in the background without waiting.
        /// </summary>
        protected override void OnUnloaded()
        {
            Microsoft.Win32.SystemEvents.PowerModeChanged -= new Microsoft.Win32.PowerModeChangedEventHandler(OnPowerModeChanged);

            this.DisposeSpeechAsync().Forget();

            base.OnUnloaded();
        }

        private void InternalStopRecognition(object sender, EventArgs e) => this.StopSpeechRecognizer().Forget();

        /// <summary>
        /// The window closes on system suspend unless it is already closing.
        /// </summary>
        protected virtual void OnPowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            if (e.Mode == Microsoft.Win32.PowerModes.Suspend)
            {
                if (isClosing)
                    return;
                this.TryClose();
            }
        }

        /// <summary>
        /// Minimizing the window closes it.
        /// </summary>
        protected override void OnWindowStateChanged(EventArgs e)
        {
            if (WindowState == WindowState.Minimized)
                this.TryClose();
        }

        /// <summary>
        /// Resets the buffer to the note with the selected span removed; for example, in "hello big
        /// world" selecting "big " (start 6, length 4) gives "hello world". The next recognized
        /// result is then appended to that text and replaces the whole box.
        /// </summary>
        private void TextBox_SelectionChanged(object s, RoutedEventArgs e)
        {
            if (!this.IsLoaded)
                return;

            if (MyNote.SelectionLength <= 0)
                return;

            if (speechStringBuilder == null)
                return;

            speechStringBuilder.Clear();

            string noteText = MyNote.SelectionLength > 0 ? MyNote.Text.Remove(MyNote.SelectionStart, MyNote.SelectionLength) : MyNote.Text;
            // If removing the selection leaves nothing, the buffer stays empty.
            if (string.IsNullOrEmpty(noteText))
                return;
            speechStringBuilder.Append(noteText);
        }

        /// <summary>
        /// Keeps the window's centre fixed when its size changes: growing from 200 to 300 high
        /// moves Top up by 50.
        /// </summary>
        protected override void OnSizeChanged(SizeChangedEventArgs e)
        {
            base.OnSizeChanged(e);

            if (!this.IsLoaded)
                return;

            this.Top = this.Top - (e.NewSize.Height - e.PreviousSize.Height) / 2;
            this.Left = this.Left - (e.NewSize.Width - e.PreviousSize.Width) / 2;
        }

        #region Speech Recognition/Synthesis

        /// <summary>
        /// Awaits disposal of any previous session first, so only one speech thread exists at a
        /// time, and does nothing more if the window is closing.
        /// </summary>
        private async Task InitializeSpeech()
        {
            await DisposeSpeechAsync();

            if (isClosing)
                return;

            this.CanStart = false;
            this.CanStop = true;

            // Only an empty or "stopped" status is replaced, so messages such as restarting or an
            // error stay visible until listening begins.
            if (string.IsNullOrEmpty(this.Status) || this.Status == LanguageDictionary.Default.GetValue("SpeechStopped"))
                this.Status = LanguageDictionary.Default.GetValue("SpeechInitialize");

            // With no selection the caret moves to the end, so dictation appends; with a
            // selection, the selected text is left out of the buffer.
            if (MyNote.SelectionLength <= 0)
                MyNote.Select(MyNote.Text.Length, 0);

            speechStringBuilder = new StringBuilder();

            string text = MyNote.SelectionLength > 0 ? MyNote.Text.Remove(MyNote.SelectionStart, MyNote.SelectionLength) : MyNote.Text;
            if (!string.IsNullOrEmpty(text))
                speechStringBuilder.Append(text);

            MyNote.Focus();

            speechCTS = new CancellationTokenSource();
            CancellationToken token = speechCTS.Token;

            // The recognizer runs on its own STA thread at below-normal priority; as a background
            // thread it does not keep the process alive.
            this.speechThread = new Thread(SpeechThread);
            speechThread.SetApartmentState(ApartmentState.STA);
            speechThread.Priority = ThreadPriority.BelowNormal;
            speechThread.IsBackground = true;
            speechThread.Start(token);
        }


        /// <summary>
        /// Runs one whole recognition session. It blocks on processAre until the token is
        /// cancelled, then unhooks the command handler and disposes the recognizer and synthesizer
        /// through the using blocks.
        /// </summary>
        private void SpeechThread(object param)
        {
            CancellationToken token = (CancellationToken)param;

            try
            {
                // Only non-variable dictionary entries whose command is the note save or close
                // command supply phrases.
                VoiceManager.Default.RunInContext(item =>
                {
                    var voiceManager = (VoiceManager)item;
                    var closeCommands = voiceManager.Dictionary.Snapshot.Where(p => !p.IsVariable && p.Command == "WindowTextNoteClose");
                    var saveCommands = voiceManager.Dictionary.Snapshot.Where(p => !p.IsVariable && p.Command == "WindowTextNoteSave");
                    this.closePhrases = closeCommands.Select(p => p.Phrase).ToList();
                    this.savePhrases = saveCommands.Select(p => p.Phrase).ToList();
                    this.currentSelectedLanguage = voiceManager.SelectedLanguage;
                });

                // Uses the supported topic language whose DisplayName equals VoiceManager's
                // selection, and otherwise the system speech language.
                var selectedLanguage = SpeechRecognizer.SupportedTopicLanguages.FirstOrDefault(l => l.DisplayName == currentSelectedLanguage) ?? SpeechRecognizer.SystemSpeechLanguage;
                var processAre = new AutoResetEvent(false);

                using (var speechRecognizer = new SpeechRecognizer(selectedLanguage))
                using (var speechSynthesizer = new SpeechSynthesizer())
                {
                    // Female voices sort first, and the first voice matching the recognizer's
                    // language tag is chosen; if none matches, the synthesizer keeps its default
                    // voice.
                    var voice = SpeechSynthesizer.AllVoices
                        .OrderBy(sVoice => sVoice.Gender == VoiceGender.Female ? 0 : 1)
                        .FirstOrDefault(sVoice => sVoice.Language == selectedLanguage.LanguageTag);
                    if (voice != null)
                        speechSynthesizer.Voice = voice;

                    // Both silence timeouts are set to int.MaxValue seconds, roughly 68 years, so
                    // silence does not end the session in practice.
                    speechRecognizer.Timeouts.EndSilenceTimeout = TimeSpan.FromSeconds(int.MaxValue);

                    SpeechContinuousRecognitionSession session = speechRecognizer.ContinuousRecognitionSession;
                    session.AutoStopSilenceTimeout = TimeSpan.FromSeconds(int.MaxValue);

                    speechRecognizer.HypothesisGenerated += RecognitionHypothesisGenerated;
                    session.ResultGenerated += RecognitionResultGenerated;
                    session.Completed += RecognitionCompleted;

                    // Feedback for one save or close command, closing over this thread's
                    // recognizer, synthesizer and token. Under speechLock it reads the feedback
                    // mode and the first matching entry's Response (for speech) or ResponseLabel
                    // (for text). Speech pauses the session, synthesizes and plays the audio
                    // synchronously; text shows a FeedbackTextWindow. Errors are swallowed, and
                    // the finally block restarts the session unless cancelled.
                    ParamEventHandler<CommandType> commandDetected = async (sx, ex) =>
                    {
                        CommandFeedback mode = CommandFeedback.None;
                        string responseMessage = null;

                        if (token.IsCancellationRequested)
                            return;

                        try
                        {
                            try
                            {
                                await this.speechLock.WaitAsync(token);

                                VoiceManager.Default.RunInContext(item =>
                                {
                                    var voiceManager = (VoiceManager)item;
                                    mode = voiceManager.CommandFeedback;
                                    if (mode == CommandFeedback.Speech)
                                    {
                                        if (ex.Parameter == CommandType.Save)
                                            responseMessage = voiceManager.Dictionary.Snapshot.Where(p => !p.IsVariable && p.Command == "WindowTextNoteSave").Select(p => p.Response).FirstOrDefault();
                                        else if (ex.Parameter == CommandType.Close)
                                            responseMessage = voiceManager.Dictionary.Snapshot.Where(p => !p.IsVariable && p.Command == "WindowTextNoteClose").Select(p => p.Response).FirstOrDefault();
                                    }
                                    else if (mode == CommandFeedback.Text)
                                    {
                                        // Text feedback shows the same commands' ResponseLabel,
                                        // speech feedback says their Response.
                                        if (ex.Parameter == CommandType.Save)
                                            responseMessage = voiceManager.Dictionary.Snapshot.Where(p => !p.IsVariable && p.Command == "WindowTextNoteSave").Select(p => p.ResponseLabel).FirstOrDefault();
                                        else if (ex.Parameter == CommandType.Close)
                                            responseMessage = voiceManager.Dictionary.Snapshot.Where(p => !p.IsVariable && p.Command == "WindowTextNoteClose").Select(p => p.ResponseLabel).FirstOrDefault();
                                    }
                                });

                                // With no response configured there is no feedback, but the
                                // finally block still runs.
                                if (string.IsNullOrEmpty(responseMessage))
                                    return;
                                if (token.IsCancellationRequested)
                                    return;

                                if (mode == CommandFeedback.Speech)
                                {
                                    WinRTExtensions.PauseContinuousRecognitionSession(speechRecognizer, token);
                                    if (token.IsCancellationRequested)
                                        return;

                                    SpeechSynthesisStream speechStream;
                                    // A response containing "<speak" is treated as SSML; anything
                                    // else is spoken as plain text.
                                    if (responseMessage.Contains("<speak"))
                                        speechStream = await WinRTExtensions.WaitResultAsync<SpeechSynthesisStream>(speechSynthesizer.SynthesizeSsmlToStreamAsync(responseMessage), token);
                                    else
                                        speechStream = await WinRTExtensions.WaitResultAsync<SpeechSynthesisStream>(speechSynthesizer.SynthesizeTextToStreamAsync(responseMessage), token);

                                    if (token.IsCancellationRequested)
                                        return;

                                    // The synthesized stream is copied into memory and played
                                    // synchronously on the handler's pool thread.
                                    using (var stream = new MemoryStream(WinRTExtensions.ToArray(speechStream)))
                                    using (var player = new System.Media.SoundPlayer())
                                    {
                                        player.Stream = stream;
                                        // Cancellation stops playback, so DisposeSpeech does not
                                        // wait for the whole response to finish.
                                        token.Register(() => player?.Stop());
                                        player.PlaySync();
                                    }
                                }
                                else if (mode == CommandFeedback.Text)
                                {
                                    this.UiThreadRunAsync(() =>
                                    {
                                        var feedbackWindow = new FeedbackTextWindow() { Top = 20 };
                                        feedbackWindow.Left = 20;
                                        feedbackWindow.DataContext = responseMessage;
                                        feedbackWindow.Show();
                                    }).Forget();
                                }
                            }
                            catch
                            {
                            }
                        }
                        finally
                        {
                            // The session was paused for speech output, so it is started again
                            // here unless the session is being torn down.
                            if (!token.IsCancellationRequested)
                                WinRTExtensions.StartContinuousRecognitionSession(speechRecognizer, token);
                            this.speechLock.TryRelease();
                        }
                    };
                    internalCommandDetected += commandDetected;

                    // WinRT compiles the (default dictation) constraints before the session starts.
                    speechRecognizer.CompileConstraintsAsync().WaitResult(token);

                    // Starting under speechLock keeps DisposeSpeech from tearing down the
                    // recognizer while StartAsync is in progress.
                    speechLock.WaitAsync(token).GetAwaiter().GetResult();
                    try
                    {
                        session.StartAsync().AsTask().GetAwaiter().GetResult();
                    }
                    finally
                    {
                        speechLock.TryRelease();
                    }

                    this.UiThreadRun(() =>
                    {
                        this.IsListening = true;
                        this.Status = LanguageDictionary.Default.GetValue("SpeechListening");
                        this.CanStop = true;
                        this.CanStart = false;
                    });

                    // CancellationToken.Register runs the callback immediately if the token is
                    // already cancelled, so this wait cannot miss a cancellation that happened
                    // earlier.
                    token.Register(() => processAre.Set());
                    processAre.WaitOne();

                    // The handler is removed before the recognizer and synthesizer it captures are
                    // disposed.
                    internalCommandDetected -= commandDetected;

                    this.UiThreadRun(() =>
                    {
                        this.IsListening = false;
                        this.CanStart = true;
                        this.CanStop = false;
                    });
                }
            }
            catch (Exception ex)
            {
                // Any failure in setup or the session is logged and shown as the SpeechError text
                // followed by the exception message.
                this.Log()?.Error(ex);
                string status = LanguageDictionary.Default.GetValue("SpeechError") + ex.Message;
                this.UiThreadRun(() => this.Status = status);
            }
        }

        /// <summary>
        /// Runs the blocking disposal on the Highest-priority scheduler instead of the UI thread,
        /// since it joins the speech thread.
        /// </summary>
        private async Task DisposeSpeechAsync() => await Task.Factory.StartNew(DisposeSpeech, CancellationToken.None, TaskCreationOptions.PreferFairness, DravoVo.Utils.PriorityScheduler.Highest);

        /// <summary>
        /// Cancels the token, which releases the speech thread's wait, then joins the thread in 10
        /// ms steps until it exits. Any exception ends disposal quietly, and the lock is always
        /// released.
        /// </summary>
        private void DisposeSpeech()
        {
            try
            {
                this.speechLock.Wait();
                this.speechCTS?.TryCancel();
                this.speechCTS?.Dispose();
                if (this.speechThread != null)
                {
                    if (this.speechThread.IsAlive)
                    {
                        while (this.speechThread.IsAlive)
                            this.speechThread.Join(10);
                        this.speechThread.Interrupt();
                        this.speechThread.Abort();
                    }

                    this.speechThread = null;
                }
            }
            catch
            {
                return;
            }
            finally
            {
                this.speechLock.TryRelease();
            }
        }

        /// <summary>
        /// Success shows "stopped"; any other status shows the error text plus the status name. A
        /// pause limit, timeout or audio quality failure restarts via InitializeSpeech, which first
        /// disposes the old session; other outcomes just dispose. Both run on the UI thread, never
        /// on the speech thread being joined.
        /// </summary>
        private void RecognitionCompleted(SpeechContinuousRecognitionSession sender, SpeechContinuousRecognitionCompletedEventArgs args)
        {
            string status = args.Status == SpeechRecognitionResultStatus.Success ? LanguageDictionary.Default.GetValue("SpeechStopped") : LanguageDictionary.Default.GetValue("SpeechError") + args.Status.ToString();
            bool restart = args.Status == SpeechRecognitionResultStatus.PauseLimitExceeded || args.Status == SpeechRecognitionResultStatus.TimeoutExceeded || args.Status == SpeechRecognitionResultStatus.AudioQualityFailure;
            this.UiThreadRunAsync(() =>
            {
                this.Status = status;

                if (restart)
                {
                    this.InitializeSpeech().Forget();
                }
                else
                {
                    this.DisposeSpeechAsync().Forget();
                }
            }).Forget();
        }

        /// <summary>
        /// Shows the buffer plus the in-progress guess without storing the guess: a buffer of "Buy
        /// milk " and a hypothesis of "and eggs" display "Buy milk  and eggs ...".
        /// </summary>
        private void RecognitionHypothesisGenerated(SpeechRecognizer sender, SpeechRecognitionHypothesisGeneratedEventArgs args)
        {
            string hypothesis = args.Hypothesis.Text;
            string content = speechStringBuilder.ToString() + " " + hypothesis + " ...";
            this.UiThreadRunAsync(() => { this.SetListenText(content); }).Forget();
        }

        /// <summary>
        /// Rejected results are ignored. Ordinary text is appended with a trailing space unless
        /// blank. A command ends dictation, and a save request with an empty note becomes a close,
        /// so nothing is saved.
        /// </summary>
        private void RecognitionResultGenerated(SpeechContinuousRecognitionSession sender, SpeechContinuousRecognitionResultGeneratedEventArgs args)
        {
            if (args.Result.Confidence == SpeechRecognitionConfidence.Rejected)
                return;

            var s = args.Result.Text;
            CommandType command = GetCommandFromText(s);
            if (command == CommandType.None)
            {
                speechStringBuilder.Append(s + (string.IsNullOrWhiteSpace(s) ? "" : " "));
                var content = speechStringBuilder.ToString();
                this.UiThreadRunAsync(() => { this.SetListenText(content); }).Forget();
                return;
            }

            var noteText = speechStringBuilder.ToString();
            if (string.IsNullOrWhiteSpace(noteText))
                command = CommandType.Close;

            this.UiThreadRunAsync(() =>
            {
                this.SetListenText(noteText);
                this.TryHide();
                // The event is raised on a pool thread because feedback waits on speechLock and
                // plays audio synchronously, which would otherwise block the UI thread.
                Task.Run(() => internalCommandDetected?.Invoke(this, new ParamEventArgs<CommandType>(command)));
                if (command == CommandType.Save)
                    this.SaveNote().Forget();
                if (!isClosing)
                    this.TryClose();
            }).Forget();
        }

        /// <summary>
        /// Replaces the whole text box content, moves the caret to the end, scrolls to its line,
        /// and marks the window as listening.
        /// </summary>
        private void SetListenText(string value)
        {
            MyNote.Text = value;
            if (MyNote.Text.Length > 0)
            {
                // scroll to end
                var length = Math.Max(0, MyNote.Text.Length);
                MyNote.Select(length, 0);
                var line = MyNote.GetLineIndexFromCharacterIndex(length);
                if (line >= 0)
                    MyNote.ScrollToLine(line);
            }
            MyNote.Focus();
            this.Status = LanguageDictionary.Default.GetValue("SpeechListening");
            this.IsListening = true;
        }

        /// <summary>
        /// Matches phrases as case-insensitive substrings anywhere in the result. Save phrases are
        /// checked first, so a result containing both a save and a close phrase counts as save.
        /// </summary>
        private CommandType GetCommandFromText(string text)
        {
            if (this.savePhrases.Any(item => text.IndexOf(item, StringComparison.OrdinalIgnoreCase) >= 0))
                return CommandType.Save;

            if (this.closePhrases.Any(item => text.IndexOf(item, StringComparison.OrdinalIgnoreCase) >= 0))
                return CommandType.Close;

            return CommandType.None;
        }
        #endregion

        /// <summary>
        /// Input is disabled and not restored because the window closes after the short delay.
        /// </summary>
        private async void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            IsHitTestVisible = false;

            await Task.Delay(250);

            if (!isClosing)
                this.TryClose();
        }

        /// <summary>
        /// Hides the window, waits for the note to be saved, then closes it.
        /// </summary>
        private async void ButtonSave_Click(object sender, RoutedEventArgs e)
        {
            IsHitTestVisible = false;

            await Task.Delay(500);

            if (isClosing)
                return;

            this.TryHide();
            await SaveNote();

            if (!isClosing)
                this.TryClose();
        }

        /// <summary>
        /// The stop is not awaited, so the button becomes clickable again right after disposal
        /// starts.
        /// </summary>
        private async void ButtonStop_Click(object sender, RoutedEventArgs e)
        {
            FrameworkElement element = sender as FrameworkElement;
            try
            {
                element.IsHitTestVisible = false;

                await Task.Delay(500);

                if (isClosing)
                    return;

                StopSpeechRecognizer().Forget();
            }
            catch
            {
            }
            finally
            {
                element.IsHitTestVisible = true;
            }
        }

        /// <summary>
        /// Shows the restarting status and starts a new session; InitializeSpeech disposes the old
        /// one first.
        /// </summary>
        private async void ButtonPlay_Click(object sender, RoutedEventArgs e)
        {
            FrameworkElement element = sender as FrameworkElement;
            try
            {
                element.IsHitTestVisible = false;

                await Task.Delay(500);

                if (isClosing)
                    return;

                this.Status = LanguageDictionary.Default.GetValue("SpeechRestarting");
                InitializeSpeech().Forget();
            }
            catch
            {
            }
            finally
            {
                element.IsHitTestVisible = true;
            }
        }

        /// <summary>
        /// Acts only while the speech thread is alive, showing a restarting status during disposal
        /// and then a stopped status.
        /// </summary>
        private async Task StopSpeechRecognizer()
        {
            var thread = this.speechThread;
            if (thread != null && thread.IsAlive)
            {
                this.Status = LanguageDictionary.Default.GetValue("SpeechRestarting");

                await DisposeSpeechAsync();

                this.Status = LanguageDictionary.Default.GetValue("SpeechStopped");
            }
        }

        #region Save Note

        /// <summary>
        /// Captures the text on the calling thread, then saves on a pool thread. Nothing is saved
        /// without a current meeting or a screenshots folder. The .txt file is written before
        /// AppBeforeAddDocument can cancel, so a cancellation keeps the text but skips the
        /// screenshot. Any error is swallowed.
        /// </summary>
        private Task SaveNote()
        {
            string s = this.MyNote.Text;
            return Task.Run(() =>
            {
                try
                {
                    var meeting = ApplicationManager.Default.CurrentMeeting;
                    string saveFolder = meeting != null ? meeting.ScreenshotsFolder : null;
                    if (string.IsNullOrEmpty(saveFolder))
                        return;

                    if (!System.IO.Directory.Exists(saveFolder))
                        System.IO.Directory.CreateDirectory(saveFolder);

                    // At 14:05:09 the base name becomes "screenshot-14.05.09-note-" followed by a
                    // short GUID; the text and image share it, and a name clash gets a suffix
                    // through the "{0}_{1}" pattern.
                    var fileName = string.Format("screenshot-{0}-note-{1}",
                                                 DateTime.Now.ToString("HH.mm.ss"),
                                                 StringExtensions.GetShortGuid());
                    var file = FileUtils.GenerateUniqueFilePath(saveFolder + "\\" + fileName + ".txt", "{0}_{1}");
                    File.WriteAllText(file, s);

                    var screenBounds = ApplicationManager.Default.ScreenBounds;
                    var imageFile = FileUtils.GenerateUniqueFilePath(saveFolder + "\\" + fileName + ".png", "{0}_{1}");
                    var addArgs = new CancelParamEventArgs<string>(imageFile);
                    Messenger.Default.Notify("AppBeforeAddDocument", new object[] { addArgs });
                    if (addArgs.Cancel)
                        return;

                    // Captures ScreenBounds, saves it as PNG, then announces the image both as a
                    // saved capture and as a new document.
                    using (var bitmap = App.GetBitmapScreenshot(screenBounds, false))
                    {
                        bitmap.Save(imageFile, System.Drawing.Imaging.ImageFormat.Png);
                    }

                    Messenger.Default.Notify("AppScreencaptureSaved", new object[] { imageFile });
                    Messenger.Default.Notify("AppAddDocument", new object[] { imageFile });
                }
                catch
                {
                }
            });
        }
        #endregion

        #region Wyndow Helpers
        /// <summary>
        /// Opens the hyperlink target with the shell after turning the whiteboard off. Failures are
        /// ignored, but the event is still marked handled; sources that are not hyperlinks are left
        /// unhandled.
        /// </summary>
        private void HandleRequestNavigate(object sender, RoutedEventArgs e)
        {
            var hyperLink = e.OriginalSource as Hyperlink;
            if (hyperLink == null)
                return;
            try
            {
                string navigateUri = hyperLink.NavigateUri.ToString();
                App.Current.IsWhiteboardActive = false;
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(navigateUri));
            }
            catch
            {
            }
            e.Handled = true;
        }
        #endregion

        /// <summary>
        /// None means ordinary dictation; Save and Close come from phrases matched in
        /// GetCommandFromText.
        /// </summary>
        private enum CommandType
        {
            None,
            Save,
            Close
        }
    }
}
