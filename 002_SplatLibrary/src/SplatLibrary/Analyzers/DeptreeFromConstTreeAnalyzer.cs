/*
 * Derives dependency trees from constituency parses without any model files. For each Penn
 * Treebank tree string in the demanded constituency analysis, it parses the tree, marks heads and
 * converts the result to a DepTree. It then copies each node's POS tag, parent index and token
 * into a DependencyTree, providing one tree per sentence. The exported factory registers it for
 * English and ignores the model directory.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using Microsoft.Research.Nlp.SplatInterfaces;
using Microsoft.Research.Nlp;
using Microsoft.Research.Nlp.Analyzers;
using Common.Parsing;
using Common.IO;

namespace Microsoft.Research.Nlp.Analyzers
{
    internal class DeptreeFromConstTreeAnalyzer : IAnalyzer
    {
        static readonly AnalysisName name = new AnalysisName("Dependency_Tree", "PennTreebank3", "ConvertFromConstTree");

        /// <summary>
        /// One head finder instance serves every call on this analyzer.
        /// </summary>
        public CollinsHeads m_headFinder = new CollinsHeads();

        #region IAnalyzer Members

        public IEnumerable<string> Languages
        {
            get { yield return "en"; }
        }

        public IEnumerable<AnalysisName> Name
        {
            get { yield return name; }
        }

        public void Analyze(IAnalysisBag b)
        {
            var treeStrings = StringSerialization.Deserialize<List<string>>(b.Demand(new AnalysisName("Constituency_Tree", "PennTreebank3")));

            var deps = new List<DependencyTree>();
            foreach (var treeString in treeStrings)
            {
                var tree = new Common.Parsing.ParseTree(treeString);
                // Heads are marked before the tree is converted, in the same order CoRefAnalyzer
                // uses.
                m_headFinder.IdentifyHeads(tree);
                var dTree = new Common.Parsing.DepTree(tree);
                var nodes = new DependencyTree();
                // Node order and parent indices are copied exactly as DepTree gives them, with no
                // renumbering.
                nodes.AddRange(dTree.Nodes.Select(n => new DependencyTree.DependencyNode() { Tag = n.POS, Parent = n.parentIndex, Word = n.token }).ToList());
                deps.Add(nodes);
            }
            b.Provide(name, StringSerialization.Serialize(deps));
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
                return new DeptreeFromConstTreeAnalyzer();
            }

            #endregion
        }
        #endregion
    }
}
