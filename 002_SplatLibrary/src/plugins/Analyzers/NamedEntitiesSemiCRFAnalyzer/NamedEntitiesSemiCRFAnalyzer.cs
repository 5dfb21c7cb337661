/*
 * Finds named entities with a semi-Markov CRF that returns whole chunks, each with a start token
 * index, a length in tokens and a label. Chunks labeled "O" are dropped. The rest become entries
 * in a Tokenization whose NormalizedToken is the label and whose Offset and Len span the chunk's
 * characters in the input. One output sentence is added per input sentence, even when it holds no
 * entities.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using Common.Collections;
using Common.MachineLearning.OptimizationTools;
using Common.MachineLearning.SemiMarkovConditionalRandomField;
using Common.Utils;

namespace Microsoft.Research.Nlp.Analyzers
{
    internal class NamedEntitiesSemiCRFAnalyzer : IAnalyzer
    {
        /// <summary>
        /// Built once in the constructor and reused for every sentence of every Analyze call.
        /// </summary>
        private SemiCRFNER m_tagger;

        private static readonly AnalysisName name = new AnalysisName("Named_Entities_Wiki","Wiki", "SemiCRF");

        [Export(typeof(IAnalyzerFactory))]
        private class Factory : IAnalyzerFactory
        {
            public System.Collections.Generic.IEnumerable<System.Tuple<string, AnalysisName>> Analyses
            {
                get
                {
                    yield return System.Tuple.Create<string, AnalysisName>("en", NamedEntitiesSemiCRFAnalyzer.name);
                }
            }

            public IAnalyzer CreateAnalyzer(string language, string modelDir)
            {
                return new NamedEntitiesSemiCRFAnalyzer(Path.Combine(modelDir, "SemiCRFNER"));
            }
        }

        private string m_lang;
        public NamedEntitiesSemiCRFAnalyzer(string modelDir)
        {
            // The name of the directory containing modelDir serves as the subfolder holding
            // model.txt and as the tagger's second argument; for modelDir "models/SemiCRFNER" it
            // is "models".
            var DirName = Directory.GetParent(modelDir).Name;
            // BASEPATH is static, so every SemiCRFNER in the process sees the directory of the
            // analyzer constructed last.
            SemiCRFNER.BASEPATH = modelDir;
            m_tagger = new SemiCRFNER(Path.Combine(modelDir, Path.Combine(DirName, "model.txt")), DirName);
            m_lang = DirName;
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
            var tokenization = StringSerialization.Deserialize<Tokenization>(b.Demand(new AnalysisName("Tokens", "PennTreebank3")));
            var ner = new Tokenization();
            foreach (var sentence in tokenization)
            {
                var tokens = sentence.Tokens.Select(tok => tok.NormalizedToken).ToList();
                var newSentence = new Tokenization.Sentence();
                Tokenization.TokenInfo current = null;
                

                foreach (var chunk in m_tagger.ExtractNamedEntityChunks(tokens))
                {
                    if (chunk.Third == "O") continue;
                    current = new Tokenization.TokenInfo();
                    // chunk.First indexes sentence.Tokens, so chunk positions must use the same
                    // token indexes as the normalized list passed to the tagger.
                    var tokenInfo = sentence.Tokens[chunk.First];
                    current.Offset = tokenInfo.Offset;
                    current.Len = tokenInfo.Len;
                    // Example: chunk (2, 3, "PER") whose token 2 is at offset 10 and token 4 at
                    // offset 20 length 5 ends with Len = 20 + 5 - 10 = 15; a one-token chunk keeps
                    // its token's own length.
                    for(int i = 1; i < chunk.Second; i++)
                    {
                        var lastToken = sentence.Tokens[chunk.First + i];
                        current.Len = lastToken.Offset + lastToken.Len - current.Offset;
                    }
                    current.NormalizedToken = chunk.Third;
                    newSentence.Tokens.Add(current);
                }
                ner.Add(newSentence);
            }
            b.Provide(name, StringSerialization.Serialize(ner));
        }
    }
}
