using System;
using System.Windows;
using System.Windows.Data;

namespace DravoVo.Utils
{
    /// <summary>
    /// Given a double scale value, converts it to a percentage and binds
    /// it to the target.
    /// </summary>
    public class DoubleToPercentConverter : IValueConverter
    {
        /// <summary>
        /// Converts value.
        /// </summary>
        /// <param name="value">The value that is produced to the binding target.</param>
        /// <param name="targetType">The type to convert to.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>A converted value. If the method returns null, the valid null value is used.</returns>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Unreadable values become 0 and fall into the empty-text case.
            double scale = Converter.ToDouble(value, 0);
            if (scale <= 0)
            {
                // Zero or negative scales show nothing instead of "0%".
                return string.Empty;
            }

            // A scale of 1.255 gives 125.5, which rounds to 126 by the default banker's rounding.
            // A scale of 0.5 shows " 50%".
            double result = Math.Round(scale * 100, 0);
            // The leading space is part of the output text.
            return " " + result.ToString() + "%";
        }

        /// <summary>
        /// Converts value.
        /// </summary>
        /// <param name="value">The value that is produced to the binding target.</param>
        /// <param name="targetType">The type to convert to.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>A converted value. If the method returns null, the valid null value is used.</returns>
        /// <exception cref="NotImplementedException"></exception>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
