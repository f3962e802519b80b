using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;

namespace DravoVo.Media
{
    /// <summary>
    /// Keeps a list's selected item in view: when SelectedIndex changes, the list scrolls to it.
    /// </summary>
    public class ListViewSelectedIndexSmoothScrollBehavior : Behavior<ListBox>
    {
        public static readonly DependencyProperty SelectedIndexProperty =
            DependencyProperty.Register("SelectedIndex", typeof(int), typeof(ListViewSelectedIndexSmoothScrollBehavior),
                new FrameworkPropertyMetadata(-1, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    (d, e) => ((ListViewSelectedIndexSmoothScrollBehavior)d).ScrollToSelected()));

        public int SelectedIndex
        {
            get { return (int)GetValue(SelectedIndexProperty); }
            set { SetValue(SelectedIndexProperty, value); }
        }

        private void ScrollToSelected()
        {
            var list = AssociatedObject;
            if (list != null && SelectedIndex >= 0 && SelectedIndex < list.Items.Count)
                list.ScrollIntoView(list.Items[SelectedIndex]);
        }
    }
}
