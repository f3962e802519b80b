using System;
using System.Windows;
using System.Windows.Data;

namespace DravoVo.Utils
{
    /// <summary>
    /// Converter to determine if an integer is equal to a list of other values
    /// and reports true is not equal.
    /// </summary>
    public class NotIntegerEqualConverter : IMultiValueConverter
    {
        /// <summary>
        /// Converts value.
        /// </summary>
        /// <param name="values">The values that is produced to the binding target.</param>
        /// <param name="targetType">The type to convert to.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>A converted value. If the method returns null, the valid null value is used.</returns>
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Null or empty input reports false, the same as "equal".
            if (values == null || values.Length == 0)
            {
                return false;
            }

            // The first value is the one compared; every later value is a candidate it must differ
            // from.
            int init = Converter.ToInteger(values[0]);
            for (int i = 1; i <= values.Length - 1; i++)
            {
                // Any single match ends the search with false; true needs a mismatch against every
                // other value.
                if (init == Converter.ToInteger(values[i]))
                {
                    return false;
                }
            }

            // With only one value there is nothing to match, so the result is true.
            return true;
        }

        /// <summary>
        /// Converts value.
        /// </summary>
        /// <param name="value">The value that is produced to the binding target.</param>
        /// <param name="targetTypes">The type to convert to.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>A converted value. If the method returns null, the valid null value is used.</returns>
        /// <exception cref="NotImplementedException"></exception>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
