/*
 * The multi-binding counterpart of ArithmeticConverter. Each placeholder {i} in the parameter is
 * replaced by the i-th bound value, formatted as an en-GB double. The finished formula is then
 * evaluated by ArithmeticConverter.ArithmeticFormula and converted to the target type. A
 * placeholder with no matching value is left in the formula unchanged.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace DravoVo.Utils
{
    public class MultiArithmeticConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            string formulaPattern = Converter.ToString(parameter, null);
            object result = null;
            if (!string.IsNullOrWhiteSpace(formulaPattern))
            {
                string _formula = formulaPattern;
                for (int i = 0; i <= values.Length - 1; i++)
                {
                    object context = values[i];
                    CultureInfo c = CultureInfo.CreateSpecificCulture("en-GB");
                    // The format produces "{0}", "{1}", and so on, and Replace substitutes every
                    // occurrence, so a placeholder may repeat. For example, values [3, 4] with
                    // "{0}*{1}+{0}" give "3*4+3".
                    _formula = _formula.Replace(
                        string.Format("{{{0}}}", i), Converter.ToDouble(context).ToString(c)
                    );
                }
                result = ArithmeticConverter.ArithmeticFormula(_formula);
            }
            return Converter.ChangeType(result, targetType, null);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // Only one-way multi-bindings are supported.
            throw new NotSupportedException();
        }
    }
}
