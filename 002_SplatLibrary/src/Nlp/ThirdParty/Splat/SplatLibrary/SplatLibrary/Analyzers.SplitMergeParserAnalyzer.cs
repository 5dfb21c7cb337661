/*
 * Produces a constituency parse and its score for each tokenized sentence, using a coarse-to-fine
 * split-merge grammar. The constructor loads the grammar config and a span tagger. Analyze demands
 * the Penn Treebank token analysis, maps each normalized token to a coarse-vocabulary id, tags
 * spans that cannot start or end constituents, and then parses. Parses and scores are provided as
 * two parallel serialized lists, one entry per sentence in token-analysis order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using Common.IO;
using Common.Parsing;
using Common.Parsing.ChartCellPruning;
using Common.Parsing.SplitMerge;
using Common.Text;
using Microsoft.Research.Nlp.Interfaces;
using Microsoft.Research.Nlp.Serialization;

namespace Microsoft.Research.Nlp.Analyzers
{
    class SplitMergeParserAnalyzer : IAnalyzer
    {
        public SplitGrammarConfig m_grammarConfig;
        public SpanTagger m_spanTagger;

        static readonly AnalysisName name = new AnalysisName("Constituency_Tree", "PennTreebank3", "SplitMerge");
        static readonly AnalysisName scoresName = new AnalysisName("Constituency_Tree_Score", "Score", "SplitMerge");

        /// <summary>
        /// Both model files are named relatively and loaded inside the DirectoryHold scope for
        /// configDir. The span tagger is built over the coarse grammar's vocabulary, so its term
        /// ids match the ids ck produces.
        /// </summary>
        internal SplitMergeParserAnalyzer(string configDir)
        {
            using (new DirectoryHold(configDir))
            {
                m_grammarConfig = new SplitGrammarConfig(@"SplitMerge.config");
                m_spanTagger = new SpanTagger("spanPrune.stagger", m_grammarConfig.Coarse.Vocab);
            }
        }

        public System.Collections.Generic.IEnumerable<string> Languages
        {
            get
            {
                yield return "en";
            }
        }

        public System.Collections.Generic.IEnumerable<AnalysisName> Name
        {
            get
            {
                yield return name;
                yield return scoresName;
            }
        }

        public void Analyze(IAnalysisBag b)
        {
            // Depends on a Tokens/PennTreebank3 analysis, such as the one TreebankTokenizeAnalyzer
            // provides.
            var tokensJson = b.Demand(new AnalysisName("Tokens", "PennTreebank3"));
            Tokenization tokenInfo = StringSerialization.Deserialize<Tokenization>(tokensJson);
            List<string> parses = new List<string>();
            List<double> scores = new List<double>();

            foreach (var sentence in tokenInfo)
            {
                int[] terms; 
                // The vocabulary and the span tagger are shared by every Analyze call on this
                // instance, so locks serialize their use; the parse itself runs outside the locks.
                lock (m_grammarConfig.Coarse.Vocab)
                {
                    terms = sentence.Tokens.Select(tok => ck(tok)).ToArray();
                }

                bool[] starts;
                bool[] ends;
                string[] spanLabels;
                lock (m_spanTagger)
                {
                    m_spanTagger.TagSpans(terms, out starts, out ends, out spanLabels);
                }

                // The tagger's starts and ends arrays become the CannotStart and CannotEnd
                // constraints for the parse.
                SplitMergeParser.ParserResult results = SplitMergeParser.Coarse2FineParse(
                   new SplitMergeParser.ParserInput()
                   {
                       Terminals = terms,
                       CannotStart = starts,
                       CannotEnd = ends,
                       Config = m_grammarConfig,
                       Index = 0
                   });

                parses.Add(results.BestParse.ToString());
                // The score is the best score stored on the packed forest's top node, so scores[i]
                // always belongs to parses[i].
                scores.Add(results.PackedForest.Nodes[results.PackedForest.Top].BestScore);
            }

            b.Provide(name, StringSerialization.Serialize(parses));
            b.Provide(scoresName, StringSerialization.Serialize(scores));
        }

        /// <summary>
        /// Maps a token's normalized form, not its raw text, to its integer id in the coarse
        /// vocabulary.
        /// </summary>
        private int ck(Tokenization.TokenInfo tok)
        {
            return m_grammarConfig.Coarse.Vocab[tok.NormalizedToken];
        }

        /// <summary>
        /// One analyzer instance provides both advertised analyses; it loads from the
        /// SplitMergeParser subfolder and ignores the language.
        /// </summary>
        [Export(typeof(IAnalyzerFactory))]
        class Factory : IAnalyzerFactory
        {
            public System.Collections.Generic.IEnumerable<Tuple<string, AnalysisName>> Analyses
            {
                get { yield return Tuple.Create("en", name); yield return Tuple.Create("en", scoresName); }
            }

            public IAnalyzer CreateAnalyzer(string language, string modelDir)
            {
                return new SplitMergeParserAnalyzer(System.IO.Path.Combine(modelDir, "SplitMergeParser"));
            }
        }
    }
}
