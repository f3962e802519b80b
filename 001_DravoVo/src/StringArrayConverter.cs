/*
 * Turns delimited text into string arrays in two ways: the TypeConverter path serves XAML
 * attribute parsing, and the IValueConverter path serves bindings. Each path passes a different
 * set of separators to SplitTo.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Data;
using DravoVo.Utils;

namespace DravoVo
{
    public class StringArrayConverter : TypeConverter, IValueConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            if (sourceType == typeof(string))
            {
                return true;
            }

            return base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string valueString)
            {
                // Splits on semicolons and commas only; space is not passed as a separator here.
                return valueString.SplitTo<string>(new string[] { ";", "," }, true);
            }

            return base.ConvertFrom(context, culture, value);
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // An existing array is returned unchanged.
            if (value is string[] s)
            {
                return value;
            }
            else if (value is string)
            {
                // A non-empty ConverterParameter, read as text, replaces the default separators.
                string parameterSeparator = Converter.ToString(parameter, null);

                if (!string.IsNullOrEmpty(parameterSeparator))
                {
                    return ((string)value).SplitTo<string>(parameterSeparator, true);
                }

                // With no parameter, space also separates items, unlike in ConvertFrom.
                return ((string)value).SplitTo<string>(new string[] { ";", ",", " " }, true);
            }

            // Any other value, including null, yields null.
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only one-way bindings are supported; writing back always throws.
            throw new NotSupportedException();
        }
    }
}
