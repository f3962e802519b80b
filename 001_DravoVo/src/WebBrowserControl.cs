/*
 * Hosts an offscreen Chromium browser inside a WPF Border and drives it by hand. A static
 * constructor configures and starts CEF once per process. Load builds the ChromiumWebBrowser and
 * binds its Address two-way to this control, and Unloaded disposes it so the next Load starts
 * fresh. Because the browser is not hit-testable, touch, mouse-move, key and text events are
 * caught in WPF preview handlers, tracked by device id in tapPointsId, and sent to the CEF browser
 * host as touch, mouse or Win32-style key messages, but only while Browsable is true.
 * Loading-state changes from CEF update IsLoading, refresh six navigation commands and resend
 * focus, and the shared isDisposed flag makes callbacks that arrive after unload do nothing.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CefSharp;
using CefSharp.Wpf;
using System.Windows.Threading;
using DravoVo.Utils;
using System.Windows.Data;
using System.Windows.Interop;
using CefSharp.Wpf.Rendering;
using CefSharp.Structs;
using CefSharp.Enums;
using System.IO;

namespace DravoVo
{
    /// <summary>
    /// The Border's single child is a ChromiumWebBrowser built in code on Load, and that browser is
    /// not hit-testable, so this Border receives all pointer and keyboard input and forwards it to
    /// the browser host.
    /// </summary>
    [TemplatePart(Name = "PART_WebBrowser", Type = typeof(ChromiumWebBrowser))]
    public class WebBrowserControl : Border
    {
        #region fields

        /// <summary>
        /// The is initialized
        /// </summary>
        private static bool isInitialized = false;

        /// <summary>
        /// The read only is loading property
        /// </summary>
        public static readonly DependencyPropertyKey IsLoadingPropertyKey
            = DependencyProperty.RegisterReadOnly("IsLoading", typeof(bool), typeof(WebBrowserControl), new PropertyMetadata(false));

        /// <summary>
        /// The is loading property
        /// </summary>
        public static readonly DependencyProperty IsLoadingProperty = IsLoadingPropertyKey.DependencyProperty;

        /// <summary>
        /// The home property
        /// </summary>
        public static readonly DependencyProperty HomeProperty =
        DependencyProperty.Register("Home", typeof(string), typeof(WebBrowserControl), new PropertyMetadata(ApplicationManager.Default.BrowserDefaultUrl));

        /// <summary>
        /// The address changed event handler
        /// </summary>
        private DependencyPropertyChangedEventHandler _AddressChangedEventHandler;

        /// <summary>
        /// The address property
        /// </summary>
        public static readonly DependencyProperty AddressProperty =
            DependencyProperty.Register("Address", typeof(string), typeof(WebBrowserControl), new PropertyMetadata(null, new PropertyChangedCallback(OnAddressChanged)));

        /// <summary>
        /// The browserable property
        /// </summary>
        public static readonly DependencyProperty BrowsableProperty
            = DependencyProperty.Register("Browsable", typeof(bool), typeof(WebBrowserControl), new PropertyMetadata(false, OnBrowsableChanged));

        /// <summary>
        /// The is disposed
        /// </summary>
        private bool isDisposed = false;

        /// <summary>
        /// The web browser
        /// </summary>
        private ChromiumWebBrowser webBrowser;

        /// <summary>
        /// The tap points identifier
        /// </summary>
        private HashSet<int> tapPointsId;
        #endregion

        #region properties
        /// <summary>
        /// Gets a value indicating whether this instance is loading.
        /// </summary>
        /// <value><c>true</c> if this instance is loading; otherwise, <c>false</c>.</value>
        public bool IsLoading
        {
            get { return (bool)GetValue(IsLoadingProperty); }
            // A read-only dependency property can only be changed through its key, so outside code
            // can read IsLoading but only this class sets it, from LoadingStateChanged.
            private set { SetValue(IsLoadingPropertyKey, value); }
        }

        /// <summary>
        /// The default comes from ApplicationManager.Default.BrowserDefaultUrl and is read once,
        /// when the type registers the property. Controls whose Home was never set don't see later
        /// changes to that setting. OnHome loads whatever value is current here.
        /// </summary>
        public string Home
        {            
            get
            {
                return (string)GetValue(HomeProperty);
            }
            set
            {
                SetValue(HomeProperty, value);

            }
        }
        #endregion

        #region events
        /// <summary>
        /// Occurs when the browser has been initialized.
        /// </summary>
        public event EventHandler BrowserInitialized;

        public event DependencyPropertyChangedEventHandler AddressChanged
        {
            // This is a lock-free add: it reads the current delegate, builds the combined one, and
            // swaps it in only if no other thread changed the field meanwhile. Otherwise it loops
            // and retries with the newer value.
            add
            {
                // Standard CLR event add/remove implementation
                DependencyPropertyChangedEventHandler handler;
                DependencyPropertyChangedEventHandler newHandler;
                do
                {
                    handler = _AddressChangedEventHandler;
                    newHandler = (DependencyPropertyChangedEventHandler)Delegate.Combine(handler, value);
                }
                while (Interlocked.CompareExchange(ref _AddressChangedEventHandler, newHandler, handler) != handler);
            }
            // Uses the same retry loop as add. Removing a handler that was never added leaves the
            // delegate unchanged.
            remove
            {
                // Standard CLR event add/remove implementation
                DependencyPropertyChangedEventHandler handler;
                DependencyPropertyChangedEventHandler newHandler;
                do
                {
                    handler = _AddressChangedEventHandler;
                    newHandler = (DependencyPropertyChangedEventHandler)Delegate.Remove(handler, value);
                }
                while (Interlocked.CompareExchange(ref _AddressChangedEventHandler, newHandler, handler) != handler);
            }
        }
        #endregion

        /// <summary>
        /// Gets or sets the address.
        /// </summary>
        /// <value>The address.</value>
        public string Address
        {
            get { return (string)GetValue(AddressProperty); }
            // Setting Address while loaded pushes the value through the two-way binding to the
            // browser, which navigates. The browser's own navigations flow back the same way and
            // raise AddressChanged.
            set { SetValue(AddressProperty, value); }
        }

        #region callbacks

        /// <summary>
        /// Called when [address changed].
        /// </summary>
        /// <param name="d">The d.</param>
        /// <param name="e">The <see cref="DependencyPropertyChangedEventArgs"/> instance containing the event data.</param>
        private static void OnAddressChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {

            (d as WebBrowserControl).OnAddressChanged(e);
        }

        /// <summary>
        /// Called when [address changed].
        /// </summary>
        /// <param name="e">The <see cref="DependencyPropertyChangedEventArgs"/> instance containing the event data.</param>
        private void OnAddressChanged(DependencyPropertyChangedEventArgs e)
        {
            // Copies the delegate to a local first, so a handler removed on another thread between
            // the null check and the call can't leave the field null at invocation.
            DependencyPropertyChangedEventHandler handler = _AddressChangedEventHandler;
            if (handler != null)
            {
                // Passes the original change args, so handlers see both OldValue and NewValue.
                // This fires for changes made by callers and for addresses coming back from the
                // browser through the binding.
                handler(this, e);  
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="WebBrowserControl"/> is browsable.
        /// </summary>
        /// <value><c>true</c> if browsable; otherwise, <c>false</c>.</value>
        public bool Browsable
        {
            get { return (bool)GetValue(BrowsableProperty); }
            // Changing the value runs SetBrowsable through OnBrowsableChanged. The input handlers
            // also read this property on every event, so forwarding starts or stops at once.
            set { SetValue(BrowsableProperty, value); }
        }

        /// <summary>
        /// Called when [browsable changed].
        /// </summary>
        /// <param name="d">The d.</param>
        /// <param name="e">The <see cref="DependencyPropertyChangedEventArgs"/> instance containing the event data.</param>
        private static void OnBrowsableChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as WebBrowserControl).SetBrowsable((bool)e.NewValue);
        }

        #endregion

        #region constructor

        /// <summary>
        /// Initializes the <see cref="WebBrowserControl"/> class.
        /// </summary>
        static WebBrowserControl()
        {
            // Runs before the first instance is created, so CEF is started before any
            // ChromiumWebBrowser is built in Control_Load.
            Initialize();
        }

        /// <summary>
        /// Initialize.
        /// </summary>
        public static void Initialize()
        {
            // CEF can be initialized only once per process, so later explicit calls return here
            // without doing anything.
            if (isInitialized) return;

            // The flag is set before Cef.Initialize runs, so a call that throws still leaves it
            // true, and a retry returns early without trying again.
            isInitialized = true;

            CefSettings settings = new CefSettings();
            {
                settings.LogSeverity = LogSeverity.Warning;
                // The cache and the log file go under the folder FileUtils resolves from the
                // {Temp} token. The subprocess, locales and resources are looked up in the
                // application's base directory, so those files must ship beside the executable.
                settings.CachePath = FileUtils.GetAbsolutePath(@"{Temp}\CEF");
                settings.BrowserSubprocessPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CefSharp.BrowserSubprocess.exe");
                settings.LocalesDirPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "locales");
                settings.LogFile = FileUtils.GetAbsolutePath(@"{Temp}\CEF\cef.log");
                settings.Locale = "en-US";
                settings.ResourcesDirPath = AppDomain.CurrentDomain.BaseDirectory;

                // Each CefCommandLineArgs entry is passed to Chromium as a command-line switch
                // with the given value when Cef.Initialize starts it.
                settings.CefCommandLineArgs.Add("enable-media-stream", "1");
                settings.CefCommandLineArgs.Add("allow-running-insecure-content", "1");
                settings.CefCommandLineArgs.Add("disable-gpu-shader-disk-cache", "1");
                settings.CefCommandLineArgs.Add("disable-blink-features", "RootLayerScrolling");
                settings.UncaughtExceptionStackSize = 10;
                // Windowless rendering lets the WPF ChromiumWebBrowser draw offscreen into a WPF
                // surface. Input then doesn't reach the page by itself, which is why this control
                // forwards touch, mouse and keys to the browser host.
                settings.WindowlessRenderingEnabled = true;
                // With a multi-threaded message loop, CEF runs its own UI thread, so events such
                // as LoadingStateChanged arrive off the WPF thread. That is why the handlers in
                // Control_Load pass their work through UiThreadRun.
                settings.MultiThreadedMessageLoop = true;


                settings.CefCommandLineArgs.Add("enable-gpu", "1");
                settings.CefCommandLineArgs.Add("enable-webgl", "1");

                settings.CefCommandLineArgs.Add("enable-gpu-plugin", "1");
                settings.CefCommandLineArgs.Add("enable-accelerated-plugins", "1");
                settings.CefCommandLineArgs.Add("ignore-gpu-blacklist", "1");
                settings.CefCommandLineArgs.Add("d3d-support", "1");
                settings.CefCommandLineArgs.Add("disable-gpu-compositing", "1");
          
                settings.CefCommandLineArgs.Add("enable-system-flash", "1");
                settings.CefCommandLineArgs.Add("plugin-policy", "allow");


                settings.CefCommandLineArgs.Add("autoplay-policy", "no-user-gesture-required");
                settings.CefCommandLineArgs.Add("no-user-gesture-required", "1");

                settings.CefCommandLineArgs.Add("enable-experimental-web-platform-features", "1");
                settings.CefCommandLineArgs.Add("use-fake-ui-for-media-stream", "1");


                // performDependencyCheck makes CEF check at startup that its required files are
                // present and throw if any are missing.
                Cef.Initialize(settings, performDependencyCheck: true, browserProcessHandler: null);
            }
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="WebBrowserControl"/> class.
        /// </summary>
        public WebBrowserControl()
        {
            // A Transparent rather than null background makes the whole Border area hit-testable,
            // so the preview touch and mouse handlers fire even where the non-hit-testable browser
            // is drawn.
            Background = Brushes.Transparent;
            // The Border itself takes keyboard focus. The child browser is made non-focusable in
            // Control_Load, and focus is relayed to it with SendFocusEvent instead.
            Focusable = true;
            FocusVisualStyle = null;
            // Loaded and Unloaded can fire many times as the control enters and leaves the visual
            // tree. Each Unloaded disposes the browser, and the next Loaded builds a new one.
            this.Loaded += new RoutedEventHandler(Control_Load);
            this.Unloaded += new RoutedEventHandler(Control_Unloaded);
            this.GotFocus += Control_GotFocus;
            this.LostFocus += Control_LostFocus;
            // Holds the device ids of presses that went down on this control and haven't been
            // released yet. Move and up events for other ids are not sent as touches.
            tapPointsId = new HashSet<int>();
        }


        /// <summary>
        /// Handles the Load event of the Control control.
        /// </summary>
        /// <param name="s">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void Control_Load(object s, EventArgs e)
        {
            // Clears the flag that Control_Unloaded set, so callbacks from the browser built below
            // are not ignored.
            isDisposed = false;

            // A second Loaded with no Unloaded in between keeps the existing browser and
            // subscriptions, so no handlers are doubled.
            if (webBrowser != null)
            {
                return;
            }

            // The current Address is copied into the new browser before the two-way binding is set
            // below. When the binding first reads the browser's value, it finds the address set
            // earlier rather than null.
            webBrowser = new ChromiumWebBrowser() { Address = Address};
            {
                webBrowser.HorizontalAlignment = HorizontalAlignment.Stretch;
                webBrowser.VerticalAlignment = VerticalAlignment.Stretch;
                // Not hit-testable, so WPF routes pointer input to this Border instead of the
                // browser; the preview handlers wired below forward it to the CEF host.
                webBrowser.IsHitTestVisible = false;

                webBrowser.LifeSpanHandler = new CustomLifespanHandler();
                webBrowser.DisplayHandler = new CustomDisplayHandler();
                webBrowser.WpfKeyboardHandler = new CustomWpfKeyboardHandler();
                webBrowser.KeyboardHandler = new CustomKeyboardHandler();
                webBrowser.MenuHandler = new CustomMenuHandler();
                webBrowser.DownloadHandler = new CustomDownloadHandler();
                webBrowser.Focusable = false;
                webBrowser.IsTabStop = false;
            }

            // The isDisposed check drops notifications that arrive after Unloaded has disposed
            // this browser.
            webBrowser.IsBrowserInitializedChanged += (sx, ex) =>
            {
                if (!isDisposed)
                {
                    this.UiThreadRun(delegate ()
                    {
                        var handler = BrowserInitialized;
                        if (handler != null)
                        {
                            handler(this, EventArgs.Empty);
                        }
                    });
                };
            };

            webBrowser.LoadingStateChanged += (sx, ex) =>
            {
                if (isDisposed)
                {
                    return;
                }

                // IsLoading is a dependency property owned by this control's thread, so the update
                // and the command refresh go through UiThreadRun. Because ex is captured, the
                // value used is the one from this notification.
                this.UiThreadRun(delegate ()
                {
                    IsLoading = ex.IsLoading;
                    RefreshCommands();
                  
                    // Runs whenever the browser has finished loading
                    if (!IsLoading)
                    {
                        // After each load finishes, the current IsFocused state is resent to the
                        // host, so the freshly loaded page gets the same focus state as this
                        // control.
                        RefreshBrowserFocus();
                    }
                });
            };

            Binding binding = new Binding("Address")
            {
                Source = webBrowser,
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            };

            // This binding replaces any binding or local value set on this control's Address
            // before Load. From here on, each navigation updates Address and raises
            // AddressChanged.
            BindingOperations.SetBinding(this, WebBrowserControl.AddressProperty, binding);

            RenderOptions.SetBitmapScalingMode(webBrowser, BitmapScalingMode.LowQuality);

            // Replaces whatever child the Border had; from now on it holds only the browser.
            this.Child = webBrowser;

            var window = Window.GetWindow(this);

            // Without a host window no input is wired, so the browser shows pages but this control
            // forwards no touch, mouse or key events to it.
            if (window == null)
            {
                return;
            }

            // Press and move are taken on this control, but release is taken on the window. A
            // finger that slides off the control before lifting still ends its touch point in the
            // browser.
            PreviewTouchDown += Control_PreviewInputDown;
            PreviewMouseMove += Control_PreviewInputMove;
            PreviewTouchMove += Control_PreviewInputMove;

            window.PreviewTouchUp += Window_PreviewInputUp;

            // Keys are caught at the window because the browser is never focused in WPF. The
            // handlers forward them only while this control has focus.
            window.PreviewKeyDown += new KeyEventHandler(Window_PreviewKeyDown);
            window.PreviewKeyUp += new KeyEventHandler(Window_PreviewKeyUp);
            window.PreviewTextInput += new TextCompositionEventHandler(Window_PreviewTextInput);

            // Captures the window so that same instance is unsubscribed. Delegates built from the
            // same method and target compare equal, so the new KeyEventHandler instances remove
            // the ones added above.
            Unloaded += delegate (object sx, RoutedEventArgs ex)
            {
                PreviewTouchDown -= Control_PreviewInputDown;
                PreviewMouseMove -= Control_PreviewInputMove;
                PreviewTouchMove -= Control_PreviewInputMove;
                window.PreviewTouchUp -= Window_PreviewInputUp;

                window.PreviewKeyDown -= new KeyEventHandler(Window_PreviewKeyDown);
                window.PreviewKeyUp -= new KeyEventHandler(Window_PreviewKeyUp);
                window.PreviewTextInput -= new TextCompositionEventHandler(Window_PreviewTextInput);
            };
        }

        /// <summary>
        /// Handles the Unloaded event of the Control control.
        /// </summary>
        /// <param name="s">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void Control_Unloaded(object s, EventArgs e)
        {
            // Set first so CEF callbacks still in flight return early instead of touching a
            // disposed browser.
            isDisposed = true;

            if (webBrowser != null)
            {
                var browser = webBrowser;
                if (browser != null)
                {
                    browser.Dispose();
                }
                // Nulling the field lets the next Control_Load build a fresh browser, and makes
                // the input handlers and commands see no browser until then.
                webBrowser = null;
            }
        }

        #endregion

        #region control events

        /// <summary>
        /// Handles the GotFocus event of the Control control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void Control_GotFocus(object sender, RoutedEventArgs e)
        {
            // Focus changes on the Border are relayed to the browser host through
            // RefreshBrowserFocus.
            RefreshBrowserFocus();
        }

        /// <summary>
        /// Handles the LostFocus event of the Control control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void Control_LostFocus(object sender, RoutedEventArgs e)
        {
            // On loss of focus, IsFocused is now false, so the host is told the browser lost
            // focus.
            RefreshBrowserFocus();
        }

        /// <summary>
        /// Refreshes the browser focus.
        /// </summary>
        private void RefreshBrowserFocus()
        {
            // Returns quietly until CEF has created the browser and its host, then hands the host
            // this Border's IsFocused value.
            if (webBrowser == null || !webBrowser.IsBrowserInitialized)
            {
                return;
            }

            var browser = webBrowser.GetBrowser();

            if (browser == null) return;

            var host = browser.GetHost();
            if (host == null) return;

            host.SendFocusEvent(IsFocused);
        }

        #endregion
        /// <summary>
        /// Tries the execute script asynchronous.
        /// </summary>
        /// <param name="script">The script.</param>
        public void TryExecuteScriptAsync(string script)
        {
            try
            {
                // Reads the field once, so an unload that nulls it can't cause a null dereference
                // between check and call. With no browser the call is skipped, and any exception
                // it throws is swallowed, so callers get no signal that the script didn't run.
                var currentBrowser = webBrowser;
                { currentBrowser?.ExecuteScriptAsync(script); }
            }
            catch { }
        }

        #region browserable

        /// <summary>
        /// Sets the browsable state.
        /// </summary>
        /// <param name="value">if set to <c>true</c> [value].</param>
        private void SetBrowsable(bool value)
        {
            // Before Load or after Unloaded there is no browser, so the Cursor binding isn't
            // changed. The input handlers read Browsable directly, so input gating still follows
            // the new value.
            if (!IsLoaded) return;

            if (webBrowser == null) return;

            // Forgets all pressed points, so a press held across the switch no longer counts as
            // down, and a later press with the same id is accepted.
            tapPointsId.Clear();

            Binding binding;
            if (value == true)
            {
                // While browsable, the Border shows the browser's cursor, because the browser is
                // not hit-testable and its own cursor would not be shown.
                binding = new Binding("Cursor");
                binding.Source = webBrowser;
                binding.Mode = BindingMode.OneWay;

                BindingOperations.SetBinding(this, WebBrowserControl.CursorProperty, binding);

                return;
            }

            // Turning browsing off drops the cursor binding, so Cursor returns to this control's
            // own value.
            BindingOperations.ClearBinding(this, WebBrowserControl.CursorProperty);
        }
        #endregion browserable

        #region UI events

        /// <summary>
        /// Controls the preview input down.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="InputEventArgs"/> instance containing the event data.</param>
        protected void Control_PreviewInputDown(object sender, InputEventArgs e)
        {
            // Ignored while not browsable or before CEF has created the browser; the event then
            // routes on through WPF unhandled.
            if (!Browsable) return;
            if (webBrowser == null || !webBrowser.IsBrowserInitialized) return;
            // A press whose device id is already tracked is ignored, so a repeated down for the
            // same finger isn't sent twice.
            var pointId = e.Device.GetId();
            if (tapPointsId.Contains(pointId))
                return;
            tapPointsId.Add(pointId);
            // Taking focus raises GotFocus, which relays focus to the browser host before the
            // press is sent.
            Focus();
            // Positions are relative to the browser and truncated to ints, so a press at (120.7,
            // 45.2) is sent as (120, 45).
            var point = e.GetPosition(webBrowser);
            var renderHordler = webBrowser.RenderHandler as DirectXRenderHandler;
            // While the DirectXRenderHandler reports a visible popup, the press is sent as a left
            // mouse-button down (mouseUp false, one click) instead of a touch. The id is still
            // tracked, so the matching move and release take the same path while the popup stays
            // visible.
            if (renderHordler != null && renderHordler.PopupVisibility)
            {
                var browser = webBrowser.GetBrowser();
                if (browser != null)
                {
                    var bHost = browser.GetHost();
                    if (bHost != null)
                    {
                        bHost.SendMouseClickEvent(new MouseEvent((int)point.X, (int)point.Y, CefEventFlags.LeftMouseButton), MouseButtonType.Left, false, 1);
                    }
                }
                e.Handled = true;
                return;
            }
            var host = webBrowser.GetBrowser()?.GetHost();
            // Otherwise the press goes as a touch Pressed event with fixed radius, angle and
            // pressure. It is keyed by the device id, so later moves and the release refer to the
            // same touch point.
            host?.SendTouchEvent(new TouchEvent()
            {
                Id = pointId,
                X = (int)point.X,
                Y = (int)point.Y,
                RadiusX = 5,
                RadiusY = 5,
                RotationAngle = 90,
                Modifiers = CefEventFlags.None,
                Pressure = 32000,
                PointerType = PointerType.Touch,
                Type = TouchEventType.Pressed
            });
            // Marked handled so WPF doesn't also route the press further.
            e.Handled = true;
        }


        /// <summary>
        /// Controls the preview input move.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="InputEventArgs"/> instance containing the event data.</param>
        protected void Control_PreviewInputMove(object sender, InputEventArgs e)
        {
            if (!Browsable) return;
            if (webBrowser == null || !webBrowser.IsBrowserInitialized) return;
            // An untracked id means nothing was pressed here. Only real mouse movement is
            // forwarded, as a hover with no button flags: a MouseEventArgs with no StylusDevice,
            // which excludes mouse events WPF promotes from touch or stylus.
            var pointId = e.Device.GetId();
            if (!tapPointsId.Contains(pointId))
            {
                var mouseArgs = e as MouseEventArgs;
                if (mouseArgs == null || mouseArgs.StylusDevice != null)
                    return;

                var mousePoint = e.GetPosition(webBrowser);
                var mouseHost = webBrowser.GetBrowser()?.GetHost();
                if (mouseHost == null)
                {
                    return;
                }
                mouseHost.SendMouseMoveEvent(new MouseEvent((int)mousePoint.X, (int)mousePoint.Y, CefEventFlags.None), false);
                // Hover events are not marked handled, so WPF still processes them.
                return;
            }
            var point = e.GetPosition(webBrowser);

            var renderHordler = webBrowser.RenderHandler as DirectXRenderHandler;
            // With a popup visible, a drag is sent as a mouse move with the left button held,
            // matching the mouse-down sent by Control_PreviewInputDown.
            if (renderHordler != null && renderHordler.PopupVisibility)
            {
                var browser = webBrowser.GetBrowser();
                if (browser != null)
                {
                    var bHost = browser.GetHost();
                    if (bHost != null)
                    {
                        bHost.SendMouseMoveEvent(new MouseEvent((int)point.X, (int)point.Y, CefEventFlags.LeftMouseButton), false);
                    }
                }
                e.Handled = true;
                return;
            }

            var host = webBrowser.GetBrowser()?.GetHost();
            if (host != null)
            {
                // Otherwise a touch Moved event is sent with the same id and fixed values as the
                // press.
                host.SendTouchEvent(new TouchEvent()
                {
                    Id = pointId,
                    X = (int)point.X,
                    Y = (int)point.Y,
                    RadiusX = 5,
                    RadiusY = 5,
                    RotationAngle = 90,
                    Modifiers = CefEventFlags.None,
                    Pressure = 32000,
                    PointerType = PointerType.Touch,
                    Type = TouchEventType.Moved
                });
            }
            e.Handled = true;
        }

        /// <summary>
        /// Handles releases at window level. Only ids pressed on this control are processed, and
        /// each is removed from tapPointsId before the release is sent, so a second up for the same
        /// id is ignored. The position is measured against the browser and may lie outside it.
        /// </summary>
        protected void Window_PreviewInputUp(object sender, InputEventArgs e)
        {
            if (!Browsable) return;
            if (webBrowser == null || !webBrowser.IsBrowserInitialized) return;
            var pointId = e.Device.GetId();
            if (!tapPointsId.Contains(pointId))
                return;
            tapPointsId.Remove(pointId);
            var point = e.GetPosition(webBrowser);

            var renderHordler = webBrowser.RenderHandler as DirectXRenderHandler;
            if (renderHordler != null && renderHordler.PopupVisibility)
            {
                var browser = webBrowser.GetBrowser();
                if (browser != null)
                {
                    var bHost = browser.GetHost();
                    if (bHost != null)
                    {
                        // Completes the popup mouse click with a left button up and one click,
                        // pairing the down sent on press.
                        bHost.SendMouseClickEvent(new MouseEvent((int)point.X, (int)point.Y, CefEventFlags.LeftMouseButton), MouseButtonType.Left, true, 1);
                    }
                }
                e.Handled = true;
                return;
            }

            var host = webBrowser.GetBrowser()?.GetHost();
            if (host != null)
            {
                // Sends touch Released for the id, ending the touch sequence that the press began.
                host.SendTouchEvent(new TouchEvent()
                {
                    Id = pointId,
                    X = (int)point.X,
                    Y = (int)point.Y,
                    RadiusX = 5,
                    RadiusY = 5,
                    RotationAngle = 90,
                    Modifiers = CefEventFlags.None,
                    Pressure = 32000,
                    PointerType = PointerType.Touch,
                    Type = TouchEventType.Released
                });
            }
            e.Handled = true;
        }

        /// <summary>
        /// Key down and up are forwarded only while browsable and while this Border holds focus.
        /// Both go to HandleKeyPress, which tells them apart by e.IsDown.
        /// </summary>
        protected void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!Browsable) return;
            if (IsFocused)
            {
                HandleKeyPress(e);
            }
        }

        protected void Window_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (!Browsable) return;
            if (IsFocused)
            {
                HandleKeyPress(e);
            }
        }

        /// <summary>
        /// Turns each character of the composed text into a Win32 WM_CHAR message (258) carrying
        /// the UTF-16 code unit and no modifier flags. A character outside the Basic Multilingual
        /// Plane is sent as two messages, one per surrogate.
        /// </summary>
        protected void Window_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (!Browsable) return;
            if (!IsFocused) return;
            // new CefEventFlags() is the zero value, None.
            CefEventFlags cefEventFlags = new CefEventFlags();

            if (webBrowser == null || !webBrowser.IsBrowserInitialized)
            {
                return;
            }

            var browser = webBrowser.GetBrowser();
            if (browser == null)
            {
                return;
            }

            var host = (IBrowserHost)browser.GetHost();
            for (int i = 0; i < e.Text.Length; i++)
            {
                var ch = e.Text[i];
                if (host != null)
                {
                    host.SendKeyEvent(258, (int)ch, (int) cefEventFlags);
                }
            }

            // Marked handled so WPF controls don't also receive the text; this is reached only
            // once a browser exists.
            e.Handled = true;
        }

        /// <summary>
        /// Translates a WPF key event into a Win32 key message for the browser host, then marks
        /// navigation keys handled so WPF doesn't act on them as well.
        /// </summary>
        protected void HandleKeyPress(KeyEventArgs e)
        {
            int message;
            int virtualKey = 0;

            Key key;

            IBrowser browser;

            if (webBrowser == null || !webBrowser.IsBrowserInitialized)
            {
                return;
            }

            browser = webBrowser.GetBrowser();

            // For Alt combinations and F10, WPF reports Key.System and puts the real key in
            // SystemKey, so that key is used instead.
            if (e.SystemKey == Key.None)
            {
                key = e.Key;
            }
            else
            {
                key = e.SystemKey;
            }

            if (browser != null)
            {
                CefEventFlags modifiers = GetModifiers(e);

                // Left and right Shift, Ctrl and Alt are sent as the generic virtual keys VK_SHIFT
                // (16), VK_CONTROL (17) and VK_MENU (18). Every other key is mapped by KeyInterop.
                switch (key)
                {
                    case Key.LeftShift:
                    case Key.RightShift:
                        virtualKey = 16;
                        break;
                    case Key.LeftCtrl:
                    case Key.RightCtrl:
                        virtualKey = 17;
                        break;
                    case Key.LeftAlt:
                    case Key.RightAlt:
                        virtualKey = 18;
                        break;
                    default:
                        virtualKey = KeyInterop.VirtualKeyFromKey(key);
                        break;
                }

                // The messages are 256 WM_KEYDOWN and 257 WM_KEYUP, or 260 WM_SYSKEYDOWN and 261
                // WM_SYSKEYUP when a system key is involved. For example, pressing Alt+F gives key
                // F, virtual key 70, message 260 and modifiers AltDown.
                if (e.IsDown)
                {
                    message = (e.SystemKey == Key.None) ? 256 : 260;
                }
                else
                {
                    message = (e.SystemKey == Key.None) ? 257 : 261;
                }

                IBrowserHost host = browser.GetHost();
                if (host != null)
                {
                    host.SendKeyEvent(message, virtualKey, (int)modifiers);
                }
            }

            // Runs even when no browser exists. Tab, Home, End and the arrows are always marked
            // handled, so WPF doesn't also act on them, for instance moving focus with Tab.
            switch (key)
            {
                case Key.Tab:
                case Key.Home:
                case Key.End:
                case Key.Up:
                case Key.Down:
                case Key.Left:
                case Key.Right:
                    e.Handled = true;
                    break;
                case Key.A:
                    // Only Ctrl+A with no other modifier is handled; Ctrl+Shift+A still routes on
                    // through WPF.
                    if (Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        e.Handled = true;
                    }
                    break;
            }
        }

        /// <summary>
        /// Builds CEF modifier flags from the keyboard state, starting from None. Shift, Control
        /// and Alt each set their own flag, and the Windows key and any other modifier are not
        /// passed on.
        /// </summary>
        protected CefEventFlags GetModifiers(KeyEventArgs e)
        {

            CefEventFlags cefEventFlags = new CefEventFlags();

            if (e.KeyboardDevice.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                cefEventFlags |= CefEventFlags.ShiftDown;
            }
            if (e.KeyboardDevice.Modifiers.HasFlag(ModifierKeys.Control))
            {
                cefEventFlags |= CefEventFlags.ControlDown;
            }
            if (e.KeyboardDevice.Modifiers.HasFlag(ModifierKeys.Alt))
            {
                cefEventFlags |= CefEventFlags.AltDown;
            }
            return cefEventFlags;
        }
        #endregion


        #region commands

        /// <summary>
        /// Refreshes the commands.
        /// </summary>
        private void RefreshCommands()
        {
            // Called on every loading-state change, when CanGoBack, CanGoForward and IsLoading may
            // differ. Reading each command property here also creates the command on first use.
            HomeCommand.RaiseCanExecuteChanged();
            ForwardCommand.RaiseCanExecuteChanged();
            RefreshCommand.RaiseCanExecuteChanged();
            RefreshStopCommand.RaiseCanExecuteChanged();
            StopCommand.RaiseCanExecuteChanged();
            BackwardCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Resubscribes the window key and text handlers. Removing them first means repeated calls
        /// with true never subscribe twice, and false leaves them off. With no host window nothing
        /// changes, and a later Unloaded still removes them.
        /// </summary>
        public void SetKeyboardSupport(bool enabled)
        {
            var window = Window.GetWindow(this);

            if (window == null)
            {
                return;
            }

            window.PreviewKeyDown -= new KeyEventHandler(Window_PreviewKeyDown);
            window.PreviewKeyUp -= new KeyEventHandler(Window_PreviewKeyUp);
            window.PreviewTextInput -= new TextCompositionEventHandler(Window_PreviewTextInput);

            if (!enabled)
            {
                return;
            }

            window.PreviewKeyDown += new KeyEventHandler(Window_PreviewKeyDown);
            window.PreviewKeyUp += new KeyEventHandler(Window_PreviewKeyUp);
            window.PreviewTextInput += new TextCompositionEventHandler(Window_PreviewTextInput);
        }

        #region home
        /// <summary>
        /// The home command
        /// </summary>
        private RelayCommand _HomeCommand;
        /// <summary>
        /// Gets the home command.
        /// </summary>
        /// <value>The home command.</value>
        public RelayCommand HomeCommand
        {
            get
            {
                if (_HomeCommand == null)
                {
                    // Created lazily. CanExecute requires a browser element whose WPF
                    // IsInitialized is set; after that, Home is always executable.
                    _HomeCommand = new RelayCommand(OnHome, (obj) =>
                    {
                        if (webBrowser == null || !webBrowser.IsInitialized)
                        {
                            return false;
                        }
                        return true;
                    });
                }

                return _HomeCommand;
            }
        }

        /// <summary>
        /// Handles the triggering of the specified <see cref="HomeCommand"/>.
        /// </summary>
        /// <param name="obj">The object.</param>
        protected void OnHome(object obj)
        {
            if (webBrowser == null)
            {
                return;
            }

            // Navigates to the current Home value; the new address then flows back into Address
            // through the binding.
            webBrowser.Load(Home);
        }
        #endregion


        #region forward
        /// <summary>
        /// The forward command
        /// </summary>
        private RelayCommand _ForwardCommand;
        /// <summary>
        /// Gets the forward command.
        /// </summary>
        /// <value>The forward command.</value>
        public RelayCommand ForwardCommand
        {
            get
            {
                if (_ForwardCommand == null)
                {
                    _ForwardCommand = new RelayCommand(OnForward, (obj) =>
                    {
                        if (webBrowser == null || !webBrowser.IsInitialized)
                        {
                            return false;
                        }
                        // Enabled only while the browser reports forward history; RefreshCommands
                        // re-evaluates this after each loading change.
                        return webBrowser.CanGoForward;
                    });
                }

                return _ForwardCommand;
            }
        }
        /// <summary>
        /// Handles the triggering of the specified <see cref="ForwardCommand"/>.
        /// </summary>
        /// <param name="obj">The object.</param>
        protected void OnForward(object obj)
        {
            if (webBrowser == null)
            {
                return;
            }

            webBrowser.Forward();
        }
        #endregion


        #region backward
        /// <summary>
        /// The backward command
        /// </summary>
        private RelayCommand _BackwardCommand;
        /// <summary>
        /// Gets the backward command.
        /// </summary>
        /// <value>The backward command.</value>
        public RelayCommand BackwardCommand
        {
            get
            {
                if (_BackwardCommand == null)
                {
                    _BackwardCommand = new RelayCommand(OnBackward, (obj) =>
                    {
                        if (webBrowser == null || !webBrowser.IsInitialized)
                        {
                            return false;
                        }
                        // Same rule as forward, using the browser's back history.
                        return webBrowser.CanGoBack;
                    });
                }

                return _BackwardCommand;
            }
        }
        /// <summary>
        /// Handles the triggering of the specified <see cref="BackwardCommand"/>.
        /// </summary>
        /// <param name="obj">The object.</param>
        protected void OnBackward(object obj)
        {
            if (webBrowser == null)
            {
                return;
            }

            webBrowser.Back();
        }
        #endregion


        #region refresh
        /// <summary>
        /// The refresh command
        /// </summary>
        private RelayCommand _RefreshCommand;
        /// <summary>
        /// Gets the refresh command.
        /// </summary>
        /// <value>The refresh command.</value>
        public RelayCommand RefreshCommand
        {
            get
            {
                if (_RefreshCommand == null)
                {
                    _RefreshCommand = new RelayCommand(OnRefresh, (obj) =>
                    {
                        if (webBrowser == null || !webBrowser.IsInitialized)
                        {
                            return false;
                        }
                        return true;
                    });
                }

                return _RefreshCommand;
            }
        }
        /// <summary>
        /// Handles the triggering of the specified <see cref="RefreshCommand"/>.
        /// </summary>
        /// <param name="obj">The object.</param>
        protected void OnRefresh(object obj)
        {
            if (webBrowser == null || !webBrowser.IsInitialized)
            {
                return;
            }

            webBrowser.Reload();
        }
        #endregion


        #region stop
        /// <summary>
        /// The stop command
        /// </summary>
        private RelayCommand _StopCommand;
        /// <summary>
        /// Gets the stop command.
        /// </summary>
        /// <value>The stop command.</value>
        public RelayCommand StopCommand
        {
            get
            {
                if (_StopCommand == null)
                {
                    _StopCommand = new RelayCommand(OnStop, (obj) =>
                    {
                        if (webBrowser == null || !webBrowser.IsInitialized)
                        {
                            return false;
                        }
                        // Stop is enabled only while this control's IsLoading, the value last
                        // copied from LoadingStateChanged, is true.
                        return IsLoading;
                    });
                }

                return _StopCommand;
            }
        }
        /// <summary>
        /// Handles the triggering of the specified <see cref="StopCommand"/>.
        /// </summary>
        /// <param name="obj">The object.</param>
        protected void OnStop(object obj)
        {
            if (webBrowser == null || !webBrowser.IsInitialized)
            {
                return;
            }

            webBrowser.Stop();
        }
        #endregion


        #region refreshStop
        /// <summary>
        /// The refreh stop command
        /// </summary>
        private RelayCommand _RefreshStopCommand;
        /// <summary>
        /// Gets the refresh stop command.
        /// </summary>
        /// <value>The refresh stop command.</value>
        public RelayCommand RefreshStopCommand
        {
            get
            {
                if (_RefreshStopCommand == null)
                {
                    _RefreshStopCommand = new RelayCommand(OnRefreshStop, (obj) =>
                    {
                        if (webBrowser == null || !webBrowser.IsInitialized)
                        {
                            return false;
                        }
                        // Always executable once the browser element exists, because the action
                        // switches between reload and stop.
                        return true;
                    });
                }

                return _RefreshStopCommand;
            }
        }
        /// <summary>
        /// Handles the triggering of the specified <see cref="RefreshStopCommand"/>.
        /// </summary>
        /// <param name="obj">The object.</param>
        protected void OnRefreshStop(object obj)
        {
            if (webBrowser == null || !webBrowser.IsInitialized)
            {
                return;
            }

            // Toggles on the browser's own IsLoading: an idle page is reloaded and a loading one
            // is stopped. Pressed mid-load it stops; pressed again it reloads.
            if (!webBrowser.IsLoading)
            {
                webBrowser.Reload();
                return;
            }
            webBrowser.Stop();
        }
        #endregion

        #endregion

    }
}
