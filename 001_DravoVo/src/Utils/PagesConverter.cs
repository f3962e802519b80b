using System;
using System.Collections.Generic;
using System.Windows.Markup;
using System.Windows.Data;

namespace DravoVo.Utils
{
    /// <summary>
    /// Converter that returns the selectable number of pages.
    /// </summary>
    public class PagesConverter : MarkupExtension, IValueConverter
    {
        /// <summary>
        /// Provides a new instance of the <see cref="PagesConverter"/> class.
        /// </summary>
        /// <param name="serviceProvider">The service provider for this MarkupExtension.</param>
        /// <returns>An instance of the <see cref="PagesConverter"/> class.</returns>
        public override object ProvideValue(System.IServiceProvider serviceProvider)
        {
            // Returning this lets XAML use the converter inline without declaring a resource.
            return this;
        }

        /// <summary>
        /// Converts value. 
        /// In this instance the value is the total page count; the result
        /// holds every number from zero up to that count.
        /// </summary>
        /// <param name="value">The value that is produced to the binding target.</param>
        /// <param name="targetType">The type to convert to.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>A converted value. If the method returns null, the valid null value is used.</returns>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            List<int> pages = new List<int>();
            
            // Values that cannot be read as integers are treated the same as a count of zero or
            // less.
            int count = Converter.ToInteger(value);

            // Zero or negative counts give an empty array rather than just zero.
            if (count > 0)
            {
                // The bound is inclusive, so a count of 3 gives 0, 1, 2, 3: four entries.
                for (int i = 0; i <= count; i++)
                {
                    pages.Add(i);
                }
            }

            return pages.ToArray();
        }

        /// <summary>
        /// Converts value.
        /// </summary>
        /// <param name="value">The value that is produced to the binding target.</param>
        /// <param name="targetType">The type to convert to.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>A converted value. If the method returns null, the valid null value is used.</returns>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Returning null lets a two-way binding carry on without writing a value back.
            return null;
        }
    }
}
