/*
 * Collects expected counts over a training set on several threads. RunThreads starts iNumThreads
 * threads on one shared ThreadedExpectation and joins them all. Each thread takes the next index
 * from SharedIndex and passes that hypergraph and the shared SplitProdCounts to
 * InsideOutside.ExpectedCounts. SharedIndex hands out 0, 1, 2 and so on under a lock, so each
 * hypergraph goes to exactly one thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Common.Collections;

namespace Common.Parsing.SplitMerge
{
	public class SharedIndex
	{
		int Index;

		public int Increment()
		{
			int iRes;
			lock ( ThisLock )
			{
				iRes = Index++;
			}

			return iRes;
		}

		Object ThisLock = new Object();
	}


	public class ThreadedExpectation
	{
		private SplitGrammar m_grammar;
		private InsideOutside m_io;
		private List<HyperGraph> m_lHyperGraphs;
		private SplitProdCounts m_spc;
		private SharedIndex m_index;


		public ThreadedExpectation( SplitGrammar g, InsideOutside io, 
			List<HyperGraph> lhg, SplitProdCounts spc, SharedIndex si )
		{
			m_grammar = g;
			m_io = io;
			m_lHyperGraphs = lhg;
			m_spc = spc;
			m_index = si;			
		}

		public void CollectExpectations()
		{
			int iIndex;
			// A thread stops at its first index past the end; with zero threads no hypergraph is
			// processed.
			while ( ( iIndex = m_index.Increment() ) < m_lHyperGraphs.Count )
			{
				m_io.ExpectedCounts( m_grammar, m_lHyperGraphs[iIndex], m_spc );
			}
		}

		public static void RunThreads( SplitGrammar g, InsideOutside io,
			List<HyperGraph> trainSet, SplitProdCounts spcTotal, int iNumThreads )
		{
			SharedIndex si = new SharedIndex();
			ThreadedExpectation te = new ThreadedExpectation( g, io, trainSet, spcTotal, si );

			Thread[] rThreads = new Thread[iNumThreads];
			for ( int i = 0; i < iNumThreads; i++ )
			{
				rThreads[i] = new Thread(te.CollectExpectations);
				rThreads[i].Start();
			}
			for ( int i = 0; i < iNumThreads; i++ ) // wait for threads to finish
				rThreads[i].Join();
		}
	}
}
