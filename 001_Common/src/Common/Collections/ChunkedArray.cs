using System.Collections;
using System.Collections.Generic;

namespace Common.Collections
{
  /// <summary>
  /// A growable array kept in fixed-size chunks, so that it never needs one huge block or a copy on growth.
  /// </summary>
  public class ChunkedArray<T> : IEnumerable<T>
  {
    protected List<T[]> m_chunks = new List<T[]>();
    protected int m_iChunkSize;
    protected int m_iCount;

    public ChunkedArray(int chunkSize) { m_iChunkSize = chunkSize; }

    public int Count { get { return m_iCount; } }

    public void Add(T t)
    {
      if (m_iCount == m_chunks.Count * m_iChunkSize)
        m_chunks.Add(new T[m_iChunkSize]);
      m_chunks[m_iCount / m_iChunkSize][m_iCount % m_iChunkSize] = t;
      m_iCount++;
    }

    public T this[int i]
    {
      get { return m_chunks[i / m_iChunkSize][i % m_iChunkSize]; }
      set { m_chunks[i / m_iChunkSize][i % m_iChunkSize] = value; }
    }

    public void Clear()
    {
      m_chunks.Clear();
      m_iCount = 0;
    }

    public IEnumerator<T> GetEnumerator()
    {
      for (int i = 0; i < m_iCount; i++)
        yield return this[i];
    }
    IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
  }
}
