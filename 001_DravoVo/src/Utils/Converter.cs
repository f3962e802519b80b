using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace DravoVo.Utils
{
    /// <summary>
    /// Provides type conversion methods for CLR types.
    /// </summary>
    public class Converter
    {
        /// <summary>
        /// Returns a value indicating whether a value is empty or equal to the default value of its own type.
        /// </summary>
        /// <param name="value">The value object to compare to the type.</param>
        /// <returns>A value indicating whether the value is empty or the default for its type.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsValueNothingForType(object value)
        {
            // The body is wrapped in a lambda that is invoked immediately. Any exception inside it
            // is turned into a false result.
            return ((Func<bool>)(() =>
            {
                try
                {
                    if (IsEmpty(value)) return true;

                    Type t;
                    object objectValue;
                    t = value.GetType();

                    // A value type's default is made with a new instance. A reference type's
                    // default comes from ChangeType with null input, which for string is null and
                    // for other reference types is also null.
                    if (t.IsValueType)
                        objectValue = Activator.CreateInstance(t);
                    else
                        objectValue = ChangeType(value: null, converType: t);

                    // Any exception, such as a type with no parameterless constructor, is treated
                    // as "not nothing".
                    return object.Equals(value, objectValue);
                }
                catch
                {
                    return false;
                }
            }))();
        }

        /// <summary>
        /// Returns a value indicating whether an object is null, empty or the default value of a non-primitive value type.
        /// </summary>
        /// <param name="obj">The object to check.</param>
        /// <returns>A value indicating whether the object is empty.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsEmpty(object obj)
        {
            Type valueType;

            if (obj == null) return true;

            // An empty string counts as empty, but a whitespace-only string does not.
            if (object.Equals(DBNull.Value, obj) || object.Equals(string.Empty, obj)) return true;

            if (object.Equals(obj, DependencyProperty.UnsetValue) || object.Equals(obj, Binding.DoNothing)) return true;

            valueType = obj.GetType();

            // Primitives, decimals and TimeSpans, such as 0 or false, are not treated as empty here,
            // so the numeric converters keep zero values. Structs at their default, such as
            // Guid.Empty or a default DateTime, do count as empty.
            if (!valueType.IsValueType || valueType.IsPrimitive || obj is decimal || obj is TimeSpan) return false;

            return Equals(obj, GetDefault(valueType));
        }

        /// <summary>
        /// Gets default value for a type
        /// </summary>
        /// <param name="t">Type</param>
        /// <returns>Default value for the type</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static object GetDefault(Type t)
        {
            try
            {
                // Open generic types cannot be instantiated, so they yield null the same way
                // reference types do.
                if (t == null || !t.IsValueType || t.ContainsGenericParameters)
                    return null;

                return Activator.CreateInstance(t);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Converts an object to a string
        /// </summary>
        /// <param name="value">The value to convert</param>
        /// <param name="nullOrEmptyReturnValue">The value to return if the value is empty or cannot be converted.</param>
        /// <returns>String representation of an object</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string ToString(object value, string nullOrEmptyReturnValue = null)
        {
            return ((Func<string>)(() =>
            {
                if (IsEmpty(value)) return nullOrEmptyReturnValue;

                // Strings are returned directly. Whitespace-only strings are kept as they are,
                // since only null and "" count as empty.
                if (value is string) return (string)value;

                try
                {
                    // The object's own ToString is used, which for most types is
                    // culture-sensitive. If it throws, the fallback is returned.
                    return value.ToString();
                }
                catch
                {
                    return nullOrEmptyReturnValue;
                }
            }))();
        }

        /// <summary>
        /// Converts a value to a Boolean
        /// </summary>
        /// <param name="value">The value to convert</param>
        /// <param name="failureReturnValue">The value to return if the object value cannot be converted.</param>
        /// <returns>Boolean representation of an object</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ToBoolean(object value, bool failureReturnValue = false)
        {
            try
            {
                if (IsEmpty(value)) return failureReturnValue;

                if (value is bool) return (bool)value;

                // Numeric text "0" and "1" is handled before bool.TryParse because TryParse only
                // accepts "true" or "false" (in any case). A boxed int 1 also matches through its
                // ToString.
                if (object.Equals(value.ToString(), "0")) return false;

                if (object.Equals(value.ToString(), "1")) return true;

                if (bool.TryParse(value.ToString(), out var parsedValue)) return parsedValue;
            }
            catch
            {
            }

            return failureReturnValue;
        }

        /// <summary>
        /// Converts an object value to an integer.
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <param name="failureReturnValue">The value to return if the object value cannot be converted.</param>
        /// <param name="cultureName">The name of the culture to use in the conversion. If no culture information is specified, the current culture is used</param>
        /// <returns>Integer representation of an object</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int ToInteger(object value, int failureReturnValue = 0, string cultureName = null)
        {
            try
            {
                int valueInt;
                
                if (IsEmpty(value))
                {
                    valueInt = failureReturnValue;
                }
                else if (value is int)
                {
                    valueInt = (int)value;
                }
                else if (value.GetType().IsEnum)
                {
                    // Unboxing to int works only for enums whose underlying type is int. Other
                    // enums throw and return the failure value.
                    valueInt = (int)value;
                }
                else
                {
                    CultureInfo culture;

                    // An unknown culture name throws, and the failure value is returned instead.
                    culture = string.IsNullOrEmpty(cultureName)
                        ? CultureInfo.CurrentCulture
                        : new CultureInfo(cultureName);

                    // NumberStyles.Any allows thousands separators, currency symbols and
                    // exponents. Parsing as double first lets "2.5" become an int.
                    if (double.TryParse(Convert.ToString(value, culture), NumberStyles.Any, culture, out var parsedValue))
                    {
                        // Convert.ToInt32 rounds half to even, so "2.5" gives 2 and "3.5" gives 4.
                        // Values outside the int range throw and return the failure value.
                        valueInt = Convert.ToInt32(parsedValue);
                    }
                    else
                    {
                        return failureReturnValue;
                    }
                }

                return valueInt;
            }
            catch
            {
            }

            return failureReturnValue;
        }

        /// <summary>
        /// Converts an object value to a long.
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <param name="failureReturnValue">The value to return if the object value cannot be converted.</param>
        /// <param name="cultureName">The name of the culture to use in the conversion. If no culture information is specified, the current culture is used.</param>
        /// <returns>Long representation of an object</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static long ToLong(object value, long failureReturnValue = 0L, string cultureName = null)
        {
            return ((Func<long>)(() =>
            {
                try
                {
                    if (IsEmpty(value)) return failureReturnValue;
                    long valueLong;

                    if (value is int)
                    {
                        // Boxed int and long are taken directly. Other values go through text and
                        // decimal parsing, which keeps every digit of a long.
                        valueLong = (int)value;
                    }
                    else if (value is long)
                    {
                        valueLong = (long)value;
                    }
                    else if (value.GetType().IsEnum)
                    {
                        valueLong = (int)value;
                    }
                    else
                    {
                        CultureInfo culture;

                        culture = string.IsNullOrEmpty(cultureName)
                            ? CultureInfo.CurrentCulture
                            : new CultureInfo(cultureName);

                        // Convert.ToInt64 rounds half to even.
                        if (decimal.TryParse(Convert.ToString(value, culture), NumberStyles.Any, culture, out var parsedValue))
                            valueLong = Convert.ToInt64(parsedValue);
                        else
                            return failureReturnValue;
                    }

                    return valueLong;
                }
                catch
                {
                }

                return failureReturnValue;
            }))();
        }

        /// <summary>
        /// Converts an object value to an unsigned integer.
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <param name="failureReturnValue">The value to return if the object value cannot be converted.</param>
        /// <param name="cultureName">The name of the culture to use in the conversion. If no culture information is specified, the current culture is used.</param>
        /// <returns>Unsigned integer representation of an object</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static uint ToUInt(object value, uint failureReturnValue = 0, string cultureName = null)
        {
            try
            {
                uint valueUInt;

                if (IsEmpty(value))
                {
                    valueUInt = failureReturnValue;
                }
                else if (value is uint)
                {
                    valueUInt = (uint)value;
                }
                else if (value.GetType().IsEnum)
                {
                    // Unboxing to uint succeeds only for uint-based enums, so typical int enums
                    // fall through to the failure value.
                    valueUInt = (uint)value;
                }
                else
                {
                    CultureInfo culture;

                    culture = string.IsNullOrEmpty(cultureName)
                        ? CultureInfo.CurrentCulture
                        : new CultureInfo(cultureName);

                    // Unsigned parsing rejects fractions like "2.5" and negatives, returning the
                    // failure value; it does not round.
                    if (uint.TryParse(Convert.ToString(value, culture), NumberStyles.Any, culture, out uint parsedValue))
                    {
                        valueUInt = parsedValue;
                    }
                    else
                    {
                        return failureReturnValue;
                    }
                }

                return valueUInt;
            }
            catch
            {
            }

            return failureReturnValue;
        }

        /// <summary>
        /// Converts an object value to an unsigned long.
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <param name="failureReturnValue">The value to return if the object value cannot be converted.</param>
        /// <param name="cultureName">The name of the culture to use in the conversion. If no culture information is specified, the current culture is used.</param>
        /// <returns>Unsigned long representation of an object</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ulong ToULong(object value, ulong failureReturnValue = 0, string cultureName = null)
        {
            return ((Func<ulong>)(() =>
            {
                try
                {
                    if (IsEmpty(value)) return failureReturnValue;

                    ulong valueULong;

                    if (value is ulong)
                    {
                        valueULong = (ulong)value;
                    }
                    else
                    {
                        if (value.GetType().IsEnum)
                        {
                            // Unboxing to ulong succeeds only for ulong-based enums. Other enums
                            // throw and return the failure value.
                            valueULong = (ulong)value;
                        }
                        else
                        {
                            CultureInfo culture;

                            culture = string.IsNullOrEmpty(cultureName)
                                ? CultureInfo.CurrentCulture
                                : new CultureInfo(cultureName);

                            if (ulong.TryParse(Convert.ToString(value, culture), NumberStyles.Any, culture, out ulong parsedValue))
                                valueULong = Convert.ToUInt64(parsedValue);
                            else
                                return failureReturnValue;
                        }
                    }

                    return valueULong;
                }
                catch
                {
                }

                return failureReturnValue;
            }))();
        }

        /// <summary>
        /// Converts an object value to a decimal.
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <param name="failureReturnValue">The value to return if the object value cannot be converted.</param>
        /// <param name="cultureName">The name of the culture to use in the conversion. If no culture information is specified, the current culture is used.</param>
        /// <returns>Decimal representation of an object</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static decimal ToDecimal(object value, decimal failureReturnValue = 0, string cultureName = null)
        {
            try
            {
                if (IsEmpty(value)) return failureReturnValue;

                if (value is decimal) return (decimal)value;

                if (value.GetType().IsEnum)
                {
                    // The enum is replaced by its int value so its number is parsed rather than
                    // its name. Non-int enums throw here.
                    value = (int)value;
                }

                CultureInfo culture;

                culture = string.IsNullOrEmpty(cultureName)
                    ? CultureInfo.CurrentCulture
                    : new CultureInfo(cultureName);

                // Decimal parsing rejects exponent forms that overflow decimal's range and falls
                // back.
                if (decimal.TryParse(Convert.ToString(value, culture), NumberStyles.Any, culture, out decimal parsedValue))
                {
                    return parsedValue;
                }
            }
            catch
            {
            }

            return failureReturnValue;
        }

        /// <summary>
        /// Converts an object value to a double.
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <param name="failureReturnValue">The value to return if the object value cannot be converted.</param>
        /// <param name="cultureName">The name of the culture to use in the conversion. If no culture information is specified, the current culture is used.</param>
        /// <returns>Double representation of an object</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static double ToDouble(object value, double failureReturnValue = 0, string cultureName = null)
        {
            return ((Func<double>)(() =>
            {
                try
                {
                    CultureInfo culture;

                    if (IsEmpty(value))
                        return failureReturnValue;

                    if (value is double)
                        return (double)value;

                    if (value.GetType().IsEnum)
                    {
                        value = (int)value;
                    }

                    culture = string.IsNullOrEmpty(cultureName)
                        ? CultureInfo.CurrentCulture
                        : new CultureInfo(cultureName);

                    if (double.TryParse(Convert.ToString(value, culture), NumberStyles.Any, culture, out var parsedValue))
                    {
                        return parsedValue;
                    }
                }
                catch
                {
                }

                return failureReturnValue;
            }))();
        }

        /// <summary>
        /// Converts an object value to a float.
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <param name="failureReturnValue">The value to return if the object value cannot be converted.</param>
        /// <param name="cultureName">The name of the culture to use in the conversion. If no culture information is specified, the current culture is used.</param>
        /// <returns>Float representation of an object</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float ToSingle(object value, float failureReturnValue = 0, string cultureName = null)
        {
            try
            {
                CultureInfo culture;

                if (IsEmpty(value))
                {
                    return failureReturnValue;
                }

                if (value is float)
                {
                    return (float)value;
                }

                if (value.GetType().IsEnum)
                {
                    value = (int)value;
                }

                culture = string.IsNullOrEmpty(cultureName)
                    ? CultureInfo.CurrentCulture
                    : new CultureInfo(cultureName);

                if (float.TryParse(Convert.ToString(value, culture), NumberStyles.Any, culture, out var parsedValue))
                {
                    return parsedValue;
                }
            }
            catch
            {
            }

            return failureReturnValue;
        }

        /// <summary>
        /// Converts an object value to a DateTime.
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <param name="failureReturnValue">The value to return if the object value cannot be converted.</param>
        /// <param name="cultureName">The name of the culture to use in the conversion. If no culture information is specified, the current culture is used.</param>
        /// <returns>DateTime representation of an object</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static DateTime ToDate(object value, DateTime failureReturnValue = new DateTime(), string cultureName = null)
        {
            try
            {
                CultureInfo culture;

                if (IsEmpty(value))
                {
                    return failureReturnValue;
                }

                if (value is DateTime)
                {
                    return (DateTime)value;
                }

                culture = string.IsNullOrEmpty(cultureName)
                    ? CultureInfo.CurrentCulture
                    : new CultureInfo(cultureName);

                // The text is parsed with the chosen culture's date order, so "01/02/2020" is 1
                // February in en-GB but 2 January in en-US.
                if (DateTime.TryParse(value.ToString(), culture, DateTimeStyles.None, out var parsedDateTimeValue))
                    return parsedDateTimeValue;
            }
            catch
            {
            }

            return failureReturnValue;
        }

        /// <summary>
        /// Converts an object value to a Guid.
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <param name="failureReturnValue">The value to return if the object value cannot be converted.</param>
        /// <returns>Guid representation of an object</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Guid ToGuid(object value, Guid failureReturnValue = new Guid())
        {
            try
            {
                Guid guidValue;

                if (IsEmpty(value))
                {
                    return failureReturnValue;
                }

                if (value is Guid)
                {
                    guidValue = (Guid)value;
                }
                else if (value is string && new Regex("^(\\{){0,1}[0-9a-fA-F]{8}\\-[0-9a-fA-F]{4}\\-[0-9a-fA-F]{4}\\-[0-9a-fA-F]{4}\\-[0-9a-fA-F]{12}(\\}){0,1}$").IsMatch((string)value))
                {
                    guidValue = new Guid(Convert.ToString(value));
                }
                else if (value is byte[])
                {
                    // The byte array must be exactly 16 bytes, or the constructor throws and the
                    // failure value is returned.
                    guidValue = new Guid((byte[]) value);
                }
                else
                {
                    guidValue = (Guid)value;
                }

                return guidValue;
            }
            catch
            {
            }

            return failureReturnValue;
        }

        /// <summary>
        /// Converts an object value to a Color.
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <param name="failureReturnValue">The value to return if the object value cannot be converted.</param>
        /// <returns>Color representation of an object</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Color ToColor(object value, Color failureReturnValue = new Color())
        {
            try
            {
                if (IsEmpty(value)) return failureReturnValue;

                var colorValue = new Color();

                if (value is Color)
                {
                    colorValue = (Color)value;
                }
                else if (value is SolidColorBrush)
                {
                    colorValue = ((SolidColorBrush)value).Color;
                }
                else
                {
                    var hex = value.ToString();

                    if (string.IsNullOrEmpty(hex)) return failureReturnValue;

                    if (hex.StartsWith("#"))
                        hex = hex.Substring(1);

                    // Short hex strings are left-padded with "F" to eight digits, so missing
                    // leading digits become opaque alpha. "#FF0000" becomes "FFFF0000" (opaque
                    // red), and "123" becomes "FFFFF123". A string longer than eight digits keeps
                    // only its first eight.
                    while (hex.Length < 8)
                        hex = "F" + hex;

                    // The padded string is read as AARRGGBB. Any non-hex pair makes Convert.ToByte
                    // throw, and the caller's failure value is returned.
                    colorValue = Color.FromArgb(
                        Convert.ToByte(hex.Substring(0, 2), 16),
                        Convert.ToByte(hex.Substring(2, 2), 16),
                        Convert.ToByte(hex.Substring(4, 2), 16),
                        Convert.ToByte(hex.Substring(6, 2), 16)
                    );
                }

                return colorValue;
            }
            catch
            {
            }

            return failureReturnValue;
        }

        /// <summary>
        /// Converts an object value to a ColorBrush.
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <param name="failureReturnValue">The value to return if the object value cannot be converted.</param>
        /// <param name="freeze">Determines if a newly created brush is frozen.</param>
        /// <param name="useOpacityForAlpha">Determines if the alpha channel of the color is moved to the opacity of the brush.</param>
        /// <returns>ColorBrush representation of an object</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static SolidColorBrush ToColorBrush(object value, SolidColorBrush failureReturnValue = null, bool freeze = true, bool useOpacityForAlpha = true)
        {
            try
            {
                SolidColorBrush colorBrushValue;

                if (IsEmpty(value)) return failureReturnValue;

                // An existing brush is returned as it is, without applying the freeze or opacity
                // options.
                if (value is SolidColorBrush)
                {
                    return (SolidColorBrush)value;
                }

                // Input that ToColor cannot read gives back each call's own fallback, so two
                // different fallbacks tell it apart and the caller's failure brush is returned.
                var colorValue = ToColor(value, Colors.Black);
                if (colorValue != ToColor(value, Colors.White)) return failureReturnValue;
                // ScA is the alpha on a 0 to 1 scale. For example, alpha byte 0x80 gives about
                // 0.502, which becomes the brush opacity while the colour itself is made opaque.
                var alpha = colorValue.ScA;

                if (useOpacityForAlpha)
                    colorValue.ScA = 1f;

                colorBrushValue = new SolidColorBrush(colorValue);

                if (useOpacityForAlpha)
                    colorBrushValue.Opacity = alpha;

                if (freeze)
                {
                    try
                    {
                        // Freezing lets the brush be shared across threads. A brush that cannot be
                        // frozen is still returned, just unfrozen.
                        colorBrushValue.Freeze();
                    }
                    catch
                    {
                    }
                }

                return colorBrushValue;
            }
            catch
            {
            }

            return failureReturnValue;
        }

        /// <summary>
        /// Converts an object value to an enumeration value.
        /// </summary>
        /// <typeparam name="T">The type of the enumeration to return.</typeparam>
        /// <param name="value">The value to convert.</param>
        /// <param name="failureValue">The value to return if the object value cannot be converted.</param>
        /// <returns>Enumeration representation of an object</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static T ToEnum<T>(object value, T failureValue = default)
        {
            try
            {
                if (!IsEmpty(value))
                {
                    // Parsing ignores case and also accepts numeric text, even numbers not defined
                    // in the enum. A non-enum T throws and gives the failure value.
                    return (T) Enum.Parse(typeof(T), value.ToString(), true);
                }
            }
            catch
            {
            }

            return failureValue;
        }

        /// <summary>
        /// Converts an object value to a Thickness.
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <param name="failureReturnValue">The value to return if the object value cannot be converted.</param>
        /// <param name="round">Determines if the value of the object should be rounded</param>
        /// <param name="cultureName">The name of the culture to use in the conversion. If no culture information is specified, the current culture is used.</param>
        /// <returns>Thickness representation of an object</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Thickness ToThickness(object value, Thickness failureReturnValue = new Thickness(), bool round = false, string cultureName = null)
        {
            try
            {
                Thickness thicknessValue;
                List<double> valueArray;
                string[] stringArray;

                if (IsEmpty(value))
                {
                    return failureReturnValue;
                }

                if (value is Thickness)
                {
                    thicknessValue = (Thickness)value;
                }
                else if (value is double || value is int)
                {
                    // Only boxed double and int give a uniform thickness directly. Other numeric
                    // types go through text parsing.
                    thicknessValue = new Thickness(Convert.ToDouble(value));
                }
                else
                {
                    var stringValue = value.ToString();

                    if (string.IsNullOrWhiteSpace(stringValue))
                    {
                        return failureReturnValue;
                    }

                    // Semicolons, spaces and commas all separate values. The final true argument
                    // is assumed to drop empty entries, which the length check below relies on.
                    stringArray = StringExtensions.SplitTo<string>(stringValue.Trim(), new[] { ";", " ", "," }, true);

                    if (stringArray.Length == 0)
                    {
                        return failureReturnValue;
                    }

                    valueArray = new List<double>();

                    for (var i = 0; i <= stringArray.Length - 1; i++)
                    {
                        // Entries that do not parse become 0 rather than failing the whole value.
                        // With round, "1.5" becomes 2 and "2.5" becomes 2 (half to even).
                        valueArray.Add(round ? ToInteger(stringArray[i], 0, cultureName) : ToDouble(stringArray[i], 0, cultureName));
                    }

                    // Four values map to left, top, right and bottom. Extra values beyond four are
                    // ignored.
                    if (valueArray.Count >= 4)
                    {
                        thicknessValue = new Thickness(valueArray[0], valueArray[1], valueArray[2], valueArray[3]);
                    }
                    else if (valueArray.Count >= 3)
                    {
                        // Three values map to left, top and right, with bottom copying top. So
                        // "1,2,3" gives (1,2,3,2).
                        thicknessValue = new Thickness(valueArray[0], valueArray[1], valueArray[2], valueArray[1]);
                    }
                    else if (valueArray.Count >= 2)
                    {
                        // Two values map to horizontal and vertical, so "4 8" gives (4,8,4,8).
                        thicknessValue = new Thickness(valueArray[0], valueArray[1], valueArray[0], valueArray[1]);
                    }
                    else
                    {
                        thicknessValue = new Thickness(valueArray[0]);
                    }

                }

                return thicknessValue;
            }
            catch
            {
            }

            return failureReturnValue;
        }

        /// <summary>
        /// Converts an object value to a Size.
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <param name="failureReturnValue">The value to return if the object value cannot be converted.</param>
        /// <param name="round">Determines if the value of the object should be rounded</param>
        /// <param name="cultureName">The name of the culture to use in the conversion. If no culture information is specified, the current culture is used.</param>
        /// <returns>Size representation of an object</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Size ToSize(object value, Size failureReturnValue = new Size(), bool round = false, string cultureName = null)
        {
            try
            {
                if (IsEmpty(value)) return failureReturnValue;

                Size sizeValue;
                List<double> valueArray;
                string[] stringArray;

                if (value is Size)
                {
                    sizeValue = (Size)value;
                }
                else
                {
                    var stringValue = value.ToString();

                    if (string.IsNullOrWhiteSpace(stringValue))
                    {
                        return failureReturnValue;
                    }

                    stringArray = StringExtensions.SplitTo<string>(stringValue.Trim(), new[] { ";", " ", "," }, true);

                    if (stringArray.Length == 0)
                    {
                        return failureReturnValue;
                    }

                    valueArray = new List<double>();

                    for (var i = 0; i <= stringArray.Length - 1; i++)
                        valueArray.Add(round ? ToInteger(stringArray[i], 0, cultureName) : ToDouble(stringArray[i], 0, cultureName));

                    // One value gives a square, so "10" gives 10 by 10. A negative value makes
                    // Size throw, which returns the failure value.
                    if (valueArray.Count >= 2)
                    {
                        sizeValue = new Size(valueArray[0], valueArray[1]);
                    }
                    else
                    {
                        sizeValue = new Size(valueArray[0], valueArray[0]);
                    }
                }

                return sizeValue;
            }
            catch
            {
            }

            return failureReturnValue;
        }

        /// <summary>
        /// Converts an object value to a Point.
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <param name="failureReturnValue">The value to return if the object value cannot be converted.</param>
        /// <param name="round">Determines if the value of the object should be rounded</param>
        /// <param name="cultureName">The name of the culture to use in the conversion. If no culture information is specified, the current culture is used.</param>
        /// <returns>Point representation of an object</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Point ToPoint(object value, Point failureReturnValue = new Point(), bool round = false, string cultureName = null)
        {
            try
            {
                if (IsEmpty(value)) return failureReturnValue;

                Point pointValue;
                List<double> valueArray;
                string[] stringArray;

                if (value is Point)
                {
                    pointValue = (Point) value;
                }
                else
                {
                    var stringValue = value.ToString();

                    if (string.IsNullOrWhiteSpace(stringValue))
                    {
                        return failureReturnValue;
                    }

                    stringArray = StringExtensions.SplitTo<string>(stringValue.Trim(), new[] { ";", " ", "," }, true);

                    if (stringArray.Length == 0)
                    {
                        return failureReturnValue;
                    }

                    valueArray = new List<double>();

                    for (var i = 0; i <= stringArray.Length - 1; i++)
                        valueArray.Add(round ? ToInteger(stringArray[i], 0, cultureName) : ToDouble(stringArray[i], 0, cultureName));

                    if (valueArray.Count >= 2)
                    {
                        pointValue = new Point(valueArray[0], valueArray[1]);
                    }
                    else
                    {
                        pointValue = new Point(valueArray[0], valueArray[0]);
                    }
                }

                return pointValue;
            }
            catch
            {
            }

            return failureReturnValue;
        }

        /// <summary>
        /// Converts an object value to a Rect.
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <param name="failureReturnValue">The value to return if the object value cannot be converted.</param>
        /// <param name="round">Determines if the value of the object should be rounded</param>
        /// <param name="cultureName">The name of the culture to use in the conversion. If no culture information is specified, the current culture is used.</param>
        /// <returns>Rect representation of an object</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Rect ToRect(object value, Rect failureReturnValue = new Rect(), bool round = false, string cultureName = null)
        {
            try
            {
                if (IsEmpty(value)) return failureReturnValue;

                Rect rectValue;
                List<double> valueArray;
                string[] stringArray;

                if (value is Rect)
                {
                    rectValue = (Rect) value;
                }
                else
                {
                    var stringValue = value.ToString();

                    if (string.IsNullOrWhiteSpace(stringValue))
                    {
                        return failureReturnValue;
                    }

                    stringArray = StringExtensions.SplitTo<string>(stringValue.Trim(), new[] { ";", " ", "," }, true);

                    if (stringArray.Length == 0)
                    {
                        return failureReturnValue;
                    }

                    valueArray = new List<double>();

                    for (var i = 0; i <= stringArray.Length - 1; i++)
                        valueArray.Add(round ? ToInteger(stringArray[i], 0, cultureName) : ToDouble(stringArray[i], 0, cultureName));

                    // Four values are x, y, width and height. Two or three values are width and
                    // height at the origin, with any third value ignored. A negative width or
                    // height throws.
                    if (valueArray.Count >= 4)
                    {
                        rectValue = new Rect(valueArray[0], valueArray[1], valueArray[2], valueArray[3]);
                    }
                    else if (valueArray.Count >= 2)
                    {
                        rectValue = new Rect(0, 0, valueArray[0], valueArray[1]);
                    }
                    else
                    {
                        rectValue = new Rect(0, 0, valueArray[0], valueArray[0]);
                    }
                }

                return rectValue;
            }
            catch
            {
            }

            return failureReturnValue;
        }

        /// <summary>
        /// Converts an object value to a Uri.
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <param name="failureReturnValue">The value to return if the object value cannot be converted.</param>
        /// <returns>Uri representation of an object</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Uri ToUri(object value, Uri failureReturnValue = null)
        {
            try
            {
                Uri convertedValue;
                string path;

                if (IsEmpty(value))
                {
                    return failureReturnValue;
                }

                if (value is Uri)
                {
                    convertedValue = (Uri)value;
                }
                else
                {
                    path = value.ToString();

                    if (string.IsNullOrEmpty(path))
                    {
                        return failureReturnValue;
                    }

                    // A string counts as absolute only when it has a scheme or drive separator
                    // after its first character, or starts with a UNC prefix; anything else is
                    // built as a relative Uri. A malformed absolute string throws and falls back
                    // to the failure value.
                    convertedValue = new Uri(path, IsPathRelative(path) ? UriKind.Relative : UriKind.Absolute);
                }

                return convertedValue;
            }
            catch
            {
            }

            return failureReturnValue;
        }

        /// <summary>
        /// Checks to see if an object value is a URI relative path.
        /// </summary>
        /// <param name="path">The path to check.</param>
        /// <returns><c>True</c> if the path is relative or empty, <c>False</c> is the path is absolute.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsPathRelative(string path)
        {
            if (string.IsNullOrEmpty(path))
                return true;

            if (path.IndexOf(":/") > 0 || path.IndexOf(":\\") > 0)
                return false;

            // A path starting with a double backslash is treated as an absolute UNC share; all
            // other separator-free strings are relative.
            return !path.StartsWith("\\\\");
        }

        /// <summary>
        /// Converts an object value to a CornerRadius.
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <param name="failureReturnValue">The value to return if the object value cannot be converted.</param>
        /// <param name="round">Determines if the value of the object should be rounded</param>
        /// <param name="cultureName">The name of the culture to use in the conversion. If no culture information is specified, the current culture is used.</param>
        /// <returns>CornerRadius representation of an object</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static CornerRadius ToCornerRadius(object value, CornerRadius failureReturnValue = new CornerRadius(), bool round = false, string cultureName = null)
        {
            try
            {
                CornerRadius cornerRadiusValue;
                List<double> valueArray;
                string[] stringArray;
                var i = 0;

                if (IsEmpty(value))
                {
                    return failureReturnValue;
                }

                if (value is CornerRadius)
                {
                    cornerRadiusValue = (CornerRadius)value;
                }
                else
                {
                    var stringValue = value.ToString();

                    if (string.IsNullOrWhiteSpace(stringValue))
                    {
                        return failureReturnValue;
                    }

                    stringArray = StringExtensions.SplitTo<string>(stringValue.Trim(), new[] { ";", " ", "," }, true);


                    if (stringArray.Length == 0)
                    {
                        return failureReturnValue;
                    }


                    valueArray = new List<double>();

                    for (i = 0; i <= stringArray.Length - 1; i++)
                        valueArray.Add(round ? ToInteger(stringArray[i], 0, cultureName) : ToDouble(stringArray[i], 0, cultureName));

                    // Four values map to top-left, top-right, bottom-right and bottom-left. Three
                    // values reuse the second for bottom-left, and two alternate between the two
                    // values.
                    if (valueArray.Count >= 4)
                    {
                        cornerRadiusValue = new CornerRadius(valueArray[0], valueArray[1], valueArray[2], valueArray[3]);
                    }
                    else if (valueArray.Count >= 3)
                    {
                        cornerRadiusValue = new CornerRadius(valueArray[0], valueArray[1], valueArray[2], valueArray[1]);
                    }
                    else if (valueArray.Count >= 2)
                    {
                        cornerRadiusValue = new CornerRadius(valueArray[0], valueArray[1], valueArray[0], valueArray[1]);
                    }
                    else
                    {
                        cornerRadiusValue = new CornerRadius(valueArray[0]);
                    }

                }

                return cornerRadiusValue;
            }
            catch
            {
            }

            return failureReturnValue;
        }

        /// <summary>
        /// Converts an object value to a system type.
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <param name="converType">The system value type to convert to.</param>
        /// <param name="nullOrEmptyReturnValue">The value to return if the value to convert is <c>null</c> or empty.</param>
        /// <returns>Typed representation of an object</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static object ChangeType(object value, Type converType, object nullOrEmptyReturnValue = null)
        {
            try
            {
                object convertedValue;

                // For a Nullable target, missing input gives null instead of the typed default.
                // This check only matches on the type name, so it also covers nullable types that
                // have no case below.
                if (converType.Name.StartsWith("Nullable") &&
                    (value == null || object.Equals(value, DBNull.Value) || object.Equals(value, DependencyProperty.UnsetValue)))
                {
                    return null;
                }

                // Each case tests the target type in order. Both the plain and Nullable form of a
                // type map to the same converter, so a Nullable target still gets a non-null
                // default for empty strings.
                switch (true)
                {
                    case true when converType == typeof(bool):
                    case true when converType == typeof(Nullable<bool>):
                        // The fallback is itself converted to the target type first, so a null
                        // fallback becomes that type's default, such as false or 0.
                        convertedValue = ToBoolean(value, ToBoolean(nullOrEmptyReturnValue));
                        break;
                    case true when converType == typeof(int):
                    case true when converType == typeof(Nullable<int>):
                        convertedValue = ToInteger(value, ToInteger(nullOrEmptyReturnValue));
                        break;
                    case true when converType == typeof(decimal):
                    case true when converType == typeof(Nullable<decimal>):
                        convertedValue = ToDecimal(value, ToDecimal(nullOrEmptyReturnValue));
                        break;
                    case true when converType == typeof(double):
                    case true when converType == typeof(Nullable<double>):
                        convertedValue = ToDouble(value, ToDouble(nullOrEmptyReturnValue));
                        break;
                    case true when converType == typeof(float):
                    case true when converType == typeof(Nullable<float>):
                        convertedValue = ToSingle(value, ToSingle(nullOrEmptyReturnValue));
                        break;
                    case true when converType == typeof(DateTime):
                    case true when converType == typeof(Nullable<DateTime>):
                        convertedValue = ToDate(value, ToDate(nullOrEmptyReturnValue));
                        break;
                    case true when converType == typeof(Guid):
                    case true when converType == typeof(Nullable<Guid>):
                        convertedValue = ToGuid(value, ToGuid(nullOrEmptyReturnValue));
                        break;
                    case true when converType == typeof(Thickness):
                    case true when converType == typeof(Nullable<Thickness>):
                        convertedValue = ToThickness(value, ToThickness(nullOrEmptyReturnValue));
                        break;
                    case true when converType == typeof(Size):
                    case true when converType == typeof(Nullable<Size>):
                        convertedValue = ToSize(value, ToSize(nullOrEmptyReturnValue));
                        break;
                    case true when converType == typeof(Point):
                    case true when converType == typeof(Nullable<Point>):
                        convertedValue = ToPoint(value, ToPoint(nullOrEmptyReturnValue));
                        break;
                    case true when converType == typeof(Rect):
                    case true when converType == typeof(Nullable<Rect>):
                        convertedValue = ToRect(value, ToRect(nullOrEmptyReturnValue));
                        break;
                    case true when converType == typeof(Uri):
                        convertedValue = ToUri(value, ToUri(nullOrEmptyReturnValue));
                        break;
                    case true when converType == typeof(string):
                        convertedValue = ToString(value, ToString(nullOrEmptyReturnValue));
                        break;
                    // Visibility is Collapsed for null, empty, or a type's default value (0,
                    // false, Guid.Empty), and Visible for anything else. It is not parsed from
                    // "Visible" or "Hidden" text.
                    case true when converType == typeof(Visibility):

                        object visibilityValue;

                        if (IsValueNothingForType(value))
                        {
                            visibilityValue = Visibility.Collapsed;
                        }
                        else
                        {
                            visibilityValue = Visibility.Visible;
                        }

                        convertedValue = visibilityValue;
                        break;
                    default:
                        // Every other type goes to Convert.ChangeType, a Nullable one with its
                        // underlying type. Types that are not IConvertible, or input that cannot
                        // be cast, throw and return the fallback unconverted.
                        convertedValue = Convert.ChangeType(value, Nullable.GetUnderlyingType(converType) ?? converType);
                        break;
                }

                return convertedValue;
            }
            catch
            {
            }

            // When the conversion throws, the fallback is returned as it was given, not converted
            // to the target type.
            return nullOrEmptyReturnValue;
        }
    }
}
