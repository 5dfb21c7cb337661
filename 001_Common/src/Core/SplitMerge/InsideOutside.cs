/*
 * Computes inside and outside scores over a hypergraph whose edges carry split productions, all in
 * log space, and turns them into expected production counts and merge losses. InsideChart fills
 * per-node arrays in edge-list order. OutsideChart walks the same list in reverse and reads the
 * inside chart. ExpectedCounts and CalculateAnnotationDeltas each build both charts and combine
 * them. Each node array is indexed by annotation and starts at negative infinity (log zero). The
 * last node's inside score at annotation 0 is used as the total log mass.
 */
using System;
using Common.Text;
using Common.Numeric;

namespace Common.Parsing.SplitMerge
{
	public class InsideOutside
	{
		//transforms a log into something that exp is 0 for
		private const double LOG_TOL = -100.0;
		private IVocab m_Voc;
		/// <summary>
		/// Log-space addition shared by every method; each chart cell starts at negative infinity,
		/// so the first LogAdd into a cell leaves just the added value.
		/// </summary>
		private LogAddTable m_LogAddTable = new LogAddTable();

		public InsideOutside(IVocab v) { m_Voc = v; }

		/// <summary>
		/// Creates an Inside chart for the given HyperGraph and returns it
		/// </summary>
		/// <param name="g">Grammr to use for split probabilities</param>
		/// <param name="h">HyperGraph</param>
		/// <returns></returns>
		public double[][] InsideChart(SplitGrammar g, HyperGraph h)
		{
			double[][] rdIn = new double[h.Nodes.Count][];
			// Edges are processed in list order, and a child's inside array is read while its
			// parent is built. So every edge rooted at a child must come before any edge that uses
			// that child; otherwise the child array is still null here.
			foreach (HyperGraph.Edge e in h.Edges)
			{
				SplitProd sp = g.GetSplitProd(e.ProdId);
				// The node array is sized by the first edge rooted at this node; later edges with
				// the same root add into it.
				if (rdIn[e.Root] == null)
					rdIn[e.Root] = InitArray(sp.ParentD, double.NegativeInfinity);

				int iNChildren = e.Children.Count;

				double[] rdLeft = rdIn[e.Root];
				double[] rdRight = null;
				double[] rdMiddle = null;
				if (iNChildren >= 1)
					rdMiddle = rdIn[e.Children[0]];
				if (iNChildren >= 2)
					rdRight = rdIn[e.Children[1]];

				//add into chart
				for (int i = 0; i < sp.ParentD; ++i)
				{
					for (int j = 0; j < sp.LeftD; ++j)
					{
						for (int k = 0; k < sp.RightD; ++k)
						{
							double d = sp.Weights[i, j, k];
							if (iNChildren >= 1)
								d += rdMiddle[j];
							if (iNChildren >= 2)
								d += rdRight[k];

							double dCur = rdLeft[i];
							dCur = m_LogAddTable.LogAdd(dCur, d);
							rdLeft[i] = dCur;
						}
					}
				}
			}
			return rdIn;
		}

		/// <summary>
		/// Creates an Outside chart for the given HyperGraph and returns it
		/// </summary>
		/// <param name="g">Grammr to use for split probabilities</param>
		/// <param name="h">HyperGraph</param>
		/// <returns></returns>
		public double[][] OutsideChart(SplitGrammar g, HyperGraph h, double[][] rdInChart)
		{
			double[][] rdOut = new double[h.Nodes.Count][];
			// Reverses the shared edge list in place so the pass runs from the top down; it is
			// reversed again before returning, so callers see the original order.
			h.Edges.Reverse();
			bool bHitTop = true;
			foreach (HyperGraph.Edge e in h.Edges)
			{
				SplitProd sp = g.GetSplitProd(e.ProdId);
				// The first root met after reversal is the top and gets log one (0.0). Any later
				// root that has not yet been reached as a child of an earlier edge would be a
				// second top, so the method throws.
				if (rdOut[e.Root] == null)
				{
					rdOut[e.Root] = InitArray(sp.ParentD, 0.0);
					if (!bHitTop) throw new Exception("Outside initilizing more than one out=1 node " + e.Root);
					bHitTop = false;
				}
				if (e.Children.Count >= 1 && rdOut[e.Children[0]] == null)
					rdOut[e.Children[0]] = InitArray(sp.LeftD, double.NegativeInfinity);
				if (e.Children.Count >= 2 && rdOut[e.Children[1]] == null)
					rdOut[e.Children[1]] = InitArray(sp.RightD, double.NegativeInfinity);

				// For a binary edge, child 0's outside at j gains parent outside + weight + child
				// 1's inside at k. Child 1's outside at k gains parent outside + weight + child
				// 0's inside at j. rdRightIn and rdRightOut belong to child 0, and rdLeftIn and
				// rdLeftOut to child 1.
				if (e.Children.Count >= 2)
				{
					double[] rdRightIn = rdInChart[e.Children[0]];
					double[] rdLeftIn = rdInChart[e.Children[1]];
					double[] rdParentOut = rdOut[e.Root];
					double[] rdRightOut = rdOut[e.Children[0]];
					double[] rdLeftOut = rdOut[e.Children[1]];

					for (int i = 0; i < sp.ParentD; ++i)
					{
						double dParentOut = rdParentOut[i];
						for (int j = 0; j < sp.LeftD; ++j)
						{
							double dRightIn = rdRightIn[j];
							for (int k = 0; k < sp.RightD; ++k)
							{
								double dLeftIn = rdLeftIn[k];
								double dVal = dParentOut + sp.Weights[i, j, k];

								double dTmp = dVal + dLeftIn;
								rdRightOut[j] = m_LogAddTable.LogAdd(rdRightOut[j], dTmp);

								dTmp = dVal + dRightIn;
								rdLeftOut[k] = m_LogAddTable.LogAdd(rdLeftOut[k], dTmp);
							}
						}
					}
				}
				else if (e.Children.Count >= 1)
				{
					double[] rdParentOut = rdOut[e.Root];
					double[] rdMidOut = rdOut[e.Children[0]];

					for (int i = 0; i < sp.ParentD; ++i)
					{
						double dParentOut = rdParentOut[i];
						for (int j = 0; j < sp.LeftD; ++j)
						{
							double dVal = sp.Weights[i, j, 0] + dParentOut;

							rdMidOut[j] = m_LogAddTable.LogAdd(rdMidOut[j], dVal);
						}
					}
				}
			}
			h.Edges.Reverse();
			return rdOut;
		}

		/// <summary>
		/// Calculates the expected counts of each split production. Adds these to the counter given in.
		/// </summary>
		/// <param name="g"></param>
		/// <param name="h"></param>
		/// <returns></returns>
		public SplitProdCounts ExpectedCounts(SplitGrammar g, HyperGraph h, SplitProdCounts spc)
		{
			double[][] rdIn = InsideChart(g, h);
			double[][] rdOut = OutsideChart(g, h, rdIn);

			// Taken as the last node's inside score at annotation 0 and added to the counter's
			// mass before the per-edge counts.
			double dTotal = rdIn[rdIn.Length - 1][0];
			spc.IncrementMass(dTotal);

			foreach (HyperGraph.Edge e in h.Edges)
			{
				SplitProd origSp = g.GetSplitProd(e.ProdId);
				// A new SplitProd with the same dimensions receives this edge's posterior counts
				// and is handed to spc.Add; origSp's weights are only read.
				SplitProd newSp = new SplitProd(origSp.Prod, origSp.ParentD, origSp.LeftD, origSp.RightD);

				double dC = e.Children.Count;

				// The log count is weight + outside(root)[i] + inside(child 0)[j] + inside(child
				// 1)[k] - total, where missing children add 0. A parent or left index is skipped
				// once its partial sum minus total is at or below LOG_TOL, and only entries above
				// it are written. Example: weight -1, outside -2, inside -3 and total -4 give -2,
				// stored as exp(-2) ≈ 0.135.
				for (int i = 0; i < origSp.ParentD; ++i)
				{
					double dParentBelow = rdOut[e.Root][i];
					if (dParentBelow - dTotal > LOG_TOL)
					{
						for (int j = 0; j < origSp.LeftD; ++j)
						{
							double dLeftBelow = 0.0;
							if (dC >= 1.0)
								dLeftBelow = rdIn[e.Children[0]][j];

							if (dParentBelow + dLeftBelow - dTotal > LOG_TOL)
							{
								for (int k = 0; k < origSp.RightD; ++k)
								{
									double dLogCount = origSp.Weights[i, j, k] + dParentBelow + dLeftBelow - dTotal;
									if (dC >= 2.0)
										dLogCount += rdIn[e.Children[1]][k];
									double dCount = 0;
									if (dLogCount > LOG_TOL)
									{
										dCount = Math.Exp(dLogCount);
										newSp.Weights[i, j, k] = dCount;
									}
								}
							}
						}
					}
				}

				spc.Add(newSp);
			}

			return spc;
		}

		/// <summary>
		/// For each node with more than one annotation, scores merging each pair (2i, 2i+1) into
		/// one. The other annotations keep their inside·outside terms. The pair is replaced by
		/// frequency-weighted inside times summed outside. The log of that merged mass minus the
		/// total is added into deltas for pair i.
		/// </summary>
		public void CalculateAnnotationDeltas(SplitGrammar g, HyperGraph h, SplitNTCounter freq, SplitNTCounter deltas)
		{
			double[][] rdIn = InsideChart(g, h);
			double[][] rdOut = OutsideChart(g, h, rdIn);

			double dTotal = rdIn[rdIn.Length - 1][0];

			foreach (HyperGraph.Node n in h.Nodes)
			{
				double[] In = rdIn[n.Index];
				double[] Out = rdOut[n.Index];

				int N = In.Length;
				if (N > 1)
				{
					// The symbol name is the label up to its last '['; a label with no '[' makes
					// Substring throw.
					string sLab = n.Label.Substring(0, n.Label.LastIndexOf('['));
					double[] dN = deltas.GetSplits(sLab, N / 2, true);
					double[] dD = freq.GetSplits(sLab, N, false);

					// Deltas
					for (int i = 0; i < N / 2; ++i)
					{
						int iLeft = 2 * i;
						int iRight = iLeft + 1;

						// First term

						double dFirstTerm = double.NegativeInfinity;
						for (int j = 0; j < N; ++j)
						{
							if (j < iLeft || j > iRight)
								dFirstTerm = m_LogAddTable.LogAdd(dFirstTerm, rdIn[n.Index][j] + rdOut[n.Index][j]);
						}

						// Mixing weights come from freq: counts 3 and 1 give log 0.75 and log
						// 0.25.
						double dTmp = dD[iLeft] + dD[iRight];
						double dPLeft = Math.Log(dD[iLeft] / dTmp);
						double dPRight = Math.Log(dD[iRight] / dTmp);

						double dSecondTerm = m_LogAddTable.LogAdd(dPLeft + In[iLeft], dPRight + In[iRight]);
						double dThirdTerm = m_LogAddTable.LogAdd(Out[iLeft], Out[iRight]);

						// The delta is the log of the merged mass minus the log total, so a value
						// near 0 means the merge barely changes the likelihood.
						double dDelta = (m_LogAddTable.LogAdd(dFirstTerm, dSecondTerm + dThirdTerm) - dTotal);
						dN[i] += dDelta;
					}
				}
			}
		}

		private double[] InitArray(int iSize, double dVal)
		{
			double[] rd = new double[iSize];
			for (int i = 0; i < iSize; ++i)
				rd[i] = dVal;
			return rd;
		}
	}
}
