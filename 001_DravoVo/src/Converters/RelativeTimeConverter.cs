using System;
using System.Globalization;
using System.Windows.Data;
using DravoVo.Utils;

namespace DravoVo.Converters
{
    /// <summary>
    /// A meeting's times as the calendar shows them: "start - end" (the start alone without an
    /// end), in local time.
    /// </summary>
    public class RelativeTimeConverter : IValueConverter
    {
        public static RelativeTimeConverter Instance { get; } = new RelativeTimeConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is MeetingScheduled scheduled)) return string.Empty;
            var start = scheduled.Start.LocalDateTime.ToString("t", culture);
            return scheduled.End.HasValue ? start + " - " + scheduled.End.Value.LocalDateTime.ToString("t", culture) : start;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
