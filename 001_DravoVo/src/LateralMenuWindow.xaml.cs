/*
 * Runs a slim edge-docked tool window holding a vertical button panel, collapsed to a 54-high open
 * button or expanded to the full list. The IsClose dependency property drives the state, and its
 * change callback animates the panel's height, fade and vertical offset. While collapsed, a left
 * press starts a global MouseHook whose move events drag the panel vertically. The hook stays
 * alive after release, so once the panel is opened, a press outside mainGrid collapses it.
 * Messenger actions and property-change handlers reposition, hide or collapse the window, and a
 * one-second timer keeps it topmost unless the whiteboard is active.
 */
using Artefact.Animation;
using DravoVo.Utils;
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace DravoVo
{
    /// <summary>
    /// Interaction logic for LateralMenuWindow.xaml
    /// </summary>
    public partial class LateralMenuWindow : BaseWindow
    {
        /// <summary>
        /// Global mouse hook created on a left press in the collapsed state; at most one exists,
        /// because DisposeMouseHook runs before each new one is made.
        /// </summary>
        private MouseHook mouseHook;
        /// <summary>
        /// True from a collapsed-state left press until the button is released, whether the window
        /// or the hook's move handler sees the release.
        /// </summary>
        private bool isDrag;
        /// <summary>
        /// Panel Y offset saved when the panel opens and restored when it collapses again, subject
        /// to the edge clamp.
        /// </summary>
        private double lastOpenOffsetY;
        /// <summary>
        /// Last cursor position in window coordinates; each drag step measures from it and then
        /// moves it to the current point, so offsets add up step by step.
        /// </summary>
        private Point startDragWindowPosition;
        private double startDragY;
        /// <summary>
        /// Ticks once a second to run EnsureTop, and runs only while mainGrid is visible.
        /// </summary>
        private DispatcherTimer topMostTimer;
        /// <summary>
        /// Defaults to true (collapsed); each change of value runs OnIsCloseChanged, which starts
        /// the open or close animation.
        /// </summary>
        public static readonly DependencyProperty IsCloseProperty = DependencyProperty.Register("IsClose", typeof(bool), typeof(LateralMenuWindow), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender, OnIsCloseChanged));

        /// <summary>
        /// Gets or sets the is close.
        /// </summary>
        public bool IsClose
        {
            get { return (bool)GetValue(IsCloseProperty); }
            set { SetValue(IsCloseProperty, value); }
        }

        /// <summary>
        /// Called when [is close changed].
        /// </summary>
        /// <param name="d">The dependency object</param>
        /// <param name="e">The <see cref="DependencyPropertyChangedEventArgs"/> instance containing the event data</param>
        private static void OnIsCloseChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as LateralMenuWindow).OnIsCloseChanged((bool)e.NewValue);
        }

        /// <summary>
        /// Called when [is close changed].
        /// </summary>
        /// <param name="value">if set to <c>true</c> [value]</param>
        private void OnIsCloseChanged(bool value)
        {
            // Any exception from the layout or animation calls is swallowed, leaving the panel in
            // whatever state it had reached.
            try
            {
                if (isClosing)
                    return;

                // Open popup menus are closed first so none stays anchored to buttons that are
                // about to move or fade.
                CloseAllMenu();

                var originalOffsetY = borderBackgroud.GetNormalizedTransform<TranslateTransform>().Y;
                var content = buttonsListCnt.Child as FrameworkElement;
                // When collapsing, the list starts at its content's full height and shrinks to 54;
                // when expanding, it goes the other way.
                double listCntHeight = value ? content.ActualHeight : 54;
                double listFinalHeight = value ? 54 : content.ActualHeight;

                // Collapsing returns to the offset saved at the last open; expanding keeps the
                // current offset.
                double finalOffsetY = value ? lastOpenOffsetY : originalOffsetY;
                var marginWindow = 5;
                // Offsets are measured from the window's vertical centre. If the panel's final
                // bottom edge would come within 5 of the window's bottom, the target is pulled up.
                // E.g. ActualHeight 1000, final height 400, current offset 350: 350+200-500 = 50 >
                // -5, so the target becomes -5-200+500 = 295. Both tests use the current offset,
                // not the restored one.
                if (originalOffsetY + listFinalHeight / 2 - ActualHeight / 2 > -marginWindow)
                    finalOffsetY = -marginWindow - listFinalHeight / 2 + ActualHeight / 2;
                // Mirror clamp for the top edge: the target becomes the offset that leaves 5
                // between the panel's top and the window's top.
                if (originalOffsetY - listFinalHeight / 2 + ActualHeight / 2 < marginWindow)
                    finalOffsetY = marginWindow + listFinalHeight / 2 - ActualHeight / 2;

                // Read before the offset animation starts, so it stores where the user left the
                // collapsed panel.
                if (!value)
                {
                    lastOpenOffsetY = borderBackgroud.GetNormalizedTransform<TranslateTransform>().Y;
                }

                // Cross-fade: the list and the open button swap visibility, and the one
                // disappearing fades faster (0.3 versus 0.5 seconds).
                if (value)
                {
                    buttonsListCnt.AutoAlphaTo(0, 0.3, AnimationTransitions.SineEaseOut);
                    buttonOpen.AutoAlphaTo(1, 0.5, AnimationTransitions.SineEaseOut);
                }
                else
                {
                    buttonsListCnt.AutoAlphaTo(1, 0.5, AnimationTransitions.SineEaseOut);
                    buttonOpen.AutoAlphaTo(0, 0.3, AnimationTransitions.SineEaseOut);
                }

                // Sets an explicit start height so the height animation runs from a known value
                // rather than from the auto-sized layout.
                buttonsListCnt.Height = listCntHeight;
                buttonsListCnt.HeightTo(listFinalHeight, 0.5, AnimationTransitions.SineEaseOut);

                // Horizontal offset stays 0; only vertical movement is animated, over the same 0.5
                // seconds as the height.
                borderBackgroud.OffsetTo(0, finalOffsetY, 0.5, AnimationTransitions.SineEaseOut);
            }
            catch
            {
            }
        }
        // MyWindow, mainGrid, borderBackgroud, buttonOpen, buttonsListCnt, menuColors and
        // menuEditing are the elements that LateralMenuWindow.xaml names.

        /// <summary>
        /// Initializes a new instance of the <see cref="LateralMenuWindow"/> class.
        /// </summary>
        public LateralMenuWindow()
            : base(true)
        {
            InitializeComponent();
            // The title combines the owner customization's app name with the localized
            // LateralMenuTitle string.
            Title = String.Format("{0} - {1}", ((OwnerCustomizations)App.Current.OwnerCustomizations).AppName, LanguageDictionary.Default.GetValue("LateralMenuTitle"));
            // Normalizes the transform group once here, so the later
            // GetNormalizedTransform<TranslateTransform> calls work on the normalized group.
            borderBackgroud.NormalizeTransformGroup();
        }

        /// <summary>
        /// Handles the <see cref="E:Loaded" /> event.
        /// </summary>
        protected override void OnLoaded()
        {
            base.OnLoaded();

            // Docks to the right edge only for RightMenu; any other DesktopMenuType docks left.
            SetPosition(ApplicationManager.Default.DesktopMenuType == DesktopMenuType.RightMenu);

            // Adding WS_EX_TOOLWINDOW to the existing extended style keeps the window out of the
            // taskbar and the Alt+Tab list.
            const uint WS_EX_TOOLWINDOW = 0x80;
            var wl = SystemUtils.GetWindowLong(Handle, SystemUtils.GWL_EXSTYLE);
            SystemUtils.SetWindowLong(Handle, SystemUtils.GWL_EXSTYLE, wl | WS_EX_TOOLWINDOW);

            IsClose = true;
            ActivateApplicationCommands();
            // OnUnloaded removes these subscriptions with equal delegates (same target and
            // method), which detach the ones added here.
            App.Current.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(Application_PropertyChanged);
            ApplicationManager.Default.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(ApplicationManager_PropertyChanged);

            // The timer must exist before ResetGridVisibility runs, because that method starts or
            // stops it.
            topMostTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(1000) };
            topMostTimer.Tick += (sx, ex) => EnsureTop();

            ResetGridVisibility();
        }

        /// <summary>
        /// Sets the position.
        /// </summary>
        /// <param name="isRight">if set to <c>true</c> [is right].</param>
        private void SetPosition(bool isRight = false)
        {
            var screenBounds = ApplicationManager.Default.ScreenBounds;
            // Despite its name, windowLeft is the window width in pixels: 100 divided by
            // FactorDPI, e.g. 80 at a factor of 1.25.
            int windowLeft = (int)(100 / FactorDPI);
            // The window spans the full height of ScreenBounds, starting at its top.
            int windowHeight = screenBounds.Height;
            int swpFlags = 0x0614; // SWP_NOZORDER | SWP_NOACTIVATE | SWP_NOOWNERZORDER | SWP_NOSENDCHANGING
            int windowTop = screenBounds.Top;
            if (isRight)
            {
                // Right-docked: the left edge sits one window width in from the screen's right
                // edge.
                int windowX = screenBounds.Right - windowLeft;

                borderBackgroud.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                // The -1 margin pushes the panel one unit past the screen edge, and only the
                // corners facing the screen interior are rounded.
                borderBackgroud.Margin = new Thickness(0, 0, -1, 0);
                borderBackgroud.CornerRadius = new CornerRadius(6, 0, 0, 6);

                // With SWP_NOZORDER set, the insert-after handle 0 is ignored and only position
                // and size change.
                SystemUtils.SetWindowPos(Handle, 0, windowX, windowTop, windowLeft, windowHeight, swpFlags);
            }
            else
            {
                int windowX = screenBounds.Left;

                borderBackgroud.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                // Mirror of the right-docked layout: overhang and square corners on the left edge.
                borderBackgroud.Margin = new Thickness(-1, 0, 0, 0);
                borderBackgroud.CornerRadius = new CornerRadius(0, 6, 6, 0);

                SystemUtils.SetWindowPos(Handle, 0, windowX, windowTop, windowLeft, windowHeight, swpFlags);
            }
        }

        /// <summary>
        /// Handles the <see cref="E:Initialized" /> event.
        /// </summary>
        protected override void OnInitialized()
        {
            // Leaves the window without an owner window, so it is not minimized or closed along
            // with one.
            Owner = null;
        }

        /// <summary>
        /// Undoes OnLoaded: stops the topmost timer, drops both property-change subscriptions and
        /// tears down the mouse hook before the base unload.
        /// </summary>
        protected override void OnUnloaded()
        {
            if (this.topMostTimer != null)
                this.topMostTimer.Stop();
            topMostTimer = null;
            App.Current.PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(Application_PropertyChanged);
            ApplicationManager.Default.PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(ApplicationManager_PropertyChanged);
            DisposeMouseHook();
            base.OnUnloaded();
        }

        private void DisposeMouseHook()
        {
            if (this.mouseHook != null)
            {
                // Handlers are detached before Dispose, and the field is cleared afterwards so
                // later null checks see no hook.
                this.mouseHook.MouseDown -= HookMouseDownEvent;
                this.mouseHook.MouseMove -= HookMouseMoveEvent;
                this.mouseHook.Dispose();
            }
            this.mouseHook = null;
        }

        /// <summary>
        /// A drag can start only in the collapsed state; a press while open is handled by the
        /// hook's mouse-down handler instead.
        /// </summary>
        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonDown(e);

            if (!IsClose)
                return;

            // Any earlier hook is disposed first so only one hook is ever registered.
            DisposeMouseHook();
            // Stores the press point in window coordinates; HookMouseMoveEvent converts it to
            // screen coordinates to compare with hook points.
            startDragWindowPosition = e.GetPosition(this);
            startDragY = borderBackgroud.GetNormalizedTransform<TranslateTransform>().Y;
            isDrag = true;

            mouseHook = new MouseHook();
            mouseHook.MouseDown += HookMouseDownEvent;
            mouseHook.MouseMove += HookMouseMoveEvent;
            mouseHook.Start();
        }

        /// <summary>
        /// Ends the drag but keeps the hook and its MouseDown handler alive: after ButtonOpen_Click
        /// opens the panel, that handler collapses it on the next press outside mainGrid.
        /// </summary>
        protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonUp(e);

            isDrag = false;

            if (mouseHook != null)
            {
                mouseHook.MouseMove -= HookMouseMoveEvent;
            }
            this.ReleaseMouseCapture();
        }

        /// <summary>
        /// Registers Messenger actions; each one marshals to the dispatcher at Send priority before
        /// touching the window.
        /// </summary>
        private void ActivateApplicationCommands()
        {
            // Repositions only when the desktop menu is available and the new type is LeftMenu or
            // RightMenu; this action is queued with InvokeAsync, while the others block in Invoke.
            Messenger.Default.RegisterAction(this, "AppDesktopMenuTypeChanged", new Action<DesktopMenuType>((value) => { Application.Current.Dispatcher.InvokeAsync(new Action(() => { if (App.Current.IsDesktopMenuAvailable) { if (value == DesktopMenuType.LeftMenu || value == DesktopMenuType.RightMenu) SetPosition(value == DesktopMenuType.RightMenu); } }), DispatcherPriority.Send); }));
            // The window is hidden while a screen capture runs and shown again when it ends.
            Messenger.Default.RegisterAction(this, "AppScreencaptureStarted", new Action(() => { Dispatcher.Invoke(new Action(() => { this.TryHide(); }), DispatcherPriority.Send); }));
            Messenger.Default.RegisterAction(this, "AppScreencaptureEnded", new Action(() => { Dispatcher.Invoke(new Action(() => { this.TryShow(); }), DispatcherPriority.Send); }));
            Messenger.Default.RegisterAction(this, "AppMenuHide", new Action(() => { Dispatcher.Invoke(new Action(() => { this.TryHide(); }), DispatcherPriority.Send); }));
            Messenger.Default.RegisterAction(this, "AppMenuShow", new Action(() => { Dispatcher.Invoke(new Action(() => { this.TryShow(); }), DispatcherPriority.Send); }));
            // Any other window opening collapses an open panel; a message about this window itself
            // is ignored.
            Messenger.Default.RegisterAction(this, "AppWindowOpened", new Action<Window>((window) => { Dispatcher.Invoke(new Action(() => { if (window != this && !IsClose) IsClose = true; }), DispatcherPriority.Send); }));
        }

        private void Application_PropertyChanged(object s, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsWhiteboardActive") { ResetGridVisibility(); }
        }

        /// <summary>
        /// Hides mainGrid while the whiteboard is active and pauses the topmost timer with it; both
        /// resume when the whiteboard ends.
        /// </summary>
        private void ResetGridVisibility()
        {
            bool visible = !App.Current.IsWhiteboardActive;
            mainGrid.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (visible)
                topMostTimer.Start();
            else
                topMostTimer.Stop();
        }

        private void ApplicationManager_PropertyChanged(object s, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A change in screen bounds re-docks on the side given by the current DesktopMenuType.
            if (e.PropertyName == "ScreenBounds") SetPosition(ApplicationManager.Default.DesktopMenuType == DesktopMenuType.RightMenu);
        }

        /// <summary>
        /// Global mouse-down: ignored while collapsed. While open, a press with the cursor outside
        /// mainGrid collapses the panel and tears down the hook and capture; presses inside leave
        /// the hook running.
        /// </summary>
        private void HookMouseDownEvent(object sender, HookMouseEvent e)
        {
            try
            {
                if (IsClose)
                    return;

                if (!ControlExtensions.IsPointOverElement(mainGrid, SystemUtils.GetCursorPos(mainGrid)))
                {
                    IsClose = true;
                    DisposeMouseHook();
                    this.ReleaseMouseCapture();
                }
            }
            catch
            {

            }
        }

        private void HookMouseMoveEvent(object sender, HookMouseEvent e)
        {
            try
            {
                // If the window is closing, a move event collapses the panel and releases the hook
                // instead of dragging.
                if (isClosing)
                {
                    IsClose = true;
                    DisposeMouseHook();
                    this.ReleaseMouseCapture();
                }
                else if (this.isDrag)
                {

                    // The button can be released where the window never sees the up event, so the
                    // else branch ends the drag once the hook reports the button is no longer
                    // down.
                    if (Mouse.LeftButton == MouseButtonState.Pressed)
                    {
                        var cmp = PointToScreen(startDragWindowPosition);
                        // Dead zone before capture: until the cursor moves 8 or more pixels on
                        // some axis from the press point, nothing moves, so a plain click on the
                        // open button is not a drag. Once the mouse is captured, every move is
                        // applied.
                        if (!this.IsMouseCaptured && Math.Abs(cmp.X - e.Point.X) < 8 && Math.Abs(cmp.Y - e.Point.Y) < 8)
                            return;

                        if (!this.IsMouseCaptured)
                        {
                            this.CaptureMouse();
                        }

                        var transform = borderBackgroud.GetNormalizedTransform<TranslateTransform>();
                        // Screen-pixel delta since the last step, scaled by FactorDPI.
                        var offsetY = (e.Point.Y - cmp.Y) * FactorDPI;
                        // Clamps Y to ±(mainGrid height/2 − panel width/2 − 5). E.g. grid 1000 and
                        // panel width 54 give a limit of 500−27−5 = 468, so Y stays in [−468,
                        // 468].
                        transform.Y = Math.Min(Math.Max(transform.Y + offsetY, -mainGrid.ActualHeight / 2 + borderBackgroud.ActualWidth / 2 + 5), mainGrid.ActualHeight / 2 - borderBackgroud.ActualWidth / 2 - 5);
                        // Rebases the reference point so the next step applies only the new
                        // movement.
                        startDragWindowPosition = this.PointFromScreen(e.Point);
                    }
                    else
                    {
                        isDrag = false;
                        if (mouseHook != null)
                            mouseHook.MouseMove -= HookMouseMoveEvent;
                        this.ReleaseMouseCapture();
                    }
                }

            }
            catch
            {

            }
        }

        private void ButtonOpen_Click(object sender, RoutedEventArgs e)
        {
            // Opening runs OnIsCloseChanged with false, which saves the current offset and expands
            // the list.
            IsClose = false;
        }

        /// <summary>
        /// Same pattern as ButtonCursor_Click: the button is disabled for a 500 ms wait, then it
        /// either applies its Tag or opens a submenu beside itself.
        /// </summary>
        private async void ButtonColors_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            try
            {
                button.IsHitTestVisible = false;
                await System.Threading.Tasks.Task.Delay(500);

                // If the window started closing during the wait, nothing more is done.
                if (isClosing)
                    return;

                CloseAllMenu();

                // A Tag marks a colour choice; a button without one opens the colour popup menu.
                if (button.Tag != null)
                {
                    // The Tag converts to an integer with 0 as default; picking a colour while no
                    // tool or the eraser is active switches to the pen.
                    ApplicationManager.Default.ColorIndex = button.Tag.ToInteger(0);
                    if (ApplicationManager.Default.DrawingMode == DrawingMode.None || ApplicationManager.Default.DrawingMode == DrawingMode.Eraser)
                        ApplicationManager.Default.DrawingMode = DrawingMode.Pen;
                    button.IsHitTestVisible = true;
                    IsClose = true;
                }
                else
                {
                    var rectExt = button.GetBounds(mainGrid);
                    // The popup opens on the side facing the screen interior, vertically centred
                    // on the button within mainGrid: x 0 with LeftMiddle when right-docked, x 46
                    // with RightMiddle when left-docked.
                    if (borderBackgroud.HorizontalAlignment != HorizontalAlignment.Left)
                        menuColors.ShowAtPoint(new System.Windows.Point(0, rectExt.Top + rectExt.Height / 2), PopupPosition.LeftMiddle, 0);
                    else
                        menuColors.ShowAtPoint(new System.Windows.Point(46, rectExt.Top + rectExt.Height / 2), PopupPosition.RightMiddle, 0);

                    // Declared as null first so the lambda can refer to itself: the first time the
                    // popup becomes invisible, it removes itself and re-enables the button.
                    DependencyPropertyChangedEventHandler visibilityChanged = null;
                    visibilityChanged = (sx, ex) => { if (!menuColors.IsVisible) { menuColors.IsVisibleChanged -= visibilityChanged; button.IsHitTestVisible = true; } };
                    menuColors.IsVisibleChanged += visibilityChanged;
                }
            }
            catch
            {
                // A failure re-enables the button so it does not stay unclickable.
                button.IsHitTestVisible = true;
            }
        }

        private async void ButtonCursor_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            try
            {
                button.IsHitTestVisible = false;
                await System.Threading.Tasks.Task.Delay(500);

                if (isClosing)
                    return;

                CloseAllMenu();

                if (button.Tag != null)
                {
                    var value = button.Tag.ToInteger(0);
                    // Negative tag values are raised to 0 before conversion to DrawingMode, with
                    // None passed as the fallback.
                    ApplicationManager.Default.DrawingMode = Converter.ToEnum<DrawingMode>(Math.Max(0, value), DrawingMode.None);
                    button.IsHitTestVisible = true;
                    IsClose = true;
                }
                else
                {
                    var rectExt = button.GetBounds(mainGrid);
                    if (borderBackgroud.HorizontalAlignment != HorizontalAlignment.Left)
                        menuEditing.ShowAtPoint(new System.Windows.Point(0, rectExt.Top + rectExt.Height / 2), PopupPosition.LeftMiddle, 0);
                    else
                        menuEditing.ShowAtPoint(new System.Windows.Point(46, rectExt.Top + rectExt.Height / 2), PopupPosition.RightMiddle, 0);

                    DependencyPropertyChangedEventHandler visibilityChanged = null;
                    // Same self-removing handler as the colour menu, here re-enabling the button
                    // once menuEditing hides.
                    visibilityChanged = (sx, ex) => { if (!menuEditing.IsVisible) { menuEditing.IsVisibleChanged -= visibilityChanged; button.IsHitTestVisible = true; } };
                    menuEditing.IsVisibleChanged += visibilityChanged;
                }
            }
            catch
            {
                button.IsHitTestVisible = true;
            }
        }

        /// <summary>
        /// Closes all menu.
        /// </summary>
        private void CloseAllMenu()
        {
            // Searches every PopupMenu descendant of the window and closes only the visible ones;
            // a null result is tolerated.
            var items = this.FindRecursiveChilds<PopupMenu>();
            if (items != null)
                items.ForEach(p => { if (p.IsVisible) p.Close();  });
        }

        /// <summary>
        /// Runs from the timer every second. When the foreground window is another topmost window,
        /// this window is reinserted at the top of the topmost band without moving, resizing or
        /// activating it. This is skipped if that window's process name appears in
        /// LayerWindow.AlwaysOnTopApplications, compared case-insensitively.
        /// </summary>
        private void EnsureTop()
        {
            const uint WS_EX_TOPMOST = 0x8;
            const int HWND_TOPMOST = -1;
            const int SWP_NOSIZE = 0x1;
            const int SWP_NOMOVE = 0x2;
            const int SWP_NOACTIVATE = 0x10;

            // Failures, such as a process that exits before its name is read, are ignored until
            // the next tick.
            try
            {
                var hWnd = SystemUtils.GetForegroundWindow();
                // Nothing is done without a foreground window, or when this window is itself in
                // front.
                if (hWnd == IntPtr.Zero || hWnd == this.Handle)
                    return;

                if ((SystemUtils.GetWindowLong(hWnd, SystemUtils.GWL_EXSTYLE) & WS_EX_TOPMOST) != 0)
                {
                    var process = System.Diagnostics.Process.GetProcessById((int)SystemUtils.GetWindowThreadProcessId(hWnd));
                    if (!System.Linq.Enumerable.Contains(LayerWindow.AlwaysOnTopApplications, process.ProcessName, StringComparer.OrdinalIgnoreCase))
                    {
                        SystemUtils.SetWindowPos(this.Handle, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
                    }
                }
            }
            catch
            {
            }
        }
    }
}
