using System;

namespace Common.LinearAlgebra
{
	/// <summary>
	/// A class for performing linear regressions using the normal equation.
	/// </summary>
	public class LinearRegression
	{
		/// <summary>
		/// Performs a least-squares linear regression given a matrix of example variables X and
		/// a matrix of expected outputs y.  The number of rows in the matrices should be the
		/// number of examples in the training set.
		/// </summary>
		/// <param name="X">The examples input to the linear regression.</param>
		/// <param name="y">Contains the expected output values, one for each row in the example matrix.</param>
		/// <param name="d">An out parameter holding the result of the regression.</param>
		public static void Solve(IMatrix<double> X, IMatrix<double> y, IMatrix<double> d)
		{
			// we solve: Ad = b, where A = X'X, b = X'y 
			Matrix<double> A = new Matrix<double>(X.Cols,X.Cols);
			// A view, so X is not copied.
			MatrixTranspose<double> trans = new MatrixTranspose<double>(X);

			// A = X'X is Cols x Cols. If columns of X are linearly dependent it is singular, and
			// the solve may throw.
			MatrixAlgorithms.Multiply(trans,X,A);

			Matrix<double> b = new Matrix<double>(X.Cols,1);
			MatrixAlgorithms.Multiply(trans,y,b);

			// d must already be X.Cols x 1.
			LinearSolver.Solve(A,b,d);
		}

		/// <summary>
		/// Given a set of examples X, a set of outputs matching those examples y, and a set of coefficients d
		/// (presumably resulting from a call to LinearRegression.Solve), this method computes the Pearson
		/// correlation coefficent.
		/// </summary>
		/// <param name="X">The examples input to the linear regression.</param>
		/// <param name="y">Contains the expected output values, one for each row in the example matrix.</param>
		/// <param name="d">The elements of the linear coefficent.</param>
		public static double CorrelationCoefficient(IMatrix<double> X, IMatrix<double> y, IMatrix<double> d)
		{
			// we must determine predicted y - call it x
			Matrix<double> x = new Matrix<double>(X.Rows,1);
			// x holds one predicted value per example row.
			MatrixAlgorithms.Multiply(X,d,x);

			// now compute pearson's correlation coefficient for each
			double dSumXY = 0;
			double dSumX = 0;
			double dSumY = 0;
			double dSumXX = 0;
			double dSumYY = 0;

			for (int i = 0; i < y.Rows; ++i) {
				double dX = x[i,0];
				double dY = y[i,0];

				dSumX += dX;
				dSumY += dY;
				dSumXY += dX*dY;
				dSumXX += dX*dX;
				dSumYY += dY*dY;
			}

			int n = y.Rows;
			// Example: predictions {1,2,3} and outputs {2,4,6} give 3*28-6*12 = 12 on top and
			// sqrt(6)*sqrt(24) = 12 below, so r = 1. Constant predictions or outputs make the
			// denominator zero, so the result is not finite.
			double dRes = (n*dSumXY - dSumX*dSumY) / (Math.Sqrt(n*dSumXX - dSumX*dSumX)*Math.Sqrt(n*dSumYY-dSumY*dSumY));
			return dRes;
		}
	}
}
