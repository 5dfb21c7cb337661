/*
 * Accumulates, per symbol name, one number per subsymbol; SplitGrammar.Merge keeps frequencies in
 * one instance and merge deltas in another. Add sums element by element into the stored array,
 * which must have the same length, or stores a copy the first time so the caller's array is not
 * aliased.
 */
using System;
using System.Collections.Generic;

using Common.Text;
using Common.Collections;

namespace Common.Parsing.SplitMerge
{
	public class SplitNTCounter
	{
		Dictionary<string, double[]> m_Symbols = new Dictionary<string, double[]>();

		public void Add( string p, double[] rdCounts )
		{
			double[] p2;
			if ( m_Symbols.TryGetValue( p, out p2 ) )
			{
				if ( p2.Length != rdCounts.Length )
				{
					throw( new Exception( "Error in AddFreq, lens don't match" ) );
				}
				for ( int j = 0; j < p2.Length; j++ )
				{
					p2[j] += rdCounts[j];
				}
			}
			else
			{
				p2 = new double[rdCounts.Length];
				for ( int i1 = 0; i1 < rdCounts.Length; i1++ )
				{
					p2[i1] = rdCounts[i1];
				}
				m_Symbols.Add( p, p2 );
			}
		}

		/// <summary>
		/// Returns the stored array itself, so writes land in the counter; a missing label is
		/// created zero-filled only when bCreateNew is set, otherwise it throws, as does a length
		/// mismatch.
		/// </summary>
		public double[] GetSplits( string sLabel, int iLen, bool bCreateNew )
		{
			double[] p;
			if( !m_Symbols.TryGetValue( sLabel, out p ) )
			{
				if ( bCreateNew )
				{
					p = new double[iLen];
					m_Symbols.Add( sLabel, p );
				}
				else
					throw( new Exception( "Could not find desired entry" ) );
			}
			else if ( p.Length != iLen )
				throw( new Exception( "Got unexpected len in GetSplits" ) );

			return p;
		}

		public IEnumerable<Pair<string, double[]>> SplitNTs
		{
			get
			{
				foreach ( KeyValuePair<string, double[]> kp in m_Symbols )
					yield return new Pair<string, double[]>( kp.Key, kp.Value );
			}
		}

	}
}
