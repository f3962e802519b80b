using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows;
using System.Windows.Media;
using DravoVo.Utils;
using System.Windows.Media.Animation;

namespace DravoVo.Utils
{
    /// <summary>
    /// Reports the transform scale inverse
    /// </summary>
    public class ScaleInverseConverter : IValueConverter
    {
        /// <summary>
        /// Converts value.
        /// </summary>
        /// <param name="value">The value that is produced to the binding target.</param>
        /// <param name="targetType">The type to convert to.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>A converted value. If the method returns null, the valid null value is used.</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Transform transform = value as Transform;
            if (transform == null)
            {
                return null;
            }

            // Only the decomposed scale matters here; rotation and translation in the transform
            // are ignored.
            Transformation2D test = transform.Value.Decompose2D();
            // Rounded to four places, so a scale of 3 gives 0.3333. A zero scale gives infinity.
            double scaleInverseX = Math.Round(1/test.ScaleX, 4);
            double scaleInverseY = Math.Round(1 / test.ScaleY, 4);

            if (targetType.Equals(typeof(Transform)))
            {
                ScaleTransform scaleTransform = new ScaleTransform();
                scaleTransform.ScaleX = scaleInverseX;
                scaleTransform.ScaleY = scaleInverseY;

                return scaleTransform;
            }
            else if (targetType.Equals(typeof(Thickness)))
            {
                // The parameter is parsed with en-GB rules whatever the binding culture, so XAML
                // margins read the same on every machine.
                Thickness parameterThickness = Converter.ToThickness(parameter, new Thickness(0), true, "en-GB");

                Thickness result = new Thickness();
                // Each side is divided by the scale on its own axis: a margin of 10 under a 2x
                // horizontal scale becomes 5.
                result.Left = parameterThickness.Left * scaleInverseX;
                result.Top = parameterThickness.Top * scaleInverseY;
                result.Right = parameterThickness.Right * scaleInverseX;
                result.Bottom = parameterThickness.Bottom * scaleInverseY;

                return result;
            }
            else if (targetType.Equals(typeof(int)))
            {
                // The integer branch returns the product of the parameter and the X inverse,
                // rounded to an integer.
                return (int)Math.Round(Converter.ToInteger(parameter, 0, "en-GB") * scaleInverseX);
            }
            else
            {
                // Every other target type uses only the X inverse, so non-uniform scales give the
                // horizontal result.
                return Converter.ToDouble(parameter, 0, "en-GB") * scaleInverseX;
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
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
