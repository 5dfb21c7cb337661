using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Common.Collections;

using Common.Utils;

namespace Common.Parsing
{
    /// <summary>
    /// Represents a parser for a grammar with probabilities
    /// derived using the A* search algorithm
    /// </summary>
    public class AstarParser
    {
        /// <summary>
        /// Represents an edge in the graph being built by the parser.
        /// </summary>
        public class Edge : IComparable<Edge>
        {
            public int Label;
            public int ProductionID;
            /// <summary>
            /// Midpoint encodes the edge kind: -2 is a preterminal over one terminal, and -1 is a
            /// unary production over the same span. Any other value is the length of the left
            /// child, counted from the edge's start. For start 3, length 5 and midpoint 2, the
            /// children span (3, 2) and (5, 3).
            /// </summary>
            public int Midpoint;
            public double Logprob;

            public Edge(int iProdctionID, int iLabel, double dLogprob, int iMidpoint)
            {
                this.ProductionID = iProdctionID;
                this.Label = iLabel;
                this.Logprob = dLogprob;
                this.Midpoint = iMidpoint;
            }

            /// <summary>
            /// Orders by label, then Logprob, then production ID. Agenda.Compare falls back on this
            /// with the arguments swapped.
            /// </summary>
            public int CompareTo(Edge other)
            {
                int iRes = Math.Sign(Label - other.Label);
                if (iRes != 0)
                    return iRes;

                iRes = Math.Sign(Logprob - other.Logprob);
                if (iRes != 0)
                    return iRes;

                return Math.Sign(this.ProductionID - other.ProductionID);
            }
        }

        /// <summary>
        /// Replesents an edge buried into the agenda.
        /// </summary>
        public class AgendaEdge : Edge, IComparable<AgendaEdge>
        {
            public int Start;
            public int Len;
            public double TotalLogprob;

            public AgendaEdge(int iProductionID, int iLabel, double dLogprob, int iMidpoint, int iStart, int iLen, double dCompletionCostEstimate) :
                base(iProductionID, iLabel, dLogprob, iMidpoint)
            {
                this.Start = iStart;
                this.Len = iLen;
                // ParseToChart always passes 0.0 as the estimate, so there TotalLogprob equals
                // Logprob and the search is ordered by inside score alone.
                this.TotalLogprob = Logprob + dCompletionCostEstimate;
            }

            /// <summary>
            /// This ordering is ascending and Agenda does not use it; the heap relies on its own
            /// reversed Compare.
            /// </summary>
            public int CompareTo(AgendaEdge other)
            {
                int iRes = Math.Sign(TotalLogprob - other.TotalLogprob);
                if (iRes != 0)
                    return iRes;
                
                iRes = Math.Sign(Len - other.Len);
                if (iRes != 0)
                    return iRes;

                iRes = Math.Sign(Start - other.Start);
                if (iRes != 0)
                    return iRes;

                return base.CompareTo(other);
            }

        }

        /// <summary>
        /// Represents the parser's chart
        /// </summary>
        public class Chart
        {
            /// <summary>
            /// Indexed by [start, length]. Each cell is an array indexed by nonterminal label,
            /// holding at most one edge per label, and an entry is never replaced once set.
            /// </summary>
            protected TriangularArray<Edge[]> m_t;

            public Chart(int iMax, int iMaxNonterm)
            {
                m_t = new TriangularArray<Edge[]>(iMax);
                for (int i = 0; i < iMax; i++)
                {
                    // Only lengths 1 to iMax - i are allocated, so every span lies inside the
                    // sentence.
                    for (int j = 1; i + j <= iMax; j++)
                    {
                        m_t[i, j] = new Edge[iMaxNonterm];
                    }
                }
            }

            public Edge this[int Start, int Len, int Label]
            {
                get
                {
                    return m_t[Start, Len][Label];
                }
                set
                {
                    m_t[Start, Len][Label] = value;
                }
            }

            public Edge[] GetSubchart(int Start, int Len)
            {
                return m_t[Start, Len];
            }

            public bool ContainsEdge(int Start, int Len, int Label)
            {
                return m_t[Start, Len][Label] != null;
            }

        }

        /// <summary>
        /// Represents the agenda of the parser
        /// </summary>
        public class Agenda
        {
            protected AgendaEdge[] m_rge;
            protected int m_iCount;

            /// <summary>
            /// Constructs a new (empty) agenda
            /// </summary>
            public Agenda()
            {
                m_iCount = 0;
                // Initial capacity; Enqueue doubles it whenever the array is full.
                m_rge = new AgendaEdge[10000];
            }

            /// <summary>
            /// Enqueues an edge
            /// </summary>
            /// <param name="t">The edge to add</param>
            public void Enqueue(AgendaEdge t)
            {
                if (m_iCount == m_rge.Length)
                {
                    AgendaEdge[] rgeNew = new AgendaEdge[m_rge.Length * 2];
                    Array.Copy(m_rge, rgeNew, m_iCount);
                    m_rge = rgeNew;
                }

                m_rge[m_iCount++] = t;
                UpHeapify(m_iCount - 1);
            }

            /// <summary>
            /// Dequeues the head of the agenda. Returns false if the
            /// agenda was empty.
            /// </summary>
            /// <param name="t">The edge dequeued</param>
            /// <returns>True if successful; false if the agenda empty.</returns>
            public bool TryDequeue(out AgendaEdge t)
            {
                if (m_iCount == 0)
                {
                    t = null;
                    return false;
                }

                t = m_rge[0];
                int iLastElement = m_iCount - 1;
                // The last element fills the root and sinks back into place. With a single edge it
                // is copied onto itself and the count drops to zero, so DownHeapify does nothing.
                m_rge[0] = m_rge[iLastElement];
                --m_iCount;

                DownHeapify();

                return true;
            }

            /// <summary>
            /// Gives the top element of the heap, but doesn't modify the agenda
            /// </summary>
            public AgendaEdge Top
            {
                get
                {
                    if (m_iCount == 0)
                        throw new Exception("Empty queue");

                    return m_rge[0];
                }
            }

            /// <summary>
            /// Dequeues the head of the agenda.
            /// </summary>
            public AgendaEdge Dequeue()
            {
                // Unlike TryDequeue, there is no empty check here. Callers must test Count first,
                // as ParseToChart does.
                AgendaEdge result = m_rge[0];

                int iLastElement = m_iCount - 1;
                m_rge[0] = m_rge[iLastElement];
                --m_iCount;

                DownHeapify();

                return result;
            }

            /// <summary>
            /// Gets the current size of the agenda
            /// </summary>
            public int Count
            {
                get
                {
                    return m_iCount;
                }
            }

            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < m_iCount; i++)
                {
                    if (i != 0)
                        sb.Append(' ');
                    sb.Append(m_rge[i].ToString());
                }

                return sb.ToString();
            }

            protected int Compare(AgendaEdge t1, AgendaEdge t2)
            {
                // Arguments are compared in reverse, so the heap is a max-heap whose root has the
                // highest TotalLogprob. Ties go to the longer span, then the later start, then the
                // larger label, Logprob and production ID.
                int iRes = Math.Sign(t2.TotalLogprob - t1.TotalLogprob);
                if (iRes != 0)
                    return iRes;

                iRes = Math.Sign(t2.Len - t1.Len);
                if (iRes != 0)
                    return iRes;
                iRes = Math.Sign(t2.Start - t1.Start);
                if (iRes != 0)
                    return iRes;

                return ((Edge)t2).CompareTo(t1);
            }

            protected int Parent(int i)
            {
                // For i = 0 this gives 0, since integer division truncates toward zero. UpHeapify
                // stops at i > 0 before reaching that case.
                return (i - 1) / 2;
            }

            protected int Left(int i)
            {
                return 2 * i + 1;
            }

            protected int Right(int i)
            {
                return 2 * i + 2;
            }

            protected void DownHeapify()
            {

                for (int i = 0; Left(i) < m_iCount;)
                {
                    int l = Left(i);
                    int r = Right(i);
                    int j = i;
                    // j ends as whichever of the node and its two children ranks highest. The loop
                    // stops once the node outranks both.
                    if (Compare(m_rge[i], m_rge[l]) > 0)
                        j = l;
                    if (r < m_iCount && Compare(m_rge[j], m_rge[r]) > 0)
                        j = r;
                    if (j == i)
                        break;

                    Swap(i, j);
                    i = j;
                }
            }

            protected void UpHeapify(int i)
            {
                for (; i > 0 && Compare(m_rge[Parent(i)], m_rge[i]) > 0; i = Parent(i))
                {
                    Swap(i, Parent(i));
                }
            }

            protected void Swap(int i1, int i2)
            {
                AgendaEdge temp = m_rge[i1];
                m_rge[i1] = m_rge[i2];
                m_rge[i2] = temp;
            }
        }

        /// <summary>
        /// Represents the Grammar we use.
        /// </summary>
        protected StandardGrammar m_grammar;

        /// <summary>
        /// Constructs a new parser for a given grammar.
        /// </summary>
        /// <param name="g">The grammar.</param>
        public AstarParser(StandardGrammar g)
        {
            m_grammar = g;
        }

        /// <summary>
        /// Parses a given sequence of terminals.
        /// </summary>
        /// <param name="rgiTerminals">The sequence of terminals.</param>
        /// <returns>A parse tree of the whole sequence.</returns>
        public ParseTree Parse(int[] rgiTerminals)
        {
            Chart t = ParseToChart(rgiTerminals);

            // The root is read from the cell spanning the whole sentence with the top symbol. If
            // the search never filled that cell, the root node is null.
            return ReconstructParse(rgiTerminals, t, m_grammar.TopSymbol);
        }

        /// <summary>
        /// Reconstructs a whole parse tree given a parsed chart.
        /// </summary>
        /// <param name="rgiTerminals">The indices of terminals in the sentence</param>
        /// <param name="chart">The parse chart</param>
        /// <param name="iTopLabel">The ID of the top nonterminal.</param>
        public ParseTree ReconstructParse(int[] rgiTerminals, Chart chart, int iTopLabel)
        {
            return new ParseTree(ReconstructParseNode(rgiTerminals, chart, 0, rgiTerminals.Length, iTopLabel));
        }

        /// <summary>
        /// Reconstructs parse tree with a given root node.
        /// </summary>
        /// <param name="rgiTerminals">The indices of terminals in the sentence</param>
        /// <param name="chart">The parse chart</param>
        /// <param name="iStart">Start.</param>
        /// <param name="iLen">The length of the constituent.</param>
        /// <param name="iTopLabel">The root label. (metasyntactic)</param>
        /// <returns>A parse tree with that root.</returns>
        public ParseTree.Node ReconstructParseNode(int[] rgiTerminals, Chart chart, int iStart, int iLen, int iTopLabel)
        {
            // check whether the constituent has a parse in the chart
            Edge e = chart[iStart, iLen, iTopLabel];
            // For a chart built by ParseToChart this can only happen at the root, because every
            // stored unary or binary edge was built from children already in the chart.
            if (e == null) // no parses for that constituent
                return null;

            return ReconstructParseNode(rgiTerminals, chart, iStart, iLen, e);
        }

        /// <summary>
        /// Reconstructs parse tree for an already chosen production edge
        /// </summary>
        /// <param name="rgiTerminals">the terminals</param>
        /// <param name="chart">The parsing chart</param>
        /// <param name="iStart">start position</param>
        /// <param name="iLen">Length</param>
        /// <param name="e">The edge</param>
        public ParseTree.Node ReconstructParseNode(int[] rgiTerminals, Chart chart, int iStart, int iLen, Edge e)
        {
            ParseTree.Nonterminal n = new ParseTree.Nonterminal();
            n.Label = m_grammar.Vocab[e.Label];
            n.Children = new List<ParseTree.Node>();
            if (e.Midpoint == -2)
            {
                // special case: there is no child node associated with this edge
                ParseTree.Terminal t = new ParseTree.Terminal();
                t.Label = n.Label;
                // The terminal leaf repeats the preterminal's label. The word is looked up in the
                // same Vocab as the labels.
                t.Lex = m_grammar.Vocab[rgiTerminals[iStart]];
                n.Children.Add(t);

                return n;
            }
            Production p = m_grammar.GetProduction(e.ProductionID);
            if (e.Midpoint == -1)
            {
                // unary production
                n.Children.Add(ReconstructParseNode(rgiTerminals, chart, iStart, iLen, p.LeftChildLabel));
            }
            else
            {
                // just follow the left and the right pointers
                n.Children.Add(ReconstructParseNode(rgiTerminals, chart, iStart, e.Midpoint, p.LeftChildLabel));
                // The right child starts at iStart + Midpoint and covers the rest of the span.
                n.Children.Add(ReconstructParseNode(rgiTerminals, chart, iStart + e.Midpoint, iLen - e.Midpoint, p.RightChildLabel));
            }

            return n;
        }

        /// <summary>
        /// Uses this parser to create a chart given a grammar & sequence of terminals.
        /// </summary>
        /// <param name="rgiTerminals">The indices of terminals in the sentence (0-based).</param>
        /// <returns>A chart such that chart[iStart, iLen, iNonterminal] is the best chart constituent
        /// with a given start, length and nonterminal class.</returns>
        public Chart ParseToChart(int[] rgiTerminals)
        {
            // number of terminals
            int iMax = rgiTerminals.Length;

            Chart t = new Chart(iMax, m_grammar.MaxNonterm);

            // the agenda we store our search agenda in.
            Agenda a = new Agenda();

            // initially insert all preterminal labels into the agenda
            for (int i = 0; i < iMax; i++)
            {
                IList<Production> rgp = m_grammar.PreterminalProductions(rgiTerminals[i]);
                for (int j = 0; j < rgp.Count; j++)
                {
                    Production p = rgp[j];
                    // Seed edges: one per preterminal production of each terminal, length 1,
                    // scored by the production weight alone.
                    a.Enqueue(new AgendaEdge(p.ProductionID, p.ParentLabel, p.Weight, -2,
                        i, 1, 0.0));
                }
            }

            int iTopSymbol = m_grammar.TopSymbol;
            int iCountVisits = 0;

            AgendaEdge e;
            // The loop ends when the top symbol over the whole sentence is finalized, or when the
            // agenda runs dry, in which case that cell stays empty.
            while (a.Count > 0)
            {
                // get the next element on agenda
                e = a.Dequeue();

                int iStart = e.Start;
                int iLen = e.Len;
                int iLabel = e.Label;

                // if label already somewhere in the chart, check whether this edge cost is
                // the same as in the chart
                if (t.ContainsEdge(iStart, iLen, iLabel))
                {
                    // Reached for duplicates of a finalized cell; after this check the popped edge
                    // is dropped.
                    Edge ex = t[iStart, iLen, iLabel];
                    // A later pop of a filled cell must never score higher than the stored edge.
                    // This holds while combining edges only lowers scores, as with non-positive
                    // log-probability weights and a zero completion estimate. If it fails, the
                    // first edge popped for a cell might not be its best.
                    if (e.Logprob > ex.Logprob)
                        throw new Exception("bad A* -- secondary visit to a state was cheaper!");
                }
                // if not seen this constituent before
                else
                {
                    // put it into the chart as the best chart constituent
                    t[iStart, iLen, iLabel] = new Edge(e.ProductionID, iLabel, e.Logprob, e.Midpoint);

                    // termination condition — if popped something as best edge with
                    // start = 0, len = N, label = top element, another edges can't be better
                    if (iStart == 0 && iLen == iMax && iLabel == iTopSymbol)
                        break;

                    // Progress is logged every 10000 newly finalized edges.
                    ++iCountVisits;
                    if (iCountVisits % 10000 == 0)
                        Logger.WriteLine("{0} edges, {1} agendaedges", iCountVisits, a.Count);

                    // construct outer edges
                    Production[] vOuter = m_grammar.UnaryProductions(iLabel);
                    int iOuterSize = vOuter.Length;
                    Edge[] vSubchartOuter = t.GetSubchart(iStart, iLen);
                    for (int i = 0; i < iOuterSize; i++)
                    {
                        Production p = vOuter[i];
                        // A filled cell is final, so nothing more is queued for it. Edges queued
                        // for it before it was filled are discarded when popped.
                        if (vSubchartOuter[p.ParentLabel] == null)
                            a.Enqueue(new AgendaEdge(p.ProductionID, p.ParentLabel, e.Logprob + p.Weight, -1,
                                       iStart, iLen, 0.0));
                    }

                    // construct (.., .e, ..) edges — that is, when our constituent is to be the
                    // left child in the syntax tree
                    vOuter = m_grammar.BinaryProductionsFromLeft(iLabel);
                    iOuterSize = vOuter.Length;
                    // Parent lengths run from Len + 1 to the end of the sentence, so the right
                    // sibling always has length at least 1.
                    int iMaxLen = iMax - iStart;

                    // for each length of the new constituent, up to the end
                    // of the whole sequence
                    for (int iLen2 = (e.Len + 1); iLen2 <= iMaxLen; iLen2++)
                    {
                        // New edges are built only with siblings already in the chart. A popped
                        // edge is tried against every neighbour finalized so far, so each pair is
                        // found when the second of the two is popped.
                        int iStart2 = iStart + iLen;

                        // subchart starting in this constituent's end, with
                        //  the length of the right sibling
                        Edge[] vSubchart2 = t.GetSubchart(iStart2, iLen2 - iLen);

                        // subchart starting in the start of the visited constituent,
                        // with the length the new constituent would have
                        vSubchartOuter = t.GetSubchart(iStart, iLen2);

                        // for each production, where our constituent is used as the left child "B" constituent
                        // "A => B C"
                        for (int i = 0; i < iOuterSize; i++)
                        {
                            Production p = vOuter[i];
                            int iRightChildLabel = p.RightChildLabel;
                            Edge eRightChild = vSubchart2[iRightChildLabel];
                            if (eRightChild != null)
                            {
                                // construct an agenda edge, if another better (parent constituent, start, len)
                                // constituent isn't yet stored in the chart. (if such a constituent is present,
                                // it is guaranteed to be the best possible, so we have no reason to explore further
                                // as the heap structure guarantees that no better constituents would appear down at
                                // the agenda.
                                if (vSubchartOuter[p.ParentLabel] == null)
                                    a.Enqueue(new AgendaEdge(p.ProductionID, p.ParentLabel,
                                        e.Logprob + eRightChild.Logprob + p.Weight,
                                        iLen, iStart, iLen2, 0.0));
                            }
                        }
                    }

                    // construct (.e, .., ..) edges — that is, when our constituent is to be 
                    // the right child in the syntax tree
                    vOuter = m_grammar.BinaryProductionsFromRight(iLabel);
                    iOuterSize = vOuter.Length;

                    // start - start of the desired constituent
                    // len2 - the resulting constituent length
                    for (int iStart2 = 0; iStart2 < iStart; iStart2++)
                    {
                        // The parent runs from iStart2 to this edge's end. For start 4, length 2
                        // and iStart2 1, the left sibling is (1, 3), the parent is (1, 5) and its
                        // midpoint is 3.
                        int iLen2 = iLen + iStart - iStart2;
                        Edge[] vSubchart2 = t.GetSubchart(iStart2, iStart - iStart2);
                        vSubchartOuter = t.GetSubchart(iStart2, iLen2);

                        // for each production "A => B C"
                        for (int ik = 0; ik < iOuterSize; ik++)
                        {
                            // construct (A, ., .) edge
                            Production p = vOuter[ik];
                            int iLeftChildLabel = p.LeftChildLabel;
                            Edge eLeftChild = vSubchart2[iLeftChildLabel];
                            if (eLeftChild != null)
                            {
                                // same as in the branch above
                                if (vSubchartOuter[p.ParentLabel] == null)
                                    a.Enqueue(new AgendaEdge(p.ProductionID, p.ParentLabel,
                                        e.Logprob + eLeftChild.Logprob + p.Weight,
                                        iStart - iStart2, iStart2, iLen2, 0.0));
                            }
                        }

                    }

                }

            }

            // After an early exit, the agenda count includes the edges left unexplored.
            Logger.WriteLine("{0} edges, {1} agendaedges", iCountVisits, a.Count);
            return t;
        }
    }

}
