using System.Windows;
using System.Windows.Controls;

namespace DravoVo
{
    /// <summary>
    /// A tap, double tap or hold on a list item: the item, the point in the item where it happened,
    /// the gesture's routed event and the element that first received the input.
    /// </summary>
    public class TapItemEventArgs : RoutedEventArgs
    {
        public TapItemEventArgs(ListBoxItem element, Point point, RoutedEvent routedEvent, object originalSource)
            : base(routedEvent, originalSource)
        {
            Element = element;
            Point = point;
        }

        public ListBoxItem Element { get; }

        public Point Point { get; }
    }
}
