/*
 * Finds named entities by tagging each token with a CRF model and merging runs of consecutive
 * tokens that share the same non-OTHER tag into one span. The result reuses the Tokenization type:
 * each output token is an entity whose NormalizedToken holds the tag name. Its Offset and Len
 * cover the characters from the first token's start to the last token's end. Sentences with no
 * entities still add an empty sentence, so output sentences stay aligned with input ones.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using Common.Utils;
using Common.NamedEntityRecognition;

namespace Microsoft.Research.Nlp.Analyzers
{
    internal class NamedEntitiesCRFAnalyzer : IAnalyzer
    {
        private static readonly AnalysisName name = new AnalysisName("Named_Entities", "CONLL", "CRF");

        [Export(typeof(IAnalyzerFactory))]
        private class Factory : IAnalyzerFactory
        {
            public System.Collections.Generic.IEnumerable<System.Tuple<string, AnalysisName>> Analyses
            {
                get
                {
                    yield return System.Tuple.Create<string, AnalysisName>("en", NamedEntitiesCRFAnalyzer.name);
                }
            }

            public IAnalyzer CreateAnalyzer(string language, string modelDir)
            {
                return new NamedEntitiesCRFAnalyzer(Path.Combine(modelDir, "NamedEntities"));
            }
        }

        private NamedEntityTagger m_tagger;

        public NamedEntitiesCRFAnalyzer(string modelDir)
        {
            // The tagger is deserialized once from NER.model and shared by all Analyze calls.
            m_tagger = Common.Utils.Serialization.Deserialize<NamedEntityTagger>(
                Path.Combine(modelDir, "NER.model"));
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
                // The tagger sees normalized tokens, but offsets come from the original token
                // infos, so recognition[i] must line up with sentence.Tokens[i].
                var tokens = sentence.Tokens.Select(tok => tok.NormalizedToken).ToList();
                var recognition = m_tagger.GetNamedEntityTags(tokens);
                var newSentence = new Tokenization.Sentence();

                // find non-OTHER tags
                Tokenization.TokenInfo current = null;
                for(int i = 0; i < tokens.Count; i++)
                {
                    var tokinfo = sentence.Tokens[i];
                    var tag = recognition[i];
                    // An OTHER tag closes the current entity, so the next tagged token starts a
                    // new one.
                    if(tag.Equals(NamedEntityType.OTHER))
                    {
                        current = null;
                        continue;
                    }
                    // Adjacent tokens with the same tag extend one span, so two touching entities
                    // of the same type merge into one.
                    if(current == null || !current.NormalizedToken.Equals(tag.ToString()))
                    {
                        current = new Tokenization.TokenInfo();
                        current.NormalizedToken = tag.ToString();
                        current.Offset = tokinfo.Offset;
                        newSentence.Tokens.Add(current);
                    }
                    // Example: tokens at offset 0 length 3 and offset 4 length 5 give Len = 4 + 5
                    // - 0 = 9, covering the space between them.
                    current.Len = tokinfo.Offset + tokinfo.Len - current.Offset;
                }
                ner.Add(newSentence);
            }
            b.Provide(name, StringSerialization.Serialize(ner));
        }
    }
}
