/*
 * A one-way WPF value converter that builds an arithmetic expression from the bound value and the
 * ConverterParameter. It evaluates the expression with ExpressionParser and converts the result to
 * the binding's target type. Its static ArithmeticFormula is also used by
 * MultiArithmeticConverter.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace DravoVo.Utils
{
    public class ArithmeticConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string formulaPattern = Converter.ToString(parameter, null);
            object result = null;
            if (!string.IsNullOrWhiteSpace(formulaPattern))
            {
                // The en-GB culture formats the number with a '.' decimal point whatever the UI
                // culture is, so the parser receives "2.5" rather than "2,5".
                CultureInfo c = CultureInfo.CreateSpecificCulture("en-GB");
                string number = Converter.ToDouble(value).ToString(c);
                string _formula;
                // For example, value 10 with parameter "({0}+1)/2" gives "(10+1)/2", and with
                // parameter "*2" the number is prefixed to give "10*2".
                if (formulaPattern.Contains("{0}"))
                {
                    _formula = formulaPattern.Replace("{0}", number);
                }
                else
                {
                    _formula = string.Format("{0}{1}", number, formulaPattern);
                }
                result = ArithmeticFormula(_formula);
            }
            // A blank parameter leaves result null, and that null is what gets passed to
            // ChangeType.
            return Converter.ChangeType(result, targetType, null);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only one-way bindings are supported.
            throw new NotSupportedException();
        }

        public static object ArithmeticFormula(string formula)
        {
            return ExpressionParser.Compile(formula).DynamicInvoke();
        }
    }
}
