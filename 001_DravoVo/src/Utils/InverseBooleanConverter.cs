using System;
using System.Globalization;
using System.Windows.Data;

namespace DravoVo.Utils
{
    /// <summary>
    /// Turns true into false and back, both ways: the round menu's items are open while the
    /// window is not closed (RoundMenuWindow.xaml).
    /// </summary>
    public class InverseBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(value is bool && (bool)value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Convert(value, targetType, parameter, culture);
        }
    }
}
