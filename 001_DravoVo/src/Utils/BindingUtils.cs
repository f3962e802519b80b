/*
 * WPF binding converters that turn a comparison into a Visibility, a bool, or a match across three
 * bound values. The two single-value converters pass the bound value and parameter to
 * ArithmeticConverter with bool as the target type, then map that result through
 * Converter.ToBoolean. The multi-value converter compares its first two values as strings and also
 * requires the third to be true. Every ConvertBack throws NotSupportedException, so all three suit
 * one-way bindings only.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Data;

namespace DravoVo.Utils
{
    public class CompareToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var arConverter = new ArithmeticConverter();
            bool i_b_bValue;
            i_b_bValue = Converter.ToBoolean(arConverter.Convert(value, typeof(bool), parameter, culture), false);
            // A false result gives Collapsed rather than Hidden, so the element also gives up its
            // layout space.
            if (i_b_bValue == false)
                return Visibility.Collapsed;
            else
                return Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class CompareToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var arConverter = new ArithmeticConverter();
            bool i_b_bValue;
            i_b_bValue = Converter.ToBoolean(arConverter.Convert(value, typeof(bool), parameter, culture), false);
            return i_b_bValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class SelectedInkPageConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values == null)
                return false;

            // A null array or fewer than three values yields false instead of an index error.
            if (values.Length < 3)
                return false;

            string strTargetValue = Converter.ToString(values[0], null);
            string strDefaultValue = Converter.ToString(values[1], null);
            bool bIsStarIcon = Converter.ToBoolean(values[2], false);

            // If both values come back as null, == treats them as equal, so the outcome then rests
            // on the third value alone.
            return strTargetValue == strDefaultValue && bIsStarIcon;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
