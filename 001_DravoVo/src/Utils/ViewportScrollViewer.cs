using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DravoVo.Utils
{
    /// <summary>
    /// A ScrollViewer that shows its content at Scale (1 is actual size).
    /// </summary>
    public class ViewportScrollViewer : ScrollViewer
    {
        public static readonly DependencyProperty ScaleProperty = DependencyProperty.Register("Scale", typeof(double), typeof(ViewportScrollViewer),
            new PropertyMetadata(1.0, (d, e) => ((ViewportScrollViewer)d).ApplyScale()));

        public double Scale
        {
            get => (double)GetValue(ScaleProperty);
            set => SetValue(ScaleProperty, value);
        }

        protected override void OnContentChanged(object oldContent, object newContent)
        {
            base.OnContentChanged(oldContent, newContent);
            ApplyScale();
        }

        private void ApplyScale()
        {
            if (Content is FrameworkElement content)
                content.LayoutTransform = new ScaleTransform(Scale, Scale);
        }
    }
}
