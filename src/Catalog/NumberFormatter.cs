using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Catalog
{
    // Invariant number and text helpers shared by the report builder and the model ports.
    public static class NumberFormatter
    {
        private static readonly Regex ListSeparators = new Regex(@"[;,|\r\n]+");

        private static readonly Regex Whitespace = new Regex(@"\s+");

        /// <summary>Lower case without accents, words bounded by the separator (see SheetExport.ToSearchKey).</summary>
        public static string ToSearchKey(object value)
        {
            return SheetExport.ToSearchKey(ToInvariantText(value));
        }

        public static string ToInvariantText(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        public static string IntToText(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        public static string LongToText(long value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        public static string TrimWhitespace(string text)
        {
            return text.Trim();
        }

        public static string CollapseWhitespace(string text)
        {
            return Whitespace.Replace(text, " ");
        }

        public static double RoundToDigits(double value, int digits)
        {
            return Math.Round(value, digits);
        }

        /// <summary>Invariant parse (decimal point); null when the text is not a number.</summary>
        public static double? ParseNullableDouble(string text)
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : (double?)null;
        }

        /// <summary>Fixed digits with a decimal point.</summary>
        public static string ToExactDecimalString(double value, int digits)
        {
            return value.ToString("F" + digits, CultureInfo.InvariantCulture);
        }

        /// <summary>Fixed digits with a decimal comma.</summary>
        public static string ToCommaDecimal(double value, int digits)
        {
            return ToExactDecimalString(value, digits).Replace('.', ',');
        }

        /// <summary>True for true, for a non-zero number and for text that reads as one; false for null.</summary>
        public static bool IsTruthy(object value)
        {
            if (value == null) return false;
            if (value is bool flag) return flag;
            if (value is string text)
                return bool.TryParse(text.Trim(), out flag) ? flag : ParseNullableDouble(text.Trim().Replace(',', '.')).GetValueOrDefault() != 0;
            try
            {
                return Convert.ToDouble(value, CultureInfo.InvariantCulture) != 0;
            }
            catch
            {
                return true;
            }
        }

        public static int CompareOrdinalSafe(string left, string right)
        {
            return string.CompareOrdinal(left, right);
        }

        /// <summary>The items of a list written as text, split at ; , | and line breaks.</summary>
        public static string[] SplitOnPattern(string text)
        {
            return ListSeparators.Split(text);
        }

        public static string[] SplitLines(string text)
        {
            return text.Replace("\r\n", "\n").Split('\n');
        }

        public static List<string> SortOrdinal(IEnumerable<string> items)
        {
            List<string> result = items.ToList();
            result.Sort(string.CompareOrdinal);
            return result;
        }

        /// <summary>A sorted copy; items that compare equal keep their order.</summary>
        public static List<T> SortWith<T>(List<T> items, Comparison<T> comparison)
        {
            return items.OrderBy(item => item, Comparer<T>.Create(comparison)).ToList();
        }

        /// <summary>The highest value the selector gives over the items.</summary>
        public static double MaxBy<T>(IEnumerable<T> items, Func<T, double> selector)
        {
            return items.Max(selector);
        }
    }
}
