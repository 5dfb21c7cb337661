/*
 * Extracts simple verb(subject, object) strings from dependency trees that another analysis has
 * stored in the bag, and provides them under this analyzer's own name. Each sentence's tree
 * becomes a tree of word nodes with left and right children. Each node is then wrapped in a group,
 * and groups are merged bottom-up where their tags say the words belong together. A group that
 * contains a verb and has exactly one noun-headed group on each side yields one triple. A nested
 * factory exported through MEF advertises the English analysis, and the print helpers write trees
 * to the console but are not called by Analyze.
 */
using System;
using System.ComponentModel.Composition;
using System.Collections.Generic;
using System.Linq;
using Common.Collections;
using Common.Utils;
using PennTreebank;

namespace Microsoft.Research.Nlp.Analyzers {
	/// <summary>
	/// SplatAnalyzer for finding simple triples
	/// </summary>
	public class TriplesFromDeptreeAnalyzer: IAnalyzer {
		#region Import/export
		/// <summary>
		/// Used both as the key for the provided result and as the analysis advertised by Factory
		/// and by Name.
		/// </summary>
		private static readonly AnalysisName name = new AnalysisName("Triples", "SimpleTriples", "ExtractFromDeptree");

		/// <summary>
		/// Factory that creates TriplesFromDeptreeAnalyzer instances
		/// </summary>
		[Export(typeof(IAnalyzerFactory))]
		private class Factory : IAnalyzerFactory {
			public IEnumerable<Tuple<string, AnalysisName>> Analyses {
				get {
					yield return Tuple.Create("en", name);
				}
			}

			/// <summary>
			/// Both arguments are ignored, and every call returns a new analyzer.
			/// </summary>
			public IAnalyzer CreateAnalyzer(string language, string modelDir) {
				return new TriplesFromDeptreeAnalyzer();
			}
		}

		/// <summary>
		/// Return an IEnumerable of the languages that this class supports
		/// </summary> 
		public IEnumerable<string> Languages {
			get {
				yield return "en";
			}
		}

		/// <summary>
		/// Return an IEnumerable of the analyses that this class performs
		/// </summary>
		public IEnumerable<AnalysisName> Name {
			get {
				yield return name;
			}
		}
		#endregion

		/// <summary>
		/// Do the computation
		/// </summary> 
		public void Analyze(IAnalysisBag b) {
			// The bag must already hold the serialized list of dependency trees, one per sentence,
			// before this analysis can run.
			List<DependencyTree> deptrees = StringSerialization.Deserialize<List<DependencyTree>>(b.Demand(new AnalysisName("Dependency_Tree", "PennTreebank3")));
			List<List<string>> res = new List<List<string>>();
			// Each tree adds exactly one inner list, so the result matches the input in count and
			// order, and a sentence with no triples gets an empty list.
			for (int i = 0; i < deptrees.Count; i++) {
				LNode root = BuildTree(deptrees[i]);
				NodeGroup groupRoot = Group(root);
				// Must run after Group and before GatherTriples, because merging changes which
				// groups sit directly beside a verb and what Words prints.
				CleanGroups(groupRoot);
				List<string> triples = new List<string>();
				GatherTriples(groupRoot, triples);
				res.Add(triples);
			}
			b.Provide(TriplesFromDeptreeAnalyzer.name, StringSerialization.Serialize<List<List<string>>>(res));
		}
		/// <summary>
		/// Prints in order with two spaces per depth level, marking left children with a slash and
		/// right children with a backslash.
		/// </summary>
		void PrintTree(LNode n, int depth, Direction d) {
			foreach (var left in n.LeftChildren)
				PrintTree(left, depth + 1, Direction.Left);
			for (int i = 0; i < depth; i++)
				Console.Write("  ");
			Console.Write(d == Direction.Left ? "/" : "\\");
			Console.WriteLine(n.Word + " : " + n.Tag);
			foreach (var right in n.RightChildren)
				PrintTree(right, depth + 1, Direction.Right);
		}
		void PrintGroups(NodeGroup g, int depth, Direction d) {
			foreach (var pre in g.Pre)
				PrintGroups(pre, depth + 1, Direction.Left);
			for (int i = 0; i < depth; i++)
				Console.Write("  ");
			Console.Write(d == Direction.Left ? "/" : "\\");
			Console.WriteLine(g.Words);
			foreach (var post in g.Post)
				PrintGroups(post, depth + 1, Direction.Right);
		}

		void GatherTriples(NodeGroup g, List<string> l) {
			// A group is a predicate if any of its merged nodes is a verb, modals included. For
			// "John ate apples", the ate group has John in Pre and apples in Post, which gives
			// "ate(John, apples)". If either side has two noun groups, no triple is added, but the
			// recursion still continues.
			if (g.Nodes.Select(n => Coarsify(n.Tag)).Count(t => t == CoarseTag.Verb) > 0) {
				var nouns = g.Pre.Where(n => Coarsify(n.Head.Tag) == CoarseTag.Noun);
				var nouns2 = g.Post.Where(n => Coarsify(n.Head.Tag) == CoarseTag.Noun);
				if (nouns.Count() == 1 && nouns2.Count() == 1)
					l.Add(string.Format("{0}({1}, {2})", g.Words, nouns.First().Words, nouns2.First().Words));
			}
			foreach (var pre in g.Pre)
				GatherTriples(pre, l);
			foreach (var post in g.Post)
				GatherTriples(post, l);
		}
		/// <summary>
		/// Builds a binary tree from a DependencyTree using node labels
		/// </summary>
		public static LNode BuildTree(DependencyTree deps) {
			List<LNode> nodes = new List<LNode>();
			foreach (var d in deps) {
				nodes.Add(new LNode {Word = d.Word, Tag = d.Tag, Index = nodes.Count});
			}
			LNode root = null;
			int index = -1;
			foreach (var p in PairEnum.E(nodes, deps)) {
				index++;
				// Parent is 1-based, with 0 marking the root, so subtracting 1 gives a list index
				// or -1. For example, a word at index 2 with Parent 1 gets parent 0, which is less
				// than 2, so it becomes a right child of node 0. Children are added in sentence
				// order. If no word has Parent 0, the result is null.
				int parent = p.Second.Parent - 1;
				if (parent == -1) {
					root = p.First;
				} else if (parent < index) {
					nodes[parent].RightChildren.Add(p.First);
				} else {
					nodes[parent].LeftChildren.Add(p.First);
				}
			}
			return root;
		}

		/// <summary>
		/// Merge adjacent child groups into their parent group where the heads should be kept together
		/// </summary>
		private void CleanGroups(NodeGroup g) {
			// Children are cleaned first, so merging proceeds bottom-up.
			foreach (var pre in g.Pre)
				CleanGroups(pre);
			foreach (var post in g.Post)
				CleanGroups(post);

			// Only the nearest left group (the last one in Pre) is absorbed, and only if it has no
			// Post groups, so the merged words stay contiguous. Its own Pre groups are appended
			// and become the next candidates. For "New York" (NNP NNP), New merges into York,
			// giving New_York.
			while (g.Pre.Count > 0) {
				var i = g.Pre.Count - 1;
				var last = g.Pre[i];
				if (last.Post.Count > 0 || !KeepTogether(g.Head, Direction.Left, last.Head))
					break;
				g.Nodes.InsertRange(0, last.Nodes);
				g.Pre.RemoveAt(i);
				g.Pre.AddRange(last.Pre);
			}

			// This mirrors the left side: the nearest right group is absorbed if it has no Pre
			// groups, and its Post groups move to the front.
			while (g.Post.Count > 0) {
				var i = 0;
				var first = g.Post[i];
				if (first.Pre.Count > 0 || !KeepTogether(g.Head, Direction.Right, first.Head))
					break;
				g.Nodes.AddRange(first.Nodes);
				g.Post.RemoveAt(0);
				g.Post.InsertRange(0, first.Post);
			}
		}

		/// <summary>
		/// Creates a NodeGroup corresponding to node n
		/// </summary>
		private NodeGroup Group(LNode n) {
			var result = new NodeGroup();
			result.Head = n;
			result.Nodes = new List<LNode>();
			result.Nodes.Add(n);
			foreach (var l in n.LeftChildren)
				result.Pre.Add(Group(l));
			foreach (var r in n.RightChildren)
				result.Post.Add(Group(r));
			return result;
		}

		/// <summary>
		/// Here n is the group's head and c is the candidate's head. Verb with verb, verb with
		/// adverb, and TO with verb in either role always merge. Noun with noun merges only on the
		/// left.
		/// </summary>
		private bool KeepTogether(LNode n, Direction direction, LNode c) {
			if (Coarsify(n.Tag) == CoarseTag.Verb && Coarsify(c.Tag) == CoarseTag.Verb)
				return true;
			if (Coarsify(n.Tag) == CoarseTag.Verb && Coarsify(c.Tag) == CoarseTag.Adverb)
				return true;
			if (n.Tag == "TO" && Coarsify(c.Tag) == CoarseTag.Verb)
				return true;
			if (c.Tag == "TO" && Coarsify(n.Tag) == CoarseTag.Verb)
				return true;
			if (direction == Direction.Left && Coarsify(n.Tag) == CoarseTag.Noun && Coarsify(c.Tag) == CoarseTag.Noun)
				return true;
			return false;
		}

		/// <summary>
		/// Any tag not listed becomes Other, which never triggers a merge and never counts as a
		/// noun or verb.
		/// </summary>
		private CoarseTag Coarsify(string tag) {
			// Non-comprehensive tagset used to determining when to merge syntax nodes together into multiword nodes
			switch (tag) {
			case "CC":
				return CoarseTag.Conjunction;
			// Numbers
			case "CD":
				return CoarseTag.Number;
			case "DT":
			case "EX":
			case "PDT":
			case "WDT":
				return CoarseTag.Article;
			case "FW":
				return CoarseTag.Other;
			case "JJ":
			case "JJR":
			case "JJS":
				return CoarseTag.Adjective;
			case "LS":
				return CoarseTag.Other;
			case "MD":
				return CoarseTag.Verb;
			case "NN":
			case "NNS":
			case "NNP":
			case "NNPS":
			case "PRP":
			case "WP":
				return CoarseTag.Noun;
			case "SYM":
				return CoarseTag.Other;
			case "UH":
				return CoarseTag.Other;
			case "RB":
			case "RBR":
			case "RBS":
			case "RP":
			case "WRB":
				return CoarseTag.Adverb;
			case "VB":
			case "VBD":
			case "VBG":
			case "VBN":
			case "VBP":
			case "VBZ":
				return CoarseTag.Verb;
			case "PRP$":
				return CoarseTag.Article;
			case "WP$":
				return CoarseTag.Article;
			case "IN":
				return CoarseTag.Preposition;
			case "TO":
				return CoarseTag.Preposition;
			case "POS":
				return CoarseTag.Preposition;
			default:
				return CoarseTag.Other;
			}
		}
		/// <summary>
		/// Node with additional fields for binary trees
		/// </summary>
		public class LNode {
			public int Index;
			public string Word;
			public string Tag;
			public List<LNode> LeftChildren = new List<LNode>();
			public List<LNode> RightChildren = new List<LNode>();
		}
	    public class NodeGroup {
            public LNode Head;
            /// <summary>
            /// Joins the node words with underscores in their current order. Nodes must be set
            /// first, which Group does.
            /// </summary>
            public string Words { get { return string.Join("_", Nodes.Select(n => n.Word).ToArray()); } }
            public List<LNode> Nodes;
            /// <summary>
            /// Pre groups are in sentence order with the nearest one last. In Post, the nearest one
            /// is first.
            /// </summary>
            public List<NodeGroup> Pre = new List<NodeGroup>();
            public List<NodeGroup> Post = new List<NodeGroup>();
        }
		private enum Direction { Left, Right }

		private enum CoarseTag { Conjunction, Number, Article, Other, Preposition, Adjective, Noun, Verb, Adverb }
	}
} 
