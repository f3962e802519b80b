/*
 * Negates every side of a Thickness, so 4,2,4,2 becomes -4,-2,-4,-2.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DravoVo.Utils
{
    public class InvertedThicknessConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The direct unboxing cast needs a Thickness; another type throws
            // InvalidCastException, and null throws NullReferenceException.
            Thickness t = (Thickness)value;
            return new Thickness(t.Left * -1, t.Top * -1, t.Right * -1, t.Bottom * -1);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
