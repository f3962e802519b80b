using System.Windows;

namespace DravoVo.Utils
{
    /// <summary>
    /// Carries a binding source into places outside the visual tree (item container styles), as
    /// CalendarControl.xaml's resource "proxy" does.
    /// </summary>
    public class BindingProxy : Freezable
    {
        public static readonly DependencyProperty BindingSourceProperty =
            DependencyProperty.Register("BindingSource", typeof(object), typeof(BindingProxy), new PropertyMetadata(null));

        public object BindingSource
        {
            get { return GetValue(BindingSourceProperty); }
            set { SetValue(BindingSourceProperty, value); }
        }

        protected override Freezable CreateInstanceCore() => new BindingProxy();
    }
}
