/*
 * Splits English input into sentences and tokenizes each one with Treebank rules, recording every
 * token's normalized form, raw text and offset into the full input. Analyze walks the sentence
 * separator's results, skips blank sentences, and uses Maptok to shift each token's
 * sentence-relative span to an absolute input position. The serialized Tokenization is what
 * SplitMergeParserAnalyzer demands as its token input.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Common.Text;
using Common.Text.SentSep;
using Microsoft.Research.Nlp.Interfaces;
using Microsoft.Research.Nlp.Serialization;

namespace Microsoft.Research.Nlp.Analyzers
{
    class TreebankTokenizeAnalyzer : IAnalyzer
    {
        private SentenceSeparator m_ss;
        static readonly string language = "en";
        static readonly AnalysisName name = new AnalysisName("Tokens", "PennTreebank3", "regexes");

        public TreebankTokenizeAnalyzer()
        {
            m_ss = new SentenceSeparator("english");
        }

        public System.Collections.Generic.IEnumerable<string> Languages
        {
            get
            {
                yield return language;
            }
        }

        public System.Collections.Generic.IEnumerable<AnalysisName> Name
        {
            get
            {
                yield return name;
            }
        }

        public void Analyze(IAnalysisBag b)
        {
            Tokenization tokenization = new Tokenization();

            // The using block disposes the sentence enumerator even if tokenizing a sentence
            // throws.
            using (IEnumerator<SentenceReturnBuffer> sentEnum = m_ss.FindSentencesDetailed(b.Input).GetEnumerator())
            {
                while (sentEnum.MoveNext())
                {
                    SentenceReturnBuffer curSent = sentEnum.Current;
                    int cchSent = curSent.cchSent;

                    string sentStr = b.Input.Substring(curSent.iStart, cchSent);

                    // Whitespace-only sentences produce no entry in the tokenization.
                    if (sentStr.Trim().Length == 0)
                    {
                        continue;
                    }

                    var tokenInfos = TreebankToker.TokenizeWithBackpointers(sentStr);

                    // Sentence Len and Offset come straight from the separator, counted in
                    // characters of the full input.
                    var sentence = new Tokenization.Sentence()
                    {
                        Len = curSent.cchSent,
                        Offset = curSent.iStart,
                    };

                    sentence.Tokens.AddRange(
                          from tok in tokenInfos
                          select Maptok(b.Input, tok, curSent.iStart));

                    tokenization.Add(sentence);
                }
            }

            b.Provide(name, StringSerialization.Serialize(tokenization));
        }

        /// <summary>
        /// Token spans are sentence-relative and inclusive at Max, so Len is Max - Min + 1 and
        /// offset shifts the span into the full input. For example, a sentence starting at 10 with
        /// span 0..4 gives Offset 10, Len 5 and RawToken input.Substring(10, 5).
        /// </summary>
        public static Tokenization.TokenInfo Maptok(string input, TreebankToker.TokenInfo tok, int offset)
        {
            return new Tokenization.TokenInfo()
            {
                NormalizedToken = tok.LexicalItem,
                Offset = tok.OriginalSpan.Min + offset,
                Len = tok.OriginalSpan.Max - tok.OriginalSpan.Min + 1,
                RawToken = input.Substring(tok.OriginalSpan.Min + offset, (tok.OriginalSpan.Max - tok.OriginalSpan.Min) + 1)
            };
        }

        [Export(typeof(IAnalyzerFactory))]
        class Factory : IAnalyzerFactory
        {
            public IEnumerable<Tuple<string, AnalysisName>> Analyses
            {
                get { yield return Tuple.Create(language, name); }
            }

            /// <summary>
            /// Needs no model files, so language and modelDir are ignored.
            /// </summary>
            public IAnalyzer CreateAnalyzer(string language, string modelDir)
            {
                return new TreebankTokenizeAnalyzer();
            }
        }
    }
}
