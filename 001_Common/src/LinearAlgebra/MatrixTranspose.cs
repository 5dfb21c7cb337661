namespace Common.LinearAlgebra
{
	/// <summary>
	/// Represents the transpose of the matrix passed into the constructor.
	/// This class allows one to perform transpose operations without actually instantiating a matrix.
	/// </summary>
	public class MatrixTranspose<T> : IMatrix<T>
	{
		/// <summary>
		/// No copy is made. Writes go through to the wrapped matrix, and changes to it show up
		/// here.
		/// </summary>
		protected IMatrix<T> m_mat;

		public MatrixTranspose(IMatrix<T> m)
		{
			m_mat = m;
		}

		public int Rows {
			get { return m_mat.Cols; }
		}

		public int Cols {
			get { return m_mat.Rows; }
		}

		public T this[int i, int j] {
			get { return m_mat[j,i]; }
			set { m_mat[j,i] = value; }
		}
	}
}
