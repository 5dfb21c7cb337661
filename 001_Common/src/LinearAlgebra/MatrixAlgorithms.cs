using System;

namespace Common.LinearAlgebra
{
	/// <summary>
	/// A collection of static methods that perform common linear algebra functions on matrices.
	/// </summary>
	public class MatrixAlgorithms
	{
		/// <summary>
		/// Write the product of matrix m1 and m2 into matrix mProduct.
		/// </summary>
		public static void Multiply(IMatrix<double> m1, IMatrix<double> m2, IMatrix<double> mProduct)
		{
			if (m1.Cols != m2.Rows) {
				throw new Exception("matrices aren't compatible!");
			}
			if (mProduct.Rows != m1.Rows || mProduct.Cols != m2.Cols) {
				throw new Exception("incorrect target dimensions!");
			}

			// mProduct must not be m1, m2 or a view over either, because its entries are written
			// while the inputs are still being read.
			for (int i = 0 ; i < m1.Rows; ++i) {
				for (int j = 0; j < m2.Cols; ++j) {
					double dSum = 0;
					for (int k = 0; k < m1.Cols; ++k) {
						dSum += m1[i,k]*m2[k,j];
					}
					mProduct[i,j] = dSum;
				}
			}
		}

		/// <summary>
		/// Scales the values in matrix m, destructively.
		/// </summary>
		/// <param name="m">The matrix to scale.</param>
		/// <param name="s">The amount by which to scale; each value in the matrix will be multipled by this value.</param>
		public static void Scale(IMatrix<double> m, double s)
		{
			// Works in place; there is no copy.
			for (int i = 0; i < m.Rows; ++i) {
				for (int j = 0; j < m.Cols; ++j) {
					m[i,j] *= s;
				}
			}
		}

		/// <summary>
		/// Computes the dot product of two vectors.
		/// </summary>
		/// <param name="v1">The first vector.</param>
		/// <param name="v2">The second vector.</param>
		/// <returns>The dot product of the two given vectors.</returns>
		public static double Dot(ColumnVector<double> v1, ColumnVector<double> v2)
		{
			// Both vectors must have the same length; a length of zero gives 0.
			if (v1.Rows != v2.Rows) {
				throw new Exception("incompatible vector dimensions for dot product.");
			}

			double dSum = 0;
			for (int i = 0; i < v1.Rows; ++i) {
				dSum += v1[i,0]*v2[i,0];
			}
			return dSum;
		}

		/// <summary>
		/// Computes the L2 norm of the given vector.
		/// </summary>
		/// <param name="v">The vector whose L2 norm is to be computed.</param>
		/// <returns>The L2 norm of the given vector.</returns>
		public static double L2Norm(ColumnVector<double> v)
		{
			// Example: (3,4) gives sqrt(25) = 5.
			return Math.Sqrt(Dot(v,v));
		}
	}
}
