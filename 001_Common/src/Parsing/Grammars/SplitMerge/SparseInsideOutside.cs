/*
 * Runs the inside and outside passes of a split grammar over a parse hypergraph and turns them
 * into per-edge expected counts. Scores are log values kept in one SparseVector per node, indexed
 * by split number, with negative infinity as the value of any split never reached. InsideChart
 * walks the edges in their stored order and OutsideChart walks them backwards using the inside
 * chart. ExpectedCounts runs both and overwrites each edge's Weight with its log posterior. The
 * Ring chosen at construction decides, through Accumulate, whether competing derivations are
 * log-added or maxed.
 */
using System;
using Common.Collections;
using Common.Numeric;
using Common.Text;

namespace Common.Parsing.SplitMerge
{
    public class SparseInsideOutside
    {
        public enum Ring
        {
            Max,
            Sum
        };
        IVocab m_Voc;
        const double dTOL = 1e-8;
        public SparseInsideOutside(IVocab v, Ring r)
        {
            m_Voc = v;
            m_Ring = r;
        }

        #region Insides and Outsides

        const double DEFAULT = Double.NegativeInfinity;
        const double LOG_TOL = -100;

        private Ring m_Ring;
        LogAddTable m_LogAddTable = new LogAddTable();
        /// <summary>
        /// Accumulates two values together in log space.
        /// In the sum ring the values are log-added, in the max ring the larger one is kept.
        /// </summary>
        /// <param name="dOrig"></param>
        /// <param name="dNew"></param>
        /// <returns></returns>
        private double Accumulate(double dOrig, double dNew)
        {
            // Charts start every split at negative infinity, so in the max ring the first
            // Accumulate simply returns the new value and the charts hold best-derivation scores
            // instead of sums.
            if (m_Ring == Ring.Sum)
            {
                return m_LogAddTable.LogAdd(dOrig, dNew);
            }
            else
                return Math.Max(dOrig, dNew);
        }

        public SparseVector<double>[] InsideChart(ISplitGrammar g, HyperGraph h)
        {
            SparseVector<double>[] ret = new SparseVector<double>[h.Nodes.Count];
            // A child's vector must be complete before any edge that uses it is visited, so the
            // edges must come children first. A child whose vector is still null makes the edge
            // contribute nothing.
            foreach (HyperGraph.Edge e in h.Edges)
            {
                if (ret[e.Root] == null)
                    ret[e.Root] = new SparseVector<double>(Double.NegativeInfinity);
                // ProdId -1 is an unary edge that carries no rule score: each child split is
                // copied into the same parent split.
                if (e.ProdId == -1)
                {
                    SparseVector<double> dParent = ret[e.Root];
                    if (ret[e.Children[0]] != null)
                    {
                        if (e.Children.Count != 1) throw new Exception(string.Format("Non-unary edge from {0} with {1} children.", e.Root, e.Children.Count));
                        foreach (Pair<int, double> pr in ret[e.Children[0]].KeyValuePairs)
                            dParent[pr.First] = Accumulate(dParent[pr.First], pr.Second);
                    }

                }
                else if (e.ProdId == -2)
                {
                    // fitted binary or fitted lexical
                    int cChildren = e.Children.Count;
                    if (cChildren == 0 || cChildren > 2) throw new Exception();
                    SparseVector<double> dParent = ret[e.Root];
                    SparseVector<double> dLeft = null;
                    SparseVector<double> dRight = null;
                    // A fitted edge ignores splits. It sums edge weight plus child inside scores
                    // over every child split and stores the total in parent split 0 alone,
                    // overwriting what was there.
                    if (cChildren == 1)
                    {
                        double dTotal = Double.NegativeInfinity;
                        dLeft = ret[e.Children[0]];
                        if (dLeft != null)
                        {
                            foreach (Pair<int, double> p in dLeft.KeyValuePairs)
                            {
                                double update = e.Weight + p.Second;
                                dTotal = Accumulate(dTotal, update);
                            }
                            dParent[0] = dTotal;
                        }
                    }
                    else if (cChildren == 2)
                    {
                        dLeft = ret[e.Children[0]];
                        if (dLeft != null)
                        {
                            dRight = ret[e.Children[1]];
                            if (dRight != null)
                            {
                                double dTotal = Double.NegativeInfinity;
                                // Fitted binary edges pair every left split with every right
                                // split, so the cost is the product of the two nonzero counts.
                                foreach (Pair<int, double> p in dLeft.KeyValuePairs)
                                    foreach (Pair<int, double> p2 in dRight.KeyValuePairs)
                                    {
                                        double update = e.Weight + p.Second + p2.Second;
                                        dTotal = Accumulate(dTotal, update);

                                    }
                                dParent[0] = dTotal;
                            }
                        }
                    }
                }
                else
                {
                    // regular production
                    ISplitProd p = g.GetISplitProd(e.ProdId);
                    int cChildren = e.Children.Count;
                    SparseVector<double> dParent = ret[e.Root];
                    SparseVector<double> dLeft = null;
                    SparseVector<double> dRight = null;
                    if (cChildren >= 1)
                    {
                        dLeft = ret[e.Children[0]];
                        // Continue skips the whole edge, leaving the parent vector as it was, when
                        // a needed child has no inside scores.
                        if (dLeft == null) continue;
                    }
                    if (cChildren >= 2)
                    {
                        dRight = ret[e.Children[1]];
                        if (dRight == null) continue;
                    }
                    // Each subproduction adds its rule score to the child scores at its own split
                    // indices. For example, a rule score of log 0.5 with left[l] = log 0.2 and
                    // right[r] = log 0.4 gives log 0.04, which is then accumulated into parent[i].
                    foreach (SubProd sp in p.SubProds)
                    {
                        int i = sp.iParent;
                        int l = sp.iLeft;
                        int r = sp.iRight;
                        double dProduction = sp.dVal;
                        if (cChildren >= 1)
                        {
                            dProduction += dLeft[l];
                        }
                        if (cChildren >= 2)
                        {
                            dProduction += dRight[r];
                        }
                        double dPrior = dParent[i];

                        dPrior = Accumulate(dPrior, dProduction);
                        dParent[i] = dPrior;
                    }
                }
            }
            return ret;
        }

        public SparseVector<double>[] OutsideChart(ISplitGrammar g, HyperGraph h, SparseVector<double>[] rdInChart)
        {
            SparseVector<double>[] ret = new SparseVector<double>[h.Nodes.Count];
            // List.Reverse works in place, so the loop sees parents before their children. The
            // second Reverse below restores the order that ExpectedCounts iterates afterward.
            h.Edges.Reverse();
            foreach (HyperGraph.Edge e in h.Edges)
            {
                if (ret[e.Root] == null) 
                    if(e.Root == h.Top)
                    {
                        // The top node has outside score log 1 = 0 at split 0 and every other node
                        // starts empty.
                        ret[e.Root] = new SparseVector<double>(Double.NegativeInfinity);
                        ret[e.Root][0] = 0.0;
                    }
                    else
                        ret[e.Root] = new SparseVector<double>(Double.NegativeInfinity);

                // fill in necessary holes in case we don't run into them during iteration
                if (e.Children.Count >= 1)
                    if (ret[e.Children[0]] == null)
                        ret[e.Children[0]] = new SparseVector<double>(Double.NegativeInfinity);
                // Child vectors are created here so the updates below can write into them even if
                // no edge rooted at that child has been visited yet.
                if (e.Children.Count >= 2)
                    if (ret[e.Children[1]] == null)
                        ret[e.Children[1]] = new SparseVector<double>(Double.NegativeInfinity);

                if (e.ProdId == -1)
                {
                    //  Unary case
                    SparseVector<double> dV = ret[e.Children[0]];
                    if(ret[e.Root] != null)
                        foreach (Pair<int, double> p in ret[e.Root].KeyValuePairs)
                        {
                            // An unary edge passes the parent's outside score to the child split
                            // with the same index, mirroring the inside copy.
                            dV[p.First] = Accumulate(dV[p.First], p.Second);
                        }
                }
                else if (e.ProdId == -2)
                {
                    if (e.Children.Count >= 2)
                    {
                        //  Fitted Binary
                        SparseVector<double> dChildIn1 = rdInChart[e.Children[0]];
                        SparseVector<double> dChildIn2 = rdInChart[e.Children[1]];
                        SparseVector<double> dParentOut = ret[e.Root];
                        SparseVector<double> dChild1 = ret[e.Children[0]];
                        SparseVector<double> dChild2 = ret[e.Children[1]];
                        if (dChildIn1 != null && dChildIn2 != null && dParentOut != null)
                            foreach (Pair<int, double> pair in dParentOut.KeyValuePairs)
                                foreach (Pair<int, double> pair1 in dChildIn1.KeyValuePairs)
                                    foreach (Pair<int, double> pair2 in dChildIn2.KeyValuePairs)
                                    {
                                        // A child's outside score from a fitted binary edge is the
                                        // parent outside plus edge weight plus the sibling's
                                        // inside score. Every parent split contributes, since the
                                        // inside pass folded all splits into split 0.
                                        dChild1[pair1.First] = Accumulate(dChild1[pair1.First],
                                            pair.Second + e.Weight + pair2.Second);
                                        dChild2[pair2.First] = Accumulate(dChild2[pair2.First],
                                            pair.Second + e.Weight + pair1.Second);
                                    }
                    }
                    else if (e.Children.Count >= 1)
                    {
                        SparseVector<double> dParentOut = ret[e.Root];
                        SparseVector<double> dChild = ret[e.Children[0]];
                        SparseVector<double> dChildIn = rdInChart[e.Children[0]];
                        // For a fitted unary edge the child's own inside score is left out; the
                        // child's inside entries only decide which child splits receive parent
                        // outside plus edge weight.
                        foreach (Pair<int, double> t in dParentOut.KeyValuePairs)
                            foreach (Pair<int, double> p in dChildIn.KeyValuePairs)
                            {
                                dChild[p.First] = Accumulate(dChild[p.First],
                                    t.Second + e.Weight);
                            }
                    }
                }
                else
                {
                    //  binary/unary rule
                    ISplitProd p = g.GetISplitProd(e.ProdId);
                    if (e.Children.Count >= 2)
                    {
                        SparseVector<double> dChildIn1 = rdInChart[e.Children[0]];
                        SparseVector<double> dChildIn2 = rdInChart[e.Children[1]];
                        SparseVector<double> dParentOut = ret[e.Root];
                        SparseVector<double> dChild1 = ret[e.Children[0]];
                        SparseVector<double> dChild2 = ret[e.Children[1]];
                        if (dChildIn1 != null && dChildIn2 != null && dParentOut != null)
                            foreach (SubProd sp in p.SubProds)
                            {
                                int iParent = sp.iParent;
                                int iChild1 = sp.iLeft;
                                int iChild2 = sp.iRight;

                                // Outside flows from the parent split through the subproduction to
                                // each child, using the other child's inside score at the split
                                // the subproduction names.
                                double dFromParent = dParentOut[iParent];
                                double dSubProdLog = sp.dVal;
                                double dSubProdAndParent = dFromParent + dSubProdLog;
                                double dInBothChildren = dSubProdAndParent + dChildIn2[iChild2];
                                dChild1[iChild1] = Accumulate(dChild1[iChild1],
                                    dInBothChildren);
                                dInBothChildren = dSubProdAndParent + dChildIn1[iChild1];
                                dChild2[iChild2] = Accumulate(dChild2[iChild2],
                                    dInBothChildren);
                            }
                    }
                    else if (e.Children.Count >= 1)
                    {
                        SparseVector<double> dParentOut = ret[e.Root];
                        SparseVector<double> dChild1 = ret[e.Children[0]];
                        // For a single-child rule there is no sibling, so the child gets only
                        // parent outside plus rule score.
                        foreach (SubProd sp in p.SubProds)
                        {
                            int iParent = sp.iParent;
                            int iChild1 = sp.iLeft;
                            int iChild2 = sp.iRight;

                            double dFromParent = dParentOut[iParent];
                            double dSubProdTransition = sp.dVal + dFromParent;
                            dChild1[iChild1] = Accumulate(dChild1[iChild1],
                                dSubProdTransition);
                        }
                    }
                }
            }
            h.Edges.Reverse();
            return ret;
        }
        #endregion

        /// <summary>
        /// Takes a new sentence parsing knowledge in log space.  Gathers an expected count for each production out of the root.
        /// </summary>
        /// <param name="g">The split grammar.</param>
        /// <param name="h">The hypergraph of the parses.</param>
        /// <returns>The inside score of the root</returns>
        public double ExpectedCounts(ISplitGrammar g, HyperGraph h)
        {
            // A hypergraph with no parses has no root score to normalize by, so it is rejected
            // before any pass runs.
            if (h.CalcNumParses() == 0) throw new Exception("Expectation on a disconnected hypergraph");

            // Construct the products values over the lattice
            SparseVector<double>[] dIn = InsideChart(g, h);
            // A root score of negative infinity means no derivation reached split 0. The inside
            // pass is rerun with the static c_bSmoothed flag set on SparseSplitProd. The flag is
            // shared by every SparseSplitProd and is cleared again just before returning.
            if (Double.IsNegativeInfinity(dIn[h.Top][0]))
            {
                SparseSplitProd.c_bSmoothed = true;
                dIn = InsideChart(g, h);
            }

            if(Double.IsNaN(dIn[h.Top][0]))
                throw new Exception("NaN on root after inside");
            if (Double.IsNegativeInfinity(dIn[h.Top][0]))
                throw new Exception("-Inf on root after inside");

            SparseVector<double>[] dOut = OutsideChart(g, h, dIn);

            // The root's inside score at split 0 is the normalizer subtracted from every edge
            // posterior below. In the sum ring it is the log total over all derivations.
            double dNonHatsP = dIn[h.Top][0];

            // identify all ways to get each rule from its parent
            foreach (HyperGraph.Edge e in h.Edges)
            {
                double weight = Double.NegativeInfinity;
                double dEdgeWeight = e.Weight;
                // Weight is cleared before any score is computed, so an edge skipped by a continue
                // below ends with negative infinity. The original weight is still needed for
                // fitted edges, so it is kept in dEdgeWeight.
                e.Weight = weight;
                SparseVector<double> map;

                if (e.ProdId == -1)
                {
                    map = dOut[e.Root];
                    if (map == null || dIn[e.Children[0]] == null) continue;
                    // unary productions
                    foreach (Pair<int, double> pMap in dIn[e.Children[0]].KeyValuePairs)
                    {
                        // An unary edge's posterior pairs parent outside and child inside at the
                        // same split, divided by the root score.
                        double dPartial = map[pMap.First] + pMap.Second - dNonHatsP;
                        weight = Accumulate(weight, dPartial);
                    }
                }
                else if (e.ProdId == -2)
                {
                    // fit
                    map = dOut[e.Root];
                    SparseVector<double> mapLeft = dIn[e.Children[0]];
                    if (map == null || mapLeft == null) continue;
                    int numChildren = e.Children.Count;
                    if (numChildren == 1)
                    {
                        // unary forced production
                        foreach (Pair<int, double> pMap in map.KeyValuePairs)
                        {
                            foreach (Pair<int, double> pMapLeft in mapLeft.KeyValuePairs)
                            {
                                // Fitted edges sum over all pairs of parent and child splits,
                                // adding the edge's original weight as the rule score.
                                weight = Accumulate(weight, 
                                    pMap.Second + dEdgeWeight + pMapLeft.Second - dNonHatsP);
                                    
                            }
                        }
                    }
                    else if (numChildren == 2)
                    {
                        SparseVector<double> mapRight = dIn[e.Children[1]];
                        if (mapRight == null) continue;
                        // lexical or binary forced production
                        foreach (Pair<int, double> pMap in map.KeyValuePairs)
                        {
                            foreach (Pair<int, double> pMapLeft in mapLeft.KeyValuePairs)
                            {
                                foreach (Pair<int, double> pMapRight in mapRight.KeyValuePairs)
                                {
                                    weight = Accumulate(weight,
                                        pMap.Second + dEdgeWeight + pMapLeft.Second + pMapRight.Second - dNonHatsP);
                                   
                                }
                            }
                        }
                    }
                    else throw new Exception("NOT REACHED");
                }
                else
                {
                    ISplitProd p = g.GetISplitProd(e.ProdId);
                    double dChildren = (double)e.Children.Count;
                    // all other productions
                    foreach (SubProd sp in p.SubProds)
                    {
                        int iPIndex = sp.iParent;
                        int iLIndex = sp.iLeft;
                        int iRIndex = sp.iRight;
                        // Each subproduction's posterior is outside(parent split) + rule score +
                        // inside(left split) + inside(right split) - root score. A rule with no
                        // children contributes only the first two terms.
                        double dvPOutside = dOut[e.Root][iPIndex];
                        double dvTemp = 0;
                        if (dChildren >= 1.0)
                        {
                            // left child inside score
                            if (dIn[e.Children[0]] == null) continue;
                            // This continue only skips the current subproduction, not the whole
                            // edge.
                            dvTemp = dIn[e.Children[0]][iLIndex];
                        }
                        double dSum = sp.dVal + dvPOutside + dvTemp - dNonHatsP;
                        if (dChildren >= 2.0)
                        {
                            if (dIn[e.Children[1]] == null) continue;
                            dSum += dIn[e.Children[1]][iRIndex];
                        }
                        weight = Accumulate(weight, dSum);         
                    }
                }
                // After the loop each edge's Weight is its log expected count for this sentence,
                // summed over subproductions in the sum ring or the best one in the max ring.
                e.Weight = weight;
            }
            SparseSplitProd.c_bSmoothed = false;
            return dNonHatsP;
        }
        
    }

}
