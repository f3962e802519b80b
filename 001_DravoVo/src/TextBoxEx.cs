/*
 * A TextBox that draws its own caret element, filters typed and pasted text by a regex or an
 * InputType, and in password mode keeps the real characters in the Password property while Text
 * holds asterisks. Loaded attaches the paste, tap, hold and command handlers and sets up the
 * masking timer, and Unloaded removes them again. Text, selection, scroll, size and visibility
 * changes all lead to UpdateCaretPosition, which moves PART_Caret over the caret's character
 * rectangle. In password mode, AddToSecureString and RemoveFromSecureString change Password and
 * Text at the same indexes. SetPasswordInternal raises PasswordChanged after each change to
 * Password.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Security;
using System.Threading;
using Artefact.Animation;
using DravoVo.Utils;

namespace DravoVo
{
    /// <summary>
    /// PART_Caret is optional. The built-in caret is hidden only when it is found, so without it
    /// the control keeps the normal TextBox caret.
    /// </summary>
    [TemplatePart(Name = "PART_ContentHost", Type = typeof(ScrollViewerEx))]
    [TemplatePart(Name = "PART_Caret", Type = typeof(FrameworkElement))]
    public class TextBoxEx : TextBox
    {
        /// <summary>
        /// Raised by SetPasswordInternal on every Password change, so removing a range of N
        /// characters raises it N times.
        /// </summary>
        public EventHandler PasswordChanged;
        public static readonly DependencyProperty TextBoxModeProperty;
        public static readonly DependencyProperty SelectAllOnFocusProperty;
        public static readonly DependencyProperty IsMultiFocusProperty;
        public static readonly DependencyProperty LabelWidthProperty;
        public static readonly DependencyProperty KeyboadModeProperty;
        public static readonly DependencyProperty InputTypeProperty;
        public static readonly DependencyProperty LabelProperty;
        public static readonly DependencyProperty IsCaretVisibleProperty;
        /// <summary>
        /// IsValid can only be written through this key, so outside code can read it but not set
        /// it; Validate is its only writer here.
        /// </summary>
        public static readonly DependencyPropertyKey IsValidPropertyKey;
        public static readonly DependencyProperty IsValidProperty;
        /// <summary>
        /// Holds the unmasked password text. It stays null until the first password edit or
        /// SetPassword call.
        /// </summary>
        public static readonly DependencyProperty PasswordProperty;
        public static readonly DependencyProperty RegExpValidationProperty;
        private FrameworkElement caret;
        private ScrollViewerEx scroll;
        /// <summary>
        /// Exists only while the control is loaded in password mode. It is created by SetTextMode,
        /// started on each character typed at the end, and stopped and cleared on Unload.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer maskTimer;

        public TextBoxMode TextBoxMode { get { return (TextBoxMode)GetValue(TextBoxModeProperty); } set { SetValue(TextBoxModeProperty, value); } }
        /// <summary>
        /// SetTextMode does nothing before the control is loaded, so Control_Load applies the mode
        /// again.
        /// </summary>
        private static void OnTextBoxModeChanged(object d, DependencyPropertyChangedEventArgs e)
        {
            ((TextBoxEx)d).SetTextMode((TextBoxMode)e.NewValue);
        }

        public bool SelectAllOnFocus { get { return (bool)GetValue(SelectAllOnFocusProperty); } set { SetValue(SelectAllOnFocusProperty, value); } }
        public bool IsMultiFocus { get { return (bool)GetValue(IsMultiFocusProperty); } set { SetValue(IsMultiFocusProperty, value); } }

        public double LabelWidth { get { return (double)GetValue(LabelWidthProperty); } set { SetValue(LabelWidthProperty, value); } }

        public KeyboadMode KeyboadMode { get { return (KeyboadMode)GetValue(KeyboadModeProperty); } set { SetValue(KeyboadModeProperty, value); } }
        public InputType InputType { get { return (InputType)GetValue(InputTypeProperty); } set { SetValue(InputTypeProperty, value); } }
        public string Label { get { return (string)GetValue(LabelProperty); } set { SetValue(LabelProperty, value); } }
        public bool IsCaretVisible { get { return (bool)GetValue(IsCaretVisibleProperty); } set { SetValue(IsCaretVisibleProperty, value); } }

        /// <summary>
        /// Static callback for IsCaretVisible; it forwards to the instance method, which shows or
        /// hides the caret element.
        /// </summary>
        private static void OnIsCaretVisibleChange(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as TextBoxEx).OnIsCaretVisibleChange(e);
        }
        private void OnIsCaretVisibleChange(DependencyPropertyChangedEventArgs e)
        {
            UpdateCaretVisibilityAndPosition();
        }
        /// <summary>
        /// False until Validate first runs, which happens on Load and on every text change.
        /// </summary>
        public bool IsValid { get { return (bool)GetValue(IsValidProperty); } private set { SetValue(IsValidPropertyKey, value); } }
        /// <summary>
        /// The setter always throws; change the value with SetPassword, which also rewrites the
        /// masked Text.
        /// </summary>
        public string Password { get { return (string)GetValue(PasswordProperty); } set { throw new Exception(LanguageDictionary.Default.GetValue("PasswordReadOnly")); } }

        public string RegExpValidation { get { return (string)GetValue(RegExpValidationProperty); } set { SetValue(RegExpValidationProperty, value); } }

        /// <summary>
        /// Registers the properties with their defaults: InputType.String accepts any text,
        /// LabelWidth NaN, KeyboadMode WindowKeyboard, and IsValid false until validated.
        /// </summary>
        static TextBoxEx()
        {
            SelectAllOnFocusProperty = DependencyProperty.Register("SelectAllOnFocus", typeof(bool), typeof(TextBoxEx), new PropertyMetadata(false));
            InputTypeProperty = DependencyProperty.Register("InputType", typeof(InputType), typeof(TextBoxEx), new PropertyMetadata(InputType.String));
            LabelProperty = DependencyProperty.Register("Label", typeof(string), typeof(TextBoxEx), new PropertyMetadata(null));
            TextBoxModeProperty = DependencyProperty.Register("TextBoxMode", typeof(TextBoxMode), typeof(TextBoxEx), new PropertyMetadata(TextBoxMode.Normal, OnTextBoxModeChanged));
            KeyboadModeProperty = DependencyProperty.Register("KeyboadMode", typeof(KeyboadMode), typeof(TextBoxEx), new PropertyMetadata(KeyboadMode.WindowKeyboard));
            IsMultiFocusProperty = DependencyProperty.Register("IsMultiFocus", typeof(bool), typeof(TextBoxEx), new PropertyMetadata(false));
            IsValidPropertyKey = DependencyProperty.RegisterReadOnly("IsValid", typeof(bool), typeof(TextBoxEx), new PropertyMetadata(false));
            IsValidProperty = IsValidPropertyKey.DependencyProperty;
            RegExpValidationProperty = DependencyProperty.Register("RegExpValidation", typeof(string), typeof(TextBoxEx), new PropertyMetadata(null));
            PasswordProperty = DependencyProperty.Register("Password", typeof(string), typeof(TextBoxEx), new PropertyMetadata(null));
            IsCaretVisibleProperty = DependencyProperty.Register("IsCaretVisible", typeof(bool), typeof(TextBoxEx), new PropertyMetadata(false, OnIsCaretVisibleChange));
            LabelWidthProperty = DependencyProperty.Register("LabelWidth", typeof(double), typeof(TextBoxEx), new PropertyMetadata(double.NaN));
        }
        /// <summary>
        /// Only instance events are subscribed here. Paste, gesture and command handlers are
        /// attached in Control_Load, because Control_Unload detaches the paste and command ones.
        /// </summary>
        public TextBoxEx()
        {
            IsVisibleChanged += new DependencyPropertyChangedEventHandler(Control_IsVisibleChanged);
            PreviewTextInput += new TextCompositionEventHandler(TextBoxEx_PreviewTextInput);
            Loaded += new RoutedEventHandler(Control_Load);
            SizeChanged += new SizeChangedEventHandler(Control_SizeChanged);
            Unloaded += new RoutedEventHandler(Control_Unload);
            PreviewKeyDown += new KeyEventHandler(Control_PreviewKeyDown);
            GotFocus += new RoutedEventHandler(Control_GotFocus);
            SelectionChanged += new RoutedEventHandler(Control_SelectionChanged);
            LostFocus += new RoutedEventHandler(Control_LostFocus);
        }

        /// <summary>
        /// Setting CaretBrush to transparent hides the native caret, so only the template caret
        /// shows. The caret's transform group is normalized before OffsetTo and ScaleTo position
        /// it.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            caret = GetTemplateChild("PART_Caret") as FrameworkElement;
            scroll = GetTemplateChild("PART_ContentHost") as ScrollViewerEx;
            if (caret != null)
            {
                CaretBrush = Brushes.Transparent;
                caret.RenderTransformOrigin = new Point(0.5, 0.5);
                caret.NormalizeTransformGroup();
                UpdateCaretVisibilityAndPosition();
            }
            if (scroll != null)
            {
                // Scrolling moves the text without changing CaretIndex, so the caret element must
                // follow scroll changes itself.
                scroll.ScrollChanged += new ScrollChangedEventHandler(OnScrollChanged);
            }
        }

        protected void Control_SelectionChanged(object sender, RoutedEventArgs e)
        {
            UpdateCaretVisibilityAndPosition();
        }
        /// <summary>
        /// Stops the masking timer so it cannot tick after unload. Control_Load creates it again
        /// through SetTextMode.
        /// </summary>
        protected void Control_Unload(object sender, RoutedEventArgs e)
         {
            if (maskTimer != null)
            {
                maskTimer.Stop();
                maskTimer = null;
            }
            CommandManager.RemovePreviewExecutedHandler(this, Control_PreviewExecuted);
            DataObject.RemovePastingHandler(this, Control_Paste);
        }

        /// <summary>
        /// Each handler is removed before it is added, so repeated Loaded events, for example after
        /// re-parenting, never leave duplicate subscriptions.
        /// </summary>
        protected void Control_Load(object sender, RoutedEventArgs e)
        {
            DataObject.RemovePastingHandler(this, Control_Paste);
            DataObject.AddPastingHandler(this, Control_Paste);
            Gesture.SetIsTapEnabled(this, true);
            Gesture.RemoveTapHandler(this, Tap);
            Gesture.AddTapHandler(this, Tap);
            // Gesture's HoldTime has no usable default (TimeSpan.MinValue makes every press throw).
            Gesture.SetHoldTime(this, TimeSpan.FromSeconds(1));
            Gesture.SetIsHoldEnabled(this, true);
            Gesture.RemoveHoldHandler(this, Hold);
            Gesture.AddHoldHandler(this, Hold);
            CommandManager.RemovePreviewExecutedHandler(this, Control_PreviewExecuted);
            CommandManager.AddPreviewExecutedHandler(this, Control_PreviewExecuted);
            SetTextMode(this.TextBoxMode);
            Validate();
        }

        /// <summary>
        /// Converts the last tap's start point from window coordinates into control coordinates and
        /// places the caret there. For example, with Text "abc", a tap on 'c' gives index 2, which
        /// equals Length-1, so the caret goes to 3 (the end); a tap on no character (-1) does the
        /// same.
        /// </summary>
        private void Tap(object sender, ParamRoutedEventArgs<object> e)
        {
            var window = Window.GetWindow(this);
            if (window != null && e.Parameter is List<TapPoint> tapPoints && tapPoints.Count > 0)
            {
                Point point = tapPoints.Last().StartPoint;
                var pointOnControl = window.TransformToVisual(this).Transform(point);

                int index = GetCharacterIndexFromPoint(pointOnControl, true);
                if (index == -1 || index == Text.Length - 1)
                    index = Text.Length;

                CaretIndex = index;
            }
            // An unfocused control only clears the selection and takes focus, leaving the caret to
            // Control_GotFocus. A focused one restores a hidden caret and opens the on-screen
            // keyboard.
            if (!IsFocused)
            {
                SelectionLength = 0;
                Focus();
            }
            else
            {
                if (IsCaretVisible == false)
                {
                    IsCaretVisible = true;
                    UpdateCaretPosition();
                }
                ShowKeyboard();
            }
        }
        /// <summary>
        /// Fires after the one-second hold time set in Control_Load; it focuses the control and
        /// selects all text.
        /// </summary>
        private void Hold(object sender, RoutedEventArgs e)
        {
            Focus();
            SelectAll();
        }

        /// <summary>
        /// Input is rejected if it would push the length past MaxLength or if the fragment itself
        /// fails IsTextValid. Only the incoming fragment is matched, not the whole resulting text.
        /// In password mode, accepted text is inserted by AddToSecureString and the event is marked
        /// handled, so the real characters never reach Text directly.
        /// </summary>
        private void TextBoxEx_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            string myText = e.Text;
            if (this.MaxLength > 0)
            {
                if (LengthOfModifiedText(myText, true) > MaxLength)
                {
                    e.Handled = true;
                    return;
                }
            }
            if (IsTextValid(myText))
            {
                if (TextBoxMode == TextBoxMode.Password)
                {
                    AddToSecureString(myText);
                    e.Handled = true;
                }
            }
            else
            {
                e.Handled = true;
                return;
            }
        }

        /// <summary>
        /// Password editing keys are handled first. Then Enter, when AcceptsReturn is false, moves
        /// focus to the next element; the key stays unhandled only when focus has landed on a
        /// Button.
        /// </summary>
        private void Control_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Handled == false)
            {
                if (this.TextBoxMode == TextBoxMode.Password)
                {
                    OnPreviewPasswordKeyDown(sender, e);
                }
            }
            if (e.Handled == false)
            {
                if (this.AcceptsReturn == false && (e.Key == Key.Return || e.Key == Key.Enter))
                {
                    TraversalRequest request = new TraversalRequest(FocusNavigationDirection.Next);
                    MoveFocus(request);
                    e.Handled = !(Keyboard.FocusedElement is Button);
                }
            }
        }

        /// <summary>
        /// Cancels a paste that has no text format, would exceed MaxLength, or fails IsTextValid.
        /// Passing paste=true counts any selected text as replaced.
        /// </summary>
        private void Control_Paste(object sender, DataObjectPastingEventArgs e)
        {
            string data;
            // Check for Maximum length
            var isText = e.DataObject.GetDataPresent(DataFormats.Text);
            if (!isText)
            {
                e.CancelCommand();
                return;
            }

            data = Convert.ToString(e.DataObject.GetData(DataFormats.Text));

            if (MaxLength > 0)
                if (LengthOfModifiedText(data, true) > this.MaxLength)
                {
                    e.CancelCommand();
                    return;
                }

            // Check for type of the data
            if (IsTextValid(data))
                return;
            else
                e.CancelCommand();
        }

        /// <summary>
        /// In password mode, copy, cut and paste are swallowed. Text holds only asterisks, and a
        /// paste would bypass the Password bookkeeping.
        /// </summary>
        private void Control_PreviewExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (this.TextBoxMode == TextBoxMode.Password)
            {
                if (e.Command == System.Windows.Input.ApplicationCommands.Copy || e.Command == System.Windows.Input.ApplicationCommands.Cut || e.Command == System.Windows.Input.ApplicationCommands.Paste)
                    e.Handled = true;
            }
        }

        /// <summary>
        /// Predicts the length of Text after inserting newText. With a selection or paste=true, the
        /// selection length is subtracted before adding the new length; for example, Text "hello"
        /// with 2 selected and "xyz" gives 3 + 3 = 6. Otherwise, with Insert toggled and the caret
        /// before the end, the length stays unchanged.
        /// </summary>
        private int LengthOfModifiedText(string newText, bool paste)
        {
            string originalText;
            int oldSelLength = SelectedText.Length;
            int index = CaretIndex;
            originalText = (string)Text;
            if (oldSelLength > 0 || paste)
            {
                originalText = originalText.Remove(index, oldSelLength);
                return originalText.Length + newText.Length;
            }
            else
            {
                if (Keyboard.IsKeyToggled(Key.Insert) && index < originalText.Length)
                    return originalText.Length;
                return originalText.Length + newText.Length;
            }
        }

        /// <summary>
        /// A non-empty RegExpValidation takes precedence over InputType, and String or any other
        /// unlisted type accepts everything. Every built-in pattern also matches the empty string.
        /// For the double types, the current culture's CurrencyDecimalSeparator may appear at most
        /// once: with ".", "-12.5" passes PositiveNegativeDouble while "1.2.3" fails.
        /// </summary>
        private Boolean IsTextValid(string text)
        {
            Boolean ret = false;
            NumberFormatInfo numberFormatInfo = Thread.CurrentThread.CurrentCulture.NumberFormat;

            ret = true;
            if (!String.IsNullOrEmpty(this.RegExpValidation))
                ret = Regex.IsMatch(text, RegExpValidation);
            else if (this.InputType == InputType.Integer)
                ret = Regex.IsMatch(text, "^[0-9]{0,}$");
            else if (this.InputType == InputType.PositiveNegativeInteger)
                ret = Regex.IsMatch(text, "^[-]{0,1}[0-9]{0,}$");
            else if (this.InputType == InputType.Double)
                ret = Regex.IsMatch(text, "^[0-9]{0,}[" + numberFormatInfo.CurrencyDecimalSeparator + "]{0,1}[0-9]{0,}$");
            else if (this.InputType == InputType.PositiveNegativeDouble)
                ret = Regex.IsMatch(text, "^[-]{0,1}[0-9]{0,}[" + numberFormatInfo.CurrencyDecimalSeparator + "]{0,1}[0-9]{0,}$");
            return ret;
        }

        /// <summary>
        /// In password mode, the Password value (with null treated as empty) is validated, because
        /// Text contains only asterisks and the last revealed character.
        /// </summary>
        private void Validate()
        {
            IsValid = IsTextValid(TextBoxMode == TextBoxMode.Password ? (Password ?? string.Empty) : Text);
        }

        /// <summary>
        /// The caret shows on focus if the box is editable or IsReadOnlyCaretVisible is set.
        /// SelectAllOnFocus selects everything, which hides the caret until the selection is
        /// cleared.
        /// </summary>
        private void Control_GotFocus(object sender, RoutedEventArgs e)
        {
            this.IsCaretVisible = this.IsReadOnlyCaretVisible || this.IsReadOnly == false;
            if (this.SelectAllOnFocus)
                SelectAll();
            else
                UpdateCaretPosition();
        }

        /// <summary>
        /// With IsMultiFocus, the caret stays visible after focus leaves.
        /// </summary>
        private void Control_LostFocus(object sender, RoutedEventArgs e)
        {
            if (IsMultiFocus)
                return;

            this.IsCaretVisible = false;
        }

        protected override void OnSelectionChanged(RoutedEventArgs e)
        {
            base.OnSelectionChanged(e);
            UpdateCaretPosition();
        }

        /// <summary>
        /// Masking in password mode also changes Text, so this runs on every mask step as well as
        /// on real edits.
        /// </summary>
        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            UpdateCaretPosition();
            Validate();
        }

        protected void OnScrollChanged(object sender, EventArgs e)
        {
            UpdateCaretPosition();
        }

        private void Control_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateCaretPosition();
        }

        /// <summary>
        /// Only the change to visible moves the caret; becoming hidden does nothing.
        /// </summary>
        private void Control_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!((bool)e.NewValue))
                return;
            UpdateCaretPosition();
        }

        /// <summary>
        /// A rectangle with zero height means layout has no position yet, so the caret is left
        /// alone. The caret's X scale is the inverse of the control's ScaleX from
        /// GetTransformation2D, so ScaleX 2 gives a caret scale of 0.5; it is then offset and sized
        /// to the character rectangle.
        /// </summary>
        private void UpdateCaretPosition()
        {
            if (caret == null)
                return;
            var rectFromCaretIndex = this.GetRectFromCharacterIndex(this.CaretIndex);
            if (!(rectFromCaretIndex.Height > 0.0))
                return;
            var transformation = this.GetTransformation2D(null);
            if (transformation != null)
                caret.ScaleTo(1.0 / transformation.ScaleX, 1.0);
            caret.OffsetTo(rectFromCaretIndex.Location.X, rectFromCaretIndex.Location.Y);
            caret.Height = rectFromCaretIndex.Height;
        }

        /// <summary>
        /// The caret element is collapsed while a selection exists, even if IsCaretVisible is true.
        /// </summary>
        private void UpdateCaretVisibilityAndPosition()
        {
            if (caret == null)
                return;
            var flag = IsCaretVisible && SelectionLength <= 0;
            caret.Visibility = flag ? Visibility.Visible : Visibility.Collapsed;
            if (flag)
                UpdateCaretPosition();
        }

        /// <summary>
        /// Any previous timer is stopped and dropped first, so switching away from Password leaves
        /// none. The new 800 ms timer is not started here; AddToSecureString starts it.
        /// </summary>
        private void SetTextMode(TextBoxMode value)
        {
            if (!IsLoaded)
                return;
            if (maskTimer != null)
            {
                maskTimer.Stop();
                maskTimer = null;
            }

            if (value == TextBoxMode.Password)
            {
                maskTimer = new DispatcherTimer();
                maskTimer.Interval = TimeSpan.FromMilliseconds(800);
                maskTimer.Tick += new EventHandler(MaskTimer_Tick);
            }
        }

        /// <summary>
        /// Alt-modified keys arrive as Key.System, so their real key comes from SystemKey.
        /// Backspace and Delete remove the same range from Password and Text. Space goes through
        /// the same MaxLength and validity checks as typed text. Escape is swallowed, and all other
        /// keys pass through.
        /// </summary>
        private void OnPreviewPasswordKeyDown(object sender, KeyEventArgs e)
        {
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            switch (key)
            {
                case Key.Back:
                    if (SelectionLength > 0)
                    {
                        RemoveFromSecureString(SelectionStart, SelectionLength);
                    }
                    else if (CaretIndex > 0)
                    {
                        // RemoveFromSecureString restores the old caret index, so a mid-text
                        // Backspace must move the caret back one. At the end, the old index is
                        // past the shortened text.
                        int caret = CaretIndex;
                        if (caret >= Text.Length)
                        {
                            RemoveFromSecureString(CaretIndex - 1, 1);
                        }
                        else
                        {
                            RemoveFromSecureString(CaretIndex - 1, 1);
                            CaretIndex = caret - 1;
                        }
                    }
                    e.Handled = true;
                    break;
                case Key.Space:
                    if ((MaxLength <= 0 || LengthOfModifiedText(" ", true) <= MaxLength) && IsTextValid(" "))
                        AddToSecureString(" ");
                    e.Handled = true;
                    break;
                case Key.Delete:
                    if (SelectionLength > 0)
                    {
                        RemoveFromSecureString(SelectionStart, SelectionLength);
                    }
                    else if (CaretIndex < Text.Length)
                    {
                        RemoveFromSecureString(CaretIndex, 1);
                    }
                    e.Handled = true;
                    break;
                case Key.Escape:
                    e.Handled = true;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Fires 800 ms after the last character typed at the end, then masks the revealed
        /// character and stops the timer.
        /// </summary>
        private void MaskTimer_Tick(object sender, EventArgs e)
        {
            MaskAllDisplayText();
        }
        /// <summary>
        /// Rewrites Text as asterisks of the same length, saving and restoring CaretIndex around
        /// the assignment so the caret does not move.
        /// </summary>
        private void MaskAllDisplayText()
        {
            if (maskTimer != null)
                maskTimer.Stop();
            int caretIndex = CaretIndex;
            Text = new string('*', Text.Length);
            CaretIndex = caretIndex;
        }

        /// <summary>
        /// A selection is removed first, so typing replaces it. Each character goes into Password
        /// at the caret, then Text is fully masked and the character is inserted into Text. At the
        /// end it shows the real character and restarts the timer; elsewhere it inserts '*'.
        /// Example: Password "ab", Text "**", caret 2, type 'c': Password "abc", Text "**c", caret
        /// 3; after 800 ms Text becomes "***".
        /// </summary>
        private void AddToSecureString(string myText)
        {
            if (SelectionLength > 0)
            {
                RemoveFromSecureString(SelectionStart, SelectionLength);
            }

            string mText = myText;
            int j = 0;
            for (; j < mText.Length; j++)
            {
                Char ch = mText[j];
                int caretIndex = CaretIndex;
                if (string.IsNullOrEmpty(Text))
                    Text = "";
                if (string.IsNullOrEmpty(Password))
                    SetValue(PasswordProperty, "");
                SetPasswordInternal(Password.Insert(caretIndex, ch.ToString()));
                MaskAllDisplayText();
                if (caretIndex == Text.Length)
                {
                    if (maskTimer != null)
                    {
                        maskTimer.Stop();
                        maskTimer.Start();
                    }
                    Text = Text.Insert(caretIndex++, ch.ToString());
                }
                else
                {
                    Text = Text.Insert(caretIndex++, "*");
                }
                CaretIndex = caretIndex;
            }
        }

        /// <summary>
        /// Password loses one character at startIndex per pass, because each removal shifts the
        /// rest left. For example, "abcde" with start 1 and length 2 becomes "acde", then "ade".
        /// Text loses the whole range in one call, and the caret is set back to its index from
        /// before the call.
        /// </summary>
        private void RemoveFromSecureString(int startIndex, int trimLength)
        {
            int i = CaretIndex;
            for (int j = 0; j <= trimLength - 1; j++)
            {
                SetPasswordInternal(Password.Remove(startIndex, 1));
            }
            Text = Text.Remove(startIndex, trimLength);
            CaretIndex = i;
        }

        /// <summary>
        /// Every Password write in password editing goes through here, so PasswordChanged
        /// subscribers see each change.
        /// </summary>
        private void SetPasswordInternal(string value)
        {
            SetValue(PasswordProperty, value);
            EventHandler eventHandler = PasswordChanged;
            if (eventHandler != null)
            {
                eventHandler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The public way to set the password. Text becomes fully masked with no revealed
        /// character, and a null or empty value gives empty Text.
        /// </summary>
        public void SetPassword(string value)
        {
            SetPasswordInternal(value);
            Text = string.IsNullOrEmpty(value) ? string.Empty : new string('*', value.Length);
        }

        /// <summary>
        /// Opens TabTip only in WindowKeyboard mode and only when the control is hosted in a
        /// Window.
        /// </summary>
        public void ShowKeyboard()
        {
            if (KeyboadMode != DravoVo.KeyboadMode.WindowKeyboard)
                return;

            if (Window.GetWindow(this) == null)
                return;

            TabTip.Open();
        }

        public void HideKeyboard()
        {
            if (this.KeyboadMode != DravoVo.KeyboadMode.WindowKeyboard)
                return;
            TabTip.Close();
        }

        /// <summary>
        /// Returns a generic FrameworkElementAutomationPeer in place of the TextBox peer the base
        /// class would create.
        /// </summary>
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new System.Windows.Automation.Peers.FrameworkElementAutomationPeer(this);
        }
    }
}
