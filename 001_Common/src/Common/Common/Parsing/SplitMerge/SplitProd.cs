/*
 * Holds one production's weights for every parent, left and right subsymbol combination in a
 * float[,,] array, read and written as doubles through DoubleToFloat, which narrows each value
 * written. The same type serves as a grammar rule holding log weights and as an expected-count
 * container summed with Add. SubProds and AtomRules walk the array in parent, left, right order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Common.Collections;
using Common.Text;

namespace Common.Parsing.SplitMerge 
{
	public class SplitProd : IComparable<SplitProd>, ISplitProd
	{
		private Production m_prod;
		private int m_iParD;
		private int m_iLeftD;
		private int m_iRightD;
		float[,,] m_prodWeights;
		DoubleToFloat m_mask; 

		public SplitProd( Production p, int ipd, int ild, int ird )
		{
			m_prod = p;
			m_iParD = ipd;
			m_iLeftD = ild;
			m_iRightD = ird;
			m_prodWeights = new float[ipd, ild, ird];
			m_mask = new DoubleToFloat( m_prodWeights );
		}

		/// <summary>
		/// Deep-copies the weight array but shares the Production object.
		/// </summary>
		public SplitProd( SplitProd sp )
		{
			m_prod = sp.m_prod;
			m_iParD = sp.m_iParD;
			m_iLeftD = sp.m_iLeftD;
			m_iRightD = sp.m_iRightD;
			m_prodWeights = new float[m_iParD, m_iLeftD, m_iRightD];

			for ( int ip = 0; ip < m_iParD; ip++ )
				for ( int il = 0; il < m_iLeftD; il++ )
					for ( int ir = 0; ir < m_iRightD; ir++ )
						m_prodWeights[ip,il,ir] = sp.m_prodWeights[ip,il,ir];
			
			m_mask = new DoubleToFloat( m_prodWeights );
		}

		/// <summary>
		/// Sums the other object's weights in cell by cell; production and shape must match or it
		/// throws.
		/// </summary>
		public void Add( SplitProd sp )
		{
			if ( !IsCompatible( sp ) )
				throw( new Exception( string.Format( "Trying to add prods that do not match.\nP:{0},{1} L:{2},{3} R:{4},{5} Prod:{6},{7}",
					ParentD, sp.ParentD, LeftD, sp.LeftD, RightD, sp.RightD, Prod, sp.Prod ) ) );

			for ( int ip = 0; ip < ParentD; ip++ )
				for ( int il = 0; il < LeftD; il++ )
					for ( int ir = 0; ir < RightD; ir++ )
						Weights[ip,il,ir] = Weights[ip,il,ir] + sp.Weights[ip,il,ir];
		}

		public bool IsCompatible( SplitProd sp )
		{
			// Productions are compared with EqualCheck, not by reference.
			return Prod.EqualCheck( sp.Prod ) &&
				ParentD == sp.ParentD &&
				LeftD == sp.LeftD &&
				RightD == sp.RightD;
		}

		/// <summary>
		/// Each SubProd gets the cell's value when it is yielded, so a caller may overwrite that
		/// cell without affecting cells not yet reached.
		/// </summary>
		public IEnumerable<SubProd> SubProds
		{
			get
			{
				for ( int ip = 0; ip < m_iParD; ip++ )
					for ( int il = 0; il < m_iLeftD; il++ )
						for ( int ir = 0; ir < m_iRightD; ir++ )
							yield return new SubProd( ip, il, ir, Weights[ip,il,ir] );
			}
		}

		/// <summary>
		/// Yields one AtomRule per combination: a parent label X split two ways with an unsplit
		/// left label Y gives X_0 Y and X_1 Y. The right name stays null when RightChildLabel is
		/// not positive.
		/// </summary>
		public IEnumerable<AtomRule> AtomRules( IVocab v )
		{
			string sp = v[Prod.ParentLabel];
			if ( ParentD > 1 ) sp += "_"; // Pad out parent so _0 _1 _2 don't sort to top

			string sl = v[Prod.LeftChildLabel];
			if ( LeftD > 1 ) sl += "_"; // Pad out left symbol similarly

			string sr = null;
			if ( Prod.RightChildLabel > 0 )
			{
				sr = v[Prod.RightChildLabel];
				if ( RightD > 1 ) sr += "_";
			}

			for ( int ip = 0; ip < ParentD; ip++ )
			{
				string spi = sp;
				if ( ParentD > 1 )
					spi += ip.ToString();

				for ( int il = 0; il < LeftD; il++ )
				{
					string sli = sl;
					if ( LeftD > 1 )
						sli += il.ToString();

					for ( int ir = 0; ir < RightD; ir++ )
					{
						string sri = null;
						if ( sr != null )
						{
							sri = sr;
							if ( RightD > 1 )
								sri += ir.ToString();
						}

						yield return new AtomRule( spi, sli, sri, m_prodWeights[ip, il, ir] );
					}
				}
			}
		}

		public Production Prod { get { return m_prod; } }
		public int ParentD { get { return m_iParD; } }
		public int LeftD { get { return m_iLeftD; } }
		public int RightD { get { return m_iRightD; } }

		public DoubleToFloat Weights { get { return m_mask; } }
		/// <summary>
		/// Orders by ProductionID only.
		/// </summary>
		public int CompareTo( SplitProd other )
		{
			return m_prod.ProductionID.CompareTo( other.m_prod.ProductionID );
		}

		/// <summary>
		/// Wraps the array without copying it, so indexer writes change the owning SplitProd,
		/// rounded to float precision.
		/// </summary>
		public class DoubleToFloat
		{
			private float[,,] m_array;

			public DoubleToFloat( float[,,] array )
			{
				m_array = array;
			}

			public double this[int i, int j, int k]
			{
				get { return m_array[i, j, k]; }
				set { m_array[i, j, k] = (float)value; }
			}
		}
	}


	public class AtomRule : IComparable<AtomRule>
	{
		public string Parent, Left, Right;
		string sSig;
		public double Weight;

		public AtomRule( string sP, string sL, string sR, double dW )
		{
			Parent = sP;
			Left = sL;
			Right = sR;
			Weight = dW;
		}

		public string Print()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append( Parent );
			sb.Append( "\t" );
			sb.Append( Left ); 
			sb.Append( "\t" );
			if ( Right != null ) sb.Append( Right );
			else sb.Append( " " );

			sb.Append( "\t" );
			sb.Append( Weight.ToString( System.Globalization.CultureInfo.InvariantCulture ) );

			return sb.ToString();
		}

		/// <summary>
		/// Tab-joined parent, left and right names, with a space for a missing right; cached on the
		/// first call, so later edits to the public fields change neither it nor the sort order.
		/// </summary>
		public string Sig()
		{
			if ( sSig != null ) return sSig;
			
			StringBuilder sb = new StringBuilder();
			sb.Append( Parent );
			sb.Append( "\t" );
			sb.Append( Left ); 
			sb.Append( "\t" );
			if ( Right != null ) sb.Append( Right );
			else sb.Append( " " );
			sSig = sb.ToString();
			
			return sSig;
		}

		public int CompareTo( AtomRule other )
		{
			return Sig().CompareTo( other.Sig() );
		}
	}

}
