/*
 * A templated WPF control that shows note text in an inner TextBoxEx and adds voice dictation, a
 * foreground colour picker and edit and browse switches. Loading and template application attach
 * handlers to the PART_TextBox part, and unloading detaches them, unregisters from the Messenger
 * and tears down speech. Starting dictation seeds speechStringBuilder from the box's text, then
 * runs a background STA thread that owns a SpeechRecognizer until a cancellation token is
 * cancelled. Recognition events add to the builder and push text back to the box through the UI
 * thread. A recognized save or close phrase ends editing, and a Messenger notice makes other
 * loaded instances stop their own dictation when one starts; speechLock serialises teardown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Interactivity;
using System.ComponentModel;

using DravoVo.Utils;
using System.Threading.Tasks;
using System.Threading;


using Artefact.Animation;

using Windows.UI.Core;
using Windows.Media.SpeechRecognition;
using Windows.Media.SpeechSynthesis;

namespace DravoVo
{
    [System.Windows.TemplatePart(Name = "PART_TextBox", Type = typeof(TextBoxEx))]
    public partial class TextBoxControl : Control
    {
        #region Dependency Properties
        /// <summary>
        /// Raised by SetForeground after a colour is picked in the popup, carrying the old and new
        /// brush.
        /// </summary>
        public event DependencyPropertyChangedEventHandler ForegroundChanged;

        #region Text
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            "Text",
            typeof(string),
            typeof(TextBoxControl),
            new PropertyMetadata(string.Empty));

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }
        #endregion

        #region Editable
        public event DependencyPropertyChangedEventHandler EditableChanged;

        public static readonly DependencyProperty EditableProperty = DependencyProperty.Register(nameof(Editable),
            typeof(bool), typeof(TextBoxControl), new PropertyMetadata(false, OnEditableChanged));

        public bool Editable
        {
            get
            {
                return (bool)GetValue(EditableProperty);
            }
            set
            {
                SetValue(EditableProperty, value);
            }
        }

        /// <summary>
        /// Applies the new value to the template part first, so subscribers to EditableChanged see
        /// the text box already switched.
        /// </summary>
        private static void OnEditableChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The property is registered on TextBoxControl, so d is always this control type here.
            var control = d as TextBoxControl;
            control.SetEditable((bool)e.NewValue);

            var eh = control.EditableChanged;
            if(eh == null)
                return;
            eh(control, e);
        }

        /// <summary>
        /// Browsable only feeds hit testing: the control takes input while it is editable,
        /// browsable or both.
        /// </summary>
        public static readonly DependencyProperty BrowsableProperty = DependencyProperty.Register(nameof(Browsable),
    typeof(bool), typeof(TextBoxControl), new PropertyMetadata(false, OnBrowsableChanged));

        public bool Browsable
        {
            get { return (bool)GetValue(BrowsableProperty); }
            set { SetValue(BrowsableProperty, value); }
        }

        private static void OnBrowsableChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as TextBoxControl).SetBrowsable((bool)e.NewValue);
        }
        #endregion

        #region TextSize
        public event DependencyPropertyChangedEventHandler TextSizeChanged;

        /// <summary>
        /// Read-only dependency property: only the private setter, through this key, can change it,
        /// while bindings can still read it.
        /// </summary>
        public static readonly DependencyPropertyKey TextSizePropertyKey = DependencyProperty.RegisterReadOnly(nameof(TextSize),
            typeof(System.Windows.Size), typeof(TextBoxControl), new PropertyMetadata(System.Windows.Size.Empty, OnTextSizeChanged));
        public static readonly DependencyProperty TextSizeProperty = TextSizePropertyKey.DependencyProperty;

        public System.Windows.Size TextSize
        {
            get { return (System.Windows.Size)GetValue(TextSizeProperty); }
            private set { SetValue(TextSizePropertyKey, value); }
        }

        /// <summary>
        /// Forwards every size change as TextSizeChanged so listeners can resize around the inner
        /// text box.
        /// </summary>
        private static void OnTextSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var eh = (d as TextBoxControl).TextSizeChanged;
            if(eh == null)
                return;
            eh(d, e);
        }
        #endregion

        #region Speech
        public static readonly DependencyProperty IsListeningProperty = DependencyProperty.Register(nameof(IsListening),
            typeof(bool), typeof(TextBoxControl), new PropertyMetadata(false));
        public bool IsListening
        {
            get { return (bool)GetValue(IsListeningProperty); }
            set { SetValue(IsListeningProperty, value); }
        }

        /// <summary>
        /// Its callback refreshes PlaySpeechCommand's CanExecute, so buttons bound to the command
        /// enable or disable as this flag changes.
        /// </summary>
        public static readonly DependencyProperty CanStartSpeechProperty = DependencyProperty.Register(nameof(CanStartSpeech),
            typeof(bool), typeof(TextBoxControl), new PropertyMetadata(true, OnCanPlaySpeechChanged));
        public bool CanStartSpeech
        {
            get { return (bool)GetValue(CanStartSpeechProperty); }
            private set { SetValue(CanStartSpeechProperty, value); }
        }

        private static void OnCanPlaySpeechChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as TextBoxControl).PlaySpeechCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Mirrors CanStartSpeech for StopSpeechCommand.
        /// </summary>
        public static readonly DependencyProperty CanStopSpeechProperty = DependencyProperty.Register(nameof(CanStopSpeech),
            typeof(bool), typeof(TextBoxControl), new PropertyMetadata(false, OnCanStopSpeechChanged));
        public bool CanStopSpeech
        {
            get { return (bool)GetValue(CanStopSpeechProperty); }
            private set { SetValue(CanStopSpeechProperty, value); }
        }

        private static void OnCanStopSpeechChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as TextBoxControl).StopSpeechCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// The default is a literal, while the code compares and sets localized strings from
        /// LanguageDictionary.
        /// </summary>
        public static readonly DependencyProperty SpeechStatusProperty = DependencyProperty.Register(nameof(SpeechStatus),
            typeof(string), typeof(TextBoxControl), new PropertyMetadata("Stopped"));
        public string SpeechStatus
        {
            get { return (string)GetValue(SpeechStatusProperty); }
            set { SetValue(SpeechStatusProperty, value); }
        }
        #endregion

        #endregion

        #region Construction

        /// <summary>
        /// Set while the control is unloaded; StartSpeechRecognizer refuses to run then, so
        /// dictation cannot restart on a detached control.
        /// </summary>
        private bool isClosing;

        /// <summary>
        /// The PART_TextBox template part; null until a template supplying it is applied, and every
        /// handler below depends on it.
        /// </summary>
        private TextBoxEx textbox;

        static TextBoxControl()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TextBoxControl), new FrameworkPropertyMetadata(typeof(TextBoxControl)));
        }

        public TextBoxControl()
        {
            // The lock must exist before any teardown, because Control_Unloaded and
            // OnApplyTemplate call DisposeSpeechAsync.
            speechLock = new SingleSemaphore();
            currentSelectedLanguage = string.Empty;

            Foreground = Brushes.Black;
            Loaded += Control_Load;
            Unloaded += Control_Unloaded;
            // Placeholder size until Control_Load reads the text box's RenderSize.
            TextSize = new System.Windows.Size(10, 10);    
        }
        #endregion

        #region Override's

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Running the unload path first detaches handlers from a previous template's text box
            // and stops dictation before the new part is taken.
            Control_Unloaded(this, EventArgs.Empty);

            this.textbox = this.GetTemplateChild("PART_TextBox") as TextBoxEx;

            // With no matching part, no handlers are attached and Control_Load returns early,
            // which leaves speech and editing inactive.
            if(this.textbox != null)
            {
                this.textbox.SizeChanged += new SizeChangedEventHandler(this.TextBox_SizeChanged);
                this.textbox.SelectionChanged += new RoutedEventHandler(this.TextBox_SelectionChanged);
                // Leaving the box, typing or pressing a key all stop dictation, so manual editing
                // never races recognized text.
                this.textbox.LostFocus += new RoutedEventHandler(InternalStopRecognition);
                this.textbox.PreviewTextInput += new TextCompositionEventHandler(this.InternalStopRecognition);
                this.textbox.PreviewKeyDown += new KeyEventHandler(this.InternalStopRecognition);
            }

            // Re-runs the load logic, since a template can be applied after the control has
            // already loaded.
            Control_Load(this, EventArgs.Empty);
        }

        #endregion

        #region Event Handlers

        private void Control_Load(object s, EventArgs e)
        {
            // Also reached from OnApplyTemplate before the control is in the visual tree, when
            // nothing should be wired yet.
            if(IsLoaded == false)
                return;

            if(textbox == null)
                return;

            isClosing = false;
            // Publishes the current size at once instead of waiting for the next SizeChanged.
            TextSize = textbox.RenderSize;

            // Handlers detached in Control_Unloaded are attached again here, removed first so
            // each stays attached once.
            textbox.SizeChanged -= new SizeChangedEventHandler(this.TextBox_SizeChanged);
            textbox.SizeChanged += new SizeChangedEventHandler(this.TextBox_SizeChanged);
            textbox.LostFocus -= new RoutedEventHandler(this.InternalStopRecognition);
            textbox.LostFocus += new RoutedEventHandler(this.InternalStopRecognition);
            textbox.PreviewKeyDown -= new KeyEventHandler(this.InternalStopRecognition);
            textbox.PreviewKeyDown += new KeyEventHandler(this.InternalStopRecognition);
            textbox.PreviewTextInput -= new TextCompositionEventHandler(this.InternalStopRecognition);
            textbox.PreviewTextInput += new TextCompositionEventHandler(this.InternalStopRecognition);


            // Re-applies both flags because their change callbacks return early while the control
            // is not loaded.
            SetEditable(Editable);

            SetBrowsable(Browsable);

            // Another instance's SpeechThread sends this message when it starts, which routes here
            // to OnSpeechRecognizerInitialized.
            Messenger.Default.RegisterAction(this, "AppSpeechRecognizerInitialized", new Func<object, Task>(OnSpeechRecognizerInitialized));
        }

        private void Control_Unloaded(object s, EventArgs e)
        {
            if(textbox != null)
            {
                textbox.SizeChanged -= new SizeChangedEventHandler(this.TextBox_SizeChanged);
                textbox.LostFocus -= new RoutedEventHandler(this.InternalStopRecognition);
                textbox.PreviewKeyDown -= new KeyEventHandler(this.InternalStopRecognition);
                textbox.PreviewTextInput -= new TextCompositionEventHandler(this.InternalStopRecognition);
                Gesture.RemoveHoldHandler(textbox, InternalStopRecognition);
                Gesture.RemoveTapHandler(textbox, InternalStopRecognition);
            }

            Messenger.Default.UnregisterAction(this);
            // Teardown runs as a detached task so unloading does not wait for the speech thread to
            // end.
            ControlExtensions.Forget(DisposeSpeechAsync(), true);
            // Set after teardown is queued; Control_Load clears it again.
            isClosing = true;
        }

        private void TextBox_SizeChanged(object s, SizeChangedEventArgs e)
        {
            // Ignores resizes while unloaded so TextSize is not updated on a detached control.
            if(!IsLoaded)
                return;

            TextSize = e.NewSize;
        }

        private void TextBox_SelectionChanged(object s, RoutedEventArgs e)
        {
            if (!IsLoaded)
                return;

            // Only acts during or after dictation, once StartSpeechRecognizer has created the
            // builder, and only when something is selected.
            if (textbox.SelectionLength <= 0 || speechStringBuilder == null)
                return;

            // The builder is rebuilt from the box's text, so later recognized results are appended
            // to what this block computes.
            speechStringBuilder.Clear();

            string selectedText;
            if (textbox.SelectionLength > 0) selectedText = textbox.Text.Remove(textbox.SelectionStart, textbox.SelectionLength);
            else selectedText = textbox.Text;

            if (string.IsNullOrEmpty(selectedText))
                return;

            speechStringBuilder.Append(selectedText);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Switching on makes the box writable, clears the localized placeholder text or moves the
        /// caret to the end, and focuses it; switching off only makes it read-only.
        /// </summary>
        private void SetEditable(bool value)
        {
            if (IsLoaded == false)
                return;

            // OR-ed with Browsable so that turning editing off keeps a browsable control
            // clickable.
            IsHitTestVisible = value || Browsable;

            textbox.IsReadOnly = !value;

            if (value)
            {
                // The placeholder is compared against the localized TextBoxDefault string, so it
                // is only recognized in the current UI language.
                if (Text == LanguageDictionary.Default.GetValue("TextBoxDefault"))
                {
                    textbox.Text = "";
                }
                else if (textbox.SelectionLength <= 0)
                {
                    // Places the caret after the last character without selecting anything, e.g.
                    // text "abc" gives caret index 3.
                    textbox.Select(textbox.Text.Length, 0);
                }

                textbox.Focus();
            }
        }

        private void SetBrowsable(bool value)
        {
            if (IsLoaded == false)
                return;

            // Mirror of the hit-test rule in SetEditable, so whichever flag changes, the result is
            // Editable OR Browsable.
            IsHitTestVisible = value || Editable;
        }
        #region ToggleEditCommand
        RelayCommand _ToggleEditCommand;
        public RelayCommand ToggleEditCommand
        {
            get
            {
                // Created lazily on first binding read and cached, so every binding shares one
                // command instance.
                if (_ToggleEditCommand == null)
                    _ToggleEditCommand = new RelayCommand((obj) => ToggleEdit(obj), (obj) => true);

                return _ToggleEditCommand;
            }
        }

        private void ToggleEdit(object obj)
        {
            Editable = !Editable;
        }
        #endregion

        #region OpenSetForegroundCommand
        RelayCommand _OpenSetForegroundCommand;
        public RelayCommand OpenSetForegroundCommand
        {
            get
            {
                if (_OpenSetForegroundCommand == null)
                    _OpenSetForegroundCommand = new RelayCommand((obj) => OpenSetForeground(obj), (obj) => true);

                return _OpenSetForegroundCommand;
            }
        }

        /// <summary>
        /// Opens a colour popup next to the invoking element inside the enclosing PopupMenu's
        /// parent panel; it returns without effect if the control has no window or no such panel
        /// exists.
        /// </summary>
        private void OpenSetForeground(object obj)
        {
            if (Window.GetWindow(this) == null)
                return;

            // The command parameter is the element the popup points at; without one the control
            // itself is used.
            FrameworkElement element = obj as FrameworkElement ?? this;

            PopupMenu popupMenu = ControlExtensions.FindRecursiveParent<PopupMenu>(element, null, 1000, false);

            // The popup is added to the panel that holds the menu, not to the menu, so it can sit
            // outside the menu's bounds.
            Panel arrowCanvas = popupMenu == null ? null : ControlExtensions.FindRecursiveParent<Panel>(popupMenu, null, 1000, false);

            if (arrowCanvas == null)
                return;

            EventHandler valueChanged = null;

            SolidColorBrush[] colors = new SolidColorBrush[] {
                    Brushes.Black,
                    Brushes.Green,
                    Brushes.Red,
                    Brushes.Yellow,
                    Brushes.White,
                    Brushes.Blue
                };

            BrushSelector brushSelector = new BrushSelector() { ItemsSource = colors };

            // Brushes are matched by their ToString colour text, not by reference, so an equal
            // colour from elsewhere still preselects its swatch.
            Brush selectedBrush = colors.FirstOrDefault((b) => b != null && b.ToString() == (this.Foreground as SolidColorBrush).ToString());

            if (selectedBrush == null)
                selectedBrush = colors.FirstOrDefault();

            brushSelector.Value = selectedBrush;

            valueChanged = (sx, ex) => SetForeground(brushSelector.Value as SolidColorBrush);

            brushSelector.ValueChanged += valueChanged;

            PopupMenu popup = new PopupMenu() { Child = brushSelector };

            // Spanning every row and column lets the popup overlay the whole host when the panel
            // is a Grid.
            Grid.SetColumnSpan(popup, int.MaxValue);
            Grid.SetRowSpan(popup, int.MaxValue);

            arrowCanvas.Children.Add(popup);

            popup.Loaded += (sx, ex) => brushSelector.MakeValueVisible();

            // On close, the popup is unregistered from the menu, the colour listener is detached
            // and the element is made clickable again before the popup is unloaded.
            EventHandler closeHandler = (sx, ex) =>
            {
                if (popupMenu != null && popupMenu.AllowedOutsideElements != null)
                    popupMenu.AllowedOutsideElements.Remove(popup);

                brushSelector.ValueChanged -= valueChanged;

                element.IsHitTestVisible = true;

                ControlExtensions.Unload(popup);
            };

            popup.Closed += closeHandler;

            Rect bounds = ControlExtensions.GetBounds(element, arrowCanvas);

            // Blocks repeated clicks on the element while its popup is open; closeHandler restores
            // it.
            element.IsHitTestVisible = false;

            popup.Opacity = 0;
            popup.Visibility = Visibility.Visible;

            // The popup is laid out invisibly first so that ActualHeight is known before choosing
            // above or below.
            popup.UpdateLayout();

            // Aims 10 px above the element's top centre, e.g. bounds Left 100, Width 40, Top 50
            // give the point (120, 40).
            Point p = new Point(bounds.Left + bounds.Width / 2, bounds.Top - 10);

            // If the popup would reach within 5 px of the panel top, it flips below; e.g. point Y
            // 40 with a popup height 60 gives -20, so it is shown at Bottom + 10.
            if (p.Y - popup.ActualHeight <= 5)
            {
                Grid arrowCnt = ControlExtensions.FindRecursiveChildByName<Grid>(popup, "arrowCnt", 1000);
                if (arrowCnt != null)
                {
                    // The arrow is rotated 180 degrees and moved to the top edge so it points up
                    // at the element once the popup sits below it.
                    ArtefactAnimatorExtensions.NormalizeTransformGroup(arrowCnt);
                    ArtefactAnimatorExtensions.RotateTo(arrowCnt, 180);
                    arrowCnt.VerticalAlignment = VerticalAlignment.Top;
                    arrowCnt.Margin = new Thickness(0, -11, 0, 0);
                }

                p = new Point(bounds.Left + bounds.Width / 2, bounds.Bottom + 10);

                popup.ShowAtPoint(p, PopupPosition.CenterBottom, 0);
            }
            else
            {
                popup.ShowAtPoint(p, PopupPosition.CenterTop, 0);
            }

            // Registering the popup with the outer menu's AllowedOutsideElements lets it be used
            // while the menu stays open; closeHandler removes it again.
            if (popupMenu != null && popupMenu.AllowedOutsideElements != null)
                popupMenu.AllowedOutsideElements.Add(popup);
        }

        /// <summary>
        /// Applies the picked brush and raises ForegroundChanged with old and new values; picking
        /// the same brush instance again is ignored.
        /// </summary>
        private void SetForeground(SolidColorBrush newValue)
        {
            Brush b = this.Foreground;

            if(b == newValue)
                return;

            this.Foreground = newValue;

            var eh = ForegroundChanged;
            if(eh == null)
                return;

            eh(this, new DependencyPropertyChangedEventArgs(ForegroundProperty, b, newValue));
        }
        #endregion

        #region Speech

        /// <summary>
        /// Serialises DisposeSpeech so that overlapping stop, start and unload calls do not cancel
        /// or join the same thread twice.
        /// </summary>
        private SingleSemaphore speechLock;

        /// <summary>
        /// Cancelling this token is the only signal that ends SpeechThread's wait.
        /// </summary>
        private CancellationTokenSource speechCTS;

        private Thread speechThread;

        /// <summary>
        /// Holds the committed dictation text: the text box content at start plus each accepted
        /// result; hypotheses are shown but never stored here.
        /// </summary>
        StringBuilder speechStringBuilder;

        /// <summary>
        /// Display name of the voice commands' language, matched against the recognizer's supported
        /// languages in SpeechThread.
        /// </summary>
        string currentSelectedLanguage;

        List<string> closePhrases;
        List<string> savePhrases;

        /// <summary>
        /// Reads the phrases for the note close and save commands from a snapshot of the voice
        /// manager's dictionary, skipping variable entries, and takes its selected language.
        /// </summary>
        void TagsInit(StartableModuleBase item)
        {
            var vm = (VoiceManager)item;

            var closeCommands = from p in vm.Dictionary.Snapshot where p.IsVariable == false && p.Command == "WindowTextNoteClose" select p;

            var saveCommands = from p in vm.Dictionary.Snapshot where p.IsVariable == false && p.Command == "WindowTextNoteSave" select p;

            closePhrases = (from p in closeCommands select p.Phrase).ToList<string>();

            savePhrases = (from p
                           in saveCommands
                           select p.Phrase).ToList<string>();

            currentSelectedLanguage = vm.SelectedLanguage;
        }

        /// <summary>
        /// Messenger target for AppSpeechRecognizerInitialized: when another instance starts
        /// dictating, this one stops; its own notice is ignored by the equality check.
        /// </summary>
        private async Task OnSpeechRecognizerInitialized(object obj)
        {
            if (object.Equals(obj, this))
                return;

            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

            // Stopping touches dependency properties, so it runs on the UI thread, and the
            // completion source lets the sender await that work.
            Extensions.UiThreadRun(this, async () =>
            {
                await StopSpeechRecognizer();
                tcs.TrySetResult(true);
            });

            await tcs.Task.ConfigureAwait(false);
        }

        /// <summary>
        /// Prepares the text box, stops any previous session, then starts a fresh dictation thread
        /// with a new cancellation token.
        /// </summary>
        public async Task StartSpeechRecognizer()
        {
            int selectionStart;
            int selectionLength;
            string text;
            string prevText;

            if (isClosing)
                return;

            if (textbox == null)
                return;

            CanStartSpeech = false;

            CanStopSpeech = true;

            // A status that is neither empty nor the localized stopped text, such as an error, is
            // left as it is.
            if (string.IsNullOrEmpty(SpeechStatus)
                || SpeechStatus == LanguageDictionary.Default.GetValue("TextBoxStopped"))
            {
                SpeechStatus = LanguageDictionary.Default.GetValue("SpeechInitialize");
            }

            // Selecting the whole placeholder makes the text computed below empty, so dictation
            // starts from nothing.
            if (Text == LanguageDictionary.Default.GetValue("TextBoxDefault"))
            {
                textbox.SelectAll();
            }
            else if (textbox.SelectionLength <= 0)
            {
                textbox.Select(textbox.Text.Length, 0);
            }

            speechStringBuilder = new StringBuilder();

            // The text with the selection removed seeds the builder; e.g. "Hello world" with
            // "world" selected (start 6, length 5) gives "Hello ", and new results are appended
            // after it.
            if ((textbox.SelectionLength > 0))
            {
                selectionStart = textbox.SelectionStart;
                selectionLength = textbox.SelectionLength;
                prevText = textbox.Text;
                text = prevText.Remove(selectionStart, selectionLength);
            }
            else
            {
                text = textbox.Text;
            }

            if ((string.IsNullOrEmpty(text) == false))
            {
                speechStringBuilder.Append(text);
            }

            // The old thread must be fully gone before speechCTS and speechThread are replaced,
            // since DisposeSpeech reads both fields.
            await DisposeSpeechAsync();

            this.speechCTS = new CancellationTokenSource();
            CancellationToken cts = speechCTS.Token;

            this.speechThread = new Thread(SpeechThread);

            // A background thread does not keep the process alive at exit, and BelowNormal
            // priority keeps the blocked wait from competing with the UI.
            this.speechThread.SetApartmentState(ApartmentState.STA);
            this.speechThread.Priority = ThreadPriority.BelowNormal;
            this.speechThread.IsBackground = true;
            // The token is passed as the thread's start state, so SpeechThread waits on this
            // session's token rather than the field, which later starts replace.
            this.speechThread.Start(cts);

            textbox.Focus();
        }

        /// <summary>
        /// Does nothing when no thread is running, so repeated stop events from focus or key input
        /// are cheap and leave the status unchanged.
        /// </summary>
        public async Task StopSpeechRecognizer()
        {
            if ((this.speechThread != null)
                        && (this.speechThread.IsAlive == true))
            {
                SpeechStatus = LanguageDictionary.Default.GetValue("SpeechStopping");

                await this.DisposeSpeechAsync();

                SpeechStatus = LanguageDictionary.Default.GetValue("SpeechStopped");
            }
        }

        /// <summary>
        /// Cancels the token, which releases SpeechThread's wait so it can detach handlers and end
        /// its session, then waits until the thread has finished and clears the field.
        /// </summary>
        private void DisposeSpeech()
        {
            try
            {
                // All errors in teardown are swallowed and the lock is released in finally, so a
                // failed teardown cannot block the next one.
                this.speechLock.Wait();

                if ((this.speechCTS != null))
                {
                    Extensions.TryCancel(this.speechCTS);
                    this.speechCTS.Dispose();
                }

                if ((this.speechThread != null))
                {
                    if ((this.speechThread.IsAlive == true))
                    {
                        // Polls in 10 ms steps until the thread exits; this blocks whichever
                        // thread runs DisposeSpeech.
                        while (this.speechThread.IsAlive == true)
                        {
                            this.speechThread.Join(10);
                        }

                        this.speechThread.Interrupt();
                        this.speechThread.Abort();
                    }
                    this.speechThread = null;
                }
            }
            catch (Exception ex)
            {
            }

            finally
            {
                this.speechLock.TryRelease();
            }
        }

        /// <summary>
        /// Runs DisposeSpeech as a task on PriorityScheduler.Highest, so callers can await or
        /// Forget it instead of blocking while the thread is joined.
        /// </summary>
        private Task DisposeSpeechAsync()
        {
            return Task.Factory.StartNew(() => DisposeSpeech(), CancellationToken.None, TaskCreationOptions.PreferFairness, PriorityScheduler.Highest);
        }

        /// <summary>
        /// The dictation job: listens in the voice commands' language (else the system's) until
        /// the token is cancelled; hypotheses and results go to the text box through the handlers
        /// below, and other recognizers stop while it listens.
        /// </summary>
        private void SpeechThread(object state)
        {
            // Each session owns its token: cancelling it is what ends the wait below.
            var token = (CancellationToken)state;
            try
            {
                // Tells other instances to stop their dictation before this one opens the
                // microphone.
                Messenger.Default.Notify("AppSpeechRecognizerInitialized", this);

                // The save and close phrases and the language are read from the voice commands at
                // each start.
                VoiceManager.Default.RunInContext(item => TagsInit((StartableModuleBase)item));

                // Falls back to the system speech language when no supported language has a
                // display name equal to the configured one.
                var language = SpeechRecognizer.SupportedTopicLanguages.FirstOrDefault(l => l.DisplayName == currentSelectedLanguage) ?? SpeechRecognizer.SystemSpeechLanguage;
                using (var recognizer = new SpeechRecognizer(language))
                {
                    // Dictation uses one free-form topic constraint, which must compile before a
                    // session can start.
                    recognizer.Constraints.Add(new SpeechRecognitionTopicConstraint(SpeechRecognitionScenario.Dictation, "dictation"));
                    recognizer.CompileConstraintsAsync().WaitResult(token);
                    // These handlers are called on recognizer threads, so each one marshals its UI
                    // updates through UiThreadRun or UiThreadRunAsync.
                    recognizer.HypothesisGenerated += RecognitionHypothesisGenerated;
                    recognizer.ContinuousRecognitionSession.ResultGenerated += RecognitionResultGenerated;
                    recognizer.ContinuousRecognitionSession.Completed += RecognitionCompleted;
                    recognizer.StartContinuousRecognitionSession(token);

                    Extensions.UiThreadRun(this, () => { SpeechStatus = LanguageDictionary.Default.GetValue("SpeechListening"); });

                    // Blocks this thread until DisposeSpeech cancels the token; everything after
                    // it is the session's teardown.
                    token.WaitHandle.WaitOne();

                    // Handlers are detached before the session is cancelled so the final Completed
                    // event does not trigger a restart or another teardown.
                    recognizer.HypothesisGenerated -= RecognitionHypothesisGenerated;
                    recognizer.ContinuousRecognitionSession.ResultGenerated -= RecognitionResultGenerated;
                    recognizer.ContinuousRecognitionSession.Completed -= RecognitionCompleted;
                    recognizer.CancelContinuousRecognitionSession();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged when a logger is registered and shown in SpeechStatus, with
                // the exception message appended to the localized error prefix.
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
                Extensions.UiThreadRun(this, () => { SpeechStatus = LanguageDictionary.Default.GetValue("SpeechError") + ex.Message; });
            }
            finally
            {
                // Sent in every case, including failure, so listeners can tell the microphone is
                // free again.
                Messenger.Default.Notify("AppSpeechRecognizerDisposed", this);
            }
        }

        /// <summary>
        /// Reports how the session ended; pause limit, timeout and audio quality endings restart
        /// dictation, and any other ending tears the session down.
        /// </summary>
        private void RecognitionCompleted(SpeechContinuousRecognitionSession sender, SpeechContinuousRecognitionCompletedEventArgs args)
        {
            string status = args.Status != SpeechRecognitionResultStatus.Success ?
                LanguageDictionary.Default.GetValue("SpeechError") + args.Status.ToString() :
                LanguageDictionary.Default.GetValue("SpeechStopped");

            bool restart = args.Status == SpeechRecognitionResultStatus.PauseLimitExceeded ||
                args.Status == SpeechRecognitionResultStatus.TimeoutExceeded ||
                args.Status == SpeechRecognitionResultStatus.AudioQualityFailure;

            ControlExtensions.Forget(Extensions.UiThreadRunAsync(this, () =>
            {
                this.SpeechStatus = status;
                if (restart == true)
                {
                    // Restarting rebuilds the builder from the text box, which already holds the
                    // dictated text, so earlier results carry over.
                    ControlExtensions.Forget(StartSpeechRecognizer(), true);
                    return;
                }
                ControlExtensions.Forget(DisposeSpeechAsync(), true);

            }), true);
        }

        /// <summary>
        /// Shows a live preview of committed text plus the current guess without changing the
        /// builder; e.g. builder "Hello " and hypothesis "wor" display "Hello  wor ...".
        /// </summary>
        private void RecognitionHypothesisGenerated(SpeechRecognizer sender, SpeechRecognitionHypothesisGeneratedEventArgs args)
        {
            string result = args.Hypothesis.Text;

            string content = @speechStringBuilder.ToString() + " " + result + " ...";

            ControlExtensions.Forget(Extensions.UiThreadRunAsync(this, () =>
            {
                this.SetListenText(content);
            }), true);
        }

        private void RecognitionResultGenerated(SpeechContinuousRecognitionSession sender, SpeechContinuousRecognitionResultGeneratedEventArgs args)
        {
            // Rejected results are dropped entirely: they are neither appended nor checked for
            // commands.
            if (args.Result.Confidence == SpeechRecognitionConfidence.Rejected) return;

            string result = args.Result.Text;

            CommandType command = GetCommandFromText(result);

            // Plain dictation is appended with a trailing space unless blank; e.g. builder "Hello
            // " and result "there" give "Hello there ".
            if (command == CommandType.None)
            {
                @speechStringBuilder.Append(result + (string.IsNullOrWhiteSpace(result) ? "" : " "));

                string listenText = @speechStringBuilder.ToString();

                ControlExtensions.Forget(Extensions.UiThreadRunAsync(this, () =>
                {
                    this.SetListenText(listenText);
                }), true);

                return;
            }

            // A command's own words are never appended; the box keeps only the text dictated
            // before it.
            string content = speechStringBuilder.ToString();

            // A save with nothing dictated is treated as a close.
            if (string.IsNullOrWhiteSpace(content))
            {
                command = CommandType.Close;
            }

            ControlExtensions.Forget(Extensions.UiThreadRunAsync(this, () =>
            {
                // Close empties the builder and the box, while save writes the collected text
                // back; both then turn editing off.
                if (command == CommandType.Close)
                {
                    this.speechStringBuilder.Clear();
                    this.SetListenText("");
                }
                else
                {
                    this.SetListenText(content);
                }

                this.Editable = false;
            }), true);
        }

        /// <summary>
        /// Replaces the box's text on the UI thread, puts the caret after the last character,
        /// scrolls to its line and marks the control as listening.
        /// </summary>
        private void SetListenText(string value)
        {
            int index;

            textbox.Text = value;

            if (textbox.Text.Length > 0)
            {
                index = Math.Max(0, textbox.Text.Length);

                textbox.Select(index, 0);

                // A negative line index means no line could be resolved, so scrolling is skipped.
                int line = textbox.GetLineIndexFromCharacterIndex(index);
                if (line >= 0)
                    textbox.ScrollToLine(line);
            }

            textbox.Focus();

            SpeechStatus = LanguageDictionary.Default.GetValue("SpeechListening");
            IsListening = true;
        }

        /// <summary>
        /// Save phrases are tested before close phrases, and a match is any case-insensitive
        /// substring, so a result containing both counts as save.
        /// </summary>
        private CommandType GetCommandFromText(string text)
        {
            if (savePhrases.Any((item) => text.IndexOf(item, StringComparison.OrdinalIgnoreCase) >= 0))
            {
                return CommandType.Save;
            }

            if (closePhrases.Any((item) => text.IndexOf(item, StringComparison.OrdinalIgnoreCase) >= 0))
            {
                return CommandType.Close;
            }

            return CommandType.None;
        }

        /// <summary>
        /// Shared handler for focus loss, key and text input; stopping runs as a detached task so
        /// the input event is not delayed.
        /// </summary>
        private void InternalStopRecognition(object sender, EventArgs e)
        {
            ControlExtensions.Forget(StopSpeechRecognizer(), true);
        }

        #endregion


        #region StopSpeechCommand
        AsyncRelayCommand _StopSpeechCommand;
        public AsyncRelayCommand StopSpeechCommand
        {
            get
            {
                // Can run only while CanStopSpeech is true; the property's change callback
                // refreshes this state.
                if (_StopSpeechCommand == null)
                    _StopSpeechCommand = new AsyncRelayCommand(async (param) => await this.OnStopSpeechAsync(param), (param) => this.CanStopSpeech);

                return _StopSpeechCommand;
            }
        }

        protected async Task OnStopSpeechAsync(object obj)
        {
            await StopSpeechRecognizer();
        }
        #endregion

        #region PlaySpeechCommand
        AsyncRelayCommand _PlaySpeechCommand;
        public AsyncRelayCommand PlaySpeechCommand
        {
            get
            {
                if (_PlaySpeechCommand == null)
                    _PlaySpeechCommand = new AsyncRelayCommand(async (param) => await this.OnPlaySpeechAsync(param), (param) => this.CanStartSpeech);

                return _PlaySpeechCommand;
            }
        }

        /// <summary>
        /// Makes the control editable first, which focuses the box and positions the caret, before
        /// the recognizer reads the text and selection.
        /// </summary>
        protected async Task OnPlaySpeechAsync(object obj)
        {
            SpeechStatus = LanguageDictionary.Default.GetValue("SpeechRestarting");

            Editable = true;

            await StartSpeechRecognizer();
        }
        #endregion

        #endregion
    }
}
