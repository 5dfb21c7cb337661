/*
 * Indexes a list of strings for approximate lookup by edit distance. It uses a tree in which each
 * node holds one head string, and child slot i holds the subtree of strings at distance exactly i
 * from that head. BuildTree builds the tree recursively over a range of the list, reordering the
 * list in place, and small ranges become flat item lists. Node.Match answers FindApproxMatches
 * queries by computing the query's distance to each head and descending only into child slots that
 * could still hold a close string. LimitedDump prints the top levels of the tree through the
 * logger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common.Text;

namespace Common.Collections
{
    public class ApproxStringIndex
    {
        protected Node m_nodeRoot;

        public ApproxStringIndex(List<string> ls)
        {
            int iNodeCount = 0;
            int iMaxDepth = 0;
            // The caller's list is sorted in place during the build, so its order changes.
            m_nodeRoot = BuildTree(ls, 0, ls.Count, 1, ref iNodeCount, ref iMaxDepth);
        }

        /// <summary>
        /// Builds the subtree over the half-open range [iFirst, iLast) and returns null for an
        /// empty range. iNodeCount and iMaxDepth are counters threaded through the recursion.
        /// </summary>
        private Node BuildTree(List<string> ls, int iFirst, int iLast, 
            int iDepth, ref int iNodeCount, ref int iMaxDepth)
        {
            if (iFirst >= iLast)
            {
                return null;
            }
            iNodeCount++;
            if (iDepth > iMaxDepth)
            {
                iMaxDepth = iDepth;
            }
            
            Node n = new Node();
            // The first string in the range becomes this node's head, and the range then shrinks
            // to the strings after it.
            int iMedian = iFirst++;
            n.sHead = ls[iMedian];

            // if this is a leaf, we're done
            if (iFirst >= iLast)
            {
                return n;
            }

            // When fewer than 20 strings are left, they are kept as a flat list that Match checks
            // one by one instead of being split further.
            if (iLast - iFirst < 20)
            {
                // just stick any remaining items in a list
                n.lsItems = new List<string>();
                for (int i = iFirst; i < iLast; i++)
                {
                    n.lsItems.Add(ls[i]);
                }
                return n;
            }

            // sort ls on distance to n.sHead
            ls.Sort(iFirst, iLast - iFirst, new SortByDist(n.sHead));

            // find the maximum distance
            int MAX_DIST = Math.Max(Dist(n.sHead, ls[iLast - 1]), 1);

            n.lnChildren = new List<Node>(MAX_DIST - 1);
            int iLowIndex = iFirst;
            int iHighIndex = iFirst;
            // Partitions the sorted range into consecutive runs, one per distance. Slot i (stored
            // at list index i - 1) gets the strings with distance up to i that earlier slots did
            // not take, so it holds distance exactly i; distance-0 copies of the head land in slot
            // 1. For distances 1, 1, 3 the slots are {1, 1}, empty (a null child) and {3}.
            for (int i = 1; i <= MAX_DIST; i++)
            {
                while (iHighIndex < iLast && Dist(n.sHead, ls[iHighIndex]) <= i)
                {
                    iHighIndex++;
                }
                n.lnChildren.Add(BuildTree(ls, iLowIndex, iHighIndex, iDepth + 1, ref iNodeCount, ref iMaxDepth));
                iLowIndex = iHighIndex;
            }

            return n;
        }

        public static int Dist(string s1, string s2)
        {
            return EditDistance.Distance(s1, s2);
        }

        /// <summary>
        /// Returns iBound lists, where list d collects the indexed strings found at edit distance d
        /// from s, for each d below iBound.
        /// </summary>
        public List<List<string>> FindApproxMatches(string s, int iBound)
        {
            List<List<string>> lls = new List<List<string>>(iBound);
            for (int i = 0; i < iBound; i++)
            {
                lls.Add(new List<string>());
            }
            int iEvals = 0;
            m_nodeRoot.Match(s, iBound, lls, ref iEvals);
            return lls;
        }

        public void LimitedDump(int iMaxDepth)
        {
            DumpHelper(m_nodeRoot, 0, 0, iMaxDepth);
        }

        /// <summary>
        /// Prints one line per node, indented two spaces per level. Below the root, each line is
        /// prefixed with the node's 1-based child slot, which is its head's distance from the
        /// parent head. Empty slots print as [null], and recursion stops at iMaxDepth levels, so a
        /// depth of 0 prints nothing.
        /// </summary>
        private void DumpHelper(Node n, int iOffset, 
            int iDepth, int iMaxDepth)
        {
            if (iDepth >= iMaxDepth)
            {
                return;
            }
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < iDepth; i++)
            {
                sb.Append("  ");
            }
            if (iDepth > 0)
            {
                sb.AppendFormat("{0,2} ", iOffset);
            }
            sb.Append(n == null ? "[null]" : n.sHead);
            Utils.Logger.WriteLine(sb.ToString());
            if (n == null || n.lnChildren == null)
            {
                return;
            }
            for (int i = 0; i < n.lnChildren.Count; i++)
            {
                DumpHelper(n.lnChildren[i], i + 1, iDepth + 1, iMaxDepth);
            }
        }

        private class Completed : IComparable<Completed>
        {
            public string S;
            public int Dist;

            public Completed(string s, int iDist)
            {
                S = s;
                Dist = iDist;
            }

            public int CompareTo(Completed other)
            {
                return Dist - other.Dist;
            }
        }

        private class Candidate : IComparable<Candidate>
        {
            public Node N;
            public int Bound;
            public int Pos;
            public int Direction;

            public Candidate(Node n, string s)
            {
                N = n;
                EditDistance.Distance(s, n.sHead);
            }

            public Candidate(Node n, int iBound, int iPos, int iDirection)
            {
                N = n;
                Bound = iBound;
                Pos = iPos;
                Direction = iDirection;
            }

            public Candidate Next()
            {
                int iNextPos = Pos + Direction;
                if (iNextPos < 0 || iNextPos >= N.lnChildren.Count)
                {
                    return null;
                }
                return new Candidate(N, Bound + 1, iNextPos, Direction);
            }

            public int CompareTo(Candidate other)
            {
                return Bound - other.Bound;
            }
        }

        public IEnumerable<Pair<string, int>> ApproxMatches(string s)
        {            
            PriorityQueue<Candidate> pq = new PriorityQueue<Candidate>();
            PriorityQueue<Completed> pqCompleted = new PriorityQueue<Completed>();

            Candidate candidate = new Candidate(m_nodeRoot, s);
            pq.Add(candidate);
            if (candidate.Bound == 0)
            {
                Candidate nextCandidate = candidate.Next();
                candidate.Direction *= -1;
                if (nextCandidate != null)
                {
                    pq.Add(nextCandidate);
                }
            }
            while (pq.Count > 0)
            {
                while (pqCompleted.Count > 0 && pqCompleted.Top.Dist < pq.Top.Bound)
                {
                    Completed c = pqCompleted.Dequeue();
                    yield return new Pair<string, int>(c.S, c.Dist);
                }

                var v = pq.Dequeue();
                pqCompleted.Enqueue(new Completed(v.N.sHead, v.N.Dist(s)));
                var next = v.Next();
                if (next != null)
                {
                    pq.Enqueue(next);
                }

                throw new Exception("NYI");
            }

            while (pqCompleted.Count > 0)
            {
                Completed c = pqCompleted.Dequeue();
                yield return new Pair<string, int>(c.S, c.Dist);
            }

            

            yield break;
        }

        


        protected class Node
        {
            public string sHead;
            public List<string> lsItems;  // for answering directly perhaps
            public List<Node> lnChildren;

            public int Dist(string s)
            {
                return EditDistance.Distance(sHead, s);
            }

            public void Match(string sQuery, int iBound, List<List<string>> lls, ref int iEvals)
            {
                int iHeadDist = Dist(sQuery);
                iEvals++;
                // Only distances below iBound are recorded, because lls has exactly iBound buckets
                // indexed by distance.
                if (iHeadDist < iBound)
                {
                    lls[iHeadDist].Add(sHead);
                }

                if (lsItems != null)
                {
                    foreach (var s in lsItems)
                    {
                        int iDist = EditDistance.Distance(s, sQuery);
                        iEvals++;
                        if (iDist < iBound)
                        {
                            lls[iDist].Add(s);
                        }
                    }
                }

                if (lnChildren != null)
                {
                    // Visits only the slots whose distance i to this head is within iBound of the
                    // query's own distance to it, clipped to [1, child count]. Under the triangle
                    // inequality, a string in a slot further off cannot be that close to the
                    // query. For iHeadDist 5 and iBound 2, slots 3 through 7 are visited.
                    for (int i = Math.Max(iHeadDist - iBound, 1); i <= Math.Min(iHeadDist + iBound, lnChildren.Count); i++)
                    {
                        Node nChild = lnChildren[i - 1];
                        if (nChild == null)
                        {
                            continue;
                        }
                        nChild.Match(sQuery, iBound, lls, ref iEvals);
                    }
                }
            }
        }


        private class SortByLength : IComparer<string>
        {
            public int Compare(string x, string y)
            {
                return x.Length - y.Length;
            }
        }

        private class SortByDist : IComparer<string>
        {
            protected string m_sBase;

            public SortByDist(string sBase)
            {
                m_sBase = sBase;
            }

            /// <summary>
            /// Orders strings by ascending distance to the base string, computing both distances on
            /// every comparison.
            /// </summary>
            public int Compare(string x, string y)
            {
                return EditDistance.Distance(m_sBase, x) - EditDistance.Distance(m_sBase, y);
            }
        }
    }
}
