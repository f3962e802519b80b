using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DravoVo.Utils
{
    /// <summary>
    /// A converter that returns the value with it's size rounded to integers.
    /// </summary>
    public class SizeConverter : IValueConverter
    {
        /// <summary>
        /// Converts value. 
        /// In this instance the value is a Size value with the size rounded to integers.
        /// </summary>
        /// <param name="value">The value that is produced to the binding target.</param>
        /// <param name="targetType">The type to convert to.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>A converted value. If the method returns null, the valid null value is used.</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The parameter size is only the fallback for value; when the parameter cannot be read
            // it falls back to an empty size.
            Size desiredSize = Converter.ToSize(parameter, new Size());
            Size result = Converter.ToSize(value, desiredSize);
            // Output is a "width;height" string rounded with Math.Round's default banker's
            // rounding, so 2.5 becomes 2 and 3.5 becomes 4. ToString uses the current thread
            // culture.
            return Math.Round(result.Width).ToString() + ";" + Math.Round(result.Height).ToString();
        }
        
        /// <summary>
        /// Converts value. 
        /// In this instance the value is a Size value with the size rounded to integers.
        /// </summary>
        /// <param name="value">The value that is produced to the binding target.</param>
        /// <param name="targetType">The type to convert to.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>A converted value. If the method returns null, the valid null value is used.</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Size desiredSize = Converter.ToSize(parameter, new Size());

            // This does not undo the rounded string form; the true argument is passed to
            // Converter.ToSize and the result is a Size.
            return Converter.ToSize(value, desiredSize, true);
        }
    }
}
