/*
 * Runs image, video or web searches through one static view model shared by every instance of this
 * control, and keeps the last query text and search type in static fields so a new instance starts
 * from them. Voice input starts a background STA thread that picks a recognition language, starts
 * a continuous dictation session and streams recognized text into the search box. When the session
 * completes without being cancelled, the text is submitted as a search. DisposeSpeech cancels that
 * thread's token and waits for it to end, and hiding, unloading or switching tabs calls it. The
 * theme and allowed-extension properties recolor shared brushes and enable or disable the search
 * tabs.
 */
using DravoVo.Utils;
using System;
using System.Collections;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Windows.Globalization;
using Windows.Media.SpeechRecognition;
using Windows.Media.SpeechSynthesis;

namespace DravoVo
{
    /// <summary>
    /// Interaction logic for WebSearch.xaml
    /// </summary>
    public partial class WebSearch : UserControl
    {
        #region Events

        /// <summary>
        /// Forwarded from the list's own drag events with this control as the sender, so the host
        /// can cancel a drag, follow its position or receive the dragged items.
        /// </summary>
        public event CancelParamEventHandler<ListBoxItem> DragItemStarting;
        public event EventHandler<Point> DragMoved;
        public event EventHandler<DragItems> DragItemsOut;

        #endregion

        #region Properties

        /// <summary>
        /// Defaults to White; changing it calls OnThemeColorChanged, which recolors the resource
        /// brushes.
        /// </summary>
        public static readonly DependencyProperty ThemeColorProperty =
            DependencyProperty.Register("ThemeColor", typeof(ThemeColor), typeof(WebSearch), new PropertyMetadata(ThemeColor.White, OnThemeColorChanged));

        public ThemeColor ThemeColor
        {
            get { return (ThemeColor)GetValue(ThemeColorProperty); }
            set { SetValue(ThemeColorProperty, value); }
        }

        private static void OnThemeColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as WebSearch).OnThemeColorChanged();
        }

        /// <summary>
        /// Every value other than White selects the dark palette. The brushes are found with
        /// TryFindResource and their Color is changed in place, so every element that uses those
        /// brushes repaints without being rebound. DragOutBrush gets the same color in both
        /// branches.
        /// </summary>
        private void OnThemeColorChanged()
        {
            if (this.ThemeColor != ThemeColor.White)
            {
                (TryFindResource("BackItemsColor") as SolidColorBrush).Color = Converter.ToColor("#515455");

                (TryFindResource("TextColor") as SolidColorBrush).Color = Colors.White;
                (TryFindResource("InvertedTextColor") as SolidColorBrush).Color = Colors.Black;
                (TryFindResource("PanelBorderBrush") as SolidColorBrush).Color = Converter.ToColor("#515354");

                (TryFindResource("DragOutBrush") as SolidColorBrush).Color = Converter.ToColor("#FF9000");
                (TryFindResource("SelectedItemColor") as SolidColorBrush).Color = Converter.ToColor("#868889");

                (TryFindResource("DefaultItemColor") as SolidColorBrush).Color = Converter.ToColor("#575b5c");

                (TryFindResource("BackSearchColor") as SolidColorBrush).Color = Converter.ToColor("#606162");
            }
            else
            {
                (TryFindResource("BackItemsColor") as SolidColorBrush).Color = Colors.White;

                (TryFindResource("TextColor") as SolidColorBrush).Color = Colors.Black;
                (TryFindResource("InvertedTextColor") as SolidColorBrush).Color = Colors.Black;
                (TryFindResource("PanelBorderBrush") as SolidColorBrush).Color = Converter.ToColor("#FFBBBBBB");

                (TryFindResource("DragOutBrush") as SolidColorBrush).Color = Converter.ToColor("#FF9000");
                (TryFindResource("SelectedItemColor") as SolidColorBrush).Color = Converter.ToColor("#EEDDDDDD");

                (TryFindResource("DefaultItemColor") as SolidColorBrush).Color = Converter.ToColor("#F5F5F5");

                (TryFindResource("BackSearchColor") as SolidColorBrush).Color = Colors.Transparent;
            }
        }

        /// <summary>
        /// The setter is private: only the speech code sets it. It is true from InitializeSpeech
        /// until the session ends, and the speech thread's cleanup reads it to decide whether to
        /// clear the placeholder text.
        /// </summary>
        public static readonly DependencyProperty IsListeningProperty =
            DependencyProperty.Register("IsListening", typeof(bool), typeof(WebSearch), new PropertyMetadata(false));

        public bool IsListening
        {
            get { return (bool)GetValue(IsListeningProperty); }
            private set { SetValue(IsListeningProperty, value); }
        }

        /// <summary>
        /// Defaults to Image, but the constructor immediately overwrites it with the last search
        /// type stored in the static field.
        /// </summary>
        public static readonly DependencyProperty SearchTypeProperty =
            DependencyProperty.Register("SearchType", typeof(SearchType), typeof(WebSearch), new PropertyMetadata(SearchType.Image));

        public SearchType SearchType
        {
            get { return (SearchType)GetValue(SearchTypeProperty); }
            set { SetValue(SearchTypeProperty, value); }
        }

        public static readonly DependencyProperty SelectedItemsProperty =
            DependencyProperty.Register("SelectedItems", typeof(IList), typeof(WebSearch), new PropertyMetadata(null));

        public IList SelectedItems
        {
            get { return (IList)GetValue(SelectedItemsProperty); }
            set { SetValue(SelectedItemsProperty, value); }
        }

        public static readonly DependencyProperty MultiSelectEnabledProperty =
            DependencyProperty.Register("MultiSelectEnabled", typeof(bool), typeof(WebSearch), new PropertyMetadata(true));

        public bool MultiSelectEnabled
        {
            get { return (bool)GetValue(MultiSelectEnabledProperty); }
            set { SetValue(MultiSelectEnabledProperty, value); }
        }

        public static readonly DependencyProperty IsDragOutEnabledProperty =
            DependencyProperty.Register("IsDragOutEnabled", typeof(bool), typeof(WebSearch), new PropertyMetadata(true));

        public bool IsDragOutEnabled
        {
            get { return (bool)GetValue(IsDragOutEnabledProperty); }
            set { SetValue(IsDragOutEnabledProperty, value); }
        }

        public static readonly DependencyProperty AllowedExtensionsProperty =
            DependencyProperty.Register("AllowedExtensions", typeof(string[]), typeof(WebSearch), new PropertyMetadata(null, OnAllowedExtensionsChanged));

        public string[] AllowedExtensions
        {
            get { return (string[])GetValue(AllowedExtensionsProperty); }
            set { SetValue(AllowedExtensionsProperty, value); }
        }

        private static void OnAllowedExtensionsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as WebSearch).OnAllowedExtensionsChanged();
        }

        /// <summary>
        /// Enables tabs from the extension list. The image tab is enabled if any extension counts
        /// as an image to FileUtils.IsImage, which is given a made-up file name ending in that
        /// extension. The video and web tabs are enabled only when ".url" is in the list, compared
        /// case-insensitively. Example: {".png"} enables only the image tab, so a current Web or
        /// Video search switches to Image and runs again. {".URL"} disables the image tab, so a
        /// current Image search switches to Video.
        /// </summary>
        private void OnAllowedExtensionsChanged()
        {
            TabImage.IsEnabled = this.AllowedExtensions.Any(ext => FileUtils.IsImage("dummy" + ext));

            if (this.AllowedExtensions.Any(ext => string.Equals(ext, ".url", StringComparison.OrdinalIgnoreCase)))
            {
                TabVideo.IsEnabled = true;
                TabSearch.IsEnabled = true;
            }
            else
            {
                TabVideo.IsEnabled = false;
                TabSearch.IsEnabled = false;
            }

            // With neither images nor links allowed, nothing can be searched. The shared results
            // are cleared and the whole panel is disabled.
            if ((!TabVideo.IsEnabled) && (!TabImage.IsEnabled))
            {
                webSearchViewModel?.Items.Clear();
                this.SearchPanel.IsEnabled = false;
                return;
            }

            this.SearchPanel.IsEnabled = true;

            // The current type is no longer allowed, so the code moves to Video, stops any
            // dictation and runs the query again. After this switch the type is Video and the
            // video tab is enabled, so the check below returns without a second switch.
            if ((this.SearchType == SearchType.Image) && (!TabImage.IsEnabled))
            {
                this.SearchType = SearchType.Video;
                DisposeSpeechAsync().Forget(true);
                SearchButton.RaiseClick();
            }

            // Only Video and Web searches need the link tab. When it is disabled, the search falls
            // back to Image and runs again.
            if ((this.SearchType != SearchType.Video) && (this.SearchType != SearchType.Web))
                return;

            if (TabVideo.IsEnabled)
                return;

            this.SearchType = SearchType.Image;
            DisposeSpeechAsync().Forget(true);
            SearchButton.RaiseClick();
        }

        /// <summary>
        /// HResult that the catch block below compares against to show the dedicated "not accepted"
        /// message instead of the generic initialization error.
        /// </summary>
        private const int SpeechPrivacyPolicyNotAccepted = unchecked((int)0x80045509);

        private StringBuilder speechStringBuilder;
        /// <summary>
        /// Its token is passed to the speech thread, and DisposeSpeech cancels it to end the
        /// session.
        /// </summary>
        private CancellationTokenSource speechCTS;
        private Thread speechThread;
        /// <summary>
        /// The speech thread holds this while it sets up recognition and releases it once listening
        /// starts. DisposeSpeech takes it before cancelling, so a teardown does not run alongside a
        /// half-built session.
        /// </summary>
        private SingleSemaphore speechLock = new SingleSemaphore();

        /// <summary>
        /// Static state shared by all instances, so results, query text and search type survive
        /// when the control is recreated.
        /// </summary>
        private static WebSearchViewModel webSearchViewModel;
        private static string lastFindText;
        private static SearchType lastSearchType;

        #endregion

        #region Constructor

        /// <summary>
        /// Creates the single view model before any instance exists, so every instance binds to the
        /// same results.
        /// </summary>
        static WebSearch()
        {
            webSearchViewModel = new WebSearchViewModel();
        }

        /// <summary>
        /// Restores the last query text and search type, binds to the shared view model, and stops
        /// dictation when the control is unloaded or hidden.
        /// </summary>
        public WebSearch()
        {
            InitializeComponent();
            this.FindText.Text = lastFindText;
            this.SearchType = lastSearchType;
            this.DataContext = webSearchViewModel;
            this.Unloaded += WebSearch_Unloaded;
            this.IsVisibleChanged += WebSearch_IsVisibleChanged;
        }

        /// <summary>
        /// Becoming visible scrolls the result list back to the top. Becoming hidden stops any
        /// dictation, so the microphone is not left listening in the background.
        /// </summary>
        private void WebSearch_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible)
            {
                listItems.FindRecursiveChild<ScrollViewer>(null, 1000, false)?.ScrollToTop();
                return;
            }

            DisposeSpeechAsync().Forget(true);
        }

        private void WebSearch_Unloaded(object sender, EventArgs e)
        {
            DisposeSpeechAsync().Forget(true);
        }

        #endregion

        #region Events

        private void ListItems_DrawItemStarting(object sender, CancelParamEventArgs<ListBoxItem> e)
        {
            DragItemStarting?.Invoke(this, e);
        }

        private void ListItems_DragItemsOut(object sender, DragItems dragItems)
        {
            DragItemsOut?.Invoke(this, dragItems);
        }

        private void ListItems_DragMoved(object sender, Point point)
        {
            DragMoved?.Invoke(this, point);
        }

        /// <summary>
        /// Hit testing on the button is turned off while the search runs, so further clicks cannot
        /// start overlapping searches, and the finally block turns it back on even if SearchAsync
        /// throws. Empty or whitespace text is ignored. The query and type are stored in the
        /// statics before awaiting, so a new instance sees them even while the search is still
        /// running.
        /// </summary>
        private async void SearchButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as FrameworkElement;
            button.IsHitTestVisible = false;

            try
            {
                if (!string.IsNullOrWhiteSpace(FindText.Text))
                {
                    lastFindText = FindText.Text;
                    lastSearchType = this.SearchType;

                    listItems.FindRecursiveChild<ScrollViewer>(null, 1000, false)?.ScrollToTop();

                    await webSearchViewModel.SearchAsync(FindText.Text, this.SearchType);
                }
            }
            finally
            {
                button.IsHitTestVisible = true;
            }
        }

        /// <summary>
        /// The whole control ignores input until InitializeSpeech returns. That is after the
        /// previous session is torn down and the new thread is started, not after listening begins.
        /// </summary>
        private async void VoiceButton_Click(object sender, RoutedEventArgs e)
        {
            this.IsHitTestVisible = false;
            await this.InitializeSpeech();
            this.IsHitTestVisible = true;
        }

        /// <summary>
        /// Enter runs the search through the button's click handler, the same path a mouse click
        /// takes, and marks the key handled.
        /// </summary>
        private void FindText_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                this.SearchButton.RaiseClick();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Tears down any earlier session first, so only one speech thread exists at a time. The
        /// box shows a grey placeholder and stops taking input until the thread's cleanup restores
        /// it. A fresh token source gives the new thread its own cancellation. The thread is STA
        /// and a background thread, so it does not keep the process alive.
        /// </summary>
        public async Task InitializeSpeech()
        {
            await DisposeSpeechAsync();

            this.IsListening = true;
            this.FindText.Text = LanguageDictionary.Default.GetValue("SpeechInitialize");
            this.FindText.Foreground = Brushes.Gray;
            this.FindText.IsHitTestVisible = false;

            this.speechStringBuilder = new StringBuilder();
            this.speechCTS = new CancellationTokenSource();
            var token = this.speechCTS.Token;

            this.speechThread = new Thread(new ParameterizedThreadStart(SpeechThread));
            this.speechThread.SetApartmentState(ApartmentState.STA);
            this.speechThread.Priority = ThreadPriority.BelowNormal;
            this.speechThread.IsBackground = true;

            this.speechThread.Start(token);
        }

        /// <summary>
        /// Runs one dictation session from start to end. Each handler checks the token first, so
        /// late callbacks after cancellation change nothing. Every failure path reports an error
        /// only when the session was not cancelled. The finally block always releases the
        /// recognizer and restores the text box.
        /// </summary>
        private async void SpeechThread(object param)
        {
            CancellationToken token = (CancellationToken)param;
            SpeechRecognizer speechRecognizer = null;
            SpeechSynthesizer speechSynthesizer = null;
            DispatcherTimer timeoutTimer = null;
            bool initialized = false;

            try
            {
                try
                {
                    await this.speechLock.WaitAsync(token);

                    var languages = SpeechRecognizer.SupportedGrammarLanguages.ToList();

                    string currentSelectedLanguage = null;
                    // The selected language setting is read inside the manager's RunInContext
                    // callback.
                    VoiceManager.Default.RunInContext(item => { currentSelectedLanguage = (item as VoiceManager).SelectedLanguage; });

                    if (token.IsCancellationRequested)
                        return;

                    System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.InstalledUICulture;
                    Language selectedLanguage = null;

                    // The first language whose display name matches the setting case-insensitively
                    // is chosen. When the setting is "Default", the language whose tag equals the
                    // installed UI culture's IETF tag is chosen instead. Example: "Default" on an
                    // en-US system picks the "en-US" grammar language.
                    foreach (var language in languages)
                    {
                        if ((string.Equals(language.DisplayName, currentSelectedLanguage, StringComparison.OrdinalIgnoreCase))
                                || ((currentSelectedLanguage == "Default") && (language.LanguageTag == culture.IetfLanguageTag)))
                        {
                            selectedLanguage = language;
                            break;
                        }
                    }

                    // A NotSupportedException is shown to the user as the SpeechError text
                    // followed by this message.
                    if (selectedLanguage == null)
                        throw new NotSupportedException($"Language {currentSelectedLanguage} not found");

                    Messenger.Default.Notify("AppSpeechRecognizerInitialized", this);
                    // Recorded so that the finally block sends the disposed notice only when this
                    // initialized notice was sent.
                    initialized = true;

                    speechSynthesizer = new SpeechSynthesizer();

                    // Prefers a female voice in the chosen language. If no voice matches the tag,
                    // the synthesizer keeps its default voice.
                    var sVoice = SpeechSynthesizer.AllVoices
                                  .Where(voice => voice.Language == selectedLanguage.LanguageTag)
                                  .OrderBy(voice => voice.Gender == VoiceGender.Female ? 0 : 1)
                                  .FirstOrDefault();

                    if (sVoice != null)
                        speechSynthesizer.Voice = sVoice;

                    speechRecognizer = new SpeechRecognizer(selectedLanguage);

                    // Until any text arrives, only these 120-second limits can end the session.
                    // After that, the 1500 ms timer below usually ends it first.
                    speechRecognizer.Timeouts.BabbleTimeout = TimeSpan.FromSeconds(120);
                    speechRecognizer.Timeouts.EndSilenceTimeout = TimeSpan.FromSeconds(120);
                    speechRecognizer.Timeouts.InitialSilenceTimeout = TimeSpan.FromSeconds(120);
                    speechRecognizer.ContinuousRecognitionSession.AutoStopSilenceTimeout = TimeSpan.FromSeconds(120);

                    // Apply the dictation topic constraint to optimize for dictated freeform speech.
                    speechRecognizer.Constraints.Add(new SpeechRecognitionTopicConstraint(SpeechRecognitionScenario.Dictation, "dictation"));
                    // Blocks this thread until the dictation grammar compiles or the token is
                    // cancelled.
                    SpeechRecognitionCompilationResult result = speechRecognizer.CompileConstraintsAsync().WaitResult(token);

                    if (token.IsCancellationRequested)
                        return;

                    if (result.Status != SpeechRecognitionResultStatus.Success)
                        throw new NotSupportedException("Grammar compilation failed");

                    // Signalled by session completion or by cancellation. The thread waits on it
                    // further down before deciding whether to submit.
                    var processAre = new AutoResetEvent(false);
                    var dictatedTextBuilder = new StringBuilder();

                    // Ends the session after a pause in speech, unless the recognizer is already
                    // idle.
                    EventHandler timeoutTick = async (sx, ex) =>
                    {
                        if (speechRecognizer.State != SpeechRecognizerState.Idle)
                            await speechRecognizer.ContinuousRecognitionSession.StopAsync().WaitActionAsync(token);
                    };

                    // Replaces the timer on every call, so the 1500 ms countdown restarts with
                    // each piece of text. Example: text arriving at 0.0 s and 1.2 s ends the
                    // session at about 2.7 s, if nothing else arrives.
                    Action restartTimeoutTimer = () =>
                    {
                        timeoutTimer?.Stop();
                        timeoutTimer = null;

                        timeoutTimer = new DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(1500) };
                        timeoutTimer.Tick += timeoutTick;
                        timeoutTimer.Start();
                    };

                    speechRecognizer.HypothesisGenerated += (sx, ex) =>
                    {
                        if (token.IsCancellationRequested)
                            return;

                        try
                        {
                            string hypothesis = ex.Hypothesis.Text;

                            if (string.IsNullOrWhiteSpace(hypothesis))
                                return;

                            // Shows the finished text plus the unfinished guess with a trailing "
                            // ...". Example: "red car " plus the guess "in" shows "red car in
                            // ...".
                            string content = (dictatedTextBuilder.ToString() + hypothesis + " ...").Trim();

                            this.UiThreadRunAsync(() =>
                            {
                                FindText.Text = content;
                                FindText.Foreground = Brushes.Black;
                                restartTimeoutTimer();
                            }).Forget(true);
                        }
                        catch
                        {
                        }
                    };

                    SpeechContinuousRecognitionSession session = speechRecognizer.ContinuousRecognitionSession;

                    session.Completed += (sx, ex) => { processAre.Set(); };
                    // Only accepted, non-empty results are kept. Each is added with a trailing
                    // space, so later results stay separated, and the displayed text is trimmed.
                    session.ResultGenerated += (sx, ex) =>
                    {
                        if (token.IsCancellationRequested)
                            return;

                        try
                        {
                            if (ex.Result.Confidence == SpeechRecognitionConfidence.Rejected)
                                return;

                            string text = ex.Result.Text;

                            if (string.IsNullOrWhiteSpace(text))
                                return;

                            dictatedTextBuilder.Append(text + " ");
                            string content = dictatedTextBuilder.ToString().Trim();

                            this.UiThreadRunAsync(() =>
                            {
                                FindText.Text = content;
                                FindText.Foreground = Brushes.Black;
                                restartTimeoutTimer();
                            }).Forget(true);
                        }
                        catch
                        {
                        }
                    };

                    // The speechrecognizer session is started listening for user input after the below statement.
                    session.StartAsync().WaitAction(token);

                    // Cancellation also wakes the wait below. If the token is already cancelled,
                    // Register runs the callback at once, so the wait cannot hang.
                    token.Register(() => processAre.Set());

                    this.UiThreadRun(() =>
                    {
                        FindText.Text = LanguageDictionary.Default.GetValue("SpeechListening");
                        FindText.Foreground = Brushes.Gray;
                        this.IsListening = true;
                    });

                    // Releases the lock once listening has started, so DisposeSpeech can now take
                    // it and cancel.
                    this.speechLock.TryRelease();

                    // Don't get out to the thread function 
                    processAre.WaitOne();

                    // After normal completion, the gathered text is put in the box and submitted
                    // as a search. A cancelled session submits nothing.
                    if (!token.IsCancellationRequested)
                    {
                        string resultText = dictatedTextBuilder.ToString().Trim();

                        this.UiThreadRun(() =>
                        {
                            this.IsListening = false;
                            FindText.Text = resultText;
                            SearchButton.RaiseClick();
                        });
                    }
                }
                catch (NotSupportedException ex)
                {
                    if (!token.IsCancellationRequested)
                    {
                        string status = string.Format("{0}{1}", LanguageDictionary.Default.GetValue("SpeechError"), ex.Message);

                        this.UiThreadRunAsync(() => { PromptDialog.ShowAlert(Window.GetWindow(this), status, null); }).Forget(true);
                    }
                }
                catch (Exception ex)
                {
                    if (!token.IsCancellationRequested)
                    {
                        // The privacy-policy HResult gets its own message. Every other failure
                        // gets the generic initialization error.
                        string status = ex.HResult == SpeechPrivacyPolicyNotAccepted
                            ? LanguageDictionary.Default.GetValue("SpeechErrorNotAccepted")
                            : LanguageDictionary.Default.GetValue("SpeechErrorInit");

                        this.UiThreadRunAsync(() => { PromptDialog.ShowAlert(Window.GetWindow(this), status, null); }).Forget(true);
                    }
                }
            }
            finally
            {
                // Cleanup runs on every path, including the early returns on cancellation.
                timeoutTimer?.Stop();

                this.speechLock.WaitIfAvailable();

                if (speechSynthesizer != null)
                {
                    speechSynthesizer.Dispose();
                    speechSynthesizer = null;
                }

                if (speechRecognizer != null)
                {
                    // The continuous session is cancelled before the recognizer is disposed.
                    speechRecognizer.CancelContinuousRecognitionSession(default(CancellationToken));
                    speechRecognizer.Dispose();
                    speechRecognizer = null;
                }

                // IsListening is still true only when the session did not complete normally, since
                // normal completion already set it to false. In that case the placeholder is
                // cleared; otherwise the submitted text stays in the box.
                this.UiThreadRun(() =>
                {
                    if (this.IsListening)
                    {
                        FindText.Text = "";
                        this.IsListening = false;
                    }

                    FindText.Foreground = Brushes.Black;
                    FindText.IsHitTestVisible = true;
                });

                this.speechLock.TryRelease();

                if (initialized)
                    Messenger.Default.Notify("AppSpeechRecognizerDisposed", this);
            }
        }

        #endregion

        #region Speech Methods

        /// <summary>
        /// Runs the blocking DisposeSpeech off the calling thread on the highest-priority
        /// scheduler, so waiting for the speech thread does not block the UI.
        /// </summary>
        private async Task DisposeSpeechAsync()
        {
            await Task.Factory.StartNew(() => { DisposeSpeech(); }, CancellationToken.None, TaskCreationOptions.PreferFairness, PriorityScheduler.Highest);
        }

        /// <summary>
        /// Takes the lock, cancels the session's token and disposes the source, then joins the
        /// speech thread in 10 ms steps until it is no longer alive. Exceptions are swallowed, and
        /// the lock is always released in finally.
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
                    if (speechThread.IsAlive)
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
            }
            finally
            {
                this.speechLock.TryRelease();
            }
        }

        #endregion

        /// <summary>
        /// The button's Tag names the search type, with Image as the fallback. Clicking the current
        /// tab does nothing. Any other tab stops dictation and runs the query again under the new
        /// type.
        /// </summary>
        private void TabButton_Click(object sender, RoutedEventArgs e)
        {
            var searchType = (sender as Button).Tag.ToEnum(SearchType.Image);

            if (searchType == this.SearchType)
                return;

            this.SearchType = searchType;
            DisposeSpeechAsync().Forget(true);

            SearchButton.RaiseClick();
        }
    }
}
