// This analyzer wraps an implementation of the McDonald dependency parser.

using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.ComponentModel.Composition;

using Common;
using Common.Text;
using Common.Utils;
using Common.DependencyParsing;

namespace Microsoft.Research.Nlp.Analyzers
{
    /// <summary>
    /// Runs a labeled dependency parser over each tokenized, POS-tagged sentence and writes the
    /// trees as CoNLL lines, with a blank line after each sentence.
    /// </summary>
    public class McDonaldDepAnalyzer : IAnalyzer
    {
        /// <summary>
        /// Key under which the CoNLL text is provided; the Factory advertises it for English only.
        /// </summary>
        private static readonly AnalysisName name = new AnalysisName("Labeled_Dependency_Tree", "CoNLL", "McDonaldEisner");

        [Export(typeof(IAnalyzerFactory))]
        class Factory : IAnalyzerFactory
        {
            public System.Collections.Generic.IEnumerable<Tuple<string, AnalysisName>> Analyses
            {
                get
                {
                    yield return Tuple.Create<string, AnalysisName>("en", McDonaldDepAnalyzer.name);
                }
            }

            public IAnalyzer CreateAnalyzer(string language, string modelDir)
            {
                return new McDonaldDepAnalyzer(Path.Combine(modelDir, "DependencyParser"));
            }
        }

        /// <summary>
        /// Loaded once from parser.model in the constructor and reused for every sentence of every
        /// Analyze call.
        /// </summary>
        private LabeledDependencyParser m_parser;

        public McDonaldDepAnalyzer(string modelDir)
        {
            m_parser = new LabeledDependencyParser(Path.Combine(modelDir, "parser.model"));
        }

        public System.Collections.Generic.IEnumerable<string> Languages
        {
            get { yield return "en"; }
        }

        public System.Collections.Generic.IEnumerable<AnalysisName> Name
        {
            get { yield return name; }
        }

        /// <summary>
        /// Requires the PennTreebank3 variants of "Tokens" and "POS_Tags", which must be indexed in
        /// parallel by sentence and by token.
        /// </summary>
        public void Analyze(IAnalysisBag b)
        {
            var tokenization = StringSerialization.Deserialize<Tokenization>(b.Demand(new AnalysisName("Tokens", "PennTreebank3")));
            var postTagAnalysis = StringSerialization.Deserialize<List<List<string>>>(b.Demand(new AnalysisName("POS_Tags", "PennTreebank3")));

            var builder = new StringBuilder();

            for (var sentIndex = 0; sentIndex < tokenization.Count; sentIndex++)
            {
                var sentence = tokenization[sentIndex];
                var posTags = postTagAnalysis[sentIndex];

                var theSentence = new Sentence();
                for (int i = 0; i < sentence.Tokens.Count; ++i)
                {
                    // Token indexes start at 1, and the character span end is inclusive: a token
                    // at offset 10 with length 4 covers 10 to 13.
                    theSentence.Add(new Sentence.Token
                    {
                        Index = i + 1,
                        Word = sentence.Tokens[i].RawToken,
                        NormalizedWord = sentence.Tokens[i].NormalizedToken,
                        PartOfSpeech = posTags[i],
                        TokenCharSpan = new Range<int>(sentence.Tokens[i].Offset, sentence.Tokens[i].Offset + sentence.Tokens[i].Len - 1)
                    });
                }

                // Parse returns a pair whose two items are handed, with the sentence, to the CoNLL
                // serializer.
                var parseAnalysis = m_parser.Parse(theSentence);
                foreach (var line in ConllSerializer.ConllLinesFromSentence(theSentence, parseAnalysis.Item1, parseAnalysis.Item2))
                    builder.AppendLine(line);
                // The empty line separates sentences in the CoNLL output and also follows the last
                // sentence.
                builder.AppendLine();
            }

            // The whole document is provided as one serialized string rather than as per-sentence
            // entries.
            b.Provide(McDonaldDepAnalyzer.name, StringSerialization.Serialize(builder.ToString()));
        }
    }
}
