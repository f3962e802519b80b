using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DravoVo.Utils
{
    /// <summary>
    /// Visible when a count equals the converter parameter (e.g. '0' for the empty-list message),
    /// otherwise collapsed.
    /// </summary>
    public class DataCountToVisibilityConverter : IValueConverter
    {
        public static DataCountToVisibilityConverter Instance { get; } = new DataCountToVisibilityConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            System.Convert.ToInt32(value ?? 0) == System.Convert.ToInt32(parameter ?? 0, CultureInfo.InvariantCulture)
                ? Visibility.Visible : Visibility.Collapsed;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
