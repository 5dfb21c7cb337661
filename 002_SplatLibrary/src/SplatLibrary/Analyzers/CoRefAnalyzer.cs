/*
 * Finds coreference chains across a document from its constituency parses. Analyze demands both
 * the Penn Treebank tokenization and the constituency trees, parses each tree string and marks its
 * heads. The mention finder then collects mentions and the resolver groups them. One
 * CoReferenceChain is provided per group, and each node gives a sentence, a start token and a
 * length. The exported factory builds it for English from the CoRef model folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using Common.Parsing;
using Microsoft.Research.Nlp.SplatInterfaces;

namespace Microsoft.Research.Nlp.Analyzers
{
    public class CoRefAnalyzer : IAnalyzer
    {

        Common.CoReference.MentionFinder m_mentionFinder;
        Common.CoReference.Resolver m_Resolver;
        static readonly AnalysisName name = new AnalysisName("CoRef", "PennTreebank3", "UsingMentionsAndHeadFinder");

        public CoRefAnalyzer(string sModelDir)
        {
            m_mentionFinder = new Common.CoReference.MentionFinder(sModelDir);
            m_Resolver = new Common.CoReference.Resolver();
        }

        #region IAnalyzer Members

        public IEnumerable<string> Languages
        {
            get { yield return "en"; }
        }

        public IEnumerable<AnalysisName> Name
        {
            get { yield return name; }
        }

        public CollinsHeads m_headFinder = new CollinsHeads();
        public void Analyze(IAnalysisBag b)
        {
            //get the input and parse it
            var ret = new List<CoReferenceChain>();

            // The tokens are used only for per-sentence counts in the offset conversion below.
            var toks = StringSerialization.Deserialize<Tokenization>(b.Demand(new AnalysisName("Tokens", "PennTreebank3")));
            var treeStrings = StringSerialization.Deserialize<List<string>>(b.Demand(new AnalysisName("Constituency_Tree", "PennTreebank3")));
            List<ParseTree> parse = new List<ParseTree>();
            foreach (var treeString in treeStrings)
            {
                var tree = new Common.Parsing.ParseTree(treeString);
                // Heads are marked on each tree before the mention finder sees the list.
                m_headFinder.IdentifyHeads(tree);
                parse.Add(tree);
            }

            var toks2 = new List<List<string>>();
            var mentions = m_mentionFinder.GetMentions(parse, out toks2);

            // The resolver decides which mentions corefer, and each returned group becomes one
            // chain, in output order.
            var chains = m_Resolver.GetRefChains(mentions);
            foreach (var rchain in chains)
            {
                var nchain = new CoReferenceChain();
                foreach (var mention in rchain)
                {
                    var cn = new CoReferenceChain.CoReferenceNode();
                    // The mention offset is counted over the whole document, so subtracting the
                    // token counts of all earlier sentences gives a start relative to the
                    // sentence. With sentences of 5 and 7 tokens and a mention in sentence 2 at
                    // offset 14, the start is 14 - 12 = 2.
                    cn.StartTokenOffset = mention.offset - toks.TakeWhile((s, idx) => idx < mention.sentId).Sum(s => s.Tokens.Count());
                    cn.LengthInTokens = mention.Length;
                    nchain.Add(cn);
                    cn.Sentence = mention.sentId;
                }
                ret.Add(nchain);
            }
            b.Provide(name, StringSerialization.Serialize(ret));
        }

        static string WikiPreprocess(string text)
        {
            return text.Replace(".[", " . {").Replace("]", "}");
        }

        #endregion

        #region IAnalyzerFactory Export
        [Export(typeof(IAnalyzerFactory))]
        class Factory : IAnalyzerFactory
        {
            #region IAnalyzerFactory Members

            public IEnumerable<Tuple<string, AnalysisName>> Analyses
            {
                get { yield return Tuple.Create<string, AnalysisName>("en", name); }
            }

            public IAnalyzer CreateAnalyzer(string language, string modelDir)
            {
                return new CoRefAnalyzer(Path.Combine(modelDir, "CoRef"));
            }

            #endregion
        }
        #endregion
    }
}
