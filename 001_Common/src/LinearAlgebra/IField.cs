/*
 * Generic matrix interface with row and column counts and an (i, j) indexer.
 */
namespace Common.LinearAlgebra
{
    public interface IMatrix<T>
    {
        int Rows { get; }

        int Cols { get; }

        T this[int i, int j] { get; set; }
    }
}
