/*
 * String helpers exposed as extension methods: several forward directly to SOLRITRA.Core string
 * extensions, while the rest are built here on framework string and culture calls. The splitting
 * pair works in tiers: the overload taking priority delimiters picks the first delimiter found in
 * the input and hands off to the single-delimiter overload, which converts each segment to the
 * requested type. Title-casing goes through one culture-aware overload that the parameterless form
 * calls with TitleCase.All.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;
using System.Globalization;
using System.Security.Cryptography;

namespace DravoVo.Utils
{
    public static class StringExtensions
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string FormatToSerialString( this string input, int blockSize, string separatore, int maxInputLength)
        {
            if (string.IsNullOrEmpty(input)) return input;
            // Existing separators are stripped first, so reformatting already formatted text does
            // not double them.
            string outStr = input.Replace(separatore, String.Empty);
            // Example: "ABCDEFGH" with blockSize 4 gives blocks = 2.
            int blocks = (int)Math.Floor(outStr.Length / (blockSize * 1d)); 
            while (blocks >= 1)
            {
                // Inserting from the last block backward keeps earlier indices valid: the 2 blocks
                // above give "ABCDEFGH-" and then "ABCD-EFGH-", so a length that is an exact
                // multiple of blockSize ends with a separator.
                outStr = outStr.Insert(blockSize * blocks, separatore);
                blocks--;
            }
            // Truncation counts separators too; maxInputLength 9 turns "ABCD-EFGH-" into
            // "ABCD-EFGH".
            if (outStr.Length > maxInputLength)
            {
                outStr = outStr.Substring(0, maxInputLength);
            }
            return outStr;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string RightToFirst(this string value, string find, bool includeFind = true, StringComparison comparison = StringComparison.OrdinalIgnoreCase)
            => SOLRITRA.Core.Extensions.StringExtensions.RightToFirst(value, find, includeFind, comparison);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetShortGuid() => SOLRITRA.Core.Extensions.StringExtensions.GetShortGuid();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GeneratePassword(int length, bool onlyNumber = false)
        {
            // The chosen symbol set is passed unchanged to GenerateRandomKey together with the
            // requested length.
            string[] letters;
            if (onlyNumber)
            { 
               letters = new string[] { "0", "1", "2", "3", "4", "5", "6", "7", "8", "9" };
               
            }
            else
            {
               // This set holds 29 symbols: 21 letters plus the digits 2 through 9.
               letters = new string[] { "A", "B", "C", "D", "E", "F", "G", "H", "L", "M", "N", "P", "R", "S", "T", "U", "V", "W", "X", "Y", "Z", "2", "3", "4", "5", "6", "7", "8", "9" };
            }
            
            return SOLRITRA.Core.Extensions.StringExtensions.GenerateRandomKey(length, letters);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string RightToLast(this string value, string find, bool includeFind = true, StringComparison comparison = StringComparison.OrdinalIgnoreCase)
        {
            if (!string.IsNullOrEmpty(value) && !string.IsNullOrEmpty(find))
            {
                // Example: "a/b/c" with find "/" finds index 3, returning "/c", or "c" when
                // includeFind is false.
                int index = value.LastIndexOf(find, comparison);
                if (index >= 0)
                {
                    return value.Substring(includeFind ? index : index + find.Length);
                }
            }
            // A null or empty value or find, or no match, returns the input unchanged.
            return value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string LeftToFirst(this string value, string find, bool includeFind = true, StringComparison comparison = StringComparison.OrdinalIgnoreCase)
            => SOLRITRA.Core.Extensions.StringExtensions.LeftToFirst(value, find, includeFind, comparison);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string LeftToLast(this string value, string find, bool includeFind = true, StringComparison comparison = StringComparison.OrdinalIgnoreCase)
            => SOLRITRA.Core.Extensions.StringExtensions.LeftToLast(value, find, includeFind, comparison);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static T[] SplitTo<T>(this string value, string delimiter, bool trim = false)
        {
            if (!string.IsNullOrEmpty(value))
            {
                string[] segments = value.Split(new string[] { delimiter }, System.StringSplitOptions.None);
                List<T> list = new List<T>();
                for (int i = 0; i <= segments.Length - 1; i++)
                {
                    try
                    {
                        string temp = segments[i];
                        // Only non-empty segments are trimmed when trim is set; empty segments
                        // still reach the conversion.
                        if (trim && !string.IsNullOrEmpty(temp))
                        {
                            temp = temp.Trim();
                        }
                        // A segment whose conversion throws is skipped silently, so the result can
                        // hold fewer items than there are segments.
                        list.Add((T)Converter.ChangeType(temp, typeof(T), null));
                    }
                    catch
                    { }
                }
                return list.ToArray();
            }
            // Null or empty input gives null rather than an empty array.
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static T[] SplitTo<T>(this string value, string[] priorityDelimiters, bool trim = false)
        {
            try
            {
                if (!string.IsNullOrEmpty(value))
                {
                    // Delimiters are tried in array order and the first one contained in the input
                    // wins, even if a later one also occurs.
                    foreach (string split in priorityDelimiters)
                    {
                        if (value.Contains(split))
                            return value.SplitTo<T>(split, trim);
                    }
                }
            }
            catch { }
            // Reached when no delimiter matched or the input was null or empty; in the latter case
            // the single-delimiter overload returns null.
            return value.SplitTo<T>("", trim);
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Contains(this string source, string cont, StringComparison compare)
        {
            // An empty cont matches at index 0, so it always counts as contained.
            return source.IndexOf(cont, compare) >= 0;
        }

        /// <summary>
        /// Converts a string to title case using the current culture.
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string ToTitleCase(this string str)
        {
            return str.ToTitleCase(TitleCase.All);
        }

        /// <summary>
        /// Converts a string to lower case and then to title case using the current culture.
        /// </summary>
        /// <param name="tcase">Defines whether only the first word or every word is title-cased.</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string ToTitleCase(this string str, TitleCase tcase)
        {
            CultureInfo ci = System.Globalization.CultureInfo.CurrentCulture;
            if (string.IsNullOrEmpty(str))
            {
                return str;
            }

            // TextInfo.ToTitleCase leaves words that are entirely upper case as they are, so
            // lowering first lets "HELLO WORLD" become "Hello World".
            str = str.ToLower();
            if (tcase == TitleCase.First)
            {
                // Words are split only on single spaces; "hello big world" becomes "Hello big
                // world", and input without a space is title-cased whole.
                string[] words = str.Split(' ');
                if (words.Length <= 1)
                {
                    return ci.TextInfo.ToTitleCase(str);
                }
                words[0] = ci.TextInfo.ToTitleCase(words[0]);
                return string.Join(" ", words);
            }
            else
            {
                if (tcase == TitleCase.All)
                {
                    return ci.TextInfo.ToTitleCase(str);
                }
            }

            // Any TitleCase value other than First ends up title-casing every word, the same as
            // All.
            return ci.TextInfo.ToTitleCase(str);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int ExtractNumber(this string value) => SOLRITRA.Core.Extensions.StringExtensions.ExtractNumber(value);
    }
}
