using System.Collections.Generic;
using Common.Collections;

namespace Common.MT.BLEU
{
    /// <summary>
    /// Counts the n-grams of one order in a token sequence, each keyed by its tokens joined with a space.
    /// </summary>
    public class NGramCounter<T> : Counter<string>
    {
        public NGramCounter()
        {
        }

        public NGramCounter(IList<T> tokens, int n)
        {
            for (int i = 0; i + n <= tokens.Count; i++)
            {
                string[] gram = new string[n];
                for (int j = 0; j < n; j++)
                {
                    gram[j] = tokens[i + j].ToString();
                }
                Increment(string.Join(" ", gram));
            }
        }
    }
}
