/*
 * Assigns Penn Treebank part-of-speech tags to each tokenized sentence with a CmmPosTagger.
 * Analyze demands the Penn Treebank tokenization, tags each sentence's normalized tokens, and
 * provides a list of tag lists, one per sentence in input order. The tagger is either built from
 * model files under the CmmTagger folder by the exported factory or passed in already built to the
 * second constructor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.IO;

using Microsoft.Research.Nlp.SplatInterfaces;

namespace Microsoft.Research.Nlp.Analyzers
{
    /// <summary>
    /// Analyzer that tags new sentences
    /// Uses CmmPosTagger
    /// </summary>
    internal class CmmTreebankTagger : IAnalyzer
    {
        private Common.Tagging.CmmPosTagger m_tagger;
        static readonly string language = "en";
        static readonly AnalysisName name = new AnalysisName("POS_Tags", "PennTreebank3", "cmm");

        /// <summary>
        /// Initialization
        /// </summary>
        public CmmTreebankTagger(string modelDir)
        {
            // If tagger_model.dat exists, the tagger is built from the path without an extension
            // and false. Otherwise it is built from tagger_model.gz and true, and that file's
            // existence is not checked first.
            if (File.Exists(Path.Combine(modelDir, "tagger_model.dat")))
                m_tagger = new Common.Tagging.CmmPosTagger(Path.Combine(modelDir, "tagger_model"), false);
            else
                m_tagger = new Common.Tagging.CmmPosTagger(Path.Combine(modelDir, "tagger_model.gz"), true);
        }

        /// <summary>
        /// Lets a caller reuse one loaded tagger; the factory does not use this path.
        /// </summary>
        public CmmTreebankTagger(Common.Tagging.CmmPosTagger tagger)
        {
            m_tagger = tagger;
        }

        #region IAnalyzer Members

        public IEnumerable<string> Languages
        {
            get { yield return language; }
        }

        /// <summary>
        /// Name of the provided annotation
        /// </summary>
        public IEnumerable<AnalysisName> Name
        {
            get { yield return name; }
        }

        /// <summary>
        /// Pull out normalized tokens and apply the POS tagger
        /// </summary>
        public void Analyze(IAnalysisBag b)
        {
            var toks = StringSerialization.Deserialize<Tokenization>(b.Demand(new AnalysisName("Tokens", "PennTreebank3")));
            var ret = new List<List<string>>();
            foreach (var sent in toks)
            {
                var toks2 = sent.Tokens.Select(tok => tok.NormalizedToken).ToArray();
                // Each sentence is tagged on its own, independently of its neighbours.
                ret.Add(m_tagger.TagSequence(toks2).ToList());
            }
            b.Provide(name, StringSerialization.Serialize(ret));
        }

        #endregion

        #region IAnalyzerFactory Export
        [Export(typeof(IAnalyzerFactory))]
        class Factory : IAnalyzerFactory
        {
            #region IAnalyzerFactory Members

            public IEnumerable<Tuple<string, AnalysisName>> Analyses
            {
                get { yield return Tuple.Create<string, AnalysisName>(CmmTreebankTagger.language, CmmTreebankTagger.name); }
            }

            public IAnalyzer CreateAnalyzer(string language, string modelDir)
            {
                return new CmmTreebankTagger(Path.Combine(modelDir, "CmmTagger"));
            }

            #endregion
        }
        #endregion
    }
}
