/*
 * Exposes a ScrollViewer's vertical and horizontal offsets as writable attached properties, so
 * they can be bound or animated, which ScrollViewer's own read-only offset properties do not
 * allow. Each change callback passes the new value to ScrollToVerticalOffset or
 * ScrollToHorizontalOffset.
 */
using System.Windows;
using System.Windows.Controls;

namespace DravoVo.Utils
{
    public class ScrollViewerUtils
    {
        /// <summary>
        /// The default is 0 and the callback runs only when the value changes, so setting 0 on a
        /// fresh element, or repeating the last value, does not scroll.
        /// </summary>
        public static readonly DependencyProperty VerticalOffsetProperty =
            DependencyProperty.RegisterAttached("VerticalOffset", typeof(double), typeof(ScrollViewerUtils),
                new PropertyMetadata(0d, VerticalOffsetChanged));

        public static readonly DependencyProperty HorizontalOffsetProperty =
            DependencyProperty.RegisterAttached("HorizontalOffset", typeof(double), typeof(ScrollViewerUtils),
                new PropertyMetadata(0d, HorizontalOffsetChanged));

        public static void SetVerticalOffset(DependencyObject element, double value)
        {
            element.SetValue(VerticalOffsetProperty, value);
        }

        public static double GetVerticalOffset(DependencyObject element)
        {
            return (double)element.GetValue(VerticalOffsetProperty);
        }

        /// <summary>
        /// The target must be a ScrollViewer; on any other element the cast throws
        /// InvalidCastException.
        /// </summary>
        private static void VerticalOffsetChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            ((ScrollViewer)obj).ScrollToVerticalOffset((double) e.NewValue);
        }

        public static void SetHorizontalOffset(DependencyObject element, double value)
        {
            element.SetValue(HorizontalOffsetProperty, value);
        }

        public static double GetHorizontalOffset(DependencyObject element)
        {
            return (double)element.GetValue(HorizontalOffsetProperty);
        }

        private static void HorizontalOffsetChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            ((ScrollViewer)obj).ScrollToHorizontalOffset((double) e.NewValue);
        }
    }
}
