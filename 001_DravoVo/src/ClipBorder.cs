namespace DravoVo
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    /// <summary>
    /// ClipBorder extends Border to provide for a child element with rounded corners.
    /// </summary>
    public class ClipBorder : Border
    {
        /// <summary>
        /// Creates a ClipBorder instance.
        /// </summary>
        public ClipBorder()
        {
            // The clip depends on ActualWidth and ActualHeight, so it is rebuilt on every resize.
            this.SizeChanged += this.Control_SizeChanged;
            this.IsVisibleChanged += this.Control_VisibleChanged;
        }

        /// <summary>
        /// Resizes the child element's clip according to changes to the border size.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">SizeChanged event arguments.</param>
        private void Control_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            this.OnApplyChildClip();
        }

        /// <summary>
        /// Resizes the child element's clip according to changes to the border size.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">DependencyPropertyChanged event arguments.</param>
        private void Control_VisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The clip is rebuilt only on becoming visible. Size changes made while hidden are
            // picked up here.
            if ((bool)e.NewValue == false)
            {
                return;
            }

            this.OnApplyChildClip();
        }

        /// <summary>
        /// Resizes the child element's clip to re-fit within the bounds of the border.
        /// </summary>
        protected virtual void OnApplyChildClip()
        {
             var child = this.Child;
             // With no child there is nothing to clip.
             if (child == null)
             {
                return;
             }

             // A zero width or height would give an empty rectangle, so the clip is left unchanged
             // until the control has a real size.
             if (this.ActualHeight > 0)
             {
                 if (this.ActualWidth > 0)
                 {
                     // A new Geometry replaces the child's clip on every call, so the clip always
                     // follows the current size, thickness and corner radius.
                     child.Clip = GetRoundRectangle(
                         new Rect(0, 0, this.ActualWidth, this.ActualHeight),
                         this.BorderThickness,
                         this.CornerRadius);
                 }
             }
        }

        /// <summary>
        /// Creates a Geometry to represent the supplied base rectangle with rounded corners cut out.
        /// </summary>
        /// <param name="baseRect">A base rectangle.</param>
        /// <param name="thickness">Border thickness.</param>
        /// <param name="cornerRadius">A series of radius values for each corner.</param>
        /// <returns>A new Geometry (StreamGeometry equivalent).</returns>
        /// <remarks>
        ///   The path is routed in the clockwise direction and is closed.
        ///   The corner radius will be converted to an ellipse to ensure a smooth cut.
        /// </remarks>
        public static Geometry GetRoundRectangle(Rect baseRect, Thickness thickness, CornerRadius cornerRadius)
        {
            double halfWide_Left = thickness.Left * 0.5;
            double halfWide_Top = thickness.Top * 0.5;
            double halfWide_Right = thickness.Right * 0.5;
            double halfWide_Bottom = thickness.Bottom * 0.5;

            // Adjust the corner radii for the stroke width (border thickness) where required
            if (cornerRadius.TopLeft < double.Epsilon)
            {
                // CornerRadius is a struct passed by value, so clamping it here does not change
                // the caller's value. Negative or tiny radii become zero, so the arcs below have
                // no size.
                cornerRadius.TopLeft = 0;
            }

            if (cornerRadius.TopRight < double.Epsilon)
            {
                cornerRadius.TopRight = 0;
            }

            if (cornerRadius.BottomLeft < double.Epsilon)
            {
                cornerRadius.BottomLeft = 0;
            }

            if (cornerRadius.BottomRight < double.Epsilon)
            {
                cornerRadius.BottomRight = 0;
            }

            // Half thicknesses below epsilon are treated as zero.
            if (halfWide_Left < double.Epsilon)
            {
                // Tiny or negative thickness is treated as no inset, so the ellipses keep the full
                // corner radius.
                halfWide_Left = 0;
            }

            if (halfWide_Top < double.Epsilon)
            {
                halfWide_Top = 0;
            }

            if (halfWide_Right < double.Epsilon)
            {
                halfWide_Right = 0;
            }

            if (halfWide_Bottom < double.Epsilon)
            {
                halfWide_Bottom = 0;
            }

            // These allow us to inset the topleft ellipse by half the stroke width (thickness).
            Rect r1 = new Rect(
                baseRect.Left,
                baseRect.Top,
                System.Math.Max(0, cornerRadius.TopLeft - halfWide_Left),
                System.Math.Max(0, cornerRadius.TopLeft - halfWide_Right));

            // These allow us to inset the topright ellipse by half the stroke width (thickness).
            Rect r2 = new Rect(
                baseRect.Left + baseRect.Width - cornerRadius.TopRight + halfWide_Right,
                baseRect.Top,
                System.Math.Max(0, cornerRadius.TopRight - halfWide_Right),
                System.Math.Max(0, cornerRadius.TopRight - halfWide_Top));

            // These allow us to inset the bottomleft ellipse by half the stroke width (thickness).
            Rect r3 = new Rect(
                baseRect.Left,
                baseRect.Top + baseRect.Height - cornerRadius.BottomLeft + halfWide_Bottom,
                System.Math.Max(0, cornerRadius.BottomLeft - halfWide_Left),
                System.Math.Max(0, cornerRadius.BottomLeft - halfWide_Bottom));

            // These allow us to inset the bottomright ellipse by half the stroke width (thickness).
            Rect r4 = new Rect(
                baseRect.Left + baseRect.Width - cornerRadius.BottomRight + halfWide_Right,
                baseRect.Top + baseRect.Height - cornerRadius.BottomRight + halfWide_Bottom,
                System.Math.Max(0, cornerRadius.BottomRight - halfWide_Right),
                System.Math.Max(0, cornerRadius.BottomRight - halfWide_Bottom));

            // Share the width between the top ellipses where they overlap.
            if (r1.Right > r2.Left)
            {
                // Corners too wide to sit side by side get the full width in proportion to their
                // widths. For a width of 100 with ellipse widths of 80 and 60, the left one gets
                // 80 / 140 * 100 ≈ 57.14 and the right one the remaining 42.86, so they meet
                // exactly.
                double topLeftWidth = r1.Width / (r1.Width + r2.Width) * baseRect.Width;
                r1 = new Rect(r1.Left, r1.Top, topLeftWidth, r1.Height);
                // Max(0, ...) keeps the remaining width from going negative, because a Rect with a
                // negative size throws.
                r2 = new Rect(baseRect.Left + topLeftWidth, r2.Top, System.Math.Max(0, baseRect.Width - topLeftWidth), r2.Height);
            }

            // Share the height between the right ellipses where they overlap.
            if (r2.Bottom > r4.Top)
            {
                // This uses r2 as already narrowed by the top step. The top-right corner keeps the
                // same share of the full height, and r4 starts where it ends.
                double topRightHeight = r2.Height / (r2.Height + r4.Height) * baseRect.Height;
                r2 = new Rect(r2.Left, r2.Top, r2.Width, topRightHeight);
                r4 = new Rect(r4.Left, baseRect.Top + topRightHeight, r4.Width, System.Math.Max(0, baseRect.Height - topRightHeight));
            }

            // Share the width between the bottom ellipses where they overlap.
            if (r4.Left < r3.Right)
            {
                // This takes r4's width after the right-side step. The bottom corners split the
                // full width in proportion, and r4 begins at the split point.
                double bottomLeftWidth = r3.Width / (r3.Width + r4.Width) * baseRect.Width;
                r3 = new Rect(r3.Left, r3.Top, bottomLeftWidth, r3.Height);
                r4 = new Rect(baseRect.Left + bottomLeftWidth, r4.Top, System.Math.Max(0, baseRect.Width - bottomLeftWidth), r4.Height);
            }

            // Share the height between the left ellipses where they overlap.
            if (r3.Top < r1.Bottom)
            {
                // This runs last, so r1 and r3 carry any width changes from the earlier steps.
                // Only their heights are shared out here.
                double topLeftHeight = r1.Height / (r1.Height + r3.Height) * baseRect.Height;
                r1 = new Rect(r1.Left, r1.Top, r1.Width, topLeftHeight);
                r3 = new Rect(r3.Left, baseRect.Top + topLeftHeight, r3.Width, System.Math.Max(0, baseRect.Height - topLeftHeight));
            }

            // StreamGeometry is filled through the context, and the figure is completed only when
            // the using block disposes it.
            StreamGeometry returned = new StreamGeometry();
            using (StreamGeometryContext builder = returned.Open())
            {
                // TopLeft
                builder.BeginFigure(r1.BottomLeft, true, true);
                // The figure starts at the bottom of the top-left ellipse and arcs clockwise to
                // its top right. Each corner's arc ends where the next straight edge begins, which
                // keeps the outline closed and in one direction.
                builder.ArcTo(r1.TopRight, r1.Size, 0.0, false, SweepDirection.Clockwise, true, true);

                // Top|TopRight
                builder.LineTo(r2.TopLeft, true, true);
                // The arc ends at r2's bottom-right, so the next LineTo runs down the right edge
                // to r4.
                builder.ArcTo(r2.BottomRight, r2.Size, 0.0, false, SweepDirection.Clockwise, true, true);

                // Right|BottomRight
                builder.LineTo(r4.TopRight, true, true);
                // The arc ends at r4's bottom-left, so the next line runs left along the bottom
                // edge.
                builder.ArcTo(r4.BottomLeft, r4.Size, 0.0, false, SweepDirection.Clockwise, true, true);

                // Bottom|BottomLeft
                builder.LineTo(r3.BottomRight, true, true);
                // The arc ends at r3's top-left, and the closed figure draws the left edge back to
                // the start point.
                builder.ArcTo(r3.TopLeft, r3.Size, 0.0, false, SweepDirection.Clockwise, true, true);
            }

            return returned;
        }
    }
}
