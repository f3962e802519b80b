/*
 * General helpers. CopyPropertiesFrom copies same-named readable properties from any object onto a
 * target by reflection and reports whether a copied value differed from what the target held. Of
 * the other two, one trims a time zone's display name and one encodes a bitmap as PNG bytes.
 */
using System;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.ComponentModel;

namespace SOLRITRA.Core.Extensions
{
    public static class Extensions
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CopyPropertiesFrom<T>(this T toObject, object fromObject, Func<PropertyInfo, bool> condition = null)
        {
            if (toObject is null || fromObject is null)
                return false;

            var retVal = false;
            // Despite its name, this list holds the source object's properties; each is matched to
            // a target property by name.
            var toProperties = fromObject.GetType().GetProperties();

            foreach (var property in toProperties)
            {
                if (property.CanRead)
                {
                    PropertyInfo propertyInfo = toObject.GetType().GetProperty(property.Name);
                    if (propertyInfo != null && propertyInfo.CanWrite)
                    {
                        if (condition is null || condition(propertyInfo))
                        {
                            // Nullable wrappers are stripped on both sides, so an int? source can
                            // feed an int target and the reverse. A null then reaching a
                            // non-nullable target makes SetValue throw, and the empty catch skips
                            // that property.
                            var toPropType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;

                            // String-typed source properties pass this check whatever the target
                            // type; any assignment that then fails is swallowed by the catch.
                            if ((Nullable.GetUnderlyingType(propertyInfo.PropertyType) ?? propertyInfo.PropertyType).IsAssignableFrom(toPropType) ||
                                 toPropType == typeof(string))
                            {
                                try
                                {
                                    var propValue = property.GetValue(fromObject, null);
                                    // The comparison stops being evaluated once any difference has
                                    // been found, so retVal only tells whether at least one
                                    // property changed.
                                    if (!retVal && propertyInfo.CanRead && !Equals(propertyInfo.GetValue(toObject, null), propValue))
                                    {
                                        retVal = true;
                                    }

                                    propertyInfo.SetValue(toObject, propValue, null);
                                }
                                catch { }
                            }
                        }
                    }
                }
            }
            return retVal;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string UtcInfo(this TimeZoneInfo timeZone)
        {
            return timeZone.DisplayName.LeftToFirst(")");
        }

        /// <summary>
        /// The bitmap encoded as a PNG file.
        /// </summary>
        public static byte[] BitmapToPngBytes(this System.Drawing.Bitmap bitmap)
        {
            using (var stream = new System.IO.MemoryStream())
            {
                // The MemoryStream lives only for this call; ToArray returns its bytes before the
                // stream is disposed.
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                return stream.ToArray();
            }
        }
    }
}
