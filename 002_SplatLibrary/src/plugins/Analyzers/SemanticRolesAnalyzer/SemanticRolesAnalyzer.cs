/*
 * Labels semantic roles for each sentence from its tokens and constituency parse, and provides two
 * parallel analyses: the propositions as strings and their scores. Analyze needs the PennTreebank3
 * "Tokens" and "Constituency_Tree" analyses, with one parse tree per sentence in the same order.
 * Each proposition becomes one string made of the predicate's token span and words, then a
 * bracketed, comma-separated list of the other arguments with their labels, spans and words. Token
 * indexes in these strings are positions within the sentence starting at 0, and both ends of a
 * span are inclusive.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Text;

using Common;
using Common.Utils;
using Common.Text;
using SemanticRoleLabeler;

namespace Microsoft.Research.Nlp.Analyzers
{
    internal class SemanticRolesAnalyzer : IAnalyzer
    {
        private static readonly AnalysisName roles  = new AnalysisName("Semantic_Roles", "PropBank", "jdoe");
        private static readonly AnalysisName scores = new AnalysisName("Semantic_Roles_Scores", "PropBank", "jdoe");

        [Export(typeof(IAnalyzerFactory))]
        class Factory : IAnalyzerFactory
        {
            public System.Collections.Generic.IEnumerable<Tuple<string, AnalysisName>> Analyses
            {
                get
                {
                    yield return Tuple.Create<string, AnalysisName>("en", SemanticRolesAnalyzer.roles);
                    yield return Tuple.Create<string, AnalysisName>("en", SemanticRolesAnalyzer.scores);
                }
            }

            public IAnalyzer CreateAnalyzer(string language, string modelDir)
            {
                return new SemanticRolesAnalyzer(Path.Combine(modelDir, "SemanticRoles"));
            }
        }

        /// <summary>
        /// Created once from the SemanticRoles model folder and reused for every sentence.
        /// </summary>
        private SemanticRoleLabeler.SemanticRoleLabeler m_srl;

        internal SemanticRolesAnalyzer(string dir)
        {
            m_srl = new SemanticRoleLabeler.SemanticRoleLabeler(dir, false);
        }

        public System.Collections.Generic.IEnumerable<string> Languages
        {
            get { yield return "en"; }
        }

        public System.Collections.Generic.IEnumerable<AnalysisName> Name
        {
            get 
            {
                yield return roles;
                yield return scores;
            }
        }

        public void Analyze(IAnalysisBag b)
        {
            var tokenization = StringSerialization.Deserialize<Tokenization>(b.Demand(new AnalysisName("Tokens", "PennTreebank3")));
            var parseTrees = StringSerialization.Deserialize<List<string>>(b.Demand(new AnalysisName("Constituency_Tree", "PennTreebank3")));
            // Advances once per sentence, so parseTrees[k] is used for the k-th tokenized
            // sentence.
            var index = 0;

            var result = new List<List<string>>();
            var scoresResult = new List<List<double>>();

            foreach (var sentence in tokenization)
            {
                var text = b.Input.Substring(sentence.Offset, sentence.Len);
                // Character spans here end at Offset + Len, one past the token's last character.
                var tokenInfos = sentence.Tokens.Select(tok => new TreebankToker.TokenInfo
                {
                    LexicalItem = tok.NormalizedToken,
                    OriginalSpan = new Range<int>(tok.Offset, tok.Offset + tok.Len)
                }).ToList();

                var props = m_srl.PropositionsFromTree(b.Input, parseTrees[index++], tokenInfos);
                var propList = new List<string>();


                // Scores are listed in proposition order, so scoresResult[s][p] belongs to
                // result[s][p].
                scoresResult.Add(props.Select(pred => pred.Score).ToList());

                foreach (var prop in props)
                {
                    // print the predicate spans
                    var predSpans = new StringBuilder();
                    string pred = null;

                    // print the argument spans
                    predSpans.Append("[");
                    var first = true;
                    foreach (var arg in prop.Arguments)
                    {
                        // The "Pred" argument is left out of the brackets and becomes the prefix
                        // instead; if a proposition has none, pred stays null and the string
                        // starts with the bracket.
                        if (String.CompareOrdinal(arg.Label, "Pred") == 0)
                        {
                            // Example: a predicate over tokens 3 to 4 with words "picked" and "up"
                            // gives "3-4/picked_up".
                            pred = arg.Tokens.Min + "-" + arg.Tokens.Max + "/" + tokenInfos[arg.Tokens.Min].LexicalItem;
                            for (int i = arg.Tokens.Min + 1; i <= arg.Tokens.Max; ++i)
                                pred = pred + "_" + tokenInfos[i].LexicalItem;
                            continue;
                        }

                        if (first)
                            first = false;
                        else
                            predSpans.Append(", ");

                        // Example: label A1 over tokens 5 to 6, "the" and "box", gives
                        // "A1=5-6/the_box", so a full string might read "3-4/picked_up[A0=0-0/She,
                        // A1=5-6/the_box]".
                        predSpans.AppendFormat("{0}={1}-{2}/{3}",
                                               arg.Label,
                                               arg.Tokens.Min, arg.Tokens.Max, tokenInfos[arg.Tokens.Min].LexicalItem);

                        // The spans and terminal tokens look redundant, but it is not in general, since length one
                        // spans propagate to the frontier with many non-terminal preterminal tags as unary rewrites
                        // of known tags.  By grounding out to the terminal token, we make it easier to use as prime features.
                        for (int i = arg.Tokens.Min + 1; i <= arg.Tokens.Max; ++i)
                            predSpans.AppendFormat("_{0}", tokenInfos[i].LexicalItem);
                    }

                    predSpans.Append("]");

                    propList.Add(pred + predSpans.ToString());
                }

                result.Add(propList);
            }

            // Scores and roles are provided as separate analyses, both ordered by sentence.
            b.Provide(scores, StringSerialization.Serialize(scoresResult));
            b.Provide(roles, StringSerialization.Serialize(result));
        }
    }
}
