using System.Collections.Generic;

using Common.Text;

namespace Common.Parsing.SplitMerge
{
	/// <summary>
	/// A packed forest: nodes (a symbol over a span, labelled "SYMBOL[left,right]") and hyperedges (a production from a
	/// node to its child nodes), the edges ordered children before parents. It is built from one binarized training tree
	/// or from a pruned CKY chart; once SparseInsideOutside.ExpectedCounts has run, each edge's Weight is its log posterior,
	/// which Prune and Parse use.
	/// </summary>
	public class HyperGraph
	{
		public class Node
		{
			public int Index;
			public string Label;
			public double BestScore = double.NegativeInfinity;
		}

		public class Edge
		{
			public int Root;
			public List<int> Children = new List<int>();
			public int ProdId { get; set; }
			public Production Prod { get; set; }
			public double Weight { get; set; }
		}

		public List<Node> Nodes = new List<Node>();
		public List<Edge> Edges = new List<Edge>();
		public int Top = -1;
		int[] m_terminals;

		HyperGraph()
		{
		}

		/// <summary>
		/// One node and one edge per nonterminal of a tree that has been binarized and had RebuildDecisionData run;
		/// nodes in post-order, so the root is the last node.
		/// </summary>
		public HyperGraph(ParseTree t)
		{
			var index = new Dictionary<ParseTree.Nonterminal, int>();
			foreach (ParseTree.Nonterminal nt in t.PostOrderNonterminals())
			{
				int i = Nodes.Count;
				index[nt] = i;
				Nodes.Add(new Node() { Index = i, Label = nt.Label + "[" + nt.Left + "," + nt.Right + "]" });
				Edge e = new Edge() { Root = i, ProdId = nt.Prod.ProductionID, Prod = nt.Prod };
				foreach (ParseTree.Node child in nt.Children)
				{
					if (child is ParseTree.Nonterminal)
						e.Children.Add(index[(ParseTree.Nonterminal)child]);
				}
				Edges.Add(e);
			}
			Top = Nodes.Count - 1;
		}

		/// <summary>
		/// Copies a pruned, unary-expanded CKY chart (its edges are topologically sorted). Edges inserted for unary
		/// chains (no rule) pass their child through (ProdId -1); an edge's Weight starts as its chart score.
		/// </summary>
		public HyperGraph(CKY.Chart chart, double threshold, IBinaryGrammar coarse)
		{
			m_terminals = chart.Terminals;
			foreach (CKY.Node n in chart.Nodes)
			{
				Nodes.Add(new Node() { Index = Nodes.Count, Label = coarse.Vocab[n.Label] + "[" + n.Left + "," + (n.Left + n.Len) + "]" });
			}
			foreach (CKY.Hyperedge h in chart.Edges)
			{
				Edge e = new Edge() { Root = h.Parent, ProdId = h.Rule == null ? -1 : h.Rule.ProductionID, Prod = h.Rule, Weight = h.Score };
				if (h.LeftChild != -1)
					e.Children.Add(h.LeftChild);
				if (h.RightChild != -1)
					e.Children.Add(h.RightChild);
				Edges.Add(e);
			}
			Top = chart.Top;
		}

		public static HyperGraph NoParse()
		{
			return new HyperGraph();
		}

		public bool IsEmpty
		{
			get { return Top == -1 || Nodes.Count == 0; }
		}

		/// <summary>
		/// The number of derivations of the top node.
		/// </summary>
		public double CalcNumParses()
		{
			if (IsEmpty)
				return 0;
			double[] count = new double[Nodes.Count];
			foreach (Edge e in Edges)
			{
				double c = 1;
				foreach (int child in e.Children)
					c *= count[child];
				count[e.Root] += c;
			}
			return count[Top];
		}

		/// <summary>
		/// Drops the edges whose Weight is below thr, then the nodes left with no derivation or not reachable from the
		/// top, and renumbers what is left in the same order.
		/// </summary>
		public void Prune(double thr)
		{
			if (IsEmpty)
				return;
			bool[] derivable = new bool[Nodes.Count];
			bool[] usable = new bool[Edges.Count];
			for (int i = 0; i < Edges.Count; ++i)
			{
				Edge e = Edges[i];
				usable[i] = e.Weight >= thr && e.Children.TrueForAll(c => derivable[c]);
				if (usable[i])
					derivable[e.Root] = true;
			}
			bool[] reachable = new bool[Nodes.Count];
			reachable[Top] = derivable[Top];
			for (int i = Edges.Count - 1; i >= 0; --i)
			{
				usable[i] = usable[i] && reachable[Edges[i].Root];
				if (usable[i])
				{
					foreach (int c in Edges[i].Children)
						reachable[c] = true;
				}
			}

			int[] map = new int[Nodes.Count];
			List<Node> nodes = new List<Node>();
			for (int i = 0; i < Nodes.Count; ++i)
			{
				map[i] = -1;
				if (reachable[i])
				{
					map[i] = nodes.Count;
					Nodes[i].Index = nodes.Count;
					nodes.Add(Nodes[i]);
				}
			}
			List<Edge> edges = new List<Edge>();
			for (int i = 0; i < Edges.Count; ++i)
			{
				if (!usable[i])
					continue;
				Edge e = Edges[i];
				e.Root = map[e.Root];
				for (int c = 0; c < e.Children.Count; ++c)
					e.Children[c] = map[e.Children[c]];
				edges.Add(e);
			}
			Top = map[Top];
			Nodes = nodes;
			Edges = edges;
		}

		/// <summary>
		/// The derivation with the highest sum of edge weights (log posteriors), as a binary tree over the coarse
		/// symbols with each word under its preterminal; sets every node's BestScore. Null if the top has no derivation.
		/// </summary>
		public ParseTree Parse(SparseSplitGrammar g)
		{
			if (IsEmpty)
				return null;
			Edge[] best = new Edge[Nodes.Count];
			foreach (Node n in Nodes)
				n.BestScore = double.NegativeInfinity;
			foreach (Edge e in Edges)
			{
				double score = e.Weight;
				foreach (int c in e.Children)
					score += Nodes[c].BestScore;
				if (score > Nodes[e.Root].BestScore)
				{
					Nodes[e.Root].BestScore = score;
					best[e.Root] = e;
				}
			}
			if (best[Top] == null)
				return null;
			int pos = 0;
			return new ParseTree(BuildTree(Top, best, g.Vocab, ref pos));
		}

		ParseTree.Node BuildTree(int n, Edge[] best, IVocab v, ref int pos)
		{
			string label = Nodes[n].Label.Substring(0, Nodes[n].Label.LastIndexOf('['));
			ParseTree.Nonterminal nt = new ParseTree.Nonterminal() { Label = label };
			Edge e = best[n];
			if (e.Children.Count == 0)
				nt.Children.Add(new ParseTree.Terminal() { Label = label, Lex = v[m_terminals[pos++]] });
			foreach (int c in e.Children)
				nt.Children.Add(BuildTree(c, best, v, ref pos));
			return nt;
		}
	}
}
