/*
 * Splits a span of a string into pieces of about minMax to maxMax characters, preferring to end
 * each piece at whitespace; the shorter overload covers the whole string.
 */
namespace Common.Text
{
    using System;
    using System.Collections.Generic;

    public static class StringExtensions
    {
        public static IEnumerable<string> SubstringsLimitLength(this string source, int minMax, int maxMax)
        {
            return source.SubstringsLimitLength(minMax, maxMax, 0, source.Length);
        }

        public static IEnumerable<string> SubstringsLimitLength(this string source, int minMax, int maxMax, int index, int length)
        {
            // A span no longer than minMax is yielded unchanged as the only result, with any
            // whitespace it contains.
            if (length <= minMax)
            {
                yield return source.Substring(index, length);
                yield break;
            }

            int ich = index;
            while (ich < index + length)
            {
                // Whitespace between pieces is skipped, so no piece starts with it.
                if (Char.IsWhiteSpace(source[ich]))
                {
                    ++ich;
                    continue;
                }

                // E.g. "ab cd ef" with minMax 3 and maxMax 5: the first piece starts at 3
                // characters and grows to the space at 5, giving "ab cd"; after the space, "ef" is
                // capped by the 2 characters left.
                int maxPossibleCount = Math.Min(maxMax, index + length - ich);
                int cch = Math.Min(minMax, maxPossibleCount);
                // Extend substring to the first word boundary
                if (cch < maxPossibleCount && !Char.IsWhiteSpace(source[ich + cch]))
                {
                    // Growth stops at maxMax even inside a word, so a long word is split across
                    // pieces.
                    for (; cch < maxPossibleCount; ++cch)
                    {
                        if (Char.IsWhiteSpace(source[ich + cch]))
                        {
                            break;
                        }
                    }
                }
                else
                {
                    // Drop trailing whitespace from the sub-string
                    while (Char.IsWhiteSpace(source[ich + cch - 1]))
                    {
                        --cch;
                    }
                }
                if (cch == 0)
                {
                    throw new InvalidOperationException("Internal error. Attempted to return zero-length substring");
                }
                yield return source.Substring(ich, cch);
                ich += cch;
            }
        }
    }
}
