using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using Microsoft.Research.Nlp.SplatInterfaces;

namespace Microsoft.Research.Nlp.Analyzers
{
    /// <summary>
    /// This is an example of a stand-alone analyzer.  It will be discovered automatically by the MEF
    /// since it provides a nested Factory class decorated with IAnalyzerFactory and the Export attribute.
    /// We use ExportAttribute since the AnalysisHost class implements ImportAttribute.
    /// </summary>
    public class ContentWordAnalyzer : IAnalyzer
    {
        /// <summary>
        /// Keeps only tokens that are not stop words. The output holds one list per sentence.
        /// </summary>
        Common.Indexing.StopWordList _stopWords;
        static readonly AnalysisName name = new AnalysisName("ContentWords", "ExcludeStopWords", "LookUpTableC#");

        public ContentWordAnalyzer(string modelDir)
        {
            // Through the factory and mediator, this is modelDir/en/ContentWords/stopwords.txt.
            _stopWords = new Common.Indexing.StopWordList(Path.Combine(modelDir, "stopwords.txt"));
        }

        #region IAnalyzer Members

        public IEnumerable<string> Languages
        {
            get { yield return "en"; }
        }

        public IEnumerable<AnalysisName> Name
        {
            get { yield return name; }
        }

        public void Analyze(IAnalysisBag b)
        {
            // Accepts any Tokens analysis, whatever its more specific name.
            var tok = b.Demand(new AnalysisName("Tokens"));
            var toks = StringSerialization.Deserialize<Tokenization>(tok);
            var ret = new List<List<string>>();
            for (int i = 0; i < toks.Count; i++)
            {
                List<string> outt = new List<string>();
                for (int j = 0; j < toks[i].Tokens.Count; j++)
                {
                    // The lookup uses the lowercased token, but the kept token keeps its raw
                    // casing. A sentence made only of stop words still yields an empty list, so
                    // the list count matches the sentence count.
                    var currToken = toks[i].Tokens[j].RawToken.ToLower();
                    if (!_stopWords.IsStopWord(currToken))
                    {
                        outt.Add(toks[i].Tokens[j].RawToken);
                    }
                }
                ret.Add(outt);
            }
            b.Provide(name, StringSerialization.Serialize(ret));
        }

        #endregion

        #region IAnalyzerFactory Export
        /// <summary>
        /// This class is discovered by the MEF and calls to its methods create
        /// instances of the analyzer above.  We need an instance since there may be
        /// more than one AnalysisHost running at a time (in practice there will usually
        /// be only one).
        /// </summary>
        [Export(typeof(IAnalyzerFactory))]
        class Factory : IAnalyzerFactory
        {
            #region IAnalyzerFactory Members

            public IEnumerable<Tuple<string, AnalysisName>> Analyses
            {
                get { yield return Tuple.Create<string, AnalysisName>("en", name); }
            }

            public IAnalyzer CreateAnalyzer(string language, string modelDir)
            {
                return new ContentWordAnalyzer(Path.Combine(modelDir, "ContentWords"));
            }

            #endregion
        }
        #endregion
    }
}
