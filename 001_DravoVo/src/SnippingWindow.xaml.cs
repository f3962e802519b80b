/*
 * A full-screen overlay in which the user drags out a rectangle, sees everything outside it
 * dimmed, can drag the rectangle to a new spot, and then clicks ShotMessage to save that screen
 * area as a PNG and announce its path through Messenger. A left press creates or finds four
 * dimming borders (T0 to T3) and the white "Inner" outline, and picks drawing or moving mode.
 * Mouse moves then resize and position those borders from startPoint. Releasing shows ShotMessage
 * centred on the selection, and a later press on it runs CaptureScreen. The isDrawing, isMoving
 * and startPoint fields carry the state between these handlers.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Windows.Size;
using Point = System.Windows.Point;
using Color = System.Windows.Media.Color;
using Brush = System.Windows.Media.Brush;
using Window = System.Windows.Window;
using Application = System.Windows.Application;
using Cursors = System.Windows.Input.Cursors;
using Mouse = System.Windows.Input.Mouse;
using Brushes = System.Windows.Media.Brushes;
using Path = System.IO.Path;
using DravoVo.Utils;
using Artefact.Animation;
using System.Windows.Interop;
using System.Linq;

namespace DravoVo
{
    /// <summary>
    /// Interaction logic for SnippingWindow.xaml
    /// </summary>
    public partial class SnippingWindow : Window
    {
        /// <summary>
        /// One half-transparent black brush (alpha 0x80 of 0xFF) is shared by all four strips, so
        /// the dimmed area looks the same everywhere.
        /// </summary>
        private Brush overlayBackground;
        /// <summary>
        /// At most one of isDrawing and isMoving is true after a press; both are false while the
        /// pointer is idle.
        /// </summary>
        private bool isDrawing;
        private bool isMoving;
        /// <summary>
        /// While drawing this is the fixed corner where the drag began; while moving it is reset to
        /// the last pointer position on each move, so each move only adds the latest step.
        /// </summary>
        private Point startPoint;

        public SnippingWindow()
        {
            InitializeComponent();
            overlayBackground = new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0));
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);

            // A press on the visible ShotMessage confirms the selection, so it captures and clears
            // both modes instead of starting a new rectangle.
            if (ShotMessage.IsVisible && ShotMessage.IsPointOverElement(e.GetPosition(ShotMessage)))
            {
                CaptureScreen();
                isMoving = false;
                isDrawing = false;
                return;
            }

            // Any other press hides ShotMessage at once, since the selection is about to change.
            ShotMessage.AutoAlphaTo(0, 0, AnimationTransitions.SineEaseOut, 0);
            startPoint = e.GetPosition(this);
            isMoving = false;
            isDrawing = true;

            // The strips are created only on the first press and found by name after that. T0 is
            // the strip above the selection, T1 is left of it, T2 is right of it and T3 is below
            // it.
            Border t0 = MainGrid.FindRecursiveChildByName<Border>("T0", 1000);
            if (t0 is null)
            {
                t0 = new Border
                {
                    Name = "T0",
                    Background = overlayBackground,
                    SnapsToDevicePixels = true,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                    VerticalAlignment = System.Windows.VerticalAlignment.Top,
                    Height = 0
                };
                t0.NormalizeTransformGroup();
                MainGrid.Children.Add(t0);
            }

            Border t1 = MainGrid.FindRecursiveChildByName<Border>("T1", 1000);
            if (t1 is null)
            {
                t1 = new Border
                {
                    Name = "T1",
                    Background = overlayBackground,
                    SnapsToDevicePixels = true,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    VerticalAlignment = System.Windows.VerticalAlignment.Top,
                    Width = 0,
                    Height = 0
                };
                t1.NormalizeTransformGroup();
                MainGrid.Children.Add(t1);
            }

            Border t2 = MainGrid.FindRecursiveChildByName<Border>("T2", 1000);
            if (t2 is null)
            {
                t2 = new Border
                {
                    Name = "T2",
                    Background = overlayBackground,
                    SnapsToDevicePixels = true,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    VerticalAlignment = System.Windows.VerticalAlignment.Top,
                    Width = 0,
                    Height = 0
                };
                t2.NormalizeTransformGroup();
                MainGrid.Children.Add(t2);
            }

            Border t3 = MainGrid.FindRecursiveChildByName<Border>("T3", 1000);
            if (t3 is null)
            {
                t3 = new Border
                {
                    Name = "T3",
                    Background = overlayBackground,
                    SnapsToDevicePixels = true,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                    VerticalAlignment = System.Windows.VerticalAlignment.Top,
                    Height = 0
                };
                t3.NormalizeTransformGroup();
                MainGrid.Children.Add(t3);
            }

            Border inner = MainGrid.FindRecursiveChildByName<Border>("Inner", 1000);
            if (inner is null)
            {
                // The negative margin puts the 1-pixel white outline just outside the selected
                // area, so the outline does not cover the selection's edge pixels.
                inner = new Border
                {
                    Name = "Inner",
                    BorderBrush = Brushes.White,
                    BorderThickness = new Thickness(1),
                    Background = Brushes.Transparent,
                    Margin = new Thickness(-1),
                    SnapsToDevicePixels = true,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    VerticalAlignment = System.Windows.VerticalAlignment.Top,
                    Width = 0,
                    Height = 0
                };
                inner.NormalizeTransformGroup();
                MainGrid.Children.Add(inner);
            }
            else if (inner.IsPointOverElement(e.GetPosition(inner)))
            {
                isMoving = true;
                isDrawing = false;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (!isDrawing && !isMoving)
            {
                return;
            }
            double x, y, x0, y0;
            Point current = e.GetPosition(this);
            x = startPoint.X;
            y = startPoint.Y;
            x0 = current.X;
            y0 = current.Y;
            Border t0 = MainGrid.FindRecursiveChildByName<Border>("T0", 1000);
            Border t1 = MainGrid.FindRecursiveChildByName<Border>("T1", 1000);
            Border t3 = MainGrid.FindRecursiveChildByName<Border>("T3", 1000);
            Border t2 = MainGrid.FindRecursiveChildByName<Border>("T2", 1000);
            Border inner = MainGrid.FindRecursiveChildByName<Border>("Inner", 1000);
            // In moving mode the TranslateTransform's X and Y are taken as the selection's
            // top-left corner. For example, with Inner at (100,50) and 200 wide, a move of
            // (+10,-60) gives dx=110 and dy=-10. T0 then gets height 0 because negative values are
            // clamped, T1 gets width 110, and T2 starts at x=310.
            if (isMoving)
            {
                var transform = inner.GetNormalizedTransform<TranslateTransform>();
                double dx = transform.X + (x0 - x);
                double dy = transform.Y + (y0 - y);
                inner.OffsetTo(dx, dy);
                startPoint = current;
                // Strip heights of T1 and T2 are left as they were at the end of drawing, which
                // still matches Inner because moving never changes its size.
                t0.Height = Math.Max(dy, 0);
                t1.Width = Math.Max(dx, 0);
                t1.OffsetTo(0, dy);
                t2.Width = Math.Max(MainGrid.ActualWidth - dx - inner.ActualWidth, 0);
                t2.OffsetTo(dx + inner.ActualWidth, dy);
                t3.Height = Math.Max(MainGrid.ActualHeight - dy - inner.ActualHeight, 0);
                t3.OffsetTo(0, dy + inner.ActualHeight);
            }
            else if (isDrawing)
            {
                // Swapping makes (x,y) the top-left and (x0,y0) the bottom-right corner whatever
                // the drag direction. For example, dragging from (300,200) to (100,50) gives
                // x=100, x0=300, y=50, y0=200. That yields T0 with height 50, T1 at (0,50) sized
                // 100×150, T2 at (300,50) 150 high, T3 at y=200, and Inner at (100,50) sized
                // 200×150.
                if (x > x0)
                {
                    double xt = x;
                    x = x0;
                    x0 = xt;
                }
                if (y > y0)
                {
                    double yt = y;
                    y = y0;
                    y0 = yt;
                }
                t0.Height = y;
                t1.Height = y0 - y;
                t1.Width = x;
                t1.OffsetTo(0, y);
                t2.Height = y0 - y;
                t2.Width = MainGrid.ActualWidth - x0;
                t2.OffsetTo(x0, y);
                t3.Height = MainGrid.ActualHeight - y0;
                t3.OffsetTo(0, y0);
                inner.Height = y0 - y;
                inner.Width = x0 - x;
                inner.OffsetTo(x, y);
            }
            base.OnMouseMove(e);
        }
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (isDrawing)
            {
                Point current = e.GetPosition(this);
                // A drag must exceed 2 units on both axes to count. A 10×2 drag, or a plain click,
                // closes the window instead of keeping a selection.
                if (Math.Abs(current.X - startPoint.X) > 2 && Math.Abs(current.Y - startPoint.Y) > 2)
                {
                    isDrawing = false;
                    ShowShotMessage();
                }
                else
                {
                    Close();
                }
            }
            else if (isMoving)
            {
                // After a move the selection stays in place and ShotMessage is shown again at its
                // new centre.
                ShowShotMessage();
                isMoving = false;
            }
        }
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var hwndSource = new WindowInteropHelper(this);
            IntPtr handle = hwndSource.Handle;
            // The window is placed over ApplicationManager.Default.ScreenBounds by giving its
            // handle and that rectangle's position and size directly to SetWindowPos.
            Rectangle rect = ApplicationManager.Default.ScreenBounds;
            int top = rect.Top, left = rect.Left, height = rect.Height, width = rect.Width;
            WindowState = WindowState.Normal;
            int uflag = 0x0214;
            SystemUtils.SetWindowPos(handle, 0, left, top, width, height, uflag);
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded and Unloaded send a matching pair of notifications with this window as the
            // argument.
            Messenger.Default.Notify("AppWindowOpened", this);
        }
        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            Messenger.Default.Notify("AppWindowClosed", this);
        }
        private void ShowShotMessage()
        {
            // This centres ShotMessage on the selection. For example, Inner at (100,50) sized
            // 200×150 with an 80×30 message puts the message at (160,110).
            Border inner = MainGrid.FindRecursiveChildByName<Border>("Inner", 1000);
            TranslateTransform transform = inner.GetNormalizedTransform<TranslateTransform>();
            // The message is normalized before OffsetTo, in the same way as the borders.
            ShotMessage.NormalizeTransformGroup();
            ShotMessage.OffsetTo(
                transform.X + inner.ActualWidth / 2 - ShotMessage.ActualWidth / 2,
                transform.Y + inner.ActualHeight / 2 - ShotMessage.ActualHeight / 2
            );
            ShotMessage.AutoAlphaTo(1, 0.5, AnimationTransitions.SineEaseOut, 0);
        }
        private async void CaptureScreen()
        {
            try
            {
                SnippingWindow window = this;
                // Turning off hit testing keeps further presses from reaching the handlers while
                // the capture runs.
                window.IsHitTestVisible = false;
                window.ShotMessage.Bounce(0.9, null, false);
                window.ShotMessage.AutoAlphaTo(0, 0.5, AnimationTransitions.SineEaseOut, 0);
                // The 500 ms wait matches the 0.5 passed to the fade-out, so the fade has time to
                // run before the area is read.
                await Task.Delay(500);
                Border inner = window.MainGrid.FindRecursiveChildByName<Border>("Inner", 1000);
                TranslateTransform transform = inner.GetNormalizedTransform<TranslateTransform>();
                IntPtr handle = new WindowInteropHelper(window).EnsureHandle();
                var screen = System.Windows.Forms.Screen.FromHandle(handle);
                double factor = window.GetDpiFactor();
                // Position and size are divided by the window's DPI factor and truncated to whole
                // pixels. For example, with a factor of 0.8, X=100 becomes 125. Width and Height
                // are the values set while drawing, not ActualWidth or ActualHeight.
                var rect = new Rectangle((int)(transform.X / factor), (int)(transform.Y / factor), (int)(inner.Width / factor), (int)(inner.Height / factor));
                // The overlay is hidden before the capture starts so that it is out of the way of
                // the area being read.
                window.TryHide();
                await Task.Run(() =>
                {
                    string path;
                    // Capturing and saving run off the UI thread, and the bitmap is disposed once
                    // the file has been written.
                    using (Bitmap full = App.GetBitmapScreenshot(screen, rect))
                    {
                        // The name only has second resolution, so two captures in the same second
                        // get the same path.
                        path = FileUtils.GetAbsolutePath("{Temp}\\capture-" + DateTime.Now.ToString("HH.mm.ss") + ".png");
                        full.Save(path, ImageFormat.Png);
                    }
                    Messenger.Default.Notify("AppWhiteboardAddElementFromPath", path, null);
                });
                // The window closes only after the file is written and the path has been sent.
                window.TryClose();
            }
            catch { }
        }
    }
}
