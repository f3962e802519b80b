/*
 * Passes a MultiBinding's values on as one object array, for example as a single command
 * parameter; ToArray returns a copy, not the incoming array.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace DravoVo.Utils
{
    public class CommandParametersConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            return values.ToArray();
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
