/*
 * Looks up a localized string: the bound value is a LanguageDictionary, and the converter
 * parameter is the key passed to its GetValue.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace DravoVo.Utils
{
    public class LanguageDictionaryConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            LanguageDictionary languageDictionary = value as LanguageDictionary;
            string key = Converter.ToString(parameter);
            // A value that is not a dictionary, or a null or empty key, returns null without
            // calling GetValue.
            if (languageDictionary != null && !string.IsNullOrEmpty(key))
            {
                return languageDictionary.GetValue(key);
            }

            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
