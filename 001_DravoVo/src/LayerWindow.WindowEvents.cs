using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Xml.Linq;
using DravoVo.Utils;
using static DravoVo.Utils.SystemUtils;
using static DravoVo.Utils.WindowsUtils;
using static DravoVo.Utils.ControlExtensions;
using static DravoVo.Utils.Utils;

namespace DravoVo
{
    public partial class LayerWindow : BaseWindow
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        void KeyEvent(object sender, KeyEventArgsEx ex)
        {
            ILogger logger;

            // Excute code only when on Kiosk mode.
            if (ApplicationManager.Default.KioskMode)
            {
                // In kiosk mode, Ctrl+Esc, the Windows keys and every Alt combination are
                // swallowed. The Alt shortcuts below still run, because Handled only stops the key
                // from reaching the system.
                if (ex.Control && ex.KeyCode == Keys.Escape)
                {
                    ex.Handled = true;
                }
                else if (ex.KeyCode == Keys.LWin || ex.KeyCode == Keys.RWin)
                {
                    // Avoids restauration of the bar when pressing windows key of the physical keyboard.
                    ex.Handled = true;
                }
                else if (ex.Alt)
                {
                    ex.Handled = true;
                }
            }

            // ALT + F4
            if (ex.Alt && ex.KeyCode == Keys.F4)
            {
                // Alt+F4 is swallowed only when the foreground window belongs to this process, so
                // closing other applications still works.
                if (GetForegroundWindowInCurrentApplication())
                {
                    ex.Handled = true;
                }
                return;
            }

            // ALT + S
            if (ex.Alt && ex.KeyCode == Keys.S)
            {
                Messenger.Default.Notify("LauncherWindowSettingOpen");
                return;
            }

            // ALT + R
            if (ex.Alt && ex.KeyCode == Keys.R)
            {
                // Outside whiteboard mode the window is hidden as it is repositioned.
                ResetPositionAndDimensions(!App.Current.IsWhiteboardActive);
                return;
            }

#if OTHER_VERSION // the meeting's shared folder (ApplicationManager.Meeting) exists nowhere (README)
            // ALT + F
            if (ex.Alt && ex.KeyCode == Keys.F)
            {
                // The shortcut opens the folder containing the shared folder path. If
                // Process.Start fails, the error is ignored.
                string directoryPath = Path.GetDirectoryName(ApplicationManager.Default.Meeting.SharedFolder);
                try
                {
                    Process.Start(directoryPath);
                }
                catch { }
                return;
            }
#endif

            // ALT + T
            if (ex.Alt && ex.KeyCode == Keys.T)
            {
                SetLogLevel(NLog.LogLevel.Trace);

                logger = ServiceLocator.Default.Resolve<ILogger>();
                if (logger != null)
                {
                    logger.Trace("Logger Level [Trace] Activated");
                }
                return;
            }

            // ALT + X
            if (ex.Alt && ex.KeyCode == Keys.X)
            {
                // In kiosk mode, Alt+X only swallows the key, so the desktop stays hidden.
                if (ApplicationManager.Default.KioskMode)
                {
                    ex.Handled = true;
                }
                else
                {
                    ApplicationManager.Default.HideDesktop = false;
                    //restore all if is minimized
#if OTHER_VERSION // the desktop minimizer (App.minimizer) exists nowhere (README)
                    App.minimizer.MinimizeRestoreDesktop();
#endif
                }
                return;
            }

            // ALT + C
            if (ex.Alt && ex.KeyCode == Keys.C)
            {
                if (App.Current.IsWhiteboardActive)
                {
                    Messenger.Default.Notify("AppClearPage", CurrentWhiteboardPageKey);
                    // The page is cleared locally first, then the server is told without waiting
                    // for it.
                    Messenger.Default.NotifyAsync("AppServerOnClearPage", CurrentWhiteboardPageKey).Forget(false);
                }
                return;
            }

            // ALT + M
            if (ex.Alt && ex.KeyCode == Keys.M)
            {
                DravoVo.Utils.Utils.ReleaseMemory(true);
                return;
            }

            // ALT + L
            if (ex.Alt && ex.KeyCode == Keys.L)
            {
                logger = ServiceLocator.Default.Resolve<ILogger>();

                // The current logger is disposed before the replacement is registered, so each
                // Alt+L swaps between the console logger and the NLog logger.
                IDisposable disposable = logger as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }

                if (logger is ConsoleLogger)
                {
                    // Recover the default logger
                    var logger2 = new NLogger();
                    ServiceLocator.Default.Register<ILogger>(logger2, true);
                    logger2.Trace("Logger switched to NLogger");
                }
                else
                {
                    // Register a console logger
                    var consoleLogger = new ConsoleLogger();
                    ServiceLocator.Default.Register<ILogger>(consoleLogger, true);
                    consoleLogger.Trace("Logger switched to ConsoleLogger");
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool GetForegroundWindowInCurrentApplication()
        {
            IntPtr hwndFocused = SystemUtils.GetForegroundWindow();

            // This window's own handle counts at once, and any other foreground window counts when
            // its thread belongs to this process. A zero handle counts as foreign.
            if (hwndFocused == this.Handle)
            {
                return true;
            }
            else if (hwndFocused != IntPtr.Zero)
            {
                return GetWindowThreadProcessId(hwndFocused) == currProcessID;
            }

            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnUnloaded()
        {
            // Every handler attached elsewhere is detached here, so the shared singletons and
            // static events no longer keep this window alive after unload.
            App.Current.PropertyChanged -= Application_PropertyChanged;
            ApplicationManager.Default.PropertyChanged -= ApplicationManager_PropertyChanged;
            MarkerManager.Default.MarkerChanged -= MarkerManager_MarkerChanged;
            WindowsUtils.TaskBarStateChanged -= Windows_TaskBarStateChanged;
            ServerMeetingManager.Default.PropertyChanged -= ServerMeetingManager_PropertyChanged;
            ClientMeetingManager.Default.PropertyChanged -= ClientMeetingManager_PropertyChanged;
            // A closed overlay (one replaced for desktop writing) shows no recap for the meeting.
            if (ApplicationManager.Default.CurrentMeeting != null)
                ApplicationManager.Default.CurrentMeeting.Disposing -= Meeting_Disposing;

            keyboardHook.KeyEvent -= KeyEvent;

            previewWhiteboardList.CollectionChanged -= PagePreview_CollectionChanged;

            // The hot key is removed using the same id derived from the type's hash code.
            DravoVo.Utils.SystemUtils.UnregisterHotKey(this.Handle, GetType().GetHashCode());

            if (topMostTimer != null)
            {
                topMostTimer.Stop();
            }
            topMostTimer = null;

            if (keyboardHook != null)
            {
                keyboardHook.Dispose();
            }
            keyboardHook = null;

            // EndDrawing runs before StopMarker, and both run before base.OnUnloaded while
            // inkCanvas is still usable.
            EndDrawing();
            StopMarker();

            base.OnUnloaded();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {

            Size size = e.NewSize;

            // A zero height appears while the window is hidden or collapsed, and the QR and page
            // dimensions are not recalculated for it.
            if (size.Height > 0)
            {
                CheckQrDimensions();
                CheckPagesDimensions();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void MarkerManager_MarkerChanged(object s, EventArgs e)
        {
            if (IsWhiteboard)
            {
                ObservableMarker mrk = (ObservableMarker)MarkerManager.Default.Marker;
                if (mrk != null)
                {
                    Size originalInk = ImageUtils.TransformSize(mrk.Size, inkCanvas.RenderSize, true);
                    var pt = mrk.NormalizedPoint;
                    // The normalized marker point is mapped into the ink area fitted inside the
                    // canvas, then offset by half the spare space to centre it. For example, with
                    // an 800 wide ink area on a 1000 wide canvas, X 0.5 lands at 0.5 * 800 + 100 =
                    // 500.
                    var ptDraw = new Point(pt.X * originalInk.Width + (inkCanvas.ActualWidth - originalInk.Width) / 2, pt.Y * originalInk.Height + (inkCanvas.ActualHeight - originalInk.Height) / 2);

                    StrokeData newData = new StrokeData
                    {
                        UID = UID + "_Marker"
                    };


                    newData.Point = ptDraw;

                    newData.Size = inkCanvas.RenderSize;


                    // Only the first point of a marker stroke is sent as Down and chooses its
                    // width, colour and mode. Later points reuse the stored attributes as Move, so
                    // a change of marker type takes effect only after StopMarker ends the stroke.
                    if (markerDrawing != null)
                    {
                        newData.State = StrokeState.Move;
                        newData.DrawingAttributes = markerDrawing.DrawingAttributes;
                        newData.Mode = markerDrawing.Mode;
                    }
                    else
                    {
                        newData.State = StrokeState.Down;
                        newData.DrawingAttributes = inkCanvas.DefaultDrawingAttributes.Clone();
                        newData.DrawingAttributes.IsHighlighter = false;

                        if (mrk.Type == ILMarkerType.BIG_ERASER || mrk.Type == ILMarkerType.BIG_ERASER2)
                        {
                            newData.DrawingAttributes.Width = 100;
                            newData.DrawingAttributes.Height = 100;
                            newData.Mode = StrokeMode.Erase;
                        }
                        else if (mrk.Type == ILMarkerType.ERASER_CAP)
                        {
                            newData.DrawingAttributes.Width = 40;
                            newData.DrawingAttributes.Height = 40;
                            newData.Mode = StrokeMode.Erase;
                        }
                        else
                        {
                            newData.Mode = StrokeMode.Draw;

                            var ls = MarkerManager.Default.StrokeWidth;
                            newData.DrawingAttributes.Width=ls;
                            newData.DrawingAttributes.Height=ls;

                            newData.DrawingAttributes.Color = mrk.Color.Color;
                        }

                        markerDrawing = new DrawingDetail(){Mode= newData.Mode, DrawingAttributes= newData.DrawingAttributes };
                    }

                    inkCanvas.DrawData(newData);

                    // Every marker point is also passed on as a page drawing, tagged with the
                    // current whiteboard page key.
                    Messenger.Default.Notify("AppPageDraw", CurrentWhiteboardPageKey, newData);
                }
                else
                {
                    StopMarker();
                }

            }
            else
            {
                StopMarker();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void StopMarker()
        {
            // Ends an open marker stroke with an Up state carrying the same UID, attributes and
            // mode, so local and remote canvases close the same stroke. When no stroke is open,
            // nothing is sent.
            if (markerDrawing != null)
            {
                StrokeData newData = new StrokeData();
                newData.UID = UID + "_Marker";
                newData.Size = inkCanvas.RenderSize;
                newData.State = StrokeState.Up;
                newData.DrawingAttributes = markerDrawing.DrawingAttributes;
                newData.Mode = markerDrawing.Mode;

                inkCanvas.DrawData(newData);

                Messenger.Default.Notify("AppPageDraw", CurrentWhiteboardPageKey, newData);
                markerDrawing = null;
            }
            markerDrawing = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Windows_TaskBarStateChanged(object s, TaskbarState e)
        {
            // The taskbar event can arrive off the UI thread, so the layout is reset through the
            // dispatcher at Background priority.
            this.Dispatcher.InvokeAsync(() => ResetPositionAndDimensions(), DispatcherPriority.Background);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ResetPositionAndDimensions(bool hide = false)
        {
            System.Drawing.Rectangle bounds = ApplicationManager.Default.ScreenBounds;
            int h = 0;
            int w = 0;
            int x = 0;
            int y = 0;

            TaskbarState tbs = WindowsUtils.GetTaskbarState();

            y = bounds.Top;
            x = bounds.Left;
            h = bounds.Height;
            w = bounds.Width;

            // When the taskbar auto-hides, the window is kept one pixel short of the edge where it
            // lives, so the taskbar can still be revealed by moving the mouse to that edge. In
            // whiteboard mode the full screen is covered instead.
            if (!IsWhiteboard && tbs.AutoHide)
            {
                if (tbs.Position == TaskbarPosition.Bottom)
                {
                    h--;
                }
                else if (tbs.Position == TaskbarPosition.Top)
                {
                    y++;
                }
                else if (tbs.Position == TaskbarPosition.Left)
                {
                    x++;
                }
                else if (tbs.Position == TaskbarPosition.Right)
                {
                    w--;
                }
            }

            WindowState = WindowState.Normal;

            // SWP_NOOWNERZORDER | SWP_NOACTIVATE | SWP_NOZORDER
            int flags = 0x0200 | 0x0010 | 0x0004;

            if (hide)
            {
                // SWP_HIDEWINDOW
                flags |= 0x0080;
            }

            if (Screen.AllScreens.Count() > 1)
            {
                // With more than one screen, the window is first placed at 1,1 one pixel smaller,
                // so the following call at the real bounds is always a change of both position and
                // size and is applied to the target screen.
                SystemUtils.SetWindowPos(Handle, 0, 1, 1, w - 1, h - 1, flags);
            }

            SystemUtils.SetWindowPos(Handle, 0, x, y, w, h, flags);

            // The pixel size from SetWindowPos is scaled by FactorDPI before the ink pages are
            // resized, so a 1920 by 1080 area with a factor of 1.25 becomes 2400 by 1350.
            OnContainerResized(w * FactorDPI, h * FactorDPI);
        }
    }

}
