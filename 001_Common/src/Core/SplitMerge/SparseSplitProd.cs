/*
 * Holds the sub-productions of one production sparsely, as (parent, left, right, value) entries.
 * Entries are gathered in a list through Add or SortedAdd. DoneAdding then freezes them into an
 * array and drops the list, after which the object is read-only. When the static c_bSmoothed flag
 * is set, SubProds expands a frozen store to the full grid given by SetDimensions and fills gaps
 * with Default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Collections;
using Common.Text;
using Common.Numeric;

namespace Common.Parsing.SplitMerge
{
	public class SparseSplitProd : ISplitProd
	{
		private Production m_prod;
		private List<SubProd> m_subprods;

		private SubProd[] m_rgSubs;
		/// <summary>
		/// Static, so one setting governs SubProds for every instance.
		/// </summary>
		public static bool c_bSmoothed;

        /// <summary>
        /// Log zero; yielded for grid cells that have no stored entry during smoothed enumeration.
        /// </summary>
        private double m_default = Double.NegativeInfinity;
        /// <summary>
        /// The grid dimensions stay 1 each until SetDimensions changes them.
        /// </summary>
        private int m_ParentD = 1;
        private int m_LeftD = 1;
        private int m_RightD = 1;

		public SparseSplitProd(Production p)
		{
			// Keeps a new Production built from p's fields rather than p itself.
			m_prod = new Production(p.ProductionID, p.ParentLabel, p.LeftChildLabel, p.RightChildLabel, p.Weight, p.IsTerminal);
			m_subprods = new List<SubProd>();
		}

		public int MaxParent()
		{
			if (m_rgSubs != null)
			{
				// Once frozen, this reads the last entry's parent, which is the largest only if
				// entries are sorted with parent as the leading key. Before freezing, a scan
				// returns the largest parent, or 0 for an empty list.
				return m_rgSubs[m_rgSubs.Length - 1].iParent;
			}
			else
			{
				int max = 0;
				foreach (SubProd sub in m_subprods)
					if (sub.iParent > max)
						max = sub.iParent;
				return max;
			}
		}

		public void Add(int ip, int il, int ir, double dw)
		{
			m_subprods.Add(new SubProd(ip, il, ir, dw));
		}

		public void Add(SubProd sp)
		{
			m_subprods.Add(sp);
		}

		public void SortedAdd(SubProd sub)
		{
			// Requires m_subprods to be sorted by SubProd's ordering. A match has its value added
			// in place; otherwise ~i is the insertion point that keeps the order. Example: adding
			// (0,1,0,2.0) where (0,1,0,0.5) is stored leaves one entry with 2.5.
			int i = m_subprods.BinarySearch(sub);
			if (i >= 0)
			{
				//We've seen it before
				m_subprods[i].dVal += sub.dVal;
			}
			else
			{
				//Not seen it before
				m_subprods.Insert(~i, sub);
			}
		}


		public void Sort()
		{
			m_subprods.Sort();
		}

		public void DoneAdding()
		{
			// After this, m_subprods is null, so Add, SortedAdd and Sort can no longer be called.
			m_rgSubs = m_subprods.ToArray();
			m_subprods = null;
		}

		public IEnumerable<SubProd> SubProds
		{
            get
            {
                if (m_rgSubs == null)
                {
                    foreach (SubProd sub in m_subprods)
                    {
                        yield return sub;
                    }
                }
                else if (SparseSplitProd.c_bSmoothed)
                {
                    int iStoredIndex = 0;
                    // Walks the grid in parent, left, right order while a cursor advances through
                    // the stored entries. A stored entry is yielded only when it matches the
                    // current cell, so the store must be sorted in that same order. Example:
                    // dimensions 1×2×1 with one stored (0,1,0) yield (0,0,0,Default) and then the
                    // stored entry.
                    for (int pi = 0; pi < m_ParentD; ++pi)
                    {
                        for (int li = 0; li < m_LeftD; ++li)
                        {
                            for (int ri = 0; ri < m_RightD; ++ri)
                            {
                                if (iStoredIndex < m_rgSubs.Length &&
                                    pi == m_rgSubs[iStoredIndex].iParent &&
                                    li == m_rgSubs[iStoredIndex].iLeft &&
                                    ri == m_rgSubs[iStoredIndex].iRight)
                                {
                                    yield return m_rgSubs[iStoredIndex++];
                                }
                                else
                                {
                                    yield return new SubProd(pi, li, ri, m_default);
                                }
                            }
                        }
                    }
                }
                else
                {
                    foreach (SubProd sub in m_rgSubs)
                    {
                        yield return sub;
                    }
                }
            }
		}

		/// <summary>
		/// Returns the number of split productions that are stored in this object, NOT their cardinality
		/// </summary>
		public int Count
		{
			get
			{
				if (m_rgSubs == null)
					return m_subprods.Count;
				else
					return m_rgSubs.Length;
			}
		}

		public Production Prod
		{
			get
			{
				return m_prod;
			}
		}

		public double Default { get { return m_default; } set { m_default = value; } }

        /// <summary>
        /// Sets the grid walked by smoothed enumeration; the values are not checked against the
        /// stored indices.
        /// </summary>
        internal void SetDimensions(int p, int l, int r)
        {
            m_ParentD = p;
            m_LeftD = l;
            m_RightD = r;
        }
    }
}
