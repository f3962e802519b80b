using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;

namespace DravoVo
{
    /// <summary>
    /// A round menu: its central item in the middle and its items laid out on a circle round it,
    /// the first at the top, the others clockwise. Items are visual children, so they are found in
    /// the visual tree by name. A closed menu is collapsed; the central item closes it.
    /// </summary>
    public class RadialMenu : Panel
    {
        public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register("IsOpen", typeof(bool), typeof(RadialMenu),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((RadialMenu)d).ResetVisibility()));

        public static readonly DependencyProperty CentralItemProperty = DependencyProperty.Register("CentralItem", typeof(RadialMenuCentralItem), typeof(RadialMenu),
            new FrameworkPropertyMetadata(null, (d, e) => ((RadialMenu)d).OnCentralItemChanged((RadialMenuCentralItem)e.OldValue, (RadialMenuCentralItem)e.NewValue)));

        public RadialMenu()
        {
            Items = new ObservableCollection<RadialMenuItem>();
            Items.CollectionChanged += Items_CollectionChanged;
            ResetVisibility();
        }

        public bool IsOpen
        {
            get { return (bool)GetValue(IsOpenProperty); }
            set { SetValue(IsOpenProperty, value); }
        }

        public RadialMenuCentralItem CentralItem
        {
            get { return (RadialMenuCentralItem)GetValue(CentralItemProperty); }
            set { SetValue(CentralItemProperty, value); }
        }

        public ObservableCollection<RadialMenuItem> Items { get; }

        private void ResetVisibility()
        {
            Visibility = IsOpen ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnCentralItemChanged(RadialMenuCentralItem oldItem, RadialMenuCentralItem newItem)
        {
            if (oldItem != null)
            {
                oldItem.Click -= CentralItem_Click;
                InternalChildren.Remove(oldItem);
            }
            if (newItem != null)
            {
                newItem.Click += CentralItem_Click;
                InternalChildren.Add(newItem);
            }
        }

        private void CentralItem_Click(object sender, RoutedEventArgs e)
        {
            IsOpen = false;
        }

        private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // The children follow the items; the central item stays among them.
            InternalChildren.Clear();
            if (CentralItem != null)
                InternalChildren.Add(CentralItem);
            foreach (var item in Items)
                InternalChildren.Add(item);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            foreach (UIElement child in InternalChildren)
                child.Measure(availableSize);

            double width = double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width;
            double height = double.IsInfinity(availableSize.Height) ? 0 : availableSize.Height;
            return new Size(width, height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var centre = new Point(finalSize.Width / 2, finalSize.Height / 2);

            if (CentralItem != null)
                ArrangeAt(CentralItem, centre);

            double largest = 0;
            foreach (var item in Items)
                largest = Math.Max(largest, Math.Max(item.DesiredSize.Width, item.DesiredSize.Height));
            double radius = Math.Max(0, (Math.Min(finalSize.Width, finalSize.Height) - largest) / 2);

            for (int i = 0; i < Items.Count; i++)
            {
                double angle = 2 * Math.PI * i / Items.Count;
                ArrangeAt(Items[i], new Point(centre.X + radius * Math.Sin(angle), centre.Y - radius * Math.Cos(angle)));
            }

            return finalSize;
        }

        private static void ArrangeAt(UIElement element, Point centre)
        {
            var size = element.DesiredSize;
            element.Arrange(new Rect(new Point(centre.X - size.Width / 2, centre.Y - size.Height / 2), size));
        }
    }

    /// <summary>
    /// An item of a RadialMenu: a button, its look and its command given by its style.
    /// </summary>
    public class RadialMenuItem : Button
    {
    }

    /// <summary>
    /// The item in the middle of a RadialMenu; a click on it closes the menu.
    /// </summary>
    public class RadialMenuCentralItem : Button
    {
    }
}
