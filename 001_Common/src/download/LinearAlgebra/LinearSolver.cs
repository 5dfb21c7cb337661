namespace Common.LinearAlgebra
{
	/// <summary>
	/// A static class for performing linear regressions using LUP decomp.
	/// </summary>
	public class LinearSolver
	{
		/// <summary>
		/// Takes a system of equations Ax=b and solves for x.
		/// </summary>
		/// <param name="A">Contains a system of equations.</param>
		/// <param name="b">The equals part of those equations.</param>
		/// <param name="x">An out parameter for the result.</param>
		public static void Solve(IMatrix<double> A, IMatrix<double> b, IMatrix<double> x)
		{
			// A is copied, so the caller's matrix is left unchanged.
			int n = A.Rows;
			Matrix<double> A2 = new Matrix<double>(n,n);
			int[] Pi = new int[n];

			for( int i = 0 ; i < n ; ++i ){
				for( int j = 0 ; j < n ; ++j ){
					A2[i,j] = A[i,j];
				}
			}
			LUPDecomp.DecompInPlace(A2,Pi);
			Solve(A2,Pi,b,x);
		}

		/// <summary>
		/// Solve a system of equations given an LU-transformed coefficient matrix (post LUP decomp).
		/// </summary>
		/// <param name="LU">The result of an LUP decomposition on a coefficient matrix A.</param>
		/// <param name="Pi">The permutations returned by an LUP decomposition on A.</param>
		/// <param name="b">The "equals" part of a system of equations.</param>
		/// <param name="x">An out parameter for the result of the system of equations.</param>
		public static void Solve(IMatrix<double> LU, int[] Pi, IMatrix<double> b, IMatrix<double> x)
		{
			int n  = LU.Rows;
			Matrix<double> y = new Matrix<double>(n,1);

			// Forward substitution for Ly = Pb. L's diagonal is 1, so there is no division, and b
			// is read in pivot order through Pi.
			for (int i = 0; i < n; ++i) {
				double dInit = 0;
				for (int j = 0; j < i; ++j) {
					dInit += LU[i,j]*y[j,0];
				}

				y[i,0] = b[Pi[i],0] - dInit;
			}

			// Back substitution for Ux = y. It runs bottom-up, so x[j] for j>i is already set. x
			// must be n x 1.
			for (int i = n-1; i >= 0; --i) {
				double dInit = 0;
				for (int j = i+1; j < n; ++j) {
					dInit += LU[i,j]*x[j,0];
				}
				x[i,0] = (y[i,0] - dInit) / LU[i,i];
			}
		}

		/// <summary>
		/// Takes the factors from LUPDecomp.Decomp, where P*A = L*U, so this solves L*U*x = P*b.
		/// </summary>
		public static void Solve(IMatrix<double> L, IMatrix<double> U, IMatrix<double> P, IMatrix<double> b, IMatrix<double> x)
		{
			int n = L.Rows;
			// compute PLUx = b by solving y = Ux and PLy = b
			Matrix<double> Pb = new Matrix<double>(n,1);
			MatrixAlgorithms.Multiply(P,b,Pb);

			Matrix<double> y = new Matrix<double>(n,1);
			// first solve PLy = b
			for (int i = 0; i < n; ++i) {
				double dInit = 0;
				for (int j = 0; j < i; ++j) {
					dInit += L[i,j]*y[j,0];
				}
				// L's diagonal is taken as 1 and not divided by, matching what Decomp writes.
				y[i,0] = Pb[i,0] - dInit;
			}

			// no we can solve simple Ux = y
			for (int i = n-1; i >= 0; --i) {
				double dInit = 0;
				for (int j = i+1; j < n; ++j) {
					dInit += U[i,j]*x[j,0];
				}
				x[i,0] = (y[i,0] - dInit) / U[i,i];
			}
		}
	}
}
