using System;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace DravoVo.Utils
{
    /// <summary>
    /// The shadow under CalendarControl's calendar icon, written in XAML as an element
    /// (Path.Effect): it gives the framework's drop shadow with these values.
    /// </summary>
    [MarkupExtensionReturnType(typeof(Effect))]
    public class BitmapMultiShadowEffect : MarkupExtension
    {
        public Color Color { get; set; } = Colors.Black;
        public double Opacity { get; set; } = 1;
        public double Direction { get; set; } = 315;
        public double ShadowDepth { get; set; } = 5;
        public double BlurRadius { get; set; } = 5;

        public override object ProvideValue(IServiceProvider serviceProvider) =>
            new DropShadowEffect { Color = Color, Opacity = Opacity, Direction = Direction, ShadowDepth = ShadowDepth, BlurRadius = BlurRadius };
    }
}
