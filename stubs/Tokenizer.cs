// Stand-in for Tokenizer.SimpleTokenizer of the outside sentiment tools (not available): splits text into words
// and, when asked, into separate punctuation marks.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Tokenizer
{
    /// <summary>
    /// Splits text at white space; with splitPunctuation each punctuation mark becomes a token of its own, while an
    /// apostrophe inside a word (don't) and the points and commas inside a number (1,200.50) stay in it.
    /// </summary>
    public class SimpleTokenizer
    {
        static readonly Regex Words = new Regex(@"\d+([.,]\d+)*|\w+(['’]\w+)*|[^\w\s]", RegexOptions.CultureInvariant);
        static readonly Regex Blanks = new Regex(@"\S+", RegexOptions.CultureInvariant);

        private bool m_splitPunctuation;

        public SimpleTokenizer(bool splitPunctuation)
        {
            m_splitPunctuation = splitPunctuation;
        }

        public List<string> Tokenize(string text)
        {
            var tokens = new List<string>();
            foreach (Match m in (m_splitPunctuation ? Words : Blanks).Matches(text))
                tokens.Add(m.Value);
            return tokens;
        }
    }
}
