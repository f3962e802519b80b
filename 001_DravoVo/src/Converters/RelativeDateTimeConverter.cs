using System;
using System.Globalization;
using System.Windows.Data;
using DravoVo.Utils;

namespace DravoVo.Converters
{
    /// <summary>
    /// A meeting's start as the calendar shows its day: today, tomorrow, or the date.
    /// </summary>
    public class RelativeDateTimeConverter : IValueConverter
    {
        public static RelativeDateTimeConverter Instance { get; } = new RelativeDateTimeConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is DateTimeOffset start)) return string.Empty;
            var days = (start.LocalDateTime.Date - DateTime.Today).Days;
            if (days == 0) return LanguageDictionary.Default.GetValue("CalendarToday");
            if (days == 1) return LanguageDictionary.Default.GetValue("CalendarTomorrow");
            return start.LocalDateTime.ToString("d", culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
