/*
 * Handles a whiteboard settings panel. A text input filter rejects non-digits. Clicking a colour
 * swatch opens a picker above it and writes the chosen brush back to the swatch's data as an ARGB
 * hex string when the picker unloads.
 */
using System.Text.RegularExpressions;
using DravoVo.Utils;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Forms;
using Windows.Devices.Sensors;

using System.Drawing;


namespace DravoVo
{
    /// <summary>
    /// Interaction logic for WhiteboardControl.xaml
    /// </summary>
    public partial class WhiteboardControl : System.Windows.Controls.UserControl
    {
        public WhiteboardControl()
        {
            InitializeComponent();
        }

        private void TextBox_OnlyDigitAllowed(object sender, TextCompositionEventArgs e)
        {
            // Marks the input handled when it contains any non-digit, so typed text with a single
            // letter is rejected whole.
            e.Handled = new Regex("[^0-9]+").IsMatch(e.Text);
        }

        private void Color_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as FrameworkElement;
            var data = button.DataContext as DravoVo.Utils.DrawingColor;
            // The swatch ignores clicks until the picker unloads, so only one picker opens per
            // swatch.
            button.IsHitTestVisible = false;
            var color = new ColorPickerWindow()
            {
                ColorBrush = data.ColorBrush
            };

            color.Owner = Window.GetWindow(this);

            var rect = button.GetBounds(color.Owner);

            // Bounds are relative to the owner, so the owner's screen position is added, placing
            // the picker 90 units above the swatch and centred on it.
            color.Top = rect.Top - 90 + color.Owner.Top;
            color.Left = rect.Left + rect.Width / 2 - color.Width / 2 + color.Owner.Left;

            color.Show();
            color.Unloaded += (sx, ex) =>
            {
                var BrushC = color.ColorBrush as SolidColorBrush;
                // Alpha comes from the brush Opacity, not Color.A: opacity 0.5 gives (int)127.5 =
                // 127, so half-opaque red becomes #7FFF0000.
                data.HexColor = "#" + ((int)(BrushC.Opacity * 255)).ToString("X2") + BrushC.Color.R.ToString("X2") +
                                BrushC.Color.G.ToString("X2") + BrushC.Color.B.ToString("X2");
                button.IsHitTestVisible = true;
            };
        }
    }
}
