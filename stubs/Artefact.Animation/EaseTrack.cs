// Part of the Artefact.Animation stand-in (the library is not served): one value that an ease moves, read when the
// ease begins and set on each frame between that start and its end value.
using System;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Media;

namespace Artefact.Animation
{
    internal sealed class EaseTrack
    {
        private readonly Action begin;
        private readonly Action<double> show;
        private object start;

        public EaseTrack(object key, Func<object> read, Action<object> write, object end)
        {
            Key = key;
            begin = () => start = read();
            show = shown => write(Between(start, end, shown));
        }

        /// <summary>A track for a property registered in AnimationTypes, which reads and sets it itself.</summary>
        private EaseTrack(string key, GetterSetter getterSetter, object target, object end)
        {
            Key = key;
            var data = new GetterSetterData { ValueEnd = end };
            begin = () => data.ValueStart = getterSetter.Getter(target, data);
            show = shown => getterSetter.Setter(target, data, shown);
        }

        /// <summary>What the ease drives: a DependencyProperty, or a name such as a property's or "autoalpha".</summary>
        public object Key { get; }

        public void Begin() => begin();

        public void Show(double shown) => show(shown);

        public static bool SameKey(object a, object b) =>
            a is string x && b is string y ? string.Equals(x, y, StringComparison.OrdinalIgnoreCase) : Equals(a, b);

        /// <summary>A track for a DependencyProperty of a DependencyObject, or for a property named by a string (registered in AnimationTypes, else public).</summary>
        public static EaseTrack For(object target, object property, object value)
        {
            if (property is DependencyProperty dependencyProperty)
            {
                var element = (DependencyObject)target;
                return new EaseTrack(dependencyProperty, () => element.GetValue(dependencyProperty),
                    v => element.SetValue(dependencyProperty, v), ConvertTo(value, dependencyProperty.PropertyType));
            }
            var name = (string)property;
            if (AnimationTypes.GetterSetterHash.TryGetValue(name, out var getterSetter))
                return new EaseTrack(name, getterSetter, target, value);
            var info = target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)
                ?? throw new ArgumentException($"{target.GetType().Name} has no property {name}", nameof(property));
            return new EaseTrack(name, () => info.GetValue(target), v => info.SetValue(target, v), ConvertTo(value, info.PropertyType));
        }

        /// <summary>An end value given as another number type, such as 2 for a double, takes the property's type.</summary>
        private static object ConvertTo(object value, Type type) =>
            value is IConvertible && !type.IsInstanceOfType(value) && typeof(IConvertible).IsAssignableFrom(type)
                ? Convert.ChangeType(value, type, CultureInfo.InvariantCulture)
                : value;

        private static double Between(double a, double b, double shown) => a + (b - a) * shown;

        private static Color Between(Color a, Color b, double shown) => Color.FromArgb(
            (byte)Math.Round(Between(a.A, b.A, shown)), (byte)Math.Round(Between(a.R, b.R, shown)),
            (byte)Math.Round(Between(a.G, b.G, shown)), (byte)Math.Round(Between(a.B, b.B, shown)));

        /// <summary>
        /// The value part of the way from start to end. A type that has no values between (or a start of another
        /// kind) keeps its start until the end.
        /// </summary>
        private static object Between(object from, object to, double shown)
        {
            if (shown >= 1)
                return to;
            switch (to)
            {
                case double b when from is double a:
                    return Between(a, b, shown);
                case Point b when from is Point a:
                    return new Point(Between(a.X, b.X, shown), Between(a.Y, b.Y, shown));
                case Size b when from is Size a && !a.IsEmpty:
                    return new Size(Math.Max(0, Between(a.Width, b.Width, shown)), Math.Max(0, Between(a.Height, b.Height, shown)));
                case Thickness b when from is Thickness a:
                    return new Thickness(Between(a.Left, b.Left, shown), Between(a.Top, b.Top, shown),
                        Between(a.Right, b.Right, shown), Between(a.Bottom, b.Bottom, shown));
                case Matrix b when from is Matrix a:
                    return new Matrix(Between(a.M11, b.M11, shown), Between(a.M12, b.M12, shown),
                        Between(a.M21, b.M21, shown), Between(a.M22, b.M22, shown),
                        Between(a.OffsetX, b.OffsetX, shown), Between(a.OffsetY, b.OffsetY, shown));
                case Color b when from is Color a:
                    return Between(a, b, shown);
                case SolidColorBrush b when from is SolidColorBrush a:
                    return new SolidColorBrush(Between(a.Color, b.Color, shown));
                default:
                    return from;
            }
        }
    }
}
