/*
 * A thumb whose template border grows so that the touch area covers at least MinHitSize on screen.
 * The border is looked up when the template is applied, then resized on every rendered frame while
 * the control is loaded. The sizing uses the control's current scale, so zoomed-out thumbs gain
 * larger margins. Loading subscribes to the frame event and unloading unsubscribes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using DravoVo.Utils;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace DravoVo
{
    [TemplatePart(Name = "PART_HitBorder", Type = typeof(Border))]
    public class TouchThumb : Thumb
    {
        public static readonly DependencyProperty MinHitSizeProperty;
        public static readonly DependencyProperty RadiusProperty;

        /// <summary>
        /// Hit Size means the size for hit event for the touch.
        /// </summary>
        public Size MinHitSize
        {
            get => (Size)GetValue(MinHitSizeProperty);
            set => SetValue(MinHitSizeProperty, value);
        }

        public double Radius
        {
            get => (double)GetValue(RadiusProperty);
            set => SetValue(RadiusProperty, value);
        }

        /// <summary>
        /// Null when the template has no PART_HitBorder, which stops all resizing.
        /// </summary>
        private Border hitBorder;

        static TouchThumb()
        {
            MinHitSizeProperty = DependencyProperty.Register("MinHitSize", typeof(Size), typeof(TouchThumb));
            RadiusProperty = DependencyProperty.Register("Radius", typeof(double), typeof(TouchThumb));
        }

        public TouchThumb()
        {
            Loaded += new RoutedEventHandler(Control_Load);
            Unloaded += new RoutedEventHandler(Control_Unloaded);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            hitBorder = GetTemplateChild("PART_HitBorder") as Border;
        }

        private void Control_Unloaded(object sender, System.EventArgs e)
        {
            // A new delegate to the same method compares equal, so this removes the handler added
            // on load.
            CompositionTarget.Rendering -= new EventHandler(Control_Render);
        }

        private void Control_Load(object sender, System.EventArgs e)
        {
            CompositionTarget.Rendering += new EventHandler(Control_Render);
        }

        private void Control_Render(object sender, System.EventArgs e)
        {
            if (!IsLoaded)
            {
                return;
            }
            if (hitBorder == null)
            {
                return;
            }

            double horizontal = 0;
            double vertical = 0;
            var s = RenderSize;

            // With either size empty both offsets stay 0, which resets the border to the thumb's
            // own bounds.
            if (MathExtensions.IsNullOrEmpty(MinHitSize) || MathExtensions.IsNullOrEmpty(s))
            {
                hitBorder.Margin = new Thickness(-horizontal, -vertical, -horizontal, -vertical);
                hitBorder.Padding = new Thickness(horizontal, vertical, horizontal, vertical);
                return;
            }

            var tf = ControlExtensions.GetTransformation2D(this, null);
            if (tf == null)
            {
                tf = new Transformation2D();
            }
            // The thumb's size as it appears after the transform's scale.
            var scaledS = new Size(s.Width * tf.ScaleX, s.Height * tf.ScaleY);
            Size hitS;
            if (tf.ScaleX > 0)
            {
                hitS = MinHitSize;
                // Half the missing width, turned back into local units and rounded to one decimal.
                // E.g. MinHitSize width 44, RenderSize width 20, ScaleX 2: (44 - 40) / 2 / 2 = 1.
                // A thumb already wide enough gives a negative value, which is clamped to 0. A
                // scale of zero or less leaves the offset at 0.
                horizontal = Math.Max(Math.Round((hitS.Width - scaledS.Width) / 2 / tf.ScaleX, 1), 0);
            }
            if (tf.ScaleY > 0)
            {
                hitS = MinHitSize;
                vertical = Math.Max(Math.Round((hitS.Height - scaledS.Height) / 2 / tf.ScaleY, 1), 0);
            }

            // The negative margin pushes the border out by the offset on each side. The matching
            // padding keeps the border's content at the thumb's original bounds.
            hitBorder.Margin = new Thickness(-horizontal, -vertical, -horizontal, -vertical);
            hitBorder.Padding = new Thickness(horizontal, vertical, horizontal, vertical);
        }
    }
}
