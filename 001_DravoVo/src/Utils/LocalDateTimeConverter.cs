/*
 * Shows a bound DateTimeOffset at the machine's local offset; the instant stays the same, and only
 * the offset and clock time change.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace DravoVo.Utils
{
    public class LocalDateTimeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The unboxing cast needs a DateTimeOffset; a DateTime or null throws.
            DateTimeOffset dto = (DateTimeOffset)value;

            return dto.ToLocalTime();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
