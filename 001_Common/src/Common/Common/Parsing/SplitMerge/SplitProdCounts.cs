/*
 * Accumulates expected counts keyed by ProductionID, plus a total mass, under a lock so
 * expectation threads can add at once. The first SplitProd seen for an ID is kept by reference and
 * later ones are summed into it. Counts and Mass are read without the lock.
 */
using System.Collections.Generic;

namespace Common.Parsing.SplitMerge
{
	public class SplitProdCounts
	{
		Dictionary<int, SplitProd> m_counts = new Dictionary<int, SplitProd>();
		double m_dMass;
		object thisLock = new object();

		public SplitProdCounts( double dMass )
		{
			m_dMass = dMass;
		}

		public void Add( SplitProd sp )
		{
			int id = sp.Prod.ProductionID;

			lock( thisLock )
			{
				SplitProd spOld;
				if ( m_counts.TryGetValue( id, out spOld ) )
				{
					spOld.Add( sp );
				}
				else
				{
					m_counts.Add( id, sp );
				}
			}
		}

		public void Add( SplitProdCounts spc )
		{
			lock( thisLock )
			{
				this.m_dMass += spc.m_dMass;
				foreach ( SplitProd sp in spc.m_counts.Values )
					Add( sp );
			}
		}
		public IEnumerable<SplitProd> Counts()
		{
			foreach ( SplitProd sp in m_counts.Values )
				yield return sp;
		}

		public double Mass
		{
			get { return m_dMass; }
			set { m_dMass = value; }
		}

		public void IncrementMass( double d)
		{
			lock ( thisLock )
			{
				m_dMass += d;
			}
		}
	}
}
