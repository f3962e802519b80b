using System;
using System.Windows;
using System.Windows.Data;

namespace DravoVo.Utils
{
    /// <summary>
    /// Transform the size based on the parameter
    /// </summary>
    public class TransformSizeConverter : IValueConverter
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
            // This is a direct unbox, so a null value or one that is not a Size throws.
            Size canvasSize = (Size)value;
            // The parameter gives the ink size passed on to the transform; it falls back to an
            // empty size.
            Size inkSize = Converter.ToSize(parameter, new Size());
            // The true flag is passed through to ImageUtils.TransformSize.
            return ImageUtils.TransformSize(canvasSize, inkSize, true);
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
