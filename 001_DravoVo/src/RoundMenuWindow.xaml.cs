/*
 * Runs a small always-on-top radial menu window that starts as a 54 by 54 collapsed button,
 * expands to its full size when opened, and collapses again on an outside click, on an
 * "AppWindowOpened" message or while closing. Menu items are added and removed at run time by the
 * Reset* methods, which are re-run from property-change events on ApplicationManager,
 * ServerMeetingManager, ClientMeetingManager, App and LicenseTerms. A global MouseHook created on
 * each left press drives both dragging and outside-click detection. A one-second DispatcherTimer
 * keeps the window above other topmost foreground windows while the menu grid is visible. OnLoaded
 * subscribes to all of these sources and OnUnloaded removes them.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Artefact.Animation;
using DravoVo.License;
using DravoVo.Utils;


namespace DravoVo
{
    public partial class RoundMenuWindow : BaseWindow
    {
        /// <summary>
        /// Global hook made fresh on each left press inside the window; its MouseDown collapses the
        /// menu on outside clicks and its MouseMove moves the window while dragging. It is set back
        /// to null by DisposeMouseHook.
        /// </summary>
        private MouseHook mouseHook;
        /// <summary>
        /// True from a left press until the release, or until a hook move event finds the left
        /// button no longer pressed.
        /// </summary>
        private bool isDrag;
        /// <summary>
        /// Press point relative to the window, kept as the offset between the cursor and the
        /// window's top-left corner during a drag.
        /// </summary>
        private Point startDragWindowPosition;
        /// <summary>
        /// Created in OnLoaded before ResetGridVisibility runs, because that method starts it;
        /// stopped and nulled in OnUnloaded.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer topMostTimer;
        /// <summary>
        /// Default is false, which means expanded, so the first assignment of true in OnLoaded
        /// raises the change callback and runs the collapse animation. true shrinks mainGrid to 54
        /// by 54 and false restores it to the window's Width and Height.
        /// </summary>
        public static readonly DependencyProperty IsCloseProperty =
            DependencyProperty.Register(
                "IsClose",
                typeof(bool),
                typeof(RoundMenuWindow),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender, OnIsCloseChanged));


        public bool IsClose
        {
            get { return (bool)GetValue(IsCloseProperty); }
            set { SetValue(IsCloseProperty, value); }
        }


        /// <summary>
        /// WPF calls this static callback only when the value actually changes; it passes the new
        /// value on to the instance handler.
        /// </summary>
        private static void OnIsCloseChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((RoundMenuWindow)d).OnIsCloseChanged((bool)e.NewValue);
        }

        /// <summary>
        /// Animates between the collapsed and expanded sizes and moves the window so the content of
        /// the target size stays on the current screen. Any exception is swallowed, so a failed
        /// animation leaves the state as it was.
        /// </summary>
        private void OnIsCloseChanged(bool value)
        {
            try
            {
                // isClosing is checked so that no animation or window move starts once it is set.
                if (!isClosing)
                {
                    // Disabling hit testing blocks clicks during the 0.3 s animation, and it also
                    // makes IsScreenPointOver return false until OnComplete turns it back on.
                    this.IsHitTestVisible = false;
                    this.ReleaseMouseCapture();

                    // Open editing or color submenus are closed before either a collapse or an
                    // expand.
                    CloseAllSubMenu();

                    // Collapsing targets a fixed 54 by 54; expanding targets the window's own
                    // Width and Height, so that the expanded mainGrid fills the window.
                    Size size = value ? new Size(54, 54) : new Size(Width, Height);

                    Point endPoint = new Point(Left, Top);
                    // Clamps the current Left/Top against the target size, so that after a
                    // collapse near an edge the expanded content is pulled back inside the screen.
                    endPoint = ToLimitedPointForSize(endPoint, size);
                    // Eases mainGrid's Width and Height to the target over 0.3 seconds. Only the
                    // grid is animated, and the window itself is repositioned once, when the
                    // animation begins.
                    ArtefactAnimator.AddEase(mainGrid, new object[] { WidthProperty, HeightProperty }, new object[] { size.Width, size.Height }, 0.3, AnimationTransitions.SineEaseOut, 0)
                     .OnBegin((sx, ex) =>
                     {
                         // The flags value passed to SetWindowPos gets 0x10 added only when
                         // collapsing; an expand passes 1541 unchanged.
                         int flags = 1541;

                         if (value)
                         {
                             flags |= 0x10;
                         }

                         // The clamped point is in scaled units, so it is divided by FactorDPI
                         // before being handed to SetWindowPos.
                         SystemUtils.SetWindowPos(this.Handle, 0, (int)(endPoint.X / FactorDPI), (int)(endPoint.Y / FactorDPI), 0, 0, flags);

                     }).OnComplete((sx, ex) =>
                     {
                         // Hit testing is restored on both paths, but only an expand goes on to
                         // request focus.
                         this.IsHitTestVisible = true;

                         if (value)
                         {
                             return;
                         }

                         this.TryFocus();
                     });
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// base(false) is passed to BaseWindow. The microphone item is created only when
        /// VoiceManager reports it is available, and it is appended after the items declared in
        /// XAML.
        /// </summary>
        public RoundMenuWindow()
            : base(false)
        {
            InitializeComponent();

            if (VoiceManager.Default.IsAvailable)
            {
                RadialMenuItem newClickItem = new RadialMenuItem();
                newClickItem.Name = "MicItem";
                newClickItem.Style = TryFindResource("MicrophoneItemStyle") as Style;

                mainMenu.Items.Add(newClickItem);
            }
            // The title is built as "<AppName> - <localized RoundMenuTitle>".
            Title = string.Format("{0} - {1}", App.Current.OwnerCustomizations.AppName, LanguageDictionary.Default.GetValue("RoundMenuTitle"));
        }


        /// <summary>
        /// Places the window, marks it with an extra extended style, collapses it, then wires
        /// messages, events and the topmost timer before building the dynamic items.
        /// </summary>
        protected override void OnLoaded()
        {
            base.OnLoaded();

            System.Drawing.Rectangle screenRect = ApplicationManager.Default.ScreenBounds;

            // Starts 100 units in from the right screen edge and 100 below the top. For example,
            // with Right = 1920, FactorDPI = 1 and Width = 300, x = 1920 - 300 - 100 = 1520.
            double x = screenRect.Right * FactorDPI - Width - 100;
            double y = screenRect.Top * FactorDPI + 100;

            SystemUtils.SetWindowPos(this.Handle, 0, (int)(x / FactorDPI), (int)(y / FactorDPI), 0, 0, 1557);

            uint ws_ex = SystemUtils.GetWindowLong(this.Handle, SystemUtils.GWL_EXSTYLE);
            // ORs 0x80 into the window's existing extended style and keeps every bit it already
            // has.
            SystemUtils.SetWindowLong(this.Handle, SystemUtils.GWL_EXSTYLE, ws_ex | 0x80);

            IsClose = true;

            ActivateApplicationCommands();

            ApplicationManager.Default.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(ApplicationManager_PropertyChanged);

            ServerMeetingManager.Default.PropertyChanged += ServerMeetingManager_PropertyChanged;
            ClientMeetingManager.Default.PropertyChanged += ClientMeetingManager_PropertyChanged;
            App.Current.PropertyChanged += Application_PropertyChanged;
            LicenseTerms.Default.VersionChanged += LicenseTerms_VersionChanged;

            // Background priority lets the Tick run after pending input and rendering work.
            topMostTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background);
            topMostTimer.Interval = TimeSpan.FromMilliseconds(1000);
            topMostTimer.Tick += (sx, ex) =>
            {
                EnsureTop();
            };

            // Each Reset call syncs one group of items with the current state. ResetGridVisibility
            // depends on topMostTimer having been created just above.
            ResetDrawingButtons();
            ResetConnectorButton();
            ResetSolritraShareButton();
            ResetVideoCaptureButton();
            ResetGridVisibility();
            ResetMagoCastButton();
        }


        /// <summary>
        /// Clears Owner so the menu is not tied to any owner window.
        /// </summary>
        protected override void OnInitialized() { Owner = null; }

        /// <summary>
        /// Detaches exactly the handlers added in OnLoaded. Removing a newly built
        /// PropertyChangedEventHandler still works because delegate equality compares the target
        /// and the method.
        /// </summary>
        protected override void OnUnloaded()
        {
            ApplicationManager.Default.PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(ApplicationManager_PropertyChanged);

            App.Current.PropertyChanged -= Application_PropertyChanged;
            ServerMeetingManager.Default.PropertyChanged -= ServerMeetingManager_PropertyChanged;
            ClientMeetingManager.Default.PropertyChanged -= ClientMeetingManager_PropertyChanged;
            LicenseTerms.Default.VersionChanged -= LicenseTerms_VersionChanged;

            topMostTimer?.Stop();
            topMostTimer = null;

            DisposeMouseHook();

            base.OnUnloaded();
        }


        /// <summary>
        /// Unsubscribes both hook events before disposing, so no handler runs on a disposed hook;
        /// calling it when no hook exists does nothing.
        /// </summary>
        private void DisposeMouseHook()
        {
            if (mouseHook != null)
            {
                mouseHook.MouseDown -= HookMouseDownEvent;
                mouseHook.MouseMove -= HookMouseMoveEvent;
                mouseHook.Dispose();
                mouseHook = null;
            }
        }



        /// <summary>
        /// Every press replaces any earlier hook. MouseDown is attached before Start so that
        /// outside clicks are seen from then on, and the drag state is set before MouseMove is
        /// attached.
        /// </summary>
        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonDown(e);

            DisposeMouseHook();
            mouseHook = new MouseHook();
            mouseHook.MouseDown += HookMouseDownEvent;
            mouseHook.Start();

            isDrag = true;
            startDragWindowPosition = e.GetPosition(this);
            mouseHook.MouseMove += HookMouseMoveEvent;
        }


        /// <summary>
        /// Only the move handler is detached on release; the hook stays alive so its MouseDown can
        /// still collapse the menu on a later outside click.
        /// </summary>
        protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            isDrag = false;
            base.OnPreviewMouseLeftButtonUp(e);
            if (mouseHook != null)
            {
                mouseHook.MouseMove -= HookMouseMoveEvent;
            }

            ReleaseMouseCapture();
        }

        /// <summary>
        /// Registers message handlers with this window as the recipient. Each handler runs
        /// synchronously on the window's dispatcher at Send priority, so a message sent from any
        /// thread acts on the UI before Invoke returns.
        /// </summary>
        private void ActivateApplicationCommands()
        {
            Messenger.Default.RegisterAction(this, "AppMenuHide", new Action(() =>
            {
                Dispatcher.Invoke(() =>
                {
                    DravoVo.Utils.ControlExtensions.TryHide(this);
                }, System.Windows.Threading.DispatcherPriority.Send);
            }));

            Messenger.Default.RegisterAction(this, "AppScreencaptureStarted", new Action(() =>
            {
                Dispatcher.Invoke(() =>
                {
                    ControlExtensions.TryHide(this);
                }, System.Windows.Threading.DispatcherPriority.Send);
            }));

            Messenger.Default.RegisterAction(this, "AppScreencaptureEnded", new Action(() =>
            {
                Dispatcher.Invoke(() =>
                {
                    ControlExtensions.TryShow(this);
                }, System.Windows.Threading.DispatcherPriority.Send);
            }));

            Messenger.Default.RegisterAction(this, "AppMenuShow", new Action(() =>
            {
                Dispatcher.Invoke(() =>
                 {
                     ControlExtensions.TryShow(this);
                 }, System.Windows.Threading.DispatcherPriority.Send);
            }));

            // Any window other than this one that announces itself collapses the menu, if the menu
            // is currently expanded.
            Messenger.Default.RegisterAction(this, "AppWindowOpened", new Action<Window>(window =>
            {
                Dispatcher.Invoke(() =>
                {
                    if (window != this && !this.IsClose)
                    {
                        this.IsClose = true;
                    }
                }, System.Windows.Threading.DispatcherPriority.Send);
            }));

            Messenger.Default.RegisterAction(this, "AppIsMagocastAvailableChanged", new Action(() =>
            {
                Dispatcher.Invoke(() =>
                {
                    ResetMagoCastButton();
                }, System.Windows.Threading.DispatcherPriority.Send);
            }));
        }



        /// <summary>
        /// Routes each property name to the single Reset method that depends on it;
        /// EnableDesktopWriting and DrawingMode share ResetDrawingButtons because it reads both.
        /// </summary>
        private void ApplicationManager_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "EnableDesktopWriting":
                case "DrawingMode":
                    ResetDrawingButtons();
                    break;
                case "ShowCreateShareMeetingButton":
                    ResetSolritraShareButton();
                    break;
                case "CurrentMeeting":
                    ResetMagoCastButton();
                    break;
                case "ShowCameraCapture":
                    ResetVideoCaptureButton();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Server and client meeting start or stop, and license version changes, all rebuild the
        /// connector item, whose visibility depends on client state and the version type.
        /// </summary>
        private void ServerMeetingManager_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsStarted")
            {
                ResetConnectorButton();
            }
        }


        private void Application_PropertyChanged(object s, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsWhiteboardActive")
            {
                ResetGridVisibility();
            }
        }

        private void LicenseTerms_VersionChanged(object s, System.EventArgs e)
        {
            ResetConnectorButton();
        }

        private void ClientMeetingManager_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsStarted")
            {
                ResetConnectorButton();
            }
        }

        /// <summary>
        /// Hides the whole menu grid while the whiteboard is active and pauses the topmost timer
        /// with it, so EnsureTop only runs while the menu can be seen.
        /// </summary>
        private void ResetGridVisibility()
        {
            bool showMenu = !App.Current.IsWhiteboardActive ;
            mainGrid.Visibility = showMenu ? Visibility.Visible : Visibility.Collapsed;
            if (showMenu)
            {
                topMostTimer.Start();
            }
            else
            {
                topMostTimer?.Stop();
            }
        }

        /// <summary>
        /// Adds CaptureItem when ShowCameraCapture is true and removes it otherwise. A new item
        /// goes at the current index of "RecItem", which pushes RecItem one place later, or at
        /// position 0 when no item has that name.
        /// </summary>
        private void ResetVideoCaptureButton()
        {
            RadialMenuItem captureMenuItem = mainMenu.FindRecursiveChildByName<RadialMenuItem>("CaptureItem");
            bool showVideoButton = ApplicationManager.Default.ShowCameraCapture;
            if (showVideoButton)
            {
                if (captureMenuItem == null)
                {
                    int index = 0;

                    // Pairs each item with its index so that the position of the first item named
                    // "RecItem" can be read; Select and Where here come from Linq over the Items
                    // collection.
                    var its = mainMenu.Items.Select((itm, i) => new { Item = itm, Index = i }).Where(obj => obj.Item.Name == "RecItem").FirstOrDefault();
                    if (its != null)
                    {
                        index = its.Index;
                    }
                    mainMenu.Items.Insert(index, new RadialMenuItem() { Name = "CaptureItem", Style = TryFindResource("CaptureItemStyle") as Style });
                }
            }
            else
            {
                if (captureMenuItem != null)
                {
                    mainMenu.Items.Remove(captureMenuItem);
                }
            }
        }

        /// <summary>
        /// Resets the drawing buttons based upon the current drawing mode, and whether the user has the native drawing tools enabled.
        /// </summary>
        private void ResetDrawingButtons()
        {
            // Any DrawingMode other than None shows CursorItem, which is appended to the end and
            // selects a drawing mode through DrawButton_Click.
            bool isDrawing = ApplicationManager.Default.DrawingMode != DrawingMode.None;

            RadialMenuItem cursorMenuItem = mainMenu.FindRecursiveChildByName<RadialMenuItem>("CursorItem");

            if (isDrawing)
            {
                if (cursorMenuItem == null)
                {
                    cursorMenuItem = new RadialMenuItem() { Name = "CursorItem", Style = TryFindResource("CursorItemStyle") as Style };
                    cursorMenuItem.Click += new RoutedEventHandler(DrawButton_Click);

                    mainMenu.Items.Add(cursorMenuItem);
                }
            }
            else
            {
                if (cursorMenuItem != null)
                {
                    mainMenu.Items.Remove(cursorMenuItem);
                }
            }


            // EnableDesktopWriting controls three items together. They are inserted at 0, 1 and 2
            // in that order, so when all three are added in one pass they end up as EditItem,
            // ColorItem, RecycleBinItem at the front.
            bool enableNativeTools = ApplicationManager.Default.EnableDesktopWriting;

            RadialMenuItem editMenuItem = mainMenu.FindRecursiveChildByName<RadialMenuItem>("EditItem");
            if (enableNativeTools)
            {
                if (editMenuItem == null)
                {
                    editMenuItem = new RadialMenuItem() { Name = "EditItem", Style = TryFindResource("EditItemStyle") as Style };
                    editMenuItem.Click += new RoutedEventHandler(OpenDrawTools_Click);
                    mainMenu.Items.Insert(0, editMenuItem);
                }
            }
            else
            {
                if (editMenuItem != null)
                {
                    mainMenu.Items.Remove(editMenuItem);
                }
            }

            RadialMenuItem colorMenuItem = mainMenu.FindRecursiveChildByName<RadialMenuItem>("ColorItem");
            if (enableNativeTools)
            {
                if (colorMenuItem == null)
                {
                    colorMenuItem = new RadialMenuItem() { Name = "ColorItem", Style = TryFindResource("ColorItemStyle") as Style };
                    // Closes the editing submenu, waits 500 ms, then opens the color submenu, so
                    // the two submenus are never open together.
                    colorMenuItem.Click += async (sx, ex) =>
                    {
                        editingMenu.IsOpen = false;
                        await System.Threading.Tasks.Task.Delay(500);
                        colorMenu.IsOpen = true;
                    };
                    mainMenu.Items.Insert(1, colorMenuItem);
                }
            }
            else
            {
                if (colorMenuItem != null)
                {
                    mainMenu.Items.Remove(colorMenuItem);
                }
            }

            RadialMenuItem recItem = mainMenu.FindRecursiveChildByName<RadialMenuItem>("RecycleBinItem");
            if (enableNativeTools)
            {
                if (recItem == null)
                {
                    mainMenu.Items.Insert(2, new RadialMenuItem() { Name = "RecycleBinItem", Style = TryFindResource("RecycleBinItemStyle") as Style });
                }
            }
            else
            {
                if (recItem != null)
                {
                    mainMenu.Items.Remove(recItem);
                }
            }
        }

        //ResetConnectorButton()
        //Intent: To display a control which allows the user to invite other users to connect with the application when properly licensed.
        //Inputs: none
        //Outputs: add or remove connector button via UI
        //Dependencies: LicenseTerms, ClientMeetingManager
        private void ResetConnectorButton()
        {
            // Items are found by name with a recursive child search, so a second call with the
            // same state neither adds a duplicate nor removes anything.
            RadialMenuItem connectorMenuItem = mainMenu.FindRecursiveChildByName<RadialMenuItem>("ConnectorItem");

            // Shown only when no client meeting is started, the license version type is not ROOM,
            // and the app is not running as a client; if any one of these fails, the item is
            // removed.
            bool showConnectorButton = !ClientMeetingManager.Default.IsStarted && License.LicenseTerms.Default.VersionType != License.VersionType.ROOM && !App.Current.IsClient;
            if (showConnectorButton)
            {
                if (connectorMenuItem == null)
                {
                    int index = 0;

                    // If Items holds an entry named "ConnectorItem", the new one is inserted at
                    // its index; otherwise it is inserted at 0.
                    var its = mainMenu.Items.Select((itm, i) => new { Item = itm, Index = i }).Where(obj => obj.Item.Name == "ConnectorItem").FirstOrDefault();
                    if (its != null)
                    {
                        index = its.Index;
                    }

                    mainMenu.Items.Insert(index, new RadialMenuItem() { Name = "ConnectorItem", Style = TryFindResource("ConnectorItemStyle") as Style });
                }
            }
            else
            {
                if (connectorMenuItem != null)
                {
                    mainMenu.Items.Remove(connectorMenuItem);
                }
            }
        }

        //ResetSolritraShareButton()
        //Intent: To display the share meeting control when the application manager enables it
        //Inputs: none
        //Outputs: add or remove solritra share button
        //Dependencies: ApplicationManager
        private void ResetSolritraShareButton()
        {
            bool showSolritraShareButton = ApplicationManager.Default.ShowCreateShareMeetingButton;

            RadialMenuItem itemSolritraShare = mainMenu.FindRecursiveChildByName<RadialMenuItem>("SolritraShareItem");

            if (showSolritraShareButton)
            {
                if (itemSolritraShare == null)
                {
                    // Same lookup as for the connector item, written with ?. and ??, so the index
                    // falls back to 0 when no item has the name.
                    int index = mainMenu.Items.Select((itm, i) => new { Item = itm, Index = i }).Where(obj => obj.Item.Name == "SolritraShareItem").FirstOrDefault()?.Index ?? 0;
                    mainMenu.Items.Insert(index, new RadialMenuItem() { Name = "SolritraShareItem", Style = TryFindResource("SolritraShareItemStyle") as Style });
                }
            }
            else
            {
                if (itemSolritraShare != null)
                {
                    mainMenu.Items.Remove(itemSolritraShare);
                }
            }
        }

        //ResetMagoCastButton()
        //Intent: To display the magocast control when the current meeting has it available
        //Inputs: none
        //Outputs: add or remove magocast button
        //Dependencies: ApplicationManager
        private void ResetMagoCastButton()
        {
            // Reads IsMagocastAvailable from the current meeting. It is re-evaluated when
            // CurrentMeeting changes and when the "AppIsMagocastAvailableChanged" message arrives.
            bool showMagoCastButton = ApplicationManager.Default.CurrentMeeting.IsMagocastAvailable;

            RadialMenuItem itemMagoCast = mainMenu.FindRecursiveChildByName<RadialMenuItem>("MagoCastItem");

            if (showMagoCastButton)
            {
                if (itemMagoCast == null)
                {
                    int index = mainMenu.Items.Select((itm, i) => new { Item = itm, Index = i }).Where(obj => obj.Item.Name == "MagoCastItem").FirstOrDefault()?.Index ?? 0;
                    mainMenu.Items.Insert(index, new RadialMenuItem() { Name = "MagoCastItem", Style = TryFindResource("MagoCastItemStyle") as Style });
                }
            }
            else
            {
                if (itemMagoCast != null)
                {
                    mainMenu.Items.Remove(itemMagoCast);
                }
            }
        }

        /// <summary>
        /// Global mouse-down from the hook. When the menu is expanded and the cursor, converted
        /// into borderBackgroud's coordinates, is outside that element, it collapses the menu and
        /// drops the hook until the next press inside the window.
        /// </summary>
        private void HookMouseDownEvent(object sender, HookMouseEvent e)
        {
            try
            {
                if (!this.IsClose)
                {
                    bool isOver = borderBackgroud.IsPointOverElement(SystemUtils.GetCursorPos(borderBackgroud));
                    if (!isOver)
                    {
                        this.IsClose = true;
                        DisposeMouseHook();
                        this.ReleaseMouseCapture();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Moves the window during a drag, and ends the drag if the button was released where the
        /// preview handler did not see it. Once isClosing is set, any move collapses the menu and
        /// drops the hook.
        /// </summary>
        private void HookMouseMoveEvent(object sender, HookMouseEvent e)
        {
            try
            {
                if (!isClosing)
                {
                    if (isDrag)
                    {
                        if (Mouse.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
                        {
                            Point mousePointPVS = this.PointToScreen(startDragWindowPosition);

                            // The drag starts only after the cursor moves at least 8 units in X or
                            // Y from the screen position of the press point. Once the mouse is
                            // captured, every move repositions the window.
                            if (IsMouseCaptured || Math.Abs(mousePointPVS.X - e.Point.X) >= 8 || Math.Abs(mousePointPVS.Y - e.Point.Y) >= 8)
                            {
                                if (!this.IsMouseCaptured)
                                {
                                    this.CaptureMouse();
                                }

                                // Subtracting the press offset keeps the grabbed point under the
                                // cursor. For example, cursor at screen 800,400 with FactorDPI = 1
                                // and press offset 20,30 puts the window at 780,370.
                                double x = (e.Point.X * FactorDPI) - startDragWindowPosition.X;
                                double y = (e.Point.Y * FactorDPI) - startDragWindowPosition.Y;
                                SystemUtils.SetWindowPos(Handle, 0, (int)(x / FactorDPI), (int)(y / FactorDPI), 0, 0, 0x0200 | 0x0004 | 0x0001);
                            }
                        }
                        else
                        {
                            isDrag = false;
                            if (mouseHook != null)
                            {
                                mouseHook.MouseMove -= HookMouseMoveEvent;
                            }
                            this.ReleaseMouseCapture();
                        }
                    }
                }
                else
                {
                    IsClose = true;
                    DisposeMouseHook();
                    this.ReleaseMouseCapture();
                }
            }
            catch { }
        }

        /// <summary>
        /// Expanding is triggered only by setting IsClose; the animation in OnIsCloseChanged does
        /// the rest.
        /// </summary>
        private void ButtonOpen_Click(object sender, RoutedEventArgs e)
        {
            IsClose = false;
        }

        /// <summary>
        /// Blocks further clicks on the sender for 500 ms, then opens the editing submenu unless
        /// isClosing was set during the wait. finally re-enables the button on every path, the
        /// early return included.
        /// </summary>
        private async void OpenDrawTools_Click(object sender, RoutedEventArgs e)
        {
            Button theButtonThatWasClicked = sender as Button;
            try
            {
                theButtonThatWasClicked.IsHitTestVisible = false;
                await System.Threading.Tasks.Task.Delay(500);

                if (isClosing)
                {
                    return;
                }

                this.CloseAllSubMenu();
                editingMenu.IsOpen = true;
            }
            catch
            {
            }
            finally
            {
                theButtonThatWasClicked.IsHitTestVisible = true;
                theButtonThatWasClicked = null;
            }
        }

        /// <summary>
        /// The clicked button's Tag carries the drawing mode number. A negative value is raised to
        /// 0 before ToEnum, which is given DrawingMode.None as its second argument.
        /// </summary>
        private async void DrawButton_Click(object sender, RoutedEventArgs e)
        {
            Button theButtonThatWasClicked = sender as Button;
            try
            {
                theButtonThatWasClicked.IsHitTestVisible = false;

                await System.Threading.Tasks.Task.Delay(500);

                if (isClosing)
                {
                    return;
                }

                this.CloseAllSubMenu();

                int drawMode = theButtonThatWasClicked.Tag.ToInteger();
                ApplicationManager.Default.DrawingMode = ((System.Math.Max(0, drawMode)).ToEnum<DrawingMode>(DrawingMode.None));
            }
            catch
            {
            }
            finally
            {
                theButtonThatWasClicked.IsHitTestVisible = true;
                theButtonThatWasClicked = null;
            }
        }

        /// <summary>
        /// Sets the color index from the button's Tag, then makes sure a color pick leads to
        /// drawing: None and Eraser switch to Pen, and any other mode is kept.
        /// </summary>
        private async void ColorsButton_Click(object sender, RoutedEventArgs e)
        {
            Button theButtonThatWasClicked = sender as Button;
            try
            {
                theButtonThatWasClicked.IsHitTestVisible = false;
                await System.Threading.Tasks.Task.Delay(500);

                if (isClosing)
                {
                    return;
                }

                ApplicationManager.Default.ColorIndex = theButtonThatWasClicked.Tag.ToInteger();

                if (ApplicationManager.Default.DrawingMode == DrawingMode.None)
                {
                    ApplicationManager.Default.DrawingMode = DrawingMode.Pen;
                }
                else
                {
                    if (ApplicationManager.Default.DrawingMode == DrawingMode.Eraser)
                    {
                        ApplicationManager.Default.DrawingMode = DrawingMode.Pen;
                    }
                }

                this.CloseAllSubMenu();
            }
            catch
            {
            }
            finally
            {
                theButtonThatWasClicked.IsHitTestVisible = true;
                theButtonThatWasClicked = null;
            }
        }

        /// <summary>
        /// Clamps a window position so content of the given size stays at least border units inside
        /// the screen the window is on. The (Width - size.Width) / 2 term lets Left move past an
        /// edge by half the unused width. For a 0 to 1920 screen, FactorDPI 1, Width 300 and size
        /// 54: maxX = 1920 - 54 - 10 + 123 = 1979 and minX = 0 - 123 + 10 = -113.
        /// </summary>
        private Point ToLimitedPointForSize(Point point, Size size, int border = 10)
        {
            System.Windows.Forms.Screen currentScreen = System.Windows.Forms.Screen.FromHandle(Handle);

            double maxX = currentScreen.Bounds.Right * FactorDPI - size.Width - border + (Width - size.Width) / 2;
            double minX = (currentScreen.Bounds.Left * FactorDPI - (this.Width - size.Width) / 2) + border;

            double maxY = currentScreen.Bounds.Bottom * FactorDPI - size.Height - border + (Height - size.Height) / 2;
            double minY = (currentScreen.Bounds.Top * FactorDPI - (Height - size.Height) / 2) + border;


            double x = Math.Max(Math.Min(point.X, maxX), minX);
            double y = Math.Max(Math.Min(point.Y, maxY), minY);

            return new Point(x, y);
        }

        /// <summary>
        /// Closes both submenus; closing one that is already closed changes nothing.
        /// </summary>
        private void CloseAllSubMenu()
        {
            editingMenu.IsOpen = false;
            colorMenu.IsOpen = false;
        }

        //IsScreenPointOver()
        //Intent: To determine whether a point in screen space is over the menu.
        //Inputs: A point in screen space
        //Outputs: Returns whether or not the point is over the mainGrid.
        //Dependencies: ControlExtensions
        public bool IsScreenPointOver(Point screenPoint)
        {
            // Returns true only when the window is visible, not closing, hit-testable (that is,
            // not animating) and the point falls over mainGrid. Any exception while converting the
            // point gives false.
            try
            {
                if (!isClosing)
                {
                    if (this.IsVisible)
                    {
                        if (!this.IsHitTestVisible)
                        {
                            return false;
                        }
                        Point pointForElement = mainGrid.PointFromScreen(screenPoint);
                        return mainGrid.IsPointOverElement(pointForElement);
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        //EnsureTop()
        //Intent: To bring RoundMenu above a topmost foreground window
        //Inputs: none
        //Outputs: none
        //Dependencies: none
        private void EnsureTop()
        {
            // Timer-driven each second. It does nothing when this window is in the foreground or
            // when the foreground window lacks the 0x8 extended-style bit. Otherwise, unless the
            // owning process name matches an entry in LayerWindow.AlwaysOnTopApplications ignoring
            // case, it calls SetWindowPos on this window with -1 and flags 19. Errors, such as a
            // process that has already exited, are swallowed until the next tick.
            try
            {
                var foregroundWindow = SystemUtils.GetForegroundWindow();
                if (foregroundWindow != IntPtr.Zero)
                {
                    if (foregroundWindow == this.Handle)
                    {
                        return;
                    }

                    if ((SystemUtils.GetWindowLong(foregroundWindow, SystemUtils.GWL_EXSTYLE) & 0x8) != 0)
                    {
                        uint processId = SystemUtils.GetWindowThreadProcessId(foregroundWindow);

                        Process foregroundProcess = Process.GetProcessById((int)processId);
                        if (LayerWindow.AlwaysOnTopApplications.Contains(foregroundProcess.ProcessName, StringComparer.OrdinalIgnoreCase))
                        {
                            return;
                        }

                        SystemUtils.SetWindowPos(this.Handle, -1, 0, 0, 0, 0, 19);
                    }
                }
            }
            catch
            {


            }
        }

    }

}
