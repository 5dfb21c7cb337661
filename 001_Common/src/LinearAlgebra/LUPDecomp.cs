using System;

namespace Common.LinearAlgebra
{
	/// <summary>
	/// A static class for performing LUP decompositions.
	/// </summary>
	public class LUPDecomp
	{
		/// <summary>
		/// Performs an LUP decomposition of the given matrix, writing the
		/// factors into the matrices L, U and P.
		/// </summary>
		/// <param name="A">A square matrix to decompose; it is left unchanged.</param>
		/// <param name="L">Receives the lower triangular factor.</param>
		/// <param name="U">Receives the upper triangular factor.</param>
		/// <param name="P">Receives the permutation matrix.</param>
		public static void Decomp(IMatrix<double> A, IMatrix<double> L, IMatrix<double> U, IMatrix<double> P)
		{
		    // Pi[i] ends up as the index in A of the row placed at row i.
		    int[] Pi = new int[A.Rows];

			for (int i = 0; i < A.Rows; ++i) {
				for (int j = 0; j < A.Cols; ++j) {
					L[i,j] = A[i,j];
				}
			}

			// L is used as scratch space. Afterwards its strict lower part holds L, whose diagonal
			// is 1 and not stored, and its upper part, diagonal included, holds U.
			DecompInPlace(L,Pi);

			for (int i = 0; i < A.Rows; ++i) {
				for (int j = 0; j < A.Cols; ++j) {
					if (i <= j) {
						U[i,j] = L[i,j];
						// Puts back the unit diagonal and clears the upper part that was moved
						// into U.
						L[i,j] = (i==j) ? 1 : 0;
					} else {
						U[i,j] = 0;
					}
					// P[i, Pi[i]] = 1, so P*A = L*U.
					P[i,j] = (j == Pi[i]) ? 1 : 0;
				}
			}
		}

		/// <summary>
		/// Performs an in-place decomposition for the given matrix, returning
		/// the permutation solution in an array.
		/// </summary>
		/// <param name="A">A square matrix to decompose; will be transformed into the factorized matrix.</param>
        /// <param name="Pi">An out parameter for the array -- should be initialized to A.Rows size -- holding the permutation.</param>
		public static void DecompInPlace(IMatrix<double> A, int[] Pi)
		{
			int n = A.Rows;
			if (n != A.Cols) {
				throw new Exception("Cannot perform an LUP decomposition on a non-square matrix!");
			}

			for (int i = 0; i < n; ++i) {
				Pi[i] = i;
			}

			for (int i = 0; i < n; ++i) {
				// pivot the rows...
				double dMax = 0;
				// Partial pivoting: the row with the largest absolute value in column i is chosen.
				// Since the comparison is strict against 0, only an all-zero column below the
				// diagonal is reported as singular.
				int iMax = -1;
				for (int j = i; j < n; ++j) {
					if (Math.Abs(A[j,i]) > dMax) {
						dMax = Math.Abs(A[j,i]);
						iMax = j;
					}
				}

				if (iMax == -1) {
					throw new Exception("Singular matrix!");
				}

				Utils.Statics.Swap<int>(ref Pi[i],ref Pi[iMax]);

				// Whole rows are swapped, including multipliers already stored, so they stay
				// aligned with Pi.
				for (int j = 0; j < n; ++j) {
					double dSwap = A[i,j];
					A[i,j] = A[iMax,j];
					A[iMax,j] = dSwap;
				}

				// perform LU factorization on remainder...
				for (int k = i+1; k < n; ++k) {
					// The multiplier is stored where the eliminated entry was.
					A[k,i] /= A[i,i];
					for (int l = i+1; l < n; ++l) {
						A[k,l] -= A[k,i]*A[i,l];
					}
				}
			}
		}
	}
}
