/*
 * Turns a brush or a colour value into a brush and can set its opacity from the converter
 * parameter.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace DravoVo.Utils
{
    public class BrushOpacityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Brush brush;
            if (value != null && value is Brush)
            {
                // Clones only when an opacity will be set, so the bound brush itself is not
                // altered; without a parameter the same instance is returned.
                brush = parameter == null ? (Brush)value : ((Brush)value).Clone();
            }
            else
            {
                brush = Converter.ToColorBrush(value, null, true, true);
            }

            if (parameter != null)
            {
                // Parsed with en-GB formatting rather than the binding culture; for example, "0.5"
                // gives half opacity.
                brush.Opacity = Converter.ToDouble(parameter, 0, "en-GB");
            }

            return brush;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
