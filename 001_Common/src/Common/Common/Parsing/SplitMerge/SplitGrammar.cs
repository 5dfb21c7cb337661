/*
 * Holds a grammar whose symbols are split into subsymbols: each production owns a SplitProd with a
 * weight array indexed by parent, left-child and right-child subsymbol, kept as log values. Add
 * makes each ProductionID equal to its list index, and Split, Merge and Maximize rely on that to
 * replace or update entries in place. Split doubles subsymbols, expected counts are gathered
 * through InsideOutside on ThreadedExpectation threads, and Maximize turns counts into log
 * probabilities normalized per parent subsymbol. Merge collapses sibling subsymbol pairs whose
 * delta reaches the median, and HierachicalSmooth and Update adjust existing weights.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Common.Collections;
using Common.Numeric;
using Common.Text;
using Common.Utils;


namespace Common.Parsing.SplitMerge
{
	public class SplitGrammar : IGrammarCollector, IBinaryGrammar, ISplitGrammar
	{
		IVocab m_voc;
		const double l99 = -0.010050335853501442; // Log( 0.99 );
		const double l01 = -4.605170185988092;  //Log( 0.01 );
		/// <summary>
		/// Indexed by ProductionID; Split and Merge replace whole entries when they resize a
		/// production.
		/// </summary>
		List<SplitProd> m_productions = new List<SplitProd>();
		/// <summary>
		/// Keyed by the production as first passed to Add; the stored SplitProd holds a copy that
		/// carries the ID.
		/// </summary>
		Dictionary<Production, int> m_reverseLookup = new Dictionary<Production, int>();
		int m_root = -1;
		/// <summary>
		/// A fixed seed makes MakeDistributor's noise repeat across runs that make the same calls.
		/// </summary>
		Random m_rand = new Random(-1);
		LogAddTable m_logAdd = new LogAddTable();
		Counter<int> m_terminalCounter = new Counter<int>();

		public SplitGrammar(IVocab v)
		{
			m_voc = v;
		}

		/// <summary>
		/// Copies each SplitProd and the lookup table, so Split or Maximize on one grammar leaves
		/// the other's weights alone; the random source, log-add table, counter and vocabulary are
		/// shared by reference.
		/// </summary>
		public SplitGrammar(SplitGrammar g)
		{
			m_productions = new List<SplitProd>(g.m_productions.Count);
			foreach( SplitProd sp in g.m_productions )
				m_productions.Add( new SplitProd( sp ) );
			m_reverseLookup = new Dictionary<Production, int>( );
			foreach ( KeyValuePair<Production, int> kvp in g.m_reverseLookup )
				m_reverseLookup.Add( kvp.Key, kvp.Value );
			m_root = g.m_root;
			m_rand = g.m_rand;
			m_logAdd = g.m_logAdd;
			m_terminalCounter = g.m_terminalCounter;
			m_voc = g.m_voc;
		}

		/// <summary>
		/// Returns the live object, so writes through its Weights change this grammar.
		/// </summary>
		public SplitProd GetSplitProd(int p)
		{
			return m_productions[p];
		}
		public ISplitProd GetISplitProd(int p)
		{
			return m_productions[p];
		}
		public IEnumerable<SplitProd> SplitProds
		{
			get
			{
				foreach ( SplitProd sp in m_productions )
					yield return sp;
			}
		}

		/// <summary>
		/// First pass sums every count by parent label and parent subsymbol across all productions
		/// sharing that parent; second pass writes log(count) minus log(sum) into this grammar's
		/// matching production. If parent subsymbol 0 gathers 4.0 and a cell holds 1.0, the weight
		/// becomes log 0.25, about -1.386. Productions absent from spcTotal keep their old weights.
		/// </summary>
		public void Maximize(SplitProdCounts spcTotal,
							  IVocab voc )
		{
			// Maintain symbol total counts
			var mapParentCounts = new Dictionary<int, double[]>();
			SplitProdCounts spcPlusOne = new SplitProdCounts( 0 );

			foreach ( SplitProd sp in spcTotal.Counts() )
			{
				// Collect denominator counts into one big array
				double[] rdParentSums = new double[sp.ParentD];
				
				for ( int ip = 0; ip < sp.ParentD; ip++ )
					for ( int il = 0; il < sp.LeftD; il++ )
						for ( int ir = 0; ir < sp.RightD; ir++ )
							rdParentSums[ip] += sp.Weights[ip, il, ir];

				double[] rdOldSums;
				if ( mapParentCounts.TryGetValue( sp.Prod.ParentLabel, out rdOldSums ) )
				{
					// Productions with one parent label share a denominator array, so they must
					// all have the same ParentD.
					if ( rdOldSums.Length != rdParentSums.Length )
						throw( new Exception( "Array sizes don't match" ) );
					for ( int i = 0; i < rdOldSums.Length; i++ )
						rdOldSums[i] += rdParentSums[i];
				}
				else
					mapParentCounts.Add( sp.Prod.ParentLabel, rdParentSums );
			}


			spcTotal.Add( spcPlusOne );


			foreach ( SplitProd sp in spcTotal.Counts() )
			{
				SplitProd spCurrentGrammar = GetSplitProd( sp.Prod.ProductionID );
				// Counts must have the same production and dimensions as the current grammar, so
				// they cannot come from before a Split or Merge.
				if ( !sp.IsCompatible( spCurrentGrammar ) )
					throw( new Exception( "Matched incompatibles SPs in maximize step" ) );

				double[] rdParentSums = mapParentCounts[sp.Prod.ParentLabel]; 

				for ( int ip = 0; ip < sp.ParentD; ip++ )
				{
					// Flooring at double.Epsilon keeps the logs finite: a zero count gives about
					// -744 instead of negative infinity.
					double dLogDenom = Math.Log( Math.Max( double.Epsilon, rdParentSums[ip] ) );

					for ( int il = 0; il < sp.LeftD; il++ )
					{
						for ( int ir = 0; ir < sp.RightD; ir++ )
						{
							spCurrentGrammar.Weights[ip, il, ir] =
								Math.Log( Math.Max( double.Epsilon, sp.Weights[ip, il, ir] ) ) - dLogDenom;
						}
					}
				}
			}
		}

		/// <summary>
		/// Pulls each weight toward the mean over parent subsymbols with the same left and right
		/// subsymbols, giving log(0.99 * exp(w) + 0.01 * mean). All means are built in the first
		/// loop before any weight is overwritten, so they come from unsmoothed values.
		/// </summary>
		public void HierachicalSmooth()
		{
			foreach ( SplitProd sp in this.SplitProds )
			{
				double[,] marrVals = new double[sp.LeftD, sp.RightD];
				for ( int i = 0; i < marrVals.GetLength( 0 ); i++ )
					for ( int j = 0; j < marrVals.GetLength( 1 ); j++ )
						marrVals[i, j] = double.NegativeInfinity;

				// Subtracting log(ParentD) turns the accumulated sum into a mean; with ParentD 1
				// the mean is the weight itself, so the weight stays unchanged.
				double dLogNumSplits = Math.Log( (double)sp.ParentD );

				foreach ( SubProd sb in sp.SubProds )
					marrVals[sb.iLeft, sb.iRight] =
						MyMath.SoftMax( marrVals[sb.iLeft, sb.iRight],
										sb.dVal - dLogNumSplits );

				foreach ( SubProd sb in sp.SubProds )
				{
					sp.Weights[sb.iParent, sb.iLeft, sb.iRight] =
						MyMath.SoftMax( l99 + sb.dVal,
										l01 + marrVals[sb.iLeft, sb.iRight] );
				}
			}
		}

		/// <summary>
		/// Doubles each subsymbol dimension except the root's parent side, a terminal production's
		/// left side and a unary's missing right side, so old subsymbol k becomes 2k and 2k+1. Each
		/// new parent copy keeps the old weight's full mass, split among its child cells by a
		/// distributor; a binary rule's four child cells each get about log 0.25 added.
		/// </summary>
		public void Split()
		{
			for ( int i = 0; i < m_productions.Count; i++ )
			{
				SplitProd sp = m_productions[i];
				int iPD = 2, iLD = 2, iRD = 2;
				if ( sp.Prod.ParentLabel == Root ) iPD = 1;
				if ( sp.Prod.IsTerminal ) iLD = 1;
				if ( sp.Prod.RightChildLabel == -1 ) iRD = 1;
				
				SplitProd spNew = new SplitProd( sp.Prod, sp.ParentD * iPD,
					sp.LeftD * iLD, sp.RightD * iRD );

				for ( int iOldP = 0; iOldP < sp.ParentD; iOldP++ )
					for ( int iOldL = 0; iOldL < sp.LeftD; iOldL++ )
						for ( int iOldR = 0; iOldR < sp.RightD; iOldR++ )
							for ( int inewP = 0; inewP < iPD; inewP++ )
							{
								// Drawn afresh for each new parent subsymbol, so the two parent
								// copies get different child shares.
								var darrDist = MakeDistributor( iLD, iRD );
								int iNewP = iPD * iOldP + inewP; // 2 * S + 1
								for ( int inewL = 0; inewL < iLD; inewL++ )
								{
									int iNewL = iLD * iOldL + inewL;
									for ( int inewR = 0; inewR < iRD; inewR++ )
									{
										int iNewR = iRD * iOldR + inewR;
										spNew.Weights[iNewP, iNewL, iNewR] =
											sp.Weights[iOldP, iOldL, iOldR] +
											Math.Log( darrDist[inewL, inewR] );
									}
								}
							}

				m_productions[sp.Prod.ProductionID] = spNew;
			}
		}

		/// <summary>
		/// Returns positive shares summing to 1, each drawn as an integer in [9900, 10100) over
		/// 10000 before normalizing; with d1 = d2 = 1 the single share is exactly 1, adding log 1 =
		/// 0.
		/// </summary>
		double[,] MakeDistributor( int d1, int d2 )
		{
			double[,] drarr = new double[d1, d2];
			double dSum = 0;
			for ( int i = 0; i < d1; i++ )
			{
				for ( int j = 0; j < d2; j++ )
				{
					double d = (double)m_rand.Next( 9900, 10100 ) / 10000;
					drarr[i, j] = d;
					dSum += d;
				}
			}
			for ( int i = 0; i < d1; i++ )
				for ( int j = 0; j < d2; j++ )
					drarr[i, j] /= dSum;

			return drarr;
		}

		/// <summary>
		/// Interpolates the log weights cell by cell as old + dEta * (new - old) and exponentiates
		/// them into counts, which Maximize renormalizes into this grammar; with dEta 1 the result
		/// is gNewEM's weights renormalized per parent subsymbol.
		/// </summary>
		public void Update( SplitGrammar gNewEM, double dEta, IVocab voc )
		{
			SplitProdCounts spcInterpolated = new SplitProdCounts( 0 );

			// Do the linear interpolation
			foreach ( SplitProd sp in m_productions )
			{
				// Get the new EM count
				SplitProd spEM = gNewEM.GetSplitProd( sp.Prod.ProductionID );
				// They'd better match
				if ( !sp.IsCompatible( spEM ) )
					throw( new Exception( "Incompatible sp in Update" ) );
				// Build up our interpolated counts
				SplitProd spInterp = new SplitProd( sp.Prod, sp.ParentD, sp.LeftD, sp.RightD );
				for ( int ip = 0; ip < spInterp.ParentD; ip++ )
					for ( int il = 0; il < spInterp.LeftD; il++ )
						for ( int ir = 0; ir < spInterp.RightD; ir++ )
						{
							// A cell that is negative infinity on either side becomes a zero
							// count, which Maximize floors at double.Epsilon.
							if ( double.IsNegativeInfinity( sp.Weights[ip, il, ir] ) ||
								double.IsNegativeInfinity( spEM.Weights[ip, il, ir] ) )
							{
								spInterp.Weights[ip, il, ir] = 0; // Zero out production
							}
							else
							{
								spInterp.Weights[ip, il, ir] =
									Math.Exp( sp.Weights[ip, il, ir] +
									dEta * ( spEM.Weights[ip, il, ir] - sp.Weights[ip, il, ir] ) );
							}
						}
				// Store interpolated counts
				spcInterpolated.Add( spInterp );
			}

			// Run maximization step
			Maximize( spcInterpolated, voc );
		}

		/// <summary>
		/// Gathers expected counts on iNumThreads threads and sums each production's counts per
		/// parent subsymbol into nt, keyed by symbol name. InsideOutside then fills nt2 with one
		/// delta per sibling pair, and every pair whose delta reaches the median is merged; with no
		/// deltas nothing changes.
		/// </summary>
		public void Merge( List<HyperGraph> trainSet, InsideOutside io, int iNumThreads, IVocab voc )
		{
			SplitGrammar oldGrammar = this;

			SplitNTCounter nt = new SplitNTCounter();

			SplitProdCounts spcExpected = new SplitProdCounts(0);
			ThreadedExpectation.RunThreads( oldGrammar, io, trainSet, spcExpected, iNumThreads );

			// Calc nt freqs from expected counts
			foreach ( SplitProd sp in spcExpected.Counts() )
			{
				double[] rdSplitFreqs = new double[sp.ParentD];

				foreach ( SubProd subProd in sp.SubProds )
					rdSplitFreqs[subProd.iParent] += subProd.dVal;

				nt.Add( voc[sp.Prod.ParentLabel], rdSplitFreqs );
			}

			Logger.WriteLine( "Mass after last maximize is {0}", spcExpected.Mass );

			// Run merge step
			SplitNTCounter nt2 = new SplitNTCounter();
			foreach ( HyperGraph hg in trainSet )
				io.CalculateAnnotationDeltas( oldGrammar, hg, nt, nt2 );

			List<double> ldMergeDeltas = new List<double>();
			foreach ( Pair<string, double[]> p in nt2.SplitNTs )
				for ( int i = 0; i < p.Second.Length; i++ )
					ldMergeDeltas.Add( p.Second[i] );
			if ( ldMergeDeltas.Count > 0 )
			{
				// The threshold is the element at Count / 2 after sorting: with five deltas it is
				// the third smallest, so at least three pairs merge.
				ldMergeDeltas.Sort();
				double dThresh = ldMergeDeltas[ldMergeDeltas.Count / 2];
				Logger.WriteLine( "Threshold: {0}", dThresh );
				oldGrammar.Merge( dThresh, nt, nt2, voc );
			}
		}

		/// <summary>
		/// GetSplits throws unless the symbol has exactly two frequencies per delta. Pairs merge in
		/// rising index order, and iMergeCount tells each call how many lower pairs of that symbol
		/// have already collapsed.
		/// </summary>
		void Merge( double dThreshold, SplitNTCounter ntFreqs, SplitNTCounter ntDeltas, IVocab v )
		{
			foreach ( Pair<string, double[]> p in ntDeltas.SplitNTs )
			{
				double[] rdSplitFreqs = ntFreqs.GetSplits( p.First, p.Second.Length * 2, false );
				int iMergeCount = 0;
				for ( int i = 0; i < p.Second.Length; i++ )
					if ( p.Second[i] >= dThreshold )
						Merge( v[p.First], i, rdSplitFreqs, p.Second, iMergeCount++, v );
			}
		}

		/// <summary>
		/// Collapses subsymbols 2*iIndex and 2*iIndex+1 (numbered as before this round) wherever
		/// the symbol is parent, left child or right child. Each earlier merge removed one lower
		/// subsymbol, so iIndex 2 after one merge sits at positions 3 and 4.
		/// </summary>
		void Merge( int iSymID, int iIndex, double[] rdSplitFreqs, double[] rdSplitDeltas, int iNumMerged, IVocab v )
		{
			Logger.WriteLine( " == Merging {0}[{1}] ==", v[iSymID], iIndex );

			int iLeft = iIndex * 2 - iNumMerged;
			int iRight = iLeft + 1;

			// Split weights
			double dSumSplit = rdSplitFreqs[iIndex * 2] + rdSplitFreqs[iIndex * 2 + 1];
			// Frequencies keep the old numbering; frequencies 3 and 1 give ratios log 0.75 and log
			// 0.25.
			double dLogSumSplit = Math.Log( dSumSplit );
			double dLeftRatio = Math.Log( rdSplitFreqs[iIndex * 2] ) - dLogSumSplit;
			double dRightRatio = Math.Log( rdSplitFreqs[iIndex * 2 + 1] ) - dLogSumSplit;

			for ( int prodID = 0; prodID < m_productions.Count; prodID++ )
			{
				SplitProd sp = m_productions[prodID];
				
				// As parent, the two rows are mixed by frequency share, since weights are
				// conditioned on the parent; subsymbols above iRight move down one, and iRight's
				// cells only feed iLeft's.
				if ( sp.Prod.ParentLabel == iSymID )
				{
					SplitProd spNew = new SplitProd( sp.Prod, sp.ParentD - 1, sp.LeftD, sp.RightD );
					foreach ( SubProd sb in sp.SubProds )
					{
						int iParentNew = sb.iParent;
						if ( sb.iParent > iRight )
							iParentNew = sb.iParent - 1;

						try
						{
							if ( sb.iParent < iLeft || sb.iParent > iRight )
								spNew.Weights[iParentNew, sb.iLeft, sb.iRight] = sp.Weights[sb.iParent, sb.iLeft, sb.iRight];

							else if ( sb.iParent == iLeft ) // Merge weights
								spNew.Weights[sb.iParent, sb.iLeft, sb.iRight] =
									m_logAdd.LogAdd( dLeftRatio + sp.Weights[iLeft, sb.iLeft, sb.iRight],
													 dRightRatio + sp.Weights[iRight, sb.iLeft, sb.iRight] );

							// Else do nothing, we're doing this symbol, but this weight falls into the left spot
						}
						catch ( Exception e )
						{
							// Rethrows with the indices and dimensions involved so an out-of-range
							// cell can be located.
							throw (new Exception( string.Format( "iPar={0}, iLeft={1}, iRight={2}, iParentNew={3}, iParD={4}, iLeftD={5}, iRightD={6}, iS1={7}, iS2={8}",
								sb.iParent,
								sb.iLeft,
								sb.iRight,
								iParentNew,
								sp.ParentD,
								sp.LeftD,
								sp.RightD,
								iLeft,
								iRight ), e ));
						}
					}
					
					sp = spNew;
				}

				// As a child, the two columns are simply log-added; sp is already reduced if the
				// symbol was also the parent.
				if ( sp.Prod.LeftChildLabel == iSymID )
				{
					SplitProd spNew = new SplitProd( sp.Prod, sp.ParentD, sp.LeftD - 1, sp.RightD );
					foreach ( SubProd sb in sp.SubProds )
					{
						int iLeftNew = sb.iLeft;
						if ( sb.iLeft > iRight )
							iLeftNew = sb.iLeft - 1;

						try
						{
							if ( sb.iLeft < iLeft || sb.iLeft > iRight ) // Keep old weights unaffected
								spNew.Weights[sb.iParent, iLeftNew, sb.iRight] = sp.Weights[sb.iParent, sb.iLeft, sb.iRight];

							else if ( sb.iLeft == iLeft ) // Merge weights
								spNew.Weights[sb.iParent, sb.iLeft, sb.iRight] =
									m_logAdd.LogAdd( sp.Weights[sb.iParent, iLeft, sb.iRight],
													 sp.Weights[sb.iParent, iRight, sb.iRight] );

							// Else do nothing, we're doing this symbol, but this weight falls into the left spot
						}
						catch ( Exception e )
						{
							throw (new Exception( string.Format( "iPar={0}, iLeft={1}, iRight={2}, iLeftNew={3}, iParD={4}, iLeftD={5}, iRightD={6}, iS1={7}, iS2={8}",
								sb.iParent,
								sb.iLeft,
								sb.iRight,
								iLeftNew,
								sp.ParentD,
								sp.LeftD,
								sp.RightD,
								iLeft,
								iRight ), e ) );
						}
					}
					sp = spNew;
				}

				// A rule using the symbol in several positions is reduced at each in turn.
				if ( sp.Prod.RightChildLabel == iSymID )
				{
					SplitProd spNew = new SplitProd( sp.Prod, sp.ParentD, sp.LeftD, sp.RightD - 1 );
					foreach ( SubProd sb in sp.SubProds )
					{
						int iRightNew = sb.iRight;
						if ( sb.iRight > iRight )
							iRightNew = sb.iRight - 1;

						try
						{
							if ( sb.iRight < iLeft || sb.iRight > iRight ) // Keep old weights unaffected
								spNew.Weights[sb.iParent, sb.iLeft, iRightNew] = sp.Weights[sb.iParent, sb.iLeft, sb.iRight];
							else if ( sb.iRight == iLeft ) // Merge weights
								spNew.Weights[sb.iParent, sb.iLeft, sb.iRight] =
									m_logAdd.LogAdd( sp.Weights[sb.iParent, sb.iLeft, iLeft],
													 sp.Weights[sb.iParent, sb.iLeft, iRight] );

							// Else do nothing, we're doing this symbol, but this weight falls into the left spot
						}
						catch ( Exception e )
						{
							throw (new Exception( string.Format( "iPar={0}, iLeft={1}, iRight={2}, iRightNew={3}, iParD={4}, iLeftD={5}, iRightD={6}, iS1={7}, iS2={8}",
								sb.iParent,
								sb.iLeft,
								sb.iRight,
								iRightNew,
								sp.ParentD,
								sp.LeftD,
								sp.RightD,
								iLeft,
								iRight ), e ));
						}
					}
					sp = spNew;
				}

				m_productions[prodID] = sp;
			}
		}

		/// <summary>
		/// A new production gets the next list index as its ID, a copy of p carrying that ID, and a
		/// zero-filled SplitProd of the given size. A repeat returns the existing ID and ignores
		/// the dimensions.
		/// </summary>
		public int Add( Production p, int ip, int il, int ir )
		{
			int id;
			bool bAdded = false;
			if ( !m_reverseLookup.TryGetValue( p, out id ) )
			{
				id = m_productions.Count;
				Production pNew = new Production( id, p.ParentLabel, p.LeftChildLabel, p.RightChildLabel, p.Weight, p.IsTerminal );
				m_productions.Add( new SplitProd( pNew, ip, il, ir ));
				m_reverseLookup.Add( p, id );
				bAdded = true;
			}
			if ( id < 0 || id >= m_productions.Count )
				throw( new Exception( "Add returning bad ID " + id.ToString() + " added = " + bAdded.ToString() ) );

			return id;
		}

		public int Add( Production p )
		{
			// Unsplit: one subsymbol in each position.
			return Add( p, 1, 1, 1 );
		}

		/// <summary>
		/// Returns -1 for a production never added.
		/// </summary>
		public int Lookup( Production p )
		{
			int id;
			if ( m_reverseLookup.TryGetValue( p, out id ) )
				return id;

			return -1;
		}

		public Production GetProduction( int iProdId )
		{
			if ( iProdId < 0 || iProdId >= m_productions.Count )
				throw( new Exception( "Bad prodId " + iProdId.ToString() ) );

			return m_productions[iProdId].Prod;
		}

		/// <summary>
		/// Settable once: repeating the same value is accepted, a different one throws.
		/// </summary>
		public int Root
		{
			get
			{
				return m_root;
			}
			set
			{
				if ( m_root == -1 )
					m_root = value;
				else if ( m_root != value )
				{
					throw( new Exception( "Saw more than one possible root during grammar collection" ) );
				}
			}
		}


		public IList<Production> PreterminalProductions( int iChildTerminal, int iLeft, int iRight, IList<int> iToks )
		{
			throw new NotImplementedException();
		}

		public IList<Production> PreterminalProductions( int iChildTerminal )
		{
			throw new NotImplementedException();
		}

		public Production[] UnaryProductions( int iChildLabel, int iLeft, int iRight, IList<int> iToks )
		{
			throw new NotImplementedException();
		}

		public Production[] UnaryProductions( int iChildLabel )
		{
			throw new NotImplementedException();
		}

		public Production[] UnaryProductionsFromParent( int iParentLabel )
		{
			throw new NotImplementedException();
		}

		public Production[] BinaryProductionsFromLeft( int iLeftChildLabel, int iLeft, int iRight, IList<int> iToks )
		{
			throw new NotImplementedException();
		}

		public Production[] BinaryProductionsFromLeft( int iLeftChildLabel )
		{
			throw new NotImplementedException();
		}

		public Production[] BinaryProductionsFromRight( int iRightChildLabel, int iLeft, int iRight, IList<int> iToks )
		{
			throw new NotImplementedException();
		}

		public Production[] BinaryProductionsFromRight( int iRightChildLabel )
		{
			throw new NotImplementedException();
		}


		public Production ConstructFittedProduction( int iLeftChildLabel, int iRightChildLabel )
		{
			throw new NotImplementedException();
		}

		public void CleanUp()
		{
			throw new NotImplementedException();
		}

		public int TopSymbol
		{
			get { return m_root; }
		}

		public int FittedSymbol
		{
			get { throw new NotImplementedException(); }
		}

		public double FittedWeight
		{
			get { throw new NotImplementedException(); }
		}

		public int MaxNonterm
		{
			get { throw new NotImplementedException(); }
		}

		public int MaxProdID
		{
			get { throw new NotImplementedException(); }
		}

		public IVocab Vocab
		{
			get { return m_voc; }
		}

		public bool ForceSingleUnary
		{
			get { throw new NotImplementedException(); }
		}
	}
}
