using System;
using System.Windows.Media;

namespace DravoVo.Utils
{
    /// <summary>
    /// The extension forms in which the code calls Converter's, FileUtils' and string's helpers.
    /// </summary>
    public static class ConversionExtensions
    {
        public static Uri ToUri(this object value, Uri failureReturnValue = null) => Converter.ToUri(value, failureReturnValue);

        public static int ToInteger(this object value, int failureReturnValue = 0, string cultureName = null) => Converter.ToInteger(value, failureReturnValue, cultureName);

        public static SolidColorBrush ToColorBrush(this object value, SolidColorBrush failureReturnValue = null, bool freeze = true, bool useOpacityForAlpha = true) =>
            Converter.ToColorBrush(value, failureReturnValue, freeze, useOpacityForAlpha);

        public static T ToEnum<T>(this object value, T failureValue = default) => Converter.ToEnum(value, failureValue);

        public static string FormatWith(this string format, params object[] args) => string.Format(format, args);

        /// <summary>
        /// The path with its {AppFolder}-style placeholders replaced, as FileUtils.GetAbsolutePath gives it.
        /// </summary>
        public static string GetAbsolutePath(this string path) => FileUtils.GetAbsolutePath(path);

        public static bool OrdinalStartsWith(this string value, string start) => value != null && value.StartsWith(start, StringComparison.Ordinal);

        public static string GetFullTypeName(this Type type) => type?.FullName;
    }
}
