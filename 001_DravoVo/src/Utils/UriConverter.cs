using System;
using System.Windows;
using System.Windows.Data;


namespace DravoVo.Utils
{
    /// <summary>
    /// A converter that adds filter to the uri
    /// </summary>
    public class UriConverter : IValueConverter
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
            if (value == null)
            {
                // Null input is handed straight to Converter.ToUri, so its null rule applies.
                return Converter.ToUri(value);
            }

            string uri = null;
            if (value is String)
            {
                uri = Converter.ToString(value);
            }
            else
            {
                // Values that are not strings, such as an existing Uri, skip the formatting step.
                return Converter.ToUri(value);
            }

            if (parameter == null)
            {
                return Converter.ToUri(uri);
            }
            else
            {
                // The parameter is a format string with the value as argument 0, so "{0}?s=1" with
                // "a" gives "a?s=1". Any brace in the parameter that is not a placeholder makes
                // string.Format throw.
                string filter = string.Format(parameter.ToString(), uri);

                return Converter.ToUri(filter);
            }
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
