/*
 * Stores a matrix as an array of column vectors, all of length numRows, together with a running
 * count of stored entries. Density is count divided by NumRows·NumCols, and the private IsDense
 * test (density over 0.5) picks between dense and sparse layouts in ToVector and Transpose. SetCol
 * and Add adjust count whenever they replace or change a column. Matrix products are built column
 * by column from matrix-vector multiplication; when the right factor is much denser, both sides
 * are transposed first. InvertInPlace runs Gauss-Jordan elimination on a copy, treating the stored
 * columns as rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Common.BRARATIA.Text;

namespace Common.BRARATIA.Numeric
{
    /// <summary>
    /// Matrix of double values, stored by columns.  Each column is a vector
    /// that may be kept dense, sparse or binary.
    /// </summary>
    [Serializable]
    public class Matrix
    {
        /// <summary>
        /// cols[c] is column c of the matrix; NumCols is this array's length.
        /// </summary>
        private WritableVector[] cols;
        private int numRows;
        /// <summary>
        /// Sum of the columns' Count values, tracked rather than recomputed; Density divides it by
        /// NumRows·NumCols.
        /// </summary>
        private int count;

        /// <summary>
        /// Zero rows or columns are allowed; each column starts as a zero vector of length numRows,
        /// and count starts at 0.
        /// </summary>
        public Matrix(int numRows, int numCols)
        {
            if (numRows < 0)
            {
                throw new ArgumentOutOfRangeException("numRows", "matrix cannot have negative number of rows");
            }
            if (numCols < 0)
            {
                throw new ArgumentOutOfRangeException("numCols", "matrix cannot have negative number of columns");
            }
            this.numRows = numRows;
            cols = new WritableVector[numCols];
            for (int i = 0; i < cols.Length; i++)
            {
                cols[i] = new WritableVector(numRows);
            }
        }

        /// <summary>
        /// Reshapes a flat vector in column-major order: element k goes to row k % numRows of
        /// column k / numRows. Example: numRows 2 and length 6 give 3 columns, with element 4 at
        /// row 0 of column 2.
        /// </summary>
        public Matrix(int numRows, Vector v)
        {
            if (v == null)
            {
                throw new ArgumentNullException("v");
            }
            if (numRows < 0)
            {
                throw new ArgumentOutOfRangeException("numRows", "matrix cannot have negative number of rows");
            }
            // numRows must divide the length; with numRows 0 the integer modulo throws
            // DivideByZeroException.
            if (v.Length % numRows != 0)
            {
                throw new ArgumentException("Cannot construct matrix: numRows does not divide vector's length");
            }
            this.numRows = numRows;
            cols = new WritableVector[v.Length / numRows];
            count = v.Count;
            if (v.IsDense)
            {
                // create vectors for each column, copying data over
                for (int c = 0; c < cols.Length; c++)
                {
                    double[] vals = new double[numRows];
                    // Copies the c-th run of numRows values out of the vector's dense storage.
                    System.Array.Copy(v.values, c * numRows, vals, 0, numRows);
                    cols[c] = (WritableVector)vals;
                    // in converting the vector to a matrix, we shouldn't have
                    // to keep around the data as dense.
                    cols[c].KeepDense = false;
                }
            }
            else if (v.IsBinary)
            {
                // Initial list capacity: twice the average number of entries per column, plus one;
                // the 2L keeps the product in 64 bits.
                int estSize = (int)(2L * count / NumCols) + 1;
                // all 1's; so use a lightweight data structure for the rows/columns
                List<int> indices = new List<int>(estSize);
                int currCol = 0;
                // Requires ForEach to visit indices in ascending order. Each index closes every
                // column before its own, which may leave some empty, and is stored relative to the
                // start of its column.
                v.ForEach(delegate(int index, double val)
                {
                    while (currCol < index / numRows)
                    {
                        cols[currCol++] = new WritableVector(numRows, indices, true);
                        indices.Clear();
                    }
                    indices.Add(index - (currCol * numRows));
                });
                // Flushes the last open column and creates empty columns for any trailing columns
                // with no entries.
                while (currCol < cols.Length)
                {
                    cols[currCol++] = new WritableVector(numRows, indices, true);
                    indices.Clear();
                }
            }
            else
            {
                int estSize = (int)(2L * count / NumCols) + 1;
                List<int> indices = new List<int>(estSize);
                List<double> values = new List<double>(estSize);
                int currCol = 0;
                v.ForEach(delegate(int index, double val)
                {
                    while (currCol < index / numRows)
                    {
                        cols[currCol++] = new WritableVector(numRows, indices, values, true);
                        indices.Clear();
                        values.Clear();
                    }
                    // Stored zeros are dropped from the column and subtracted from count, so count
                    // matches the kept entries.
                    if (val != 0)
                    {
                        values.Add(val);
                        indices.Add(index - (currCol * numRows));
                    }
                    else
                    {
                        count--;
                    }
                });
                while (currCol < cols.Length)
                {
                    cols[currCol++] = new WritableVector(numRows, indices, values, true);
                    indices.Clear();
                    values.Clear();
                }
            }
        }

        /// <summary>
        /// Deep copy column by column; count is rebuilt from the copied columns' Count values.
        /// </summary>
        public Matrix(Matrix other)
        {
            if (other == null)
            {
                throw new ArgumentException("other");
            }
            cols = new WritableVector[other.NumCols];
            for (int i = 0; i < cols.Length; i++)
            {
                cols[i] = new WritableVector(other.cols[i]);
                count += cols[i].Count;
            }
            numRows = other.numRows;
        }

        public int NumRows
        {
            get { return numRows; }
        }

        public int NumCols
        {
            get { return cols.Length; }
        }

        /// <summary>
        /// The getter returns a read-only view of the stored column; the setter wraps the value in
        /// a new WritableVector and validates it through SetCol.
        /// </summary>
        public Vector this[int colNum]
        {
            get
            {
                if (colNum < 0 || colNum >= cols.Length)
                {
                    throw new ArgumentOutOfRangeException("column index out of range");
                }
                return cols[colNum].AsReadOnly();
            }
            set
            {
                SetCol(colNum, new WritableVector(value));
            }
        }

        /// <summary>
        /// Installs a column while keeping count in step, replacing the old column's Count with the
        /// new one's. All checks run before count or cols change, so a rejected column leaves the
        /// matrix as it was.
        /// </summary>
        private void SetCol(int colNum, WritableVector v)
        {
            if (v == null)
            {
                throw new ArgumentNullException("v");
            }
            if (v.Length != numRows)
            {
                throw new ArgumentException("column of matrix must have correct number of rows");
            }
            if (colNum < 0 || colNum >= cols.Length)
            {
                throw new ArgumentOutOfRangeException("column index out of range");
            }
            count = count + v.Count - cols[colNum].Count;
            cols[colNum] = v;
        }

        /// <summary>
        /// Matrix-Vector multiplication, producing a new vector 
        /// with the properly scaled values.
        /// </summary>
        public static WritableVector operator *(Matrix m, Vector v)
        {
            // Computes the sum of v_j times column j over v's stored entries, choosing a loop by
            // v's storage kind.
            if (m == null)
            {
                throw new ArgumentNullException("m");
            }
            if (v == null)
            {
                throw new ArgumentNullException("v");
            }
            if (m.NumCols != v.Length)
            {
                throw new ArgumentException("Dimensions of Matrix and Vector incompatible.");
            }
            // No stored entries: the result is a zero vector of length NumRows.
            if (v.Count == 0)
            {
                return new WritableVector(m.NumRows);
            }
            // One stored entry: the result is that column copied, or scaled when the value is not
            // 1. A null indices array is read as index 0 and a null values array as value 1.
            if (v.Count == 1)
            {
                // special case (avoid loops).
                int i = v.indices == null ? 0 : v.indices[0];
                double vi = (v.values == null ? 1 : v.values[0]);
                WritableVector r;
                if (vi == 1.0)
                {
                    r = new WritableVector(m[i]);
                }
                else
                {
                    r = new WritableVector(m.NumRows);
                    r.ScaleInto(m[i], vi);
                }
                return r;
            }
            // The accumulator starts as a dense zero vector of length numRows.
            WritableVector result = (WritableVector)new double[m.numRows];
            // Binary vectors add each selected column unscaled; dense vectors scale every column
            // by its value; sparse vectors scale only the listed columns.
            if (v.IsBinary)
            {
                for (int i = 0; i < v.indices.Length; i++)
                {
                    result.Add(m.cols[v.indices[i]]);
                }
            }
            else if (v.IsDense)
            {
                for (int i = 0; i < v.values.Length; i++)
                {
                    result.AddMult(m.cols[i], v.values[i]);
                }
            }
            else
            {
                for (int i = 0; i < v.values.Length; i++)
                {
                    result.AddMult(m.cols[v.indices[i]], v.values[i]);
                }
            }
            // Sparsifies the result when the matrix's entry count times v's fill ratio is under a
            // quarter of v.Length. Example: m.Count 100 and v with 2 entries out of 40 give
            // 100·0.05 = 5 < 10, so the result is sparsified.
            double vDensity = (float)v.Count / v.Length;
            if (m.Count * vDensity < v.Length * 0.25)
            {
                result.Sparsify();
            }
            return result;
        }

        /// <summary>
        /// Computes A [m x n] = A + a b^T where a is [m x 1] and b is [n x1].   
        /// (Updates matrix in place)
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        public void RankOneUpdate(Vector a, Vector b)
        {
            if (a == null)
            {
                throw new ArgumentNullException("a");
            }
            if (b == null)
            {
                throw new ArgumentNullException("b");
            }
            if (a.Length != this.NumRows || b.Length != this.NumCols)
            {
                throw new ArgumentException("Dimensions of Matrices incompatible.");
            }
            // Adds val·a to column j for each stored entry b_j = val; columns with no stored entry
            // in b are left unchanged.
            b.ForEach(delegate(int index, double val)
            {
                cols[index].AddMult(a, val);
            });
        }

        /// <summary>
        /// Computes A [m x n] = A + a a^T where a is the provided vector.  Does not check for
        /// symmetricity.   (Updates matrix in place)
        /// </summary>
        /// <param name="a"></param>
        public void SymmetricRankOneUpdate(Vector a)
        {
            // Passes a as both factors, so column j receives a_j·a.
            RankOneUpdate(a, a);
        }

        public static Matrix operator *(Matrix l, Matrix r)
        {
            if (l == null)
            {
                throw new ArgumentNullException("l");
            }
            if (r == null)
            {
                throw new ArgumentNullException("r");
            }
            if (l.NumCols != r.NumRows)
            {
                throw new ArgumentException("Dimensions of Matrices incompatible.");
            }
            // Uses l·r = (rᵀ·lᵀ)ᵀ. The test compares fill ratios: l at 10% and r at 25% takes the
            // transposed route.
            if (r.Density > 2 * l.Density)
            {
                // compute (r^T * l^T)^T cause r is much more dense
                return (r.Transpose() * l.Transpose()).Transpose();
            }
            Matrix mat = new Matrix(l.numRows, r.NumCols);
            // Column i of the product is l times column i of r, installed through SetCol so count
            // stays correct.
            for (int i = 0; i < r.cols.Length; i++)
            {
                mat.SetCol(i, l * r.cols[i]);
            }
            return mat;
        }

        /// <summary>
        /// Flattens in column-major order, sending row i of column c to c·NumRows + i, which undoes
        /// the Matrix(int, Vector) constructor. The output is dense when density exceeds 0.5;
        /// otherwise it is built from index and value lists in ascending index order.
        /// </summary>
        public WritableVector ToVector()
        {
            if (IsDense)
            {
                double[] vals = new double[NumRows * NumCols];
                for (int c = 0; c < cols.Length; c++)
                {
                    cols[c].ForEach(delegate(int index, double value)
                    {
                        vals[c * numRows + index] = value;
                    });
                }
                WritableVector result = (WritableVector)vals;
                result.KeepDense = false;
                return result;
            }
            else
            {
                List<int> indices = new List<int>(this.Count);
                List<double> values = new List<double>(this.Count);
                for (int c = 0; c < cols.Length; c++)
                {
                    cols[c].ForEach(delegate(int index, double value)
                    {
                        indices.Add(c * numRows + index);
                        values.Add(value);
                    });
                }
                return new WritableVector(this.NumRows * this.NumCols, indices, values);
            }
        }

        public int Count
        {
            get { return count; }
        }

        public double Density
        {
            // With zero rows or columns the denominator is 0, and a zero count gives NaN.
            get { return (double)Count / (NumRows * NumCols); }
        }

        private bool IsDense
        {
            get { return this.Density > 0.5; }
        }

        public bool AlmostEquals(Matrix other)
        {
            // Reference equality shortcut; otherwise the shapes must match, and each pair of
            // columns is compared with the columns' own AlmostEquals.
            if (this == other)
            {
                return true;
            }
            if (this.NumCols != other.NumCols || this.NumRows != other.NumRows)
            {
                return false;
            }
            for (int i = 0; i < this.cols.Length; i++)
            {
                if (!cols[i].AlmostEquals(other.cols[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Add matrix
        /// </summary>
        /// <param name="a"></param>
        public void Add(Matrix a)
        {
            if (a == null)
            {
                throw new ArgumentNullException("a");
            }
            if (a.numRows != this.numRows || a.NumCols != this.NumCols)
            {
                throw new ArgumentException("Matrices to be added must have the same dimensionality.");
            }
            // count is adjusted around each column addition, because the sum may create or remove
            // stored entries.
            for (int i = 0; i < a.cols.Length; i++)
            {
                count -= cols[i].Count;
                cols[i].Add(a[i]);
                count += cols[i].Count;
            }
        }

        /// <summary>
        /// Builds a new matrix from the columns' sums; both operands stay unchanged.
        /// </summary>
        public static Matrix operator +(Matrix a, Matrix b)
        {
            if (a == null)
            {
                throw new ArgumentNullException("a");
            }
            if (b == null)
            {
                throw new ArgumentNullException("b");
            }
            if (a.numRows != b.numRows || a.NumCols != b.NumCols)
            {
                throw new ArgumentException("Matrices to be added must have the same dimensionality.");
            }
            Matrix result = new Matrix(a.numRows, a.NumCols);
            for (int i = 0; i < a.cols.Length; i++)
            {
                result.SetCol(i, a[i] + b[i]);
            }
            return result;
        }

        public static Matrix operator -(Matrix a, Matrix b)
        {
            if (a == null)
            {
                throw new ArgumentNullException("a");
            }
            if (b == null)
            {
                throw new ArgumentNullException("b");
            }
            if (a.numRows != b.numRows || a.NumCols != b.NumCols)
            {
                throw new ArgumentException("Matrices to be added must have the same dimensionality.");
            }
            Matrix result = new Matrix(a.numRows, a.NumCols);
            for (int i = 0; i < a.cols.Length; i++)
            {
                result.SetCol(i, a[i] - b[i]);
            }
            return result;
        }

        public static Matrix operator *(Matrix a, double d)
        {
            if (a == null)
            {
                throw new ArgumentNullException("a");
            }
            // Scales a deep copy, so a stays unchanged.
            Matrix result = new Matrix(a);
            result.ScaleBy(d);
            return result;
        }

        public static Matrix operator *(double d, Matrix a)
        {
            return a * d;
        }

        /// <summary>
        /// Scales every column in place.
        /// </summary>
        public void ScaleBy(double d)
        {
            for (int i = 0; i < cols.Length; i++)
            {
                cols[i].ScaleBy(d);
            }
        }

        /// <summary>
        /// Scales the elements in each column of the matrix by the values in a provided vector.
        /// The matrix is modified in place.
        /// </summary>
        /// <param name="v"></param>
        public void ScaleColsBy(Vector v)
        {
            if (v == null)
            {
                throw new ArgumentNullException("v");
            }
            if (v.length != NumCols)
            {
                throw new ArgumentException("Length of scaling vector must equal the number of columns.");
            }
            // Requires ForEach to visit v's entries in ascending index order. Columns skipped
            // between two stored entries, and those after the last one, are multiplied by 0.
            // Example: 4 columns and v with entries only at 1 and 2 leave columns 0 and 3 as zero.
            int next = 0;
            v.ForEach(delegate(int ind, double val)
            {
                if (ind > next)
                {
                    for (int i = next; i < ind; i++)
                    {
                        cols[i].ScaleBy(0);
                    }
                }
                cols[ind].ScaleBy(val);
                next = ind + 1;
            });
            for (int i = next; i < cols.Length; i++)
            {
                cols[i].ScaleBy(0);
            }
        }

        /// <summary>
        /// Scales the elements of each row of the matrix by the values in a provided vector.
        /// The matrix is modified in place.
        /// </summary>
        /// <param name="v"></param>
        public void ScaleRowsBy(Vector v)
        {
            if (v == null)
            {
                throw new ArgumentNullException("v");
            }
            if (v.length != NumRows)
            {
                throw new ArgumentException("Length of scaling vector must equal the number of rows.");
            }
            // Scales each column elementwise by v, which multiplies row r of the matrix by v[r].
            for (int i = 0; i < cols.Length; i++)
            {
                cols[i].ScaleBy(v);
            }
        }

        /// <summary>
        /// Dense path: fills one array per row and turns each into a dense column of the result.
        /// Sparse path: scatters each nonzero into per-row lists, which end up in ascending column
        /// order because columns are visited in order.
        /// </summary>
        public Matrix Transpose()
        {
            Matrix result = new Matrix(NumCols, numRows);
            if (IsDense)
            {
                double[][] vals = new double[numRows][];
                for (int i = 0; i < vals.Length; i++)
                {
                    vals[i] = new double[NumCols];
                }
                for (int c = 0; c < cols.Length; c++)
                {
                    WritableVector col = cols[c];
                    // Binary columns put 1 at each listed row, dense columns copy every row, and
                    // sparse columns scatter only their listed rows.
                    if (col.IsBinary)
                    {
                        for (int i = 0; i < col.indices.Length; i++)
                        {
                            vals[col.indices[i]][c] = 1;
                        }
                    }
                    else if (col.IsDense)
                    {
                        for (int r = 0; r < vals.Length; r++)
                        {
                            vals[r][c] = col.values[r];
                        }
                    }
                    else
                    {
                        for (int i = 0; i < col.indices.Length; i++)
                        {
                            vals[col.indices[i]][c] = col.values[i];
                        }
                    }
                }
                for (int i = 0; i < vals.Length; i++)
                {
                    WritableVector wr = (WritableVector)vals[i];
                    wr.KeepDense = false;
                    result.SetCol(i, wr);
                }
            }
            else
            {
                // Lists are created only for rows that receive a nonzero value.
                List<int>[] indexLists = new List<int>[numRows];
                List<double>[] valueLists = new List<double>[numRows];
                int estSize = (int)(2L * this.Count / NumCols) + 1;
                for (int c = 0; c < cols.Length; c++)
                {
                    cols[c].ForEach(delegate(int row, double value)
                    {
                        if (value != 0)
                        {
                            if (indexLists[row] == null)
                            {
                                indexLists[row] = new List<int>(estSize);
                                valueLists[row] = new List<double>(estSize);
                            }
                            indexLists[row].Add(c);
                            valueLists[row].Add(value);
                        }
                    });
                }
                for (int i = 0; i < indexLists.Length; i++)
                {
                    // Rows with no nonzero value become empty sparse columns built on the shared
                    // zero-length arrays.
                    if (indexLists[i] == null)
                    {
                        result.SetCol(i, new WritableVector(NumCols, MathUtil.ZeroLengthIntArr, MathUtil.ZeroLengthDoubleArr));
                    }
                    else
                    {
                        result.SetCol(i, new WritableVector(NumCols, indexLists[i], valueLists[i], true));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Replaces this matrix with its inverse. Row-reducing the stored columns as rows inverts
        /// the transpose, and (Aᵀ)⁻¹ = (A⁻¹)ᵀ, so the result read back as columns is A⁻¹. Example:
        /// stored columns (2, 0) and (0, 4) have pivots 2 and 4, and the result is the columns
        /// (0.5, 0) and (0, 0.25).
        /// </summary>
        public void InvertInPlace()
        {
            if (NumRows != NumCols)
            {
                throw new InvalidOperationException("Only square matrix can be inverted.");
            }
            int n = this.NumRows;

            // Using Gauss-Jordan elemination with partial pivoting
            // http://en.wikipedia.org/wiki/Gaussian_elimination
            // http://mathworld.wolfram.com/PartialPivoting.html

            // The stored columns are treated as rows here: all operations
            // below are row operations, applied to a copy of the matrix and,
            // in parallel, to this matrix which starts as the identity.

            Matrix copyThis = new Matrix(this);
            // Shallow copy of the column array. The identity setup replaces the original column
            // objects rather than changing them, so this copy can restore a singular matrix.
            WritableVector[] origCols = (WritableVector[])cols.Clone();
            int origCount = count;

            // holds the single index of a unit vector.
            int[] exampleV = new int[1];

            // tracks the row permutation produced by pivoting.
            int[] refRows = new int[n];

            // Puts a unit vector in every column, making this matrix the identity that accumulates
            // the inverse.
            for (int j = 0; j < n; ++j)
            {
                exampleV[0] = j;
                this.SetCol(j, new WritableVector(n, exampleV, true));
                refRows[j] = j;
            }

            for (int j = 0; j < n; ++j)
            {
                // 1. Idenify the ``pivot'' as the highest absolte value in the Jth column
                //    of the copied matrix
                // 2. Swap rows in the copied matrix and identity matrix so that the 
                //    pivots are stored/moved to the diagonal position (Pij)
                // 3. Scale the pivot row so that the pivot becomes 1.
                // 4. Use linear combinations of rows to clear the remaining entries of the column.

                int pivotRow = j;
                // Pivot search reads entry j of each stored column from j onward and keeps the
                // largest magnitude; on ties the earlier column wins.
                double valAtPivotCR = copyThis.cols[j][j];

                for (int i = j + 1; i < n; ++i)
                {
                    double valAtIR = copyThis.cols[i][j];
                    if (Math.Abs(valAtIR) > Math.Abs(valAtPivotCR))
                    {
                        pivotRow = i;
                        valAtPivotCR = valAtIR;
                    }
                }

                // Applies the same swap to the working copy and the accumulating matrix so the two
                // stay aligned.
                if (pivotRow != j)
                {
                    // swap rows

                    WritableVector tmp = copyThis.cols[j];
                    copyThis.cols[j] = copyThis.cols[pivotRow];
                    copyThis.cols[pivotRow] = tmp;

                    tmp = this.cols[j];
                    this.cols[j] = this.cols[pivotRow];
                    this.cols[pivotRow] = tmp;
                    int tmpPerm = refRows[j];
                    refRows[j] = refRows[pivotRow];
                    refRows[pivotRow] = tmpPerm;
                }

                // Only an exact zero pivot counts as singular; the original columns and count are
                // restored before throwing.
                if (valAtPivotCR == 0)
                {
                    cols = origCols;
                    count = origCount;
                    throw new InvalidOperationException("Matrix is singular and cannot be inverted.");
                }

                // row-reduce by multiplier so that the pivot = 1

                copyThis.cols[j].ScaleBy(1.0 / valAtPivotCR);
                this.cols[j].ScaleBy(1.0 / valAtPivotCR);

                // subtract multiples of the pivot row from all other rows

                for (int i = 0; i < n; ++i)
                {
                    if (i != j)
                    {
                        // Adding −c times the normalised pivot row, whose pivot is now 1, sets
                        // entry j of row i to 0.
                        double scalerDenom = -copyThis.cols[i][j]; // so that negative values in set cancel to 0
                        copyThis.cols[i].AddMult(copyThis.cols[j], scalerDenom);
                        this.cols[i].AddMult(this.cols[j], scalerDenom);
                    }
                }
            }
        }

        /// <summary>
        /// Orders indices by the absolute value of the vector's entry at each index, smallest
        /// first.
        /// </summary>
        private class ValueComparer : IComparer<int>
        {
            private readonly Vector v;

            public ValueComparer(Vector v)
            {
                this.v = v;
            }

            public int Compare(int x, int y)
            {
                return Math.Abs(v[x]).CompareTo(Math.Abs(v[y]));
            }
        }
    }
}
