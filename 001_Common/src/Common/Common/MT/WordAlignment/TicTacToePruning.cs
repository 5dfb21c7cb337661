using System;
using Common.LinearAlgebra;
using Common.MT.ITG;
using Common.Utils;


namespace Common.MT.WordAlignment
{
	/// <summary>
	/// Rather than prune by the standard criterion, this method is for "tic-tac-toe" pruning, where we prune with a 
	/// local plus global threshold.
	/// </summary>
	public static class TicTacToePruning
	{
		#region PruneOneWay
		/// <summary>
		/// Convert an ITG parse into a pruned chart of inside probabilities.
		/// </summary>
		public static void PruneOneWay(Matrix<double> T, double dGlobalThreshold, double dSpanTheshold, ItgChart<double> c, bool fSwap)
		{
			// These asserts ensure that we don't break the ranges used for Count, Index, etc.
			// While we are using int's for the CYK algorithm calculations, we probably don't want
			// to have > 32,000 sized alighments, at least not yet.
			int iSourceLen = T.Rows;
			// T's last column holds each source word's unaligned score, so the target length is
			// one less than the column count.
			int iTargetLen = T.Cols - 1;
			if (iSourceLen <= 0 || iTargetLen <= 0)
				throw new Exception("Both source and target must have a positive word count!");
			if (iSourceLen >= Int16.MaxValue || iTargetLen >= Int16.MaxValue)
				throw new Exception("Both source and target must not exceed the maximum value of a short!");
			
			// With fSwap set, T's rows run along the chart's target side and the chart indices are
			// transposed when writing.
			if (iSourceLen != (fSwap ? c.TargetLen : c.SourceLen))
				throw new Exception("Source length doesn't match");
			if (iTargetLen != (fSwap ? c.SourceLen : c.TargetLen))
				throw new Exception("Target length doesn't match");


			// Compute the scaled product of the rows - this value is Z in theory, but may need to be scaled for
			// numerical organization.
			double fTotal = 1;
			// fTotal is the product of every row's full sum, including the unaligned column. It is
			// the total over all alignments where each source word picks one target or none.
			for(int i=0; i<iSourceLen; i++)
			{
				// Compute the row max
				double fMax = T[i, 0];
				double fSum=fMax;
				double f;
				for (int j = 1; j <= iTargetLen; ++j)
				{
					if ((f = T[i, j]) > fMax)
						fMax = f;
					fSum += f;
				}
				fTotal *= fSum;
			}


			// Compute the sum formulae
			Matrix<double> F = new Matrix<double>(iSourceLen, iTargetLen + 1);
			Matrix<double> B = new Matrix<double>(iSourceLen, iTargetLen + 1);
			for (int i = 0; i < iSourceLen; ++i)
			{
				F[i, 0] = T[i, iTargetLen];
				B[i, iTargetLen] = 0;

				for (int j = 1; j <= iTargetLen; ++j)
				{
					// F[k, i] + B[k, j+1] is the unaligned score plus all mass outside target
					// window [i, j]. fRow[k] is the unaligned score plus the mass inside it.
					F[i, j] = F[i, j - 1] + T[i, j - 1];
					int l = iTargetLen - j;
					B[i, l] = B[i, l + 1] + T[i, l];
				}
			}

			// Now, run the algorithm.
			Matrix<double> X = new Matrix<double>(iSourceLen + 1, 3);
			X[0,0] = 1;
			X[0,1] = 0;
			X[0,2] = 0;
			double[] fRow = new double[iSourceLen];
			double[] fOut = new double[iSourceLen];
			for (int i = 0; i < iTargetLen; ++i)
			{
				// We fill this line with empty for short alignments
				// its possible we could have rows with length 1, in which case the algorithm would
				// break.
				for (int j = 0; j < iSourceLen; ++j)
				{
					fRow[j] = T[j, iTargetLen];
				}

				for (int j = i; j < iTargetLen; ++j)
				{
					for (int k = 0; k < iSourceLen; ++k)
					{
						double fWordIn = fRow[k] = fRow[k] + T[k, j];
						double fWordOut = fOut[k] = F[k, i] + B[k, j + 1];
						// The three states are: no source word inside the window yet, inside it,
						// and past it. Max keeps the best score per state over rows 0..k.
						X[k + 1, 0] = X[k, 0] * fWordOut;		// neither to left or right
						X[k + 1, 1] = Math.Max(X[k, 0], X[k, 1]) * fWordIn;		// to left only
						X[k + 1, 2] = Math.Max(X[k, 1], X[k, 2]) * fWordOut;		// to right only
					}

					// The max value in the row is the 'run sum'
					double fRunsum = Math.Max(X[iSourceLen, 1], X[iSourceLen, 2]);

					// If we skip this window, skip to the next.
					if (fRunsum < fTotal * dGlobalThreshold) 
						continue;

					// otherwise, we start the 'span' algorithm
					double fCutLimit = Math.Max(fRunsum * dSpanTheshold, fTotal * dGlobalThreshold);

					// Base case -- the entire window passes
					double fRightCut = 1;
					for (int k = iSourceLen - 1; k >= 0; --k)
					{
						// if there's a place to cut the left, stop here
						if (fRightCut * X[k + 1, 1] < fCutLimit && fRightCut * X[k + 1, 2] < fCutLimit)
							break;

						// Otherwise, an inner loop
						double fLeftCut = fRightCut;
						for (int l = k; l >= 0; --l)
						{
							if (fLeftCut * X[l + 1, 1] < fCutLimit) // if a cut on the left wouldn't clear it, stop
								break;

							fLeftCut *= fRow[l];
							if (fLeftCut * X[l, 0] >= fCutLimit)	// if the node could be kept, keep the node
							{
								if (!fSwap)
									c[l, k, i, j, 0] += fLeftCut * X[l, 0] / fTotal;
								else
									c[i, j, l, k, 0] += fLeftCut * X[l, 0] / fTotal;
							}
						}
						fRightCut *= fOut[k];
					}
				}
			}
		}
		#endregion PruneOneWay
	}
}
