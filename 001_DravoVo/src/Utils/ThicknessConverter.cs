/*
 * Scales each side of a thickness by the numeric converter parameter; for example, 10,5,10,5 with
 * 0.5 gives 5,2.5,5,2.5.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DravoVo.Utils
{
    public class ThicknessConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double factor = Converter.ToDouble(parameter, 0, null);

            // A zero factor returns an empty thickness at once, without converting the bound
            // value.
            if (factor == 0)
            {
                return new Thickness(0);
            }

            Thickness t = Converter.ToThickness(value);
            return new Thickness(t.Left * factor, t.Top * factor, t.Right * factor, t.Bottom * factor);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
