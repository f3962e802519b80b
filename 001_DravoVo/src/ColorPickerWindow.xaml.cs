/*
 * Lets the user pick a colour by pressing and dragging over an image: the pixel under the pointer
 * becomes a new ColorBrush, which keeps the opacity of the previous brush. When loaded, the window
 * fades in, moves itself back inside the screen, attaches the image's preview mouse handlers and
 * announces itself through Messenger. It announces closing when unloaded and closes itself as soon
 * as it loses activation.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using Artefact.Animation;

using DravoVo.Utils;

namespace DravoVo
{
    /// <summary>
    /// Interaktionslogik für ColorPickerWindow.xaml
    /// </summary>
    public partial class ColorPickerWindow : Window
	{
        #region Properties

        /// <summary>
        /// Registered as a dependency property so it can be bound; SetColor always assigns a new
        /// brush rather than changing the current one.
        /// </summary>
        public static readonly DependencyProperty ColorBrushProperty = DependencyProperty.Register("ColorBrush", typeof(SolidColorBrush), typeof(ColorPickerWindow));

        public SolidColorBrush ColorBrush
        {
            get => (SolidColorBrush)GetValue(ColorBrushProperty);
            set => SetValue(ColorBrushProperty, value);
        }
        #endregion Properties

        public ColorPickerWindow()
        {
            InitializeComponent();

            this.Title = string.Format("{0} - {1}", ((App)App.Current).OwnerCustomizations.AppName, LanguageDictionary.Default.GetValue("ColorTitle"));
            // Starts fully transparent; Window_Loaded fades it in to 1.0 over 0.4.
            this.Opacity = 0.0;

            this.MakeDragging(null);
            this.Loaded += Window_Loaded;
            this.Unloaded += Window_Unloaded;
            // Closing on deactivation makes a click into any other window dismiss the picker.
            this.Deactivated += Window_Deactivated;
        }

        #region Private Methods

        private void Window_Deactivated(object sender, EventArgs e)
        {
            if (this.IsDisposed())
                return;
            this.TryClose();
        }

        /// <summary>
        /// Method that is called if the win gets loaded.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Loaded(object sender, EventArgs e)
        {
            this.AutoAlphaTo(1.0, 0.4, AnimationTransitions.SineEaseOut, 0.0);
            // Keep the window inside the screen.
            var dpi = 0f;
            // Factor from device pixels to WPF units, e.g. at 144 DPI it is 96/144 ≈ 0.667, so a
            // screen bottom of 1440 pixels becomes 960 units.
            using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero)) { dpi = 96f / graphics.DpiX; }

            System.Windows.Forms.Screen scrn = System.Windows.Forms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(this).Handle);

            // Fixes Height to the measured size so the comparison below uses the real height.
            this.Height = this.ActualHeight;

            // A window reaching past the screen's bottom edge is shifted up until its bottom edge
            // touches it; the right edge is handled the same way below.
            if (Top + this.Height > scrn.Bounds.Bottom * dpi)
            {
                this.Top = scrn.Bounds.Bottom * dpi - this.Height;
            }

            if (Left + this.Width > scrn.Bounds.Right * dpi)
            {
                this.Left = scrn.Bounds.Right * dpi - this.Width;
            }

            colorImage.PreviewMouseDown += ColorImage_MouseDown;
            colorImage.PreviewMouseMove += ColorImage_MouseMove;
            colorImage.PreviewMouseUp += ColorImage_MouseUp;

            Messenger.Default.Notify("AppWindowOpened", this);
        }

        /// <summary>
        /// Method that is called if the win gets unloaded.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            Messenger.Default.Notify("AppWindowClosed", this);
        }

        private void SetColor(InputEventArgs e)
        {
            System.Windows.Point pos;

            if (e is MouseEventArgs mea)
                pos = mea.GetPosition(colorImage);
            else
                pos = ((TouchEventArgs)e).GetTouchPoint(colorImage).Position;

            // Ignores points outside the image, which happens while the mouse is captured and
            // dragged off it; this keeps the crop rectangle within the source.
            if (!colorImage.GetBounds(colorImage).Contains(new Rect(pos.X, pos.Y, 1, 1)))
                return;

            // Position is truncated to whole pixel coordinates for a one-pixel crop.
            var cb = new CroppedBitmap((BitmapSource)colorImage.Source, new Int32Rect((int)pos.X, (int)pos.Y, 1, 1));

            var data = new byte[4];
            // Stride of 4 bytes for a single pixel; the bytes are read as blue, green, red, and
            // alpha is forced to 255.
            cb.CopyPixels(data, 4, 0);
            var b = new SolidColorBrush();
            b.Color = System.Windows.Media.Color.FromArgb(255, data[2], data[1], data[0]);
            // Carries the current brush's opacity over, so ColorBrush must already be set before
            // the first pick.
            b.Opacity = ColorBrush.Opacity;
            ColorBrush = b;
        }

        private void ColorImage_MouseDown(object sender, InputEventArgs e)
        {
            // Capturing keeps move events coming while dragging, so the colour follows the pointer
            // until MouseUp releases the capture.
            if (colorImage.CaptureMouse())
                SetColor(e);
            // Marked handled so the press does not route on to other handlers.
            e.Handled = true;
        }

        private void ColorImage_MouseUp(object sender, InputEventArgs e)
        {
            colorImage.ReleaseMouseCapture();
        }

        private void ColorImage_MouseMove(object sender, InputEventArgs e)
        {
            if (colorImage.IsMouseCaptured)
                SetColor(e);
            e.Handled = true;
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            
            // Any click in the window moves focus to the image.
            colorImage.TryFocus();
        }
        #endregion
    }
}
