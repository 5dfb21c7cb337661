/*
 * Parses strings into doubles or ints in the invariant culture. A string that does not parse
 * raises a FormatException that carries the caller's message.
 */
using System;
using System.Globalization;

namespace Common.Text
{
    /// <summary>
    /// Parses numbers written in the invariant culture, throwing a FormatException with the caller's message.
    /// </summary>
    public static class ParseExtensions
    {
        public static double ParseDoubleOrThrow(this string s, string message)
        {
            double d;
            // NumberStyles.Float allows a sign, decimal point, exponent and surrounding
            // whitespace, but not thousands separators.
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
            {
                throw new FormatException(message);
            }
            return d;
        }

        public static int ParseIntOrThrow(this string s, string message)
        {
            int i;
            if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
            {
                throw new FormatException(message);
            }
            return i;
        }
    }
}
