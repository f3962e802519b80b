using System;
using System.Threading;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows;

namespace DravoVo.Utils
{
    /// <summary>
    /// Converts an Array of byte to the ImageSource
    /// </summary>
    public class ByteToImageSourceConverter : IValueConverter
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
            // Null or non-byte input reaches ImageUtils as null. The parameter gives the decode
            // size, an empty size when missing, and no cancellation token is supplied.
            return ImageUtils.GetBitmapImageFromByte(value as byte[], Converter.ToSize(parameter, new Size()), CancellationToken.None, false, false);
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
