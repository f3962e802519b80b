using System;
using System.Windows.Data;
using System.Windows;
using System.Windows.Media;

namespace DravoVo.Utils
{
    /// <summary>
    /// Reports the size to export
    /// </summary>
    public class ScaleToElementConverter : IMultiValueConverter
    {
        /// <summary>
        /// Converts value.
        /// </summary>
        /// <param name="values">The data binding values.</param>
        /// <param name="targetType">Target type of binding property</param>
        /// <param name="parameter">The data binded object.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns></returns>
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values == null)
            {
                return null;
            }

            object result;
            // The length test is always true, so an empty array reaches values[0] and throws.
            if (values.Length >= 0)
            {
                // Without a second value the first value is returned, only converted to the target
                // type.
                result = Converter.ChangeType(values[0], targetType);
            }
            else
            {
                return null;
            }

            if (values.Length >= 2)
            {
                Visual visual = values[1] as Visual;
                Visual scaleRelative = null;
                if (values.Length >= 3)
                {
                    scaleRelative = values[2] as Visual;
                }

                if (scaleRelative == null)
                {
                    // With no explicit reference visual, the scale is measured against the window
                    // holding the element.
                    scaleRelative = Window.GetWindow(visual);
                }

                if (scaleRelative == null)
                {
                    // An element not yet in a window has no reference, so null is returned until
                    // it is attached.
                    return null;
                }

                // Mapping a unit square into the reference gives the element's rendered horizontal
                // scale: a width of 2 means doubled, so values are halved to keep the same
                // on-screen size.
                Rect dimensions = visual.TransformToVisual(scaleRelative).TransformBounds(new Rect(0, 0, 1, 1));
                // Only the width is used, so vertical scale differences are ignored.
                double scale = 1/ dimensions.Width;

                if (targetType == typeof(CornerRadius))
                {
                    // The unbox requires the first value to convert to CornerRadius, or this cast
                    // throws.
                    CornerRadius resultCornerRadius = (CornerRadius)result;
                    return new CornerRadius(resultCornerRadius.TopLeft * scale,
                        resultCornerRadius.TopRight * scale,
                        resultCornerRadius.BottomRight * scale,
                        resultCornerRadius.BottomLeft * scale);
                }
                else if (targetType == typeof(Thickness))
                {
                    Thickness resultThickness = (Thickness)result;
                    return new Thickness(resultThickness.Left * scale,
                        resultThickness.Top * scale,
                        resultThickness.Right * scale,
                        resultThickness.Bottom * scale);
                }
                else
                {
                    // Other targets are scaled as doubles; unreadable values become 0.
                    return Converter.ChangeType(Converter.ToDouble(result, 0.0) * scale, targetType);
                }
            }
            else
            {
                return result;
            }
        }

        /// <summary>
        /// Converts value.
        /// </summary>
        /// <param name="value">The value that is produced to the binding target.</param>
        /// <param name="targetTypes">The type to convert to.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns></returns>
        /// <exception cref="NotImplementedException"></exception>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
