/*
 * Tests three groups of matrix code: the generic Matrix<double> with LUP decomposition, linear
 * solving and least-squares regression; building a Matrix<int> from a TriangularArray; and the
 * column-stored BMatrix with its sparse vectors. M and AssertNear are shared helpers: M lays a
 * flat list of values out row by row, and AssertNear compares two matrices entry by entry. Each
 * test uses small matrices whose answers can be worked out by hand.
 */
using System;
using Common.BRARATIA.Numeric;
using Common.Collections;
using Common.LinearAlgebra;
using Xunit;
using BMatrix = Common.BRARATIA.Numeric.Matrix;

namespace Tests.Foundation
{
    public class LinearAlgebraTests
    {
        /// <summary>
        /// Fills row-major: value index i goes to row i / cols, column i % cols, so in a 3x3 the
        /// sixth value (i = 5) lands at [1, 2]. Entries past v.Length keep their default.
        /// </summary>
        static Matrix<double> M(int rows, int cols, params double[] v)
        {
            Matrix<double> m = new Matrix<double>(rows, cols);
            for (int i = 0; i < v.Length; i++)
                m[i / cols, i % cols] = v[i];
            return m;
        }

        /// <summary>
        /// Walks the dimensions of expected only, comparing each entry to 9 decimal places, so
        /// actual must be at least as large as expected.
        /// </summary>
        static void AssertNear(IMatrix<double> expected, IMatrix<double> actual)
        {
            for (int i = 0; i < expected.Rows; i++)
                for (int j = 0; j < expected.Cols; j++)
                    Assert.Equal(expected[i, j], actual[i, j], 9);
        }

        [Fact]
        public void LupDecompositionSolvesAndRegresses()
        {
            // A needs pivoting: its first column's largest entry is in the last row.
            Matrix<double> A = M(3, 3, 0, 2, 1, 1, 1, 1, 4, 1, 0);
            Matrix<double> L = new Matrix<double>(3, 3), U = new Matrix<double>(3, 3), P = new Matrix<double>(3, 3);
            LUPDecomp.Decomp(A, L, U, P);
            Matrix<double> PA = new Matrix<double>(3, 3), LU = new Matrix<double>(3, 3);
            // P A must equal L U; U[2, 0] being zero checks that U is upper triangular, and L[1,
            // 1] being one checks L's unit diagonal.
            MatrixAlgorithms.Multiply(P, A, PA);
            MatrixAlgorithms.Multiply(L, U, LU);
            AssertNear(PA, LU);
            Assert.Equal(0, U[2, 0]);
            Assert.Equal(1, L[1, 1]);

            // x = (1, 2, 3): b = A x
            Matrix<double> b = M(3, 1, 7, 6, 6);
            Matrix<double> x = new Matrix<double>(3, 1), x2 = new Matrix<double>(3, 1);
            // The first call factors A itself; the second reuses the factors above, so both paths
            // must give the same x.
            LinearSolver.Solve(A, b, x);
            LinearSolver.Solve(L, U, P, b, x2);
            AssertNear(M(3, 1, 1, 2, 3), x);
            AssertNear(x, x2);

            // y = 2 + 3 t, exactly
            Matrix<double> X = M(4, 2, 1, 0, 1, 1, 1, 2, 1, 5);
            Matrix<double> y = M(4, 1, 2, 5, 8, 17);
            Matrix<double> d = new Matrix<double>(2, 1);
            // The first column of X is all ones for the intercept and the second holds t = 0, 1,
            // 2, 5, so y = 2, 5, 8, 17 fits exactly and the correlation coefficient is 1.
            LinearRegression.Solve(X, y, d);
            AssertNear(M(2, 1, 2, 3), d);
            Assert.Equal(1, LinearRegression.CorrelationCoefficient(X, y, d), 9);

            // Assert.Throws requires the exact type, so both the non-square input and the singular
            // one must raise a plain Exception, not a subclass.
            Assert.Throws<Exception>(() => LUPDecomp.DecompInPlace(new Matrix<double>(2, 3), new int[2]));
            Assert.Throws<Exception>(() => LUPDecomp.DecompInPlace(M(2, 2, 1, 1, 1, 1), new int[2]));   // singular
        }

        [Fact]
        public void MatrixFromTriangularArrayPutsSpanStartLenAboveTheDiagonal()
        {
            // Sets t[i, len] = 10 i + len for each span that stays inside the 5 slots, so t[3, 1]
            // = 31 and t[0, 4] = 4.
            TriangularArray<int> t = new TriangularArray<int>(5);
            for (int i = 0; i < 5; i++)
                for (int len = 1; i + len < 5; len++)
                    t[i, len] = 10 * i + len;
            // Span (i, len) lands at m[i, i + len] above the diagonal; the diagonal and everything
            // below it get the fill value -1, as m[2, 2] and m[3, 1] show.
            Matrix<int> m = new Matrix<int>(t, -1);
            Assert.Equal(-1, m[3, 1]);
            Assert.Equal(-1, m[2, 2]);
            Assert.Equal(1, m[0, 1]);
            Assert.Equal(31, m[3, 4]);
            Assert.Equal(4, m[0, 4]);
        }

        [Fact]
        public void BraratiaMatrixOperations()
        {
            // [[2, 1], [1, 3]] stored by columns, dense; and a sparse [[0, 5], [0, 0]]
            BMatrix a = new BMatrix(2, (WritableVector)new double[] { 2, 1, 1, 3 });
            // Only entry 2 of the 4 values is set; in column order that is column 1, row 0, giving
            // [[0, 5], [0, 0]].
            BMatrix s = new BMatrix(2, new WritableVector(4, new[] { 2 }, new[] { 5.0 }));
            Vector v = new WritableVector(2, new[] { 1 }, true);  // (0, 1)

            // a * v picks column 1 of a, (1, 3); a * s = [[0, 10], [0, 5]], stored by columns as
            // 0, 0, 10, 5.
            Assert.True(new WritableVector(2, new[] { 0, 1 }, new[] { 1.0, 3.0 }).AlmostEquals(a * v));
            Assert.True(new BMatrix(2, (WritableVector)new double[] { 0, 0, 10, 5 }).AlmostEquals(a * s));
            Assert.True(a.AlmostEquals(a + s - s));
            Assert.True(new BMatrix(2, (WritableVector)new double[] { 0, 5, 0, 0 }).AlmostEquals(s.Transpose()));
            Assert.Equal(1, s.Count);

            // Inverts a copy so a stays unchanged for the products below; det a = 5, so the
            // inverse is [[3, -1], [-1, 2]] / 5.
            BMatrix inv = new BMatrix(a);
            inv.InvertInPlace();
            BMatrix id = new BMatrix(2, (WritableVector)new double[] { 1, 0, 0, 1 });
            Assert.True(id.AlmostEquals(a * inv));
            Assert.True(id.AlmostEquals(inv * a));
            BMatrix singular = new BMatrix(2, (WritableVector)new double[] { 1, 2, 2, 4 });
            // [[1, 2], [2, 4]] has determinant 0; the failed inversion must leave its entries as
            // they were.
            Assert.Throws<InvalidOperationException>(() => singular.InvertInPlace());
            Assert.Equal(4, singular[1][1]);   // left as it was
            Assert.True((2 * a).AlmostEquals(a + a));
            Assert.True(new BMatrix(2, 2).AlmostEquals(a - a));

            a.RankOneUpdate(v, v);  // adds 1 at (1, 1)
            Assert.Equal(4, a[1][1]);
            // A length-3 vector against a 2-column matrix must raise ArgumentException.
            Assert.Throws<ArgumentException>(() => a * new WritableVector(3));
        }
    }
}
