/*
 * Transliterates input in one of two directions with two loaded MLETransliterator models and
 * reports each candidate with a normalized percentage. Analyze picks the model from the input's
 * character codes and decodes a list of scored candidates. It then turns the scores into
 * probabilities with a scaled softmax before serializing the formatted strings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using Common.Collections;
using Common.Morph;
using Microsoft.Research.Nlp.Interfaces;
using Microsoft.Research.Nlp.Serialization;

namespace Microsoft.Research.Nlp.Analyzers
{
    public class TransliteratorAnalyzer : IAnalyzer
    {
        MLETransliterator m_xlit = null;
        MLETransliterator m_EngToKatXLit;
        /// <summary>
        /// Scales decoder scores before exponentiation; smaller values flatten the resulting
        /// distribution.
        /// </summary>
        private double smoothingFactor = 0.01;
        static readonly AnalysisName name =
               new AnalysisName("Katakana_Transliterator", "Katakana_to_English", "Perceptron");

        public TransliteratorAnalyzer(string modelDir)
        {
            string m_xlitPath = Path.Combine(modelDir, @"kata2rom");
            string m_EngToKatxlitPath = Path.Combine(modelDir, @"rom2kata");
            m_xlit = new MLETransliterator();
            m_xlit.Load(m_xlitPath);
            m_EngToKatXLit = new MLETransliterator();
            m_EngToKatXLit.Load(m_EngToKatxlitPath);
        }

        public IEnumerable<string> Languages
        {
            get
            {
                yield return "en";
            }
        }

        public IEnumerable<AnalysisName> Name
        {
            get
            {
                yield return name;

            }
        }

        public void Analyze(IAnalysisBag b)
        {
            string input = b.Input;
            List<string> ret = new List<string>();
            List<Pair<string, double>> translist = null;
            // The kata2rom model is used only when at least one character code exceeds 12449 and
            // all are below 12542. Any other input, including an empty one, goes to rom2kata.
            if (input.ToCharArray().Any(c => c > (char)12449) && input.ToCharArray().All(c => c < (char)12542))
            {
                translist = m_xlit.Decode(input, 10);
            }
            else
            {
                translist = m_EngToKatXLit.Decode(input, 10);
            }

            // Softmax over scaled scores: scores 100 and 0 give exp(1) = 2.718 and exp(0) = 1, so
            // 73.11% and 26.89%, formatted as "73.11%: candidate". An empty candidate list yields
            // an empty output list.
            double sum = 0;
            foreach (var p in translist)
            {
                sum += Math.Exp(smoothingFactor * p.Second);
            }

            foreach (var p in translist)
            {
                double prob = Math.Exp(smoothingFactor * p.Second) / sum;
                ret.Add(string.Format("{0:0.00}%: {1}", prob * 100, p.First));
            }

            b.Provide(name, StringSerialization.Serialize(ret));
        }

        [Export(typeof(IAnalyzerFactory))]
        class Factory : IAnalyzerFactory
        {
            public IEnumerable<Tuple<string, AnalysisName>> Analyses
            {
                get { yield return Tuple.Create("en", name); }
            }

            /// <summary>
            /// Ignores the language and loads both models from the KatakanaTransliterator
            /// subfolder.
            /// </summary>
            public IAnalyzer CreateAnalyzer(string language, string modelDir)
            {
                return new TransliteratorAnalyzer(Path.Combine(modelDir, "KatakanaTransliterator"));
            }
        }
    }
}
