// Stand-in for ExtractorLib, the outside feature-extraction library of the sentiment tools (not available): the
// word n-gram extractor SentimentAnalyzer uses.
using System.Collections.Generic;

namespace ExtractorLib
{
    /// <summary>
    /// Turns a sentence into feature names.
    /// </summary>
    public interface IFeatureExtractor
    {
        IEnumerable<string> Extract(string sentence);
    }

    /// <summary>
    /// Emits the word n-grams of a sentence (words split at blanks) for each order in m_extractor_arg2; the words of
    /// an n-gram are joined by '_'.
    /// </summary>
    public class MultipleNGramExtractorSentence : IFeatureExtractor
    {
        public List<int> m_extractor_arg2 = new List<int> { 1 };

        public IEnumerable<string> Extract(string sentence)
        {
            string[] words = sentence.Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            foreach (int n in m_extractor_arg2)
                for (int i = 0; i + n <= words.Length; i++)
                    yield return string.Join("_", words, i, n);
        }
    }
}
