/*
 * Stores values keyed by a pair of ints in a compressed layout. Entries are sorted by first key,
 * then by second, and m_rgiOffsets[k] to m_rgiOffsets[k + 1] is the half-open range of entries
 * whose first key is k. TryGetValue binary-searches the second key inside that range, while
 * MatchedRange and GetItem let callers walk a range.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Collections
{
    public class BinarySearchTable<Value>
    {
        public BinarySearchTable(IEnumerable<Triple<int, int, Value>> e)
        {
            // An empty input throws. First keys must be non-negative, because the offset array is
            // indexed by them.
            List<Triple<int, int, Value>> ls = new List<Triple<int, int, Value>>( e );
            if (ls.Count == 0) {
                throw new Exception( "NYI" );
            }
            ls.Sort( new TripleComparer() );
            int iMaxFirstItem = ls[ls.Count - 1].First;
            m_rgiOffsets = new int[iMaxFirstItem + 2];
            m_rgpValues = new Pair<int,Value>[ls.Count];
            int iCounter;
            iCounter = 0;
            m_rgiOffsets[iCounter] = 0;
            // Fills in offsets for every first key up to the current one, so keys with no entries
            // get empty ranges. For triples (0,5), (2,1), (2,7), the offsets become [0, 1, 1, 3],
            // and key 1 gets the empty range [1, 1).
            for (int i = 0; i < ls.Count; i++)
            {
                while (iCounter != ls[i].First)
                {
                    iCounter++;
                    m_rgiOffsets[iCounter] = i;
                }
                m_rgpValues[i] = new Pair<int, Value>(ls[i].Second, ls[i].Third);
            }
            m_rgiOffsets[++iCounter] = ls.Count;
        }

        protected class TripleComparer : IComparer<Triple<int, int, Value>>
        {
            public int Compare(Triple<int, int, Value> x, Triple<int, int, Value> y)
            {
                int iFirstDiff = x.First - y.First;
                if (iFirstDiff != 0)
                {
                    return Math.Sign(iFirstDiff);
                }
                return Math.Sign(x.Second - y.Second);
            }
        }

        protected int[] m_rgiOffsets;
        protected Pair<int, Value>[] m_rgpValues;

        public bool TryGetValue(int i1, int i2, ref Value v)
        {
            if (i1 < 0 || i1 >= m_rgiOffsets.Length - 1)
            {
                return false;
            }
            int iLast = m_rgiOffsets[i1];
            // iLast holds the low bound and iFirst the high bound of the search window. A
            // duplicated second key returns whichever copy the search reaches first.
            int iFirst = m_rgiOffsets[i1 + 1] - 1;
            while (iLast <= iFirst) {
                int iMiddle = iLast + ((iFirst - iLast) >> 1);
                int iRes = i2 - m_rgpValues[iMiddle].First;
                if (iRes == 0) {
                    v = m_rgpValues[iMiddle].Second;
                    return true;
                }
                if (iRes < 0) {
                    iFirst = iMiddle - 1;
                } else {
                    iLast = iMiddle + 1;
                }
            }
            return false;
        }

        public Pair<int, int> MatchedRange(int i1)
        {
            if (i1 < 0 || i1 >= m_rgiOffsets.Length - 1)
            {
                // First keys out of range get the empty range (0, 0).
                return new Pair<int, int>(0, 0);
            }
            int iOffsetFirst = m_rgiOffsets[i1];
            int iOffsetPastLast = m_rgiOffsets[i1 + 1];
            return new Pair<int, int>(iOffsetFirst, iOffsetPastLast);
        }

        public Pair<int, Value> GetItem(int iOffset)
        {
            return m_rgpValues[iOffset];
        }

        public int Count
        {
            get
            {
                return m_rgpValues.Length;
            }
        }
    }
}
