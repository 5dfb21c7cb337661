using System.Collections.Generic;

namespace Common.Text
{
    /// <summary>
    /// Turns white-space separated text into vocab ids (encoding new words) and ids back into text.
    /// </summary>
    public static class VocabUtils
    {
        public static int[] TokenizeToArray(this string s, IVocab v)
        {
            List<int> l = new List<int>();
            foreach (string tok in WhitespaceTokenize.Tokens(s))
                l.Add(v.Encode(tok));
            return l.ToArray();
        }

        public static IEnumerable<int> Tokenize(string s, IVocab v)
        {
            return TokenizeToArray(s, v);
        }

        public static string Untokenize(IEnumerable<int> ids, IVocab v)
        {
            List<string> l = new List<string>();
            foreach (int i in ids)
                l.Add(v[i]);
            return string.Join(" ", l);
        }

        /// <summary>
        /// The text of the count ids of l from start on.
        /// </summary>
        public static string UntokenizeSublist(IList<int> l, int start, int count, IVocab v)
        {
            List<string> ls = new List<string>();
            for (int i = start; i < start + count; i++)
                ls.Add(v[l[i]]);
            return string.Join(" ", ls);
        }
    }
}
