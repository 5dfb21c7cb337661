/*
 * Joins a range of words or POS tags into one space-separated string for building rule sides.
 */
using System.Text;

namespace ElnoRo
{
    class UtilityFuc
    {
        private static char[] space = new char[] { ' ' };

        /// <summary>
        /// Covers start through end inclusive; when start &gt; end it returns an empty string,
        /// which the rule builder uses for gaps at a span edge.
        /// </summary>
        public static string GetPhrase(int start, int end, string[] words)
        {
            StringBuilder ph = new StringBuilder();
            for (int i = start; i <= end; i++)
            {
                ph.Append(words[i]);
                if (i != end)
                    ph.Append(" ");
            }
            return ph.ToString();
        }

        public static string GetPhrasePOS(int start, int end, string[] poss)
        {
            StringBuilder ph = new StringBuilder();
            for (int i = start; i <= end; i++)
            {
                ph.Append(poss[i]);
                if (i != end)
                    ph.Append(" ");
            }
            return ph.ToString();
        }
    }

}
