using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common.Collections;
using Common.Numeric;
using Common.Text;

namespace Common.Parsing
{
    /// <summary>
    /// An implementation of the CKY algorithm (CKY is also known as CYK)
    /// </summary>
    /// <remarks>
    /// This class only supports the first phase of two phases of computing the Viterbi 
    /// estimate of the posterior distribution as in Petrov et al 2005.  This class essentially 
    /// computes the sufficient statistics for the first phase of those two.
    /// </remarks>
    public class CKY
    {
        // configuration 
        public enum NodeLevel 
        { 
            /// <summary>
            /// These nodes come only from preterminal and binary rules.
            /// </summary>
            Low,
            /// <summary>
            /// These nodes hold Low results plus at most one unary step. Binary rules read only
            /// High nodes.
            /// </summary>
            High
        };

        protected IBinaryGrammar m_grammar;

        public CKY(IBinaryGrammar g)
        {
            m_grammar = g;
        }
        
        // main function

        /// <summary>
        /// The parse function computes the most probable parse of the given sentence.
        /// </summary>
        /// <param name="rgiTerminals">the sentence as an array of integer terminal labels</param>
        /// <returns>A ParseTree which can be printed to stdout as a full unary branching tree, or converted to 
        /// an output forest that routime many useful operations</returns>
        public ParseTree Parse(int[] rgiTerminals)
        {
            double ignored;
            return this.Parse(rgiTerminals, out ignored);
        }

        /// <summary>
        /// The parse function computes the most probable parse of the given sentence.
        /// </summary>
        /// <param name="rgiTerminals">the sentence as an array of integer terminal labels</param>
        /// <param name="score">a double output parameter which receives the score of the parse</param>
        /// <returns>A ParseTree which can be printed to stdout as a full unary branching tree, or converted to 
        /// an output forest that routime many useful operations</returns>
        public ParseTree Parse(int[] rgiTerminals, out double score)
        {
            var chart = this.ParseToChart(rgiTerminals);
            // This is the root node's Viterbi inside score. It includes the FittedWeight charges
            // when the fitted fallback was used.
            score = chart.Nodes[chart.Top].Score;
            return chart.BestParse();
        }


        /// <summary>
        /// Parses and returns the outputted chart
        /// </summary>
        /// <param name="rgiTerminals"></param>
        /// <returns></returns>
        public Chart ParseToChart(int[] rgiTerminals)
        {
            return ParseToChart(rgiTerminals, null, null, null);
        }

        public Chart ParseToChart(int[] rgiTerminals, bool[] rgbCannotStart, bool[] rgbCannotEnd, string[] rgsTagConstraints)
        {
            int c = rgiTerminals.Length;
            var chart = new Chart(rgiTerminals, m_grammar.Vocab);

            //
            // initialize the chart with preterminal productions
            //
            for (int i = 0; i < c; i++)
            {
                IList<Production> preterms = m_grammar.PreterminalProductions(
                    rgiTerminals[i], i, i + 1, rgiTerminals);
                TagConstraints tc = null;
                // A missing, too short or blank constraint entry leaves every tag allowed at word
                // i.
                if (rgsTagConstraints != null && rgsTagConstraints.Length > i && !string.IsNullOrWhiteSpace(rgsTagConstraints[i]))
                {
                    tc = new TagConstraints(rgsTagConstraints[i]);
                }
                for (int pr_i = 0; pr_i < preterms.Count; ++pr_i)
                {
                    var r = preterms[pr_i];
                    // optionally restrict the allowable nonterminal tags at each pre-terminal site (option specified via command-line arguments)
                    if (tc == null || tc.IsMatch(m_grammar.Vocab[r.ParentLabel]))
                    {                        
                        // Each allowed preterminal rule yields both a Low and a High node, so a
                        // single word can feed binary rules, which read High, and the unary pass,
                        // which reads Low.
                        int parent = chart.FindOrCreateNode(i, 1, NodeLevel.Low, r.ParentLabel);
                        chart.Edges.Add(new Hyperedge()
                        {
                            Parent = parent,
                            LeftChild = -1, // terminal
                            RightChild = -1, // terminal
                            Rule = r,
                            Score = r.Weight,
                        });
                        chart.Nodes[parent].UpdateScore(r.Weight);

                        parent = chart.FindOrCreateNode(i, 1, NodeLevel.High, r.ParentLabel);
                        chart.Edges.Add(new Hyperedge()
                        {
                            Parent = parent,
                            LeftChild = -1, // terminal
                            RightChild = -1, // terminal
                            Rule = r,
                            Score = r.Weight,
                        });
                        chart.Nodes[parent].UpdateScore(r.Weight);
                    }
                }
            }
            int fittedSymbol = m_grammar.FittedSymbol;
            double fittedWeight = m_grammar.FittedWeight;

            //
            // main loop
            //
            int spanned_nt_pairs = 0;
            int valid_nt_pairs = 0;
            // Cells are filled by increasing length, so every shorter span a split can use is
            // already complete, and within a cell binary edges come before unary ones. This keeps
            // Edges in children-before-parents order, which ViterbiWithBacktrace, the outside
            // passes and CheckTopoSort rely on.
            for (int len = 1; len <= c; len++)
            {
                for (int start = 0, span = c - len; start <= span; start++)
                {
                    if (len > 1)
                    {
                        spanned_nt_pairs++;
                        valid_nt_pairs++;
                    }
                    // skip cell if the constraint says the cell cannot start here
                    if (len > 1 && rgbCannotStart != null && rgbCannotStart[start])
                    {
                        // Span constraints apply only to spans longer than one word, so every word
                        // still gets its preterminal and unary nodes. A skipped cell also skips
                        // its unary step. When given, both arrays need at least c entries.
                        continue;
                    }
                    // skip cell if the constraint says the cell cannot end here
                    if (len > 1 && rgbCannotEnd != null && rgbCannotEnd[start + len - 1])
                    {
                        // rgbCannotEnd is indexed by the span's last word, start + len - 1, not by
                        // its exclusive end.
                        continue;
                    }
                    if (len > 1)
                    {
                        valid_nt_pairs--;
                    }
                    for (int split = 1; split < len; split++)
                    {
                        //
                        // try binary
                        //
                        int leftStart = start;
                        int leftLen = split;
                        int rightStart = start + split;
                        int rightLen = len - split;
                        List<int> leftSpan = chart.High[leftStart, leftLen];
                        List<int> rightSpan = chart.High[rightStart, rightLen];
                        if ((leftSpan != null) && (rightSpan != null))
                        {
                            // Entries of -1 are label padding, not nodes.
                            foreach (Node left in (from i in leftSpan where i != -1 select chart.Nodes[i]))
                            {
                                // Rules are looked up from the left child's label and the whole
                                // span. The right child must then already exist in High over the
                                // right span, under the rule's right label.
                                var binaryRules = m_grammar.BinaryProductionsFromLeft(
                                    left.Label, start, start + len, rgiTerminals);
                                foreach (Production rule in binaryRules)
                                {
                                    // Binary rules join two High children, so either child may
                                    // already carry one unary step from its own cell.
                                    int rightIdx = chart.FindNode(rightStart, rightLen, NodeLevel.High, rule.RightChildLabel);
                                    if (rightIdx != -1)
                                    {
                                        Node right = chart.Nodes[rightIdx];
                                        // The parent goes into both Low and High. The Low node
                                        // lets this cell's unary pass build on it, and the High
                                        // node lets longer spans use it directly.
                                        int parentIdx = chart.FindOrCreateNode(start, len, NodeLevel.Low, rule.ParentLabel);
                                        // An edge's Score is only the rule weight. The children's
                                        // scores are added separately, both in the node score
                                        // below and in the Viterbi and outside passes.
                                        chart.Edges.Add(new Hyperedge()
                                        {
                                            Parent = parentIdx,
                                            LeftChild = left.ID,
                                            RightChild = right.ID,
                                            Rule = rule,
                                            Score = rule.Weight,
                                        });
                                        // Node.Score is the best (Viterbi) inside score: the rule
                                        // weight plus the children's best scores, kept as a
                                        // running maximum. The children have shorter spans, so
                                        // their scores are already final here.
                                        chart.Nodes[parentIdx].UpdateScore(rule.Weight + left.Score + right.Score);

                                        parentIdx = chart.FindOrCreateNode(start, len, NodeLevel.High, rule.ParentLabel);
                                        chart.Edges.Add(new Hyperedge()
                                        {
                                            Parent = parentIdx,
                                            LeftChild = left.ID,
                                            RightChild = right.ID,
                                            Rule = rule,
                                            Score = rule.Weight,
                                        });
                                        chart.Nodes[parentIdx].UpdateScore(rule.Weight + left.Score + right.Score);
                                    }
                                }
                            }
                        }
                    }
                    //
                    // try unary
                    //
                    List<int> myNodes = chart.Low[start, len];
                    if (myNodes != null)
                    {
                        foreach (int ni in myNodes)
                        {
                            if (ni != -1)
                            {
                                Node child = chart.Nodes[ni];
                                foreach (Production r in m_grammar.UnaryProductions(child.Label))
                                {
                                    // Unary steps read only Low nodes and write only High nodes.
                                    // Each cell therefore gets at most one unary step above its
                                    // binary and preterminal results, and no unary cycle can form.
                                    // It also leaves myNodes unchanged while it is being
                                    // enumerated.
                                    int parent = chart.FindOrCreateNode(start, len, NodeLevel.High, r.ParentLabel);
                                    chart.Edges.Add(new Hyperedge() { Parent = parent, LeftChild = ni, RightChild = -1, Rule = r, Score = r.Weight });
                                    chart.Nodes[parent].UpdateScore(child.Score + r.Weight);
                                }
                            }
                        }
                    }
                    //end unary rule loop
                }
            }

            //
            // decide what the top-level structure should be.  this step takes account the possibility
            // that the grammar might not be able to generate a full-sentence symbol, in which 
            // case, we force the grammar to generate a sequence of symbols where concatenating them
            // will yield the entire sequence as in [Petrov et al 2006]
            //
            int answerLabel = chart.FindNode(0, c, NodeLevel.High, m_grammar.TopSymbol);
            // Fallback for when no TopSymbol node covers the whole sentence.
            if (answerLabel == -1)
            {
                // the following is just max sum subsequence but with the sum weighted by the cost
                // of bridging the spans --- [Petrov et al 2006]
                var alpha = new Argmax<double, Pair<int, int>>[c + 1];
                // alpha[s] is the best score for covering words s..c-1 with a sequence of High
                // nodes, each piece charged one FittedWeight. alpha[c] = 0 stands for the empty
                // suffix. Backtrace holds the pair (node ID, piece length).
                alpha[c] = new Argmax<double, Pair<int, int>>(0, new Pair<int, int>(-1, -1));
                int symbols_found = 0;
                for (int start = c - 1; start >= 0; start--)
                {
                    Argmax<double, Pair<int, int>> thisArgmax = (alpha[start] = new Argmax<double, Pair<int, int>>());
                    for (int len = 1; start + len <= c; len++)
                    {
                        // A suffix is extended only if it can itself be covered. An uninitialized
                        // entry means no sequence of High nodes reaches the sentence end from that
                        // position.
                        if (alpha[start + len].Initialized)
                        {
                            double alpha_next = alpha[start + len].Value;
                            List<int> label_nodes = chart.High[start, len];
                            if (label_nodes != null)
                            {
                                foreach (int ni in label_nodes)
                                {
                                    if (ni != -1)
                                    {

                                        Node n = chart.Nodes[ni];
                                        thisArgmax.Update(n.Score + alpha_next + m_grammar.FittedWeight, new Pair<int,int>(ni, len));
                                    }
                                }
                            }
                        }
                    }
                }

                {
                    int start = 0;
                    {           
                        int ni = alpha[start].Backtrace.Second;
                        {                            
                            int left_child = alpha[start].Backtrace.First;
                            // start stays 0 and ni counts the words covered so far, so this loop
                            // builds a left-branching chain of FittedSymbol nodes, each running
                            // from word 0 to the end of the next piece. For example, pieces of
                            // lengths 2, 3 and 1 in a six-word sentence give fitted nodes over
                            // [0,5) and [0,6), then a TopSymbol node over [0,6). With k pieces
                            // that is k-1 binary fitted edges plus one unary edge, so k
                            // FittedWeights, matching the k charged in alpha.
                            while (start + ni < c)
                            {
                                // we [!] follow the actual route from the sentence beginning here, 
                                // the viterbi/argmax path just tells us which way to go from any particular
                                // point
                                int next = start + ni;
                                int next_len = alpha[next].Backtrace.Second;
                                int right_child = alpha[next].Backtrace.First;

                                int fitted_parent = chart.FindOrCreateNode(start, next_len + ni, NodeLevel.High, m_grammar.FittedSymbol);
                                double score = chart.Nodes[left_child].Score + chart.Nodes[right_child].Score + m_grammar.FittedWeight;
                                chart.Edges.Add(new Hyperedge()
                                {
                                    Parent = fitted_parent,
                                    LeftChild = left_child,
                                    RightChild = right_child,
                                    Rule = m_grammar.ConstructFittedProduction(chart.Nodes[left_child].Label, chart.Nodes[right_child].Label),
                                    Score = m_grammar.FittedWeight
                                });
                                // The score is assigned rather than passed to UpdateScore, so the
                                // node holds exactly the chain score whatever it held before.
                                chart.Nodes[fitted_parent].Score = score;
                                ni += next_len;
                                left_child = fitted_parent;
                            }

                            answerLabel = chart.FindOrCreateNode(0, c, NodeLevel.High, m_grammar.TopSymbol);
                            double fscore = chart.Nodes[left_child].Score + m_grammar.FittedWeight;
                            {
                                Production r = m_grammar.ConstructFittedProduction(chart.Nodes[left_child].Label, -1);
                                // The rule is built with -1 as its right label and then given
                                // TopSymbol as its parent, so the root edge is unary from the last
                                // fitted node.
                                r.ParentLabel = m_grammar.TopSymbol;
                                chart.Edges.Add(new Hyperedge()
                                {
                                    Parent = answerLabel,
                                    LeftChild = left_child,
                                    RightChild = -1, // terminal
                                    Rule = r,
                                    Score = m_grammar.FittedWeight,
                                });
                                chart.Nodes[answerLabel].Score = fscore;
                            }
                        }
                    }
                }
            }

            chart.Top = answerLabel;

            return chart;
        }


        /// <summary>
        /// This is a helper data structure to represent a rule application
        /// </summary>
        public class Hyperedge
        {
            /// <summary>
            /// Parent, LeftChild and RightChild are node IDs. A preterminal edge has both children
            /// at -1; a unary edge has only RightChild at -1.
            /// </summary>
            public int Parent;
            public int LeftChild;
            public int RightChild;
            /// <summary>
            /// The rule weight alone, without the children's scores.
            /// </summary>
            public double Score;
            public Production Rule;
        };

        public class Node
        {
            public NodeLevel Level;
            public int Left;
            public int Len;
            public int Label;
            public int ID;
            /// <summary>
            /// The best inside score found so far.
            /// </summary>
            public double Score;

            public double UpdateScore(double newScore)
            {
                // Strictly greater: on a tie, or when newScore is NaN, the earlier score stays.
                if (newScore > this.Score)
                {
                    this.Score = newScore;
                }
                return this.Score;
            }
        };

        /// <summary>
        /// This class encodes the top-down "forest" data structure that results from the execution 
        /// of the parser.  It allows for many useful operations.
        /// </summary>
        public class Chart
        {
            public int[] Terminals;                  // the array sentence terminal word indices parsed
            public IVocab Vocab;                    // the symbol vocabulary of the grammar
            public List<Node> Nodes;              // each node needed to parse the sentence is assigned a node ID
            public List<Hyperedge> Edges;          // each "rule application" which defines the forest gets an ID
            public int Length;                    // shorthand for the number of words in the sentence
            public int Top;                       // the node ID of the roof of the forest (should be grammar.TOP)
            public TriangularArray<List<int>> High;     // a mapping that defines from a topspan <start,length> and a Non-terminal label to the node ID
            /// <summary>
            /// Same layout as High, but for Low nodes. Both High and Low are null after
            /// ViterbiPrune or ExpandUnaryChains.
            /// </summary>
            public TriangularArray<List<int>> Low;

            public Chart(int[] terminals, IVocab v)
            {
                this.Vocab = v;
                this.Terminals = terminals;
                this.Length = terminals.Length;
                this.Nodes = new List<Node>();
                this.Edges = new List<Hyperedge>();
                this.Top = -1;
                this.High = new TriangularArray<List<int>>(this.Length);
                this.Low = new TriangularArray<List<int>>(this.Length);
            }

            //this function prunes all forest nodes whose max-marginal parse score is more than 
            //threshold away from the best (Viterbi score).  It simply builds a new forest from scratch.
            public void ViterbiPrune(double threshold, double tolerance)
            {
                // decide which nodes to remove
                int[] keep = new int[this.Nodes.Count];
                List<Node> newNodes = new List<Node>();
                double topval = this.Nodes[Top].Score;
                // rhs and keep are indexed by the old node IDs, so both must be computed before
                // anything is renumbered.
                double[] rhs = this.ViterbiOutside();
                int keepid = 0;

                for (int i = 0; i < Nodes.Count; ++i)
                {
                    Node n = Nodes[i];

                    // A node survives when its max-marginal, Viterbi inside (Score) plus Viterbi
                    // outside, is at least topval + threshold - tolerance. For example, with
                    // topval -10 and threshold -5, nodes scoring -15 or better are kept. Top's own
                    // max-marginal equals topval, so Top survives whenever threshold - tolerance
                    // is not positive.
                    if (n.Score + rhs[i] < topval + threshold - tolerance)
                    {
                        n.ID = -1;
                        keep[i] = -1;
                    }
                    else
                    {
                        // Kept nodes are renumbered densely in their old order, so the surviving
                        // edges keep their children-before-parents order. The ID is also written
                        // onto the shared Node objects.
                        n.ID = keep[i] = keepid++;
                        newNodes.Add(n);
                    }
                }

                // ok. now that we decided which nodes to remove ... build the new, smaller forest
                this.Top = keep[this.Top];
                List<Hyperedge> newEdges = new List<Hyperedge>();
                foreach (Hyperedge edge in Edges)
                {
                    if (keep[edge.Parent] != -1) // only edges whose parent survives
                    {
                        if (edge.LeftChild == -1 || keep[edge.LeftChild] != -1) // only edges whose left child survives
                        {
                            if (edge.RightChild == -1 || keep[edge.RightChild] != -1) // only edges whose right child survives
                            {
                                // compute edge value and check against threshold
                                double score = edge.Score + rhs[edge.Parent];
                                if (edge.LeftChild != -1) score += Nodes[edge.LeftChild].Score;
                                if (edge.RightChild != -1) score += Nodes[edge.RightChild].Score;
                                // Each edge must also pass the same bound on its own max-marginal:
                                // rule weight plus the parent's outside score plus the children's
                                // inside scores.
                                if (!(score < topval + threshold - tolerance))
                                {   // if we pass the test ...
                                    // add to new edge list
                                    newEdges.Add(new Hyperedge()
                                    {
                                        Parent = keep[edge.Parent],                      // all edges survive with adjusted indexes
                                        LeftChild = edge.LeftChild == -1 ? -1 : keep[edge.LeftChild],
                                        RightChild = edge.RightChild == -1 ? -1 : keep[edge.RightChild],
                                        Rule = edge.Rule, Score = edge.Score
                                    });
                                }
                            }
                        }
                    }
                }

                this.Nodes = newNodes;
                this.Edges = newEdges;
                // High and Low hold the old node IDs, so they are dropped. FindNode and
                // FindOrCreateNode cannot be used on the chart after this.
                this.High = this.Low = null;
            }

            public void PrintChart()
            {
                // sort to be suitable for printing
                SortEdges();
                int e = 0;
                for (int n = 0; n < Nodes.Count; ++n)
                {
                    // Edges are grouped by ascending parent, so each node is printed after its
                    // incoming edges.
                    for (; e < Edges.Count && Edges[e].Parent <= n; ++e)
                    {
                        Hyperedge h = Edges[e];
                        Console.WriteLine("                {0,20} {1,8} -> {2,8} {3,8} {4,8} {5}", h.Score, S(h.Parent), S(h.LeftChild), S(h.RightChild), h.Rule != null ? h.Rule.ProductionID : -1, h.Rule != null ? h.Rule.Print( Vocab ) : "" );
                    }
                    Console.WriteLine(PrintNode(Nodes[n]));
                }
            }

            private string S(int id)
            {
                if (id == -1) return "";
                return id.ToString();
            }

            /// <summary>
            /// Expands unary chains back to their full linear details.
            /// </summary>
            public void ExpandUnaryChains(UnaryMapper um)
            {
                // this step requires topowise sortedness
                SortEdges();
                // record how many nodes we need to insert to fully expand out the chains
                int N = Nodes.Count;
                // extraNodesAbove[i] counts the middle symbols inserted for all unary edges into
                // node i. Those new nodes take the IDs just below node i's new ID.
                int[] extraNodesAbove = new int[N];
                foreach(var edge in Edges)
                {
                    if (edge.LeftChild != -1 && edge.RightChild == -1)
                    {
                        // child_L holds the edge parent's label and parent_L the child's label,
                        // and GetMiddleSymbols receives them in that order.
                        int child_L = Nodes[edge.Parent].Label, parent_L = Nodes[edge.LeftChild].Label;
                        var chain = um.GetMiddleSymbols(child_L, parent_L);
                        extraNodesAbove[edge.Parent] += chain.Count;
                    }
                }
                // build the expansion
                int[] mapping = new int[N];
                int nodes_added = 0;
                int cur_edge = 0;
                List<Node> newNodes = new List<Node>();
                List<Hyperedge> newEdges = new List<Hyperedge>();

                for (int i = 0; i < N; ++i)
                {
                    var old_node = this.Nodes[i];
                    // This reserves room for node i's middle nodes, which are added while its
                    // edges are copied. For example, with nodes_added 7 and two middles, the
                    // middles get 7 and 8 and node i gets 9.
                    int old_node_id = nodes_added + extraNodesAbove[i];
                    mapping[i] = old_node_id;

                    // After SortEdges, edges are grouped by ascending parent and every child has a
                    // lower ID than its parent, so mapping already holds each child's new ID.
                    while (cur_edge < Edges.Count && Edges[cur_edge].Parent == i)
                    {
                        var old_edge = Edges[cur_edge];
                        if (old_edge.LeftChild != -1 && old_edge.RightChild == -1)
                        {
                            int child_L = this.Nodes[old_edge.Parent].Label;
                            int parent_L = this.Nodes[old_edge.LeftChild].Label;
                            var interchainMiddles = um.GetMiddleSymbols(child_L, parent_L);
                            if (interchainMiddles.Count > 0)
                            {
                                int last_left = mapping[old_edge.LeftChild];
                                var left_node = this.Nodes[old_edge.LeftChild];
                                // Middles are installed from the end of the list, so the last
                                // middle sits directly above the old child. Each middle copies the
                                // child's score and its incoming edge scores 0. The final edge
                                // carries the original unary score, so the best path score is
                                // unchanged.
                                foreach (int middle in Enumerable.Reverse(interchainMiddles))
                                {
                                    // install node
                                    newNodes.Add(new Node()
                                    {
                                        ID = nodes_added,
                                        Label = middle,
                                        Left = old_node.Left,
                                        Len = old_node.Len,
                                        Score = left_node.Score,
                                        Level = NodeLevel.High
                                    });

                                    // install operation
                                    newEdges.Add(new Hyperedge()
                                    {
                                        Parent = nodes_added,
                                        LeftChild = last_left,
                                        RightChild = -1,
                                        Rule = null,
                                        Score = 0
                                    });

                                    last_left = nodes_added++;
                                }

                                // Expanded edges carry no Rule. PrintChart prints -1 and an empty
                                // rule for them.
                                newEdges.Add(new Hyperedge()
                                {
                                    Parent = old_node_id,
                                    LeftChild = last_left,
                                    RightChild = -1,
                                    Rule = null,
                                    Score = old_edge.Score
                                });

                                cur_edge++;
                                continue;
                            }
                        }
                        // otherwise just install this rule application as is
                        newEdges.Add(new Hyperedge()
                        {
                            Parent = mapping[old_edge.Parent],
                            LeftChild = old_edge.LeftChild == -1 ? -1 : mapping[old_edge.LeftChild],
                            RightChild = old_edge.RightChild == -1 ? -1 : mapping[old_edge.RightChild],
                            Rule = old_edge.Rule,
                            Score = old_edge.Score
                        });
                        cur_edge++;
                    }

                    // finally add the old node
                    newNodes.Add(new Node()
                    {
                        ID = old_node_id,
                        Label = old_node.Label,
                        Left = old_node.Left,
                        Len = old_node.Len,
                        Score = old_node.Score,
                        Level = old_node.Level
                    });
                    nodes_added++;
                }
                // replace the old nodes and edges with the new expanded forest data
                this.Nodes = newNodes;
                this.Edges = newEdges;
                this.Top = mapping[this.Top];
                // The cell indexes do not match the new IDs.
                this.High = this.Low = null;
            }


            /// <summary>
            /// In particular, this function renumbers the node indices so that all edges point from 
            /// lower indexed nodes to higher indexed nodes (in a sense, see below).  This is only done 
            /// when no unary cycles are present.
            /// </summary>
            private void TopoSortNodes()
            {
                int numNodes = Nodes.Count;
                int[] mapping = new int[numNodes];
                for (int i = 0; i < numNodes; ++i)
                {
                    mapping[i] = -1;
                }
                // Nodes are numbered in the order they first appear as a child in Edges, and nodes
                // never used as a child are numbered last. Under the edge order that CheckTopoSort
                // demands, a node first appears as a child only after all its incoming edges, so
                // every parent gets a higher number than each of its children.
                int nextId = 0;
                foreach (var edge in Edges)
                {
                    if (edge.LeftChild != -1 && mapping[edge.LeftChild] == -1)
                        mapping[edge.LeftChild] = nextId++;
                    if (edge.RightChild != -1 && mapping[edge.RightChild] == -1)
                        mapping[edge.RightChild] = nextId++;
                }
                for (int i = 0; i < numNodes; ++i)
                {
                    if (mapping[i] == -1)
                        mapping[i] = nextId++;
                }
                // assign new id's
                List<Node> newNodes = new List<Node>(numNodes);
                for (int i = 0; i < numNodes; ++i)
                {
                    newNodes.Add(null);
                }
                for (int i = 0; i < numNodes; ++i)
                {
                    newNodes[mapping[i]] = Nodes[i];
                }
                Nodes = newNodes;
                foreach (var edge in Edges)
                {
                    if (edge.LeftChild != -1)
                        edge.LeftChild = mapping[edge.LeftChild];
                    if (edge.RightChild != -1)
                        edge.RightChild = mapping[edge.RightChild];
                    edge.Parent = mapping[edge.Parent];
                }
            }

            /// <summary>
            /// This sorts the edge list as follows.
            /// (1) First, the node ids are renumbered so that every edge 
            /// points from lower id'ed nodes to higher id'ed nodes.
            /// (2) edges are then sorted by parent id, then by descending score, then by child ids
            /// </summary>
            private void SortEdges()
            {
                // The edge order is checked before renumbering, after renumbering and after
                // sorting. Sorting by parent ID keeps children before parents because every child
                // now has a lower ID than its parent.
                CheckTopoSort();
                TopoSortNodes();
                CheckTopoSort();
                Edges.Sort(delegate(Hyperedge e1, Hyperedge e2)
                {
                    if (e1.Parent == e2.Parent)
                    {
                        if (Math.Sign(e2.Score - e1.Score) == 0)
                        {
                            if (e1.LeftChild == e2.LeftChild)
                            {
                                if (e1.RightChild == e2.RightChild) { return Math.Sign(e1.Score - e2.Score); }
                                return Math.Sign(e1.RightChild - e2.RightChild);
                            }
                            return Math.Sign(e1.LeftChild - e2.LeftChild);
                        }
                        return Math.Sign(e2.Score - e1.Score);
                    }
                    return Math.Sign(e1.Parent - e2.Parent);
                });
                CheckTopoSort();
            }
            /// <summary>
            /// This just verifies that the node indices are topowise sorted
            /// </summary>
            private void CheckTopoSort()
            {
                // This checks the order of Edges, not the node numbers. State 0 means a node has
                // had no incoming edge yet, 1 that it has had one or more, and 2 that it has been
                // used as a child. Using a child that has no incoming edge throws, and so does
                // adding an edge into a node already used as a child. Every forward walk over
                // Edges therefore sees each child's value as final.
                int[] state = new int[Nodes.Count];
                foreach (Hyperedge edge in Edges)
                {
                    if (edge.LeftChild != -1)
                    {
                        if (state[edge.LeftChild] == 0)
                            throw new Exception("visiting state before its ready");
                        if (state[edge.LeftChild] == 1)
                            state[edge.LeftChild] = 2;
                    }
                    if (edge.RightChild != -1)
                    {
                        if (state[edge.RightChild] == 0)
                            throw new Exception("visiting state before its ready");
                        if (state[edge.RightChild] == 1)
                            state[edge.RightChild] = 2;
                    }
                    if (state[edge.Parent] == 2)
                        throw new Exception("adding to state after it was visited");
                    state[edge.Parent] = 1;
                }
            }

            public ParseTree BestParse()
            {
                Argmax<double, Hyperedge>[] alpha = ViterbiWithBacktrace();
                int pos = 0;
                return new ParseTree(ConstructSubtree(alpha, Top, ref pos));
            }

            public double BestParseScore()
            {
                Argmax<double, Hyperedge>[] alpha = ViterbiWithBacktrace();
                return alpha[Top].Value;
            }

            protected ParseTree.Node ConstructSubtree(Argmax<double, Hyperedge>[] alpha, int n, ref int pos)
            {
                Node node = Nodes[n];
                string nonterm = Vocab[node.Label];
                Hyperedge h = alpha[n].Backtrace;
                // A LeftChild of -1 marks a preterminal edge, which consumes the next terminal.
                // pos walks the sentence left to right because the left subtree is always built
                // before the right one.
                if (h.LeftChild == -1) // preterminal production
                {
                    string word = Vocab[Terminals[pos++]];
                    return new ParseTree.Terminal()
                    {
                        Label = nonterm,
                        Lex = word,
                    };
                }
                else
                {
                    ParseTree.Nonterminal thisnode = new ParseTree.Nonterminal()
                    {
                        Children = new List<ParseTree.Node>(),
                        Label = nonterm,
                        Left = pos,
                    };
                    thisnode.Children.Add(ConstructSubtree(alpha, h.LeftChild, ref pos));
                    // Mid is the boundary between the two children. For a unary node it equals
                    // Right.
                    thisnode.Mid = pos;
                    if (h.RightChild != -1)
                    {
                        thisnode.Children.Add(ConstructSubtree(alpha, h.RightChild, ref pos));
                    }
                    thisnode.Right = pos;
                    return thisnode;
                }
            }

            public Argmax<double, Hyperedge>[] ViterbiWithBacktrace()
            {
                int numNodes = Nodes.Count;
                var alpha = new Argmax<double, Hyperedge>[numNodes];
                for (int i = 0; i < numNodes; ++i)
                {
                    alpha[i] = new Argmax<double, Hyperedge>();
                }
                // Edges are read once, in list order, so each child's value must be final before
                // any edge that uses it. The parser's edge order and SortEdges both provide this.
                foreach (Hyperedge e in Edges)
                {
                    double score = e.Score;
                    if (e.LeftChild != -1)
                    {
                        score += alpha[e.LeftChild].Value;
                    }
                    if (e.RightChild != -1)
                    {
                        score += alpha[e.RightChild].Value;
                    }
                    alpha[e.Parent].Update(score, e);
                }
                return alpha;
            }

            /// <summary>
            /// Finds the index of a node given a terminal span and a label
            /// </summary>
            /// <param name="start">start position of the span</param>
            /// <param name="len">length of the span</param>
            /// <param name="level">the sentence span level type</param>
            /// <param name="label">the nonterminal label</param>
            /// <returns>the node index</returns>
            public int FindNode(int start, int len, NodeLevel level, int label)
            {
                List<int> l = level == NodeLevel.High ? High[start, len] : Low[start, len];
                // if no nonterminals exist for this span or
                // if no node exists of the flavor we are looking for
                if (l == null || label >= l.Count)
                    return -1;       // we don't have that node
                else // otherwise we have that node
                    return l[label]; // return it
            }

            public int FindOrCreateNode(int start, int len, NodeLevel level, int label)
            {
                int existingIndex = FindNode(start, len, level, label);
                if (existingIndex != -1)
                    return existingIndex;

                List<int> l = level == NodeLevel.High ? High[start, len] : Low[start, len];
                if (l == null) // no node exists
                {
                    if (level == NodeLevel.High)
                    {
                        l = High[start, len] = new List<int>();
                    }
                    else
                    {
                        l = Low[start, len] = new List<int>();
                    }
                }
                int nodeId = Nodes.Count;
                // Starting at NegativeInfinity lets the first UpdateScore take any finite score.
                Node newNode = new Node()
                {
                    Label = label,
                    Level = level,
                    Left = start,
                    Len = len,
                    ID = nodeId,
                    Score = Double.NegativeInfinity
                };
                Nodes.Add(newNode);
                // Each cell list is indexed by label and padded with -1. For example, creating
                // label 7 in an empty cell adds eight entries, seven of them -1, so readers must
                // skip -1 entries.
                while (l.Count <= label)
                    l.Add(-1);
                l[label] = nodeId;
                return nodeId;
            }

            private string PrintNode(Node node)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("{0,8} ", node.ID);
                for (int i = 0; i < Terminals.Length; ++i)
                {
                    string token = Vocab[Terminals[i]];
                    // Words outside the node's span are replaced by as many spaces as they have
                    // characters, so the spans of different nodes line up.
                    if (i < node.Left || i >= node.Left + node.Len)
                    {
                        foreach (char c in token)
                            sb.Append(' ');
                    }
                    else
                    {
                        sb.Append(token);
                    }
                    sb.Append(' ');
                }
                sb.Append(Vocab[node.Label]);
                sb.Append('-');
                sb.Append(node.Level.ToString());
                return sb.ToString();
            }

            // must run SortEdges first.
            public double[] TrueInside()
            {
                int numNodes = Nodes.Count;
                var alpha = new double[numNodes];
                for (int i = 0; i < numNodes; ++i)
                {
                    alpha[i] = Double.NegativeInfinity;
                }
                foreach (Hyperedge e in Edges)
                {
                    double val = e.Score;
                    if (e.LeftChild != -1)
                        val += alpha[e.LeftChild];
                    if (e.RightChild != -1)
                        val += alpha[e.RightChild];
                    // This is the same pass as ViterbiWithBacktrace, but it combines values with
                    // MyMath.SoftMax instead of taking the maximum.
                    alpha[e.Parent] = MyMath.SoftMax(alpha[e.Parent], val);
                }
                return alpha;
            }

            public double[] TrueOutside(double[] alpha)
            {
                int numNodes = Nodes.Count;
                var beta = new double[numNodes];
                for (int i = 0; i < numNodes; ++i)
                {
                    beta[i] = Double.NegativeInfinity;
                }
                // The root's outside score is 0. Walking Edges backwards handles every edge that
                // uses a node as a child before any edge into that node, so beta[e.Parent] is
                // final when it is read.
                beta[Top] = 0;
                // must traverse edges backwards
                for (int i = Edges.Count - 1; i >= 0; --i)
                {
                    Hyperedge e = Edges[i];
                    double common = e.Score + beta[e.Parent];
                    double left = 0;
                    double right = 0;
                    if (e.LeftChild != -1)
                        left = alpha[e.LeftChild];
                    if (e.RightChild != -1)
                        right = alpha[e.RightChild];
                    if (e.LeftChild != -1)
                        beta[e.LeftChild] = MyMath.SoftMax(beta[e.LeftChild], common + right);
                    if (e.RightChild != -1)
                        beta[e.RightChild] = MyMath.SoftMax(beta[e.RightChild], common + left);
                }
                return beta;
            }

            public double[] ViterbiOutside()
            {
                var rNodes = Nodes;
                int numNodes = rNodes.Count;
                var beta = new double[numNodes];
                for (int i = 0; i < numNodes; ++i)
                {
                    beta[i] = Double.NegativeInfinity;
                }
                beta[Top] = 0;
                // must traverse edges backwards
                for (int i = Edges.Count - 1; i >= 0; --i)
                {
                    Hyperedge e = Edges[i];
                    double common = e.Score + beta[e.Parent];
                    double left = 0;
                    double right = 0;
                    // The children's inside scores come from Node.Score, the same values
                    // ViterbiPrune compares against.
                    if (e.LeftChild != -1)
                        left = rNodes[e.LeftChild].Score;
                    if (e.RightChild != -1)
                        right = rNodes[e.RightChild].Score;
                    if (e.LeftChild != -1)
                        beta[e.LeftChild] = Math.Max(beta[e.LeftChild], common + right);
                    if (e.RightChild != -1)
                        beta[e.RightChild] = Math.Max(beta[e.RightChild], common + left);
                }
                return beta;
            }
        };

        /// <summary>
        /// Support class for reading data files that manually annotate pre-terminal tag constraints
        /// </summary>
        internal class TagConstraints
        {
            private List<TagConstraint> C;

            internal TagConstraints(string s)
            {
                // Entries are split on commas and not trimmed, so "NN, VB" yields " VB" with its
                // leading space.
                C = s.Split(',').Select(x => new TagConstraint(x)).ToList();
            }

            internal bool IsMatch(string s)
            {
                // A grammar label with the "G_" prefix is matched without it, so a constraint "NN"
                // also admits "G_NN".
                if (s.StartsWith("G_"))
                {
                    s = s.Substring(2);
                }
                return C.Any(tc => tc.IsMatch(s));
            }

            /// <summary>
            /// Either matches exactly or as a prefix when the pattern ends in the '*' wildcard character
            /// </summary>
            internal class TagConstraint
            {
                internal string Word;
                internal bool Prefix;

                internal TagConstraint(string s)
                {
                    // A trailing '*' turns the rest into a prefix, and "*" alone leaves an empty
                    // prefix that matches every tag. A '*' anywhere else throws.
                    if (s.EndsWith("*"))
                    {
                        Prefix = true;
                        s = s.Substring(0, s.Length - 1);
                    }
                    else
                    {
                        Prefix = false;
                    }
                    Word = s;
                    if (Word.Contains('*'))
                    {
                        throw new ArgumentException("Currently tag constraints may only have wild cards at the end");
                    }
                }

                internal bool IsMatch(string s)
                {
                    if (Prefix)
                    {
                        // Labels shorter than the prefix fail. Otherwise only the first
                        // Word.Length characters are compared, ordinally and case-sensitively.
                        if (s.Length < Word.Length)
                        {
                            return false;
                        }
                        s = s.Substring(0, Word.Length);
                    }
                    return String.CompareOrdinal(Word, s) == 0;
                }
            }
        }
    };
}
