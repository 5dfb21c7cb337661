/*
 * Assigns a lemma to every token by looking up its (surface form, part-of-speech tag) pair in a
 * tab-separated lexicon. If that misses, it tries the lowercased form, and otherwise it keeps the
 * surface form unchanged. The exported Factory registers the analyzer for English only and points
 * it at the Lemmas folder under the model directory. The constructor loads lemmas.txt once into a
 * dictionary, and each Analyze call only reads that dictionary. Analyze needs the "Tokens" and
 * "POS_Tags" analyses in the bag, aligned sentence by sentence and token by token, and provides
 * one list of lemmas per sentence.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;

using Common.Collections;
using Common.Utils;

namespace Microsoft.Research.Nlp.Analyzers
{
    public class LemmaAnalyzer : IAnalyzer
    {
        private static readonly AnalysisName name = new AnalysisName("Lemmas", "LexToLemma", "LemmatizerC#");

        [Export(typeof(IAnalyzerFactory))]
        class Factory : IAnalyzerFactory
        {
            public System.Collections.Generic.IEnumerable<Tuple<string, AnalysisName>> Analyses
            {
                get
                {
                    yield return Tuple.Create<string, AnalysisName>("en", LemmaAnalyzer.name);
                }
            }

            public IAnalyzer CreateAnalyzer(string language, string modelDir)
            {
                return new LemmaAnalyzer(Path.Combine(modelDir, "Lemmas"));
            }
        }

        /// <summary>
        /// Maps (token, POS tag) to the third and fourth fields of a lexicon line; Analyze reads
        /// only the first of that pair.
        /// </summary>
        private Dictionary<Pair<string, string>, Pair<string, string>> m_lemmaDict;

        public LemmaAnalyzer(string modelDir)
        {
            LoadFile(Path.Combine(modelDir, "lemmas.txt"));
        }

        private void LoadFile(string lemmaFile)
        {
            m_lemmaDict = new Dictionary<Pair<string, string>, Pair<string, string>>();

            using (var sr = new StreamReader(lemmaFile))
            {
                string line;
                // Reading stops at the end of the file or at the first empty line, so any entries
                // after a blank line are not loaded.
                while (!string.IsNullOrEmpty(line = sr.ReadLine()))
                {
                    // Each line needs at least four tab-separated fields; with fewer, the indexing
                    // below throws.
                    var tokens = line.Split('\t');

                    Pair<string, string> key;
                    var newKey = new Pair<string, string>(tokens[0], tokens[1]);

                    // When the same (token, tag) pair appears twice, the first line wins and later
                    // ones are ignored.
                    if (!m_lemmaDict.TryGetValue(newKey, out key))
                        m_lemmaDict.Add(newKey, new Pair<string, string>(tokens[2], tokens[3]));
                }
            }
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
            var posTags = StringSerialization.Deserialize<List<List<string>>>(b.Demand(new AnalysisName("POS_Tags")));
            var output = new List<List<string>>();

            for (int i = 0; i < tokenization.Count; i++)
            {
                var lemmaTags = new List<string>();

                for (int j = 0; j < tokenization[i].Tokens.Count; j++)
                {
                    var token = tokenization[i].Tokens[j].RawToken;
                    // Assumes the POS analysis has exactly one tag per token in the same order; a
                    // shorter tag list throws here.
                    var posTag = posTags[i][j];
                    Pair<string, string> lemma;

                    // Example: "Running"/VBG with no exact entry falls to the lookup of
                    // "running"/VBG, and if that also misses, "Running" itself is emitted.
                    if (m_lemmaDict.TryGetValue(new Pair<string, string>(token, posTag), out lemma))
                    {
                        // exact match with handcrafted lexicon
                        lemmaTags.Add(lemma.First);
                    }
                    else if (m_lemmaDict.TryGetValue(new Pair<string, string>(token.ToLower(), posTag), out lemma))
                    {
                        // does not need manual lemmatization if lowercased token+pos tag is found in the lexicon
                        lemmaTags.Add(lemma.First);
                    }
                    else
                    {
                        // otherwise, simply copy surface form
                        lemmaTags.Add(token);
                    }
                }

                output.Add(lemmaTags);
            }

            b.Provide(name, StringSerialization.Serialize(output));
        }
    }
}
