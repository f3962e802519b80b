/*
 * Uses the first bound value as a composite format string and the second as its {0} argument, so
 * "Total: {0}" with 5 gives "Total: 5".
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace DravoVo.Utils
{
    public class FormatConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values != null)
                if (values.Length >= 2)
                    return string.Format(Converter.ToString(values[0]), Converter.ToString(values[1]));

            // A null array or fewer than two values yields null.
            return null;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
