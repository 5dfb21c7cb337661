/*
 * Tokens scans the string lazily: skip white space, take the following run of non-white-space
 * characters as one token, and repeat until the end. The other methods all consume Tokens.
 * Leading, trailing or repeated white space yields no empty tokens.
 */
using System.Collections.Generic;
using Common.Collections;

namespace Common.Text
{
    /// <summary>
    /// Splits text into the tokens that white space separates.
    /// </summary>
    public static class WhitespaceTokenize
    {
        public static IEnumerable<string> Tokens(this string s)
        {
            int i = 0;
            while (true)
            {
                while (i < s.Length && char.IsWhiteSpace(s[i]))
                    i++;
                // Stopping after the skip means "  a b " gives "a" and "b", and an empty or
                // all-blank string gives nothing.
                if (i == s.Length)
                    yield break;
                int start = i;
                while (i < s.Length && !char.IsWhiteSpace(s[i]))
                    i++;
                yield return s.Substring(start, i - start);
            }
        }

        public static string[] TokenizeToArray(string s)
        {
            return new List<string>(Tokens(s)).ToArray();
        }

        public static void Tokenize(string s, XList<string> tokens)
        {
            tokens.Set(Tokens(s));
        }

        public static int TokenCount(string s)
        {
            // Counts the tokens without keeping them.
            int n = 0;
            foreach (string t in Tokens(s))
                n++;
            return n;
        }

        public static string Join(IEnumerable<string> tokens, string separator)
        {
            return string.Join(separator, tokens);
        }
    }
}
