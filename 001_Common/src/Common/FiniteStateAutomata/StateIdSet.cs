/*
 * Keeps a set of state ids as a list in ascending ID order with no duplicates. Add and Contains
 * rely on the binary search in Find to keep that order. Because equal sets always have identical
 * lists, Equals and GetHashCode can compare them element by element, which lets the determinizer
 * use a set as a dictionary key.
 */
using System.Collections.Generic;
using System.Linq;
using Common.Utils;

namespace Common.FiniteStateAutomata
{
	public class StateIdSet
	{
		List<StateId> m_list;

		public StateIdSet()
		{
			m_list = new List<StateId>();
		}

		public StateIdSet(StateId sid)
		{
			m_list = new List<StateId>();
			m_list.Add(sid);
		}

		public StateIdSet(IEnumerable<StateId> sids)
		{
			m_list = new List<StateId>((from s in sids orderby s.ID select s).Distinct());
		}

		public void Add(StateId sid)
		{
			bool found;
			int insertPoint = Find(sid, out found);
			if (found)
			{
				return;
			}
			m_list.Insert(insertPoint, sid);
		}

		public int Count { get { return m_list.Count; } }
		public bool Contains(StateId sid)
		{
			bool found;
			Find(sid, out found);
			return found;
		}

		/// <summary>
		/// Returns the index of a match, or the insertion point that keeps the list sorted. For {2,
		/// 5, 9} and 6: mid 1 (5) moves start to 2, mid 2 (9) moves end to 2, so 2 is returned.
		/// </summary>
		protected int Find(StateId sid, out bool found)
		{
			int start = 0;
			int end = m_list.Count;
			while (start < end)
			{
				int mid = start + (end - start) / 2;
				StateId s2 = m_list[mid];
				int comparison = sid.ID - s2.ID;
				if (comparison == 0)
				{
					found = true;
					return mid;
				}
				else if (comparison < 0)
				{
					end = mid;
				}
				else
				{
					start = mid + 1;
				}
			}
			found = false;
			return start;
		}

		public IEnumerable<StateId> States
		{
			get { return m_list; }
		}

        public override int GetHashCode()
        {
            // The hash depends on element order, which the sorted list fixes. For example, {1, 2}
            // hashes to (0*37+1)*37+2 = 39.
            return m_list.Aggregate(0, (hash, sid) => hash * 37 + sid.ID);
        }

        public override bool Equals(object obj)
        {
            if (!(obj is StateIdSet)) return false;
            StateIdSet other = (StateIdSet)obj;

            if (Count != other.Count) return false;
            for(int i = 0 ; i < Count ; i++)
            {
                if (m_list[i].ID != other.m_list[i].ID) return false;
            }
            return true;
        }

        public override string ToString()
        {
            return "{" + Statics.Join(m_list.Select(sid => sid.ID.ToString()), ", ") + "}";
        }
	}
}
