using System;
using System.Collections.Generic;
using System.Text;

using Common.Collections;

namespace Common.LinearAlgebra
{
	/// <summary>
	/// A general purpose matrix class.
	/// </summary>
	public class Matrix<T> : IMatrix<T>
	{
		/// <summary>
		/// Storage is row-major: (r,c) is at r*m_iCols+c. In a 3x4 matrix, (2,1) is at index 9.
		/// </summary>
		protected int   m_iRows;
		protected int   m_iCols;
		protected int   m_iMult;
		protected T[] m_rgt;

        public Matrix<T> Copy() 
        {
            Matrix<T> ret = new Matrix<T>(Rows, Cols);
            // Array.Copy copies references, so for reference types the elements are shared.
            Array.Copy(m_rgt, ret.m_rgt, Rows * Cols);
            return ret;
        }

		public Matrix(int iRows, int iCols)
		{
			m_iRows = iRows;
			m_iCols = iCols;

			m_rgt = new T[iRows*iCols];
			// don't need to initialize contents; theoretically managed code deals with that.
		}

		/// <summary>
		/// Builds a square matrix. Cells above the diagonal, i&lt;j, read t[i, j-i]; for example,
		/// (1,3) reads t[1,2]. The diagonal and everything below it get tBelowDiag.
		/// </summary>
		public Matrix(TriangularArray<T> t, T tBelowDiag)
            : this(t.MaxLen, t.MaxLen)
		{
			for (int i = 0; i < t.MaxLen; ++i) {
				for (int j = 0; j < t.MaxLen; ++j) {
                    this[i, j] = (i<j ? t[i, j - i] : tBelowDiag);
				}
			}
		}

		public int Rows {
			get { return m_iRows; }
		}

		public int Cols {
			get { return m_iCols; }
		}

		public T this[int row, int col] {
			get {
				return m_rgt[row*m_iCols+col];
			}
			set {
				m_rgt[row*m_iCols+col] = value;
			}
		}

		/////////////////////////////////////////////////////////////////////
		// Stringification routines.

		/// <summary>
		/// A delegate which can be used to convert values (type T) to a string form.
		/// </summary>
		public delegate string Stringify(T t);

		/// <summary>
		/// Creates a matrix of strings from the values in this matrix,
		/// using ToString to convert values to strings,
		/// and using the provided values as labels for each row and column.
		/// </summary>
		public Matrix<string> LabelMatrix(IEnumerable<string> esRowLabels, IEnumerable<string> esColLabels)
		{
			return LabelMatrix(esRowLabels, esColLabels, ((Stringify) (t => t.ToString()) ));
		}

		/// <summary>
		/// Creates a matrix of strings from the values in this matrix,
		/// using the provided Stringify function to convert values to strings,
		/// and using the provided values as labels for each row and column.
		/// </summary>
		public Matrix<string> LabelMatrix(IEnumerable<string> esRowLabels, IEnumerable<string> esColLabels, Stringify sify)
		{
			// The result has one extra row and one extra column for labels. Label counts are
			// expected to equal Rows and Cols; missing labels leave null cells.
			Matrix<string> mat = new Matrix<string>(Rows +1, Cols +1);
			mat[0,0] = "";
			int i=1, j;
			foreach (string s in esRowLabels) {
				mat[i++, 0] = s;
			}
			j=1;
			foreach (string s in esColLabels) {
				mat[0, j++] = s;
			}
			for (i=0; i < Rows; ++i) {
				for (j=0; j < Cols; ++j) {
					mat[i+1, j+1] = sify(this[i,j]);
				}
			}
			return mat;
		}

		/// <summary>
		/// Returns a string version of the matrix, calling ToString
		/// on each value to convert it to its string equivalent.
		/// </summary>
		public string PrettyPrint()
		{
			return PrettyPrint(true);
		}

		/// <summary>
		/// Returns a string version of the matrix, calling ToString
		/// on each value to convert it to its string equivalent.
		/// </summary>
		public string PrettyPrint(bool bWithBrackets)
		{
			// convert to strings and compute widths.
			Matrix<string> matS = new Matrix<string>(m_iRows, m_iCols);

			// Column widths are created while reading row 0 and widened by later rows. With zero
			// rows the list stays empty and nothing is printed.
			List<int> rgiWidths = new List<int>();

			for (int i=0; i < Rows; ++i) {
				for (int j=0; j < Cols; ++j) {
					string s;
					matS[i,j] = s = this[i,j].ToString();
					if (i==0) {
						rgiWidths.Add(DisplayWidth(s));
					} else {
						rgiWidths[j] = Math.Max(rgiWidths[j],DisplayWidth(s));
					}
				}
			}

			// stringify
			StringBuilder sb = new StringBuilder();
			for (int i=0; i < Rows; ++i) {
				if (bWithBrackets) {
					sb.Append("[");
				}
				for (int j=0; j < Cols; ++j) {
					sb.Append(' ');
					// Each value is right-aligned to the widest entry in its column. With "7" and
					// "123" in one column, "7" prints as "   7".
					for (int k=DisplayWidth(matS[i,j]); k < rgiWidths[j]; ++k) {
						sb.Append(' ');
					}
					sb.Append(matS[i,j]);
				}
				if (bWithBrackets) {
					sb.Append(" ]");
				}
				sb.AppendLine();
			}

			return sb.ToString();
		}

		/// <summary>
		/// Counts wide characters as two columns so that alignment holds on a terminal. Each UTF-16
		/// char is counted on its own.
		/// </summary>
		private int DisplayWidth(string s)
		{
			int result = 0;
			foreach (char ch in s) {
				result += (WideChar(ch) ? 2 : 1);
			}
			return result;
		}

		private bool WideChar(char c)
		{
			if ((c >= 0x1100 && c <= 0x115f) ||
				(c >= 0x2329 && c <= 0x232a) ||
				(c >= 0x2e80 && c <= 0x303e) ||
				(c >= 0x3041 && c <= 0x33ff) ||
				(c >= 0xa000 && c <= 0xa4c6) ||
				(c >= 0xf900 && c <= 0xfad9) ||
				(c >= 0xfe10 && c <= 0xfe19) ||
				(c >= 0xfe30 && c <= 0xfe6b) ||
				(c >= 0xff01 && c <= 0xff60) ||
				(c >= 0xffe0 && c <= 0xffe6) )
			{
				return true;
			}
			return false;
		}
	}
}
