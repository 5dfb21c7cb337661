/*
 * Stems every token of the "Tokens" analysis with a Porter stemmer and provides one list of stems
 * per sentence, in token order. The Factory registers it for English and ignores the model
 * directory, since the stemmer loads no model files. One stemmer instance, initialized in the
 * constructor, serves every Analyze call.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;

using Common;
using Common.Collections;
using Common.Utils;

namespace Microsoft.Research.Nlp.Analyzers
{
    internal class PorterStemmerAnalyzer : IAnalyzer
    {
        private static readonly AnalysisName name = new AnalysisName("Stemmer", "PorterStemmer", "PorterStemmerC#");

        [Export(typeof(IAnalyzerFactory))]
        class Factory : IAnalyzerFactory
        {
            public System.Collections.Generic.IEnumerable<Tuple<string, AnalysisName>> Analyses
            {
                get
                {
                    yield return Tuple.Create<string, AnalysisName>("en", PorterStemmerAnalyzer.name);
                }
            }

            public IAnalyzer CreateAnalyzer(string language, string modelDir)
            {
                return new PorterStemmerAnalyzer();
            }
        }

        private PorterLib.PorterStemmer m_stemmer = new PorterLib.PorterStemmer();

        internal PorterStemmerAnalyzer()
        {
            // Init runs once, before any StemWord call.
            m_stemmer.Init();
        }

        public System.Collections.Generic.IEnumerable<string> Languages
        {
            get { yield return "en"; }
        }

        public System.Collections.Generic.IEnumerable<AnalysisName> Name
        {
            get { yield return name; }
        }

        public void Analyze(IAnalysisBag b)
        {
            var tokenization = StringSerialization.Deserialize<Tokenization>(b.Demand(new AnalysisName("Tokens")));
            var stems = new List<List<string>>();

            foreach (var sentence in tokenization)
            {
                var stemSent = new List<string>();
                foreach (var token in sentence.Tokens)
                {
                    // Stems the raw token text, not the normalized form.
                    stemSent.Add(m_stemmer.StemWord(token.RawToken));
                }
                stems.Add(stemSent);
            }

            b.Provide(name, StringSerialization.Serialize(stems));
        }
    }
}
