namespace Common.LinearAlgebra
{
	/// <summary>
	/// A column vector.
	/// </summary>
	public class ColumnVector<T> : IMatrix<T>
	{
		/// <summary>
		/// Every constructor and ToArray copy the data, so the array is never shared with callers.
		/// </summary>
		protected T[] m_rgt;

		/// <summary>
		/// Creates a column vector of the given size, with default initializations.
		/// </summary>
		/// <param name="iSize">The number of rows in the vector.</param>
		public ColumnVector(int iSize)
		{
			m_rgt = new T[iSize];
		}

		/// <summary>
		/// Creates a column vector from the values in an array.
		/// </summary>
		/// <param name="rgt">Contains the column vector.</param>
		public ColumnVector(T[] rgt)
		{
			m_rgt = (T[])rgt.Clone();
		}

		/// <summary>
		/// Construct a column vector from a single-column matrix.
		/// </summary>
		public ColumnVector(IMatrix<T> m)
		{
			if (m.Cols != 1) {
			    throw new System.Exception("Column vector must be intialized with a single-column matrix!");
			}

			// Values are copied, so later changes to m do not show up here.
			m_rgt = new T[m.Rows];
			for (int i = 0 ; i < m.Rows; ++i) {
				m_rgt[i] = m[i,0];
			}
		}

		/// <summary>
		/// Returns the column vector as an array.
		/// </summary>
		public T[] ToArray()
		{
			return (T[])m_rgt.Clone();
		}

		public int Rows {
			get { return m_rgt.Length; }
		}

		public int Cols {
			get { return 1; }
		}

		/// <summary>
		/// Only column 0 is valid; the array itself checks row bounds.
		/// </summary>
		public T this[int i, int j] {
			get {
				if (j != 0) {
					throw new System.Exception("Attempt to access columns other than 0 in column vector!");
				}
				return m_rgt[i];
			}
			set {
				if (j != 0) {
					throw new System.Exception("Attempt to access columns other than 0 in column vector!");
				}
				m_rgt[i] = value;
			}
		}
	}
}
