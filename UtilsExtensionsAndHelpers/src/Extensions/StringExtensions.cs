/*
 * Adds string extensions for negated contains, starts-with and ends-with checks, splitting,
 * trimmed case-insensitive equality, composite formatting, lenient number parsing and removal of
 * characters or substrings. Each method is a stateless one-line wrapper over a framework string,
 * parse or regex call, so they can be called in any order.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;

namespace UtilsExtensionsAndHelpers.Extensions
{
    public static class StringExtensions
    {
        public static bool IsNumber(this string str)
        {
            var parsedNumber = 0.0;
            // The parsed value is thrown away; only whether double.TryParse succeeded under the
            // current culture is returned.
            return double.TryParse(str, out parsedNumber);
        }

        public static bool DoesntContain(this string str, string content)
        {
            return !str.Contains(content);
        }

        public static bool DoesntStartWith(this string str, string content)
        {
            return !str.StartsWith(content);
        }

        public static bool DoesntEndWith(this string str, string content)
        {
            return !str.EndsWith(content);
        }
        public static IEnumerable<string> SplitWith(this string str, string splitStr)
        {
            // Empty pieces are dropped, so "a,,b" split on "," yields "a" and "b"; the overload
            // below lets callers keep them.
            return str.Split(new[] {splitStr}, StringSplitOptions.RemoveEmptyEntries);
        }

        public static IEnumerable<string> SplitWith(this string str, string splitStr, StringSplitOptions options)
        {
            return str.Split(new[] {splitStr}, options);
        }
        
        public static IEnumerable<string> CsvSplit(this string str)
        {
            // Splits on every comma with no quote handling and keeps empty fields, so "a,,b" gives
            // three items, the middle one empty.
            return str.Split(new[] { "," }, StringSplitOptions.None);
        }

        public static bool EqlLowerTrimed(this string str, string against)
        {
            if (against == null) return false;
            return str.ToLower().Trim().Equals(against.ToLower().Trim());
        }

        public static string FormatWith(this string str, object arg0) 
        {
            return string.Format(str, arg0);
        }

        public static string FormatWith(this string str, object arg0, object arg1) 
        {
            return string.Format(str, arg0, arg1);
        }

        public static string FormatWith(this string str, object arg0, object arg1, object arg2)
        {
            return string.Format(str, arg0, arg1, arg2);
        }

        public static string FormatWith(this string str, params object[] args)
        {
            return string.Format(str, args);
        }

        public static string FormatWith(this string str, IFormatProvider provider, params object[] args)
        {
            return string.Format(provider, str, args);
        }

        public static int ToInt(this string str)
        {
            var i = 0;
            // A failed parse leaves i at zero, so non-numeric, null or out-of-range input returns
            // 0, indistinguishable from a real "0".
            int.TryParse(str, out i);
            return i;
        }

        public static double ToDouble(this string str)
        {
            var i = 0.0;
            double.TryParse(str, out i);
            return i;
        }

        public static string RemoveAllNonAlphanumeric(this string str)
        {
            // Keeps only ASCII letters, digits, space and hyphen, so "a_b-c!" becomes "ab-c".
            var rgx = new Regex("[^a-zA-Z0-9 -]");

            return rgx.Replace(str, "");
        }

        public static string RemoveStr(this string str, string strToRemove)
        {
            return str.Replace(strToRemove, string.Empty);
        }


        public static string RemoveStr(this string str, string[] strsToRemove)
        {
            // Removals run in array order on the running result, so order matters: from "aab",
            // {"ab","b"} gives "a" but {"b","ab"} gives "aa".
            return strsToRemove.Aggregate(str, (current, strToRemove) => current.Replace(strToRemove, string.Empty));
        }
    }
}
