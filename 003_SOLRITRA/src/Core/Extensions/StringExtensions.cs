using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using SOLRITRA.Core.Common;

namespace SOLRITRA.Core.Extensions
{
    /// <summary>
    /// String helpers that the server and DravoVo (through its own StringExtensions) share.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// The ten digits, for keys made only of numbers.
        /// </summary>
        public static readonly string[] NumericChars = new string[] { "0", "1", "2", "3", "4", "5", "6", "7", "8", "9" };

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string RightToFirst(this string value, string find, bool includeFind = true, StringComparison comparison = StringComparison.OrdinalIgnoreCase)
        {
            // A null or empty value or marker returns the value unchanged instead of throwing.
            if (!string.IsNullOrEmpty(value) && !string.IsNullOrEmpty(find))
            {
                int index = value.IndexOf(find, comparison);
                if (index >= 0)
                {
                    // With includeFind false the result starts just after the marker; a marker at
                    // the very end yields an empty string.
                    return value.Substring(includeFind ? index : index + find.Length);
                }
            }
            return value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetShortGuid()
        {
            var guid = Guid.NewGuid();
            // Dropping '/', '+' and '=' from the 24-character Base64 form leaves at most 22
            // characters, and fewer when the random bytes produce '/' or '+'.
            return Regex.Replace(Convert.ToBase64String(guid.ToByteArray()), "[/+=]", "");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string LeftToFirst(this string value, string find, bool includeFind = true, StringComparison comparison = StringComparison.OrdinalIgnoreCase)
        {
            if (!string.IsNullOrEmpty(value) && !string.IsNullOrEmpty(find))
            {
                int index = value.IndexOf(find, comparison);
                if (index >= 0)
                {
                    // With includeFind true the marker stays at the end of the returned prefix.
                    return value.Substring(0, includeFind ? index + find.Length : index);
                }
            }
            return value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string LeftToLast(this string value, string find, bool includeFind = true, StringComparison comparison = StringComparison.OrdinalIgnoreCase)
        {
            if (!string.IsNullOrEmpty(value) && !string.IsNullOrEmpty(find))
            {
                int index = value.LastIndexOf(find, comparison);
                if (index >= 0)
                {
                    // Everything up to the last occurrence is kept, with the marker included or
                    // not as includeFind says.
                    return value.Substring(0, includeFind ? index + find.Length : index);
                }
            }
            return value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int ExtractNumber(this string value)
        {
            if (string.IsNullOrEmpty(value)) return 0;
            // Every non-digit is removed and the remaining digits are joined, so "a1b2" gives 12
            // and digits from separate groups merge.
            return Converter.ToInteger(String.Join(null, System.Text.RegularExpressions.Regex.Split(value, "[^\\d]")));
        }

        /// <summary>
        /// A key of the given length, each symbol drawn at random from letters.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GenerateRandomKey(int length, string[] letters)
        {
            string str = string.Empty;
            using (var rng = RandomNumberGenerator.Create())
            {
                byte[] buffer = new byte[4];
                for (int i = 0; i < length; i++)
                {
                    rng.GetBytes(buffer);
                    // Each symbol comes from 4 random bytes taken modulo the set size; a length of
                    // zero or less returns an empty string.
                    str += letters[BitConverter.ToUInt32(buffer, 0) % (uint)letters.Length];
                }
            }

            return str.ToString();
        }
    }
}
