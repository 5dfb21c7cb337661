// Stand-in for DataExtraction, the outside library of the sentiment tools that turns text into feature vectors
// (not available): extractors run on the text before and after its filters, and their features are counted.
using System.Collections;
using System.Collections.Generic;
using ExtractorLib;
using TextFilter;

namespace DataExtraction
{
    /// <summary>
    /// Named feature values of one text.
    /// </summary>
    public class RawVector
    {
        public Dictionary<string, double> Values = new Dictionary<string, double>();
    }

    /// <summary>
    /// Runs the pre-filter extractors on the text as given, the filters (m_alFilters, ITextFilter) in order, then the
    /// post-filter extractors (IFeatureExtractor) on the filtered text. A feature's value is the number of times it is
    /// extracted; with b_binary it is 1 and its name has the prefix "bin_@". With b_doclevel the text is a document
    /// whose lines are its sentences, so no extractor sees across a line break.
    /// </summary>
    public class DataExtractor
    {
        public bool b_doclevel;
        public bool b_binary;
        public ArrayList m_alPreFilterExtractors = new ArrayList();
        public ArrayList m_alPostFilterExtractors = new ArrayList();
        public ArrayList m_alFilters = new ArrayList();

        public RawVector GetRawVectorFromSentence(string text)
        {
            var rv = new RawVector();
            foreach (string sentence in b_doclevel ? text.Split('\n') : new[] { text })
            {
                Add(rv, m_alPreFilterExtractors, sentence);
                string filtered = sentence;
                foreach (ITextFilter filter in m_alFilters)
                    filtered = filter.Filter(filtered);
                Add(rv, m_alPostFilterExtractors, filtered);
            }
            return rv;
        }

        private void Add(RawVector rv, ArrayList extractors, string sentence)
        {
            foreach (IFeatureExtractor extractor in extractors)
                foreach (string feature in extractor.Extract(sentence))
                {
                    string name = b_binary ? "bin_@" + feature : feature;
                    double count;
                    rv.Values.TryGetValue(name, out count);
                    rv.Values[name] = b_binary ? 1 : count + 1;
                }
        }
    }
}
