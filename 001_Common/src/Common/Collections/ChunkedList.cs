using System;
using System.Collections.Generic;

namespace Common.Collections
{
  /// <summary>
  /// A growable list with long indices, kept in fixed-size chunks. SortChunks sorts each chunk on its own
  /// and hands back one sorted stream per chunk, for a k-way merge.
  /// </summary>
  [Serializable]
  public class ChunkedList<T>
  {
    protected List<T[]> m_chunks = new List<T[]>();
    protected int m_iChunkSize;
    protected long m_cItems;

    public ChunkedList(int chunkSize) { m_iChunkSize = chunkSize; }

    public long LongCount { get { return m_cItems; } }

    public int NumChunks { get { return m_chunks.Count; } }

    public void Add(T t)
    {
      if (m_cItems == (long)m_chunks.Count * m_iChunkSize)
        m_chunks.Add(new T[m_iChunkSize]);
      m_chunks[(int)(m_cItems / m_iChunkSize)][m_cItems % m_iChunkSize] = t;
      m_cItems++;
    }

    public T this[long i]
    {
      get { return m_chunks[(int)(i / m_iChunkSize)][i % m_iChunkSize]; }
      set { m_chunks[(int)(i / m_iChunkSize)][i % m_iChunkSize] = value; }
    }

    public void Clear()
    {
      m_chunks.Clear();
      m_cItems = 0;
    }

    /// <summary>Sorts each chunk in place and returns an enumerator over each, in chunk order.</summary>
    public IEnumerator<T>[] SortChunks()
    {
      IEnumerator<T>[] rge = new IEnumerator<T>[m_chunks.Count];
      for (int c = 0; c < m_chunks.Count; c++)
      {
        Array.Sort(m_chunks[c], 0, ChunkLength(c));
        rge[c] = ChunkItems(c).GetEnumerator();
      }
      return rge;
    }

    public IEnumerator<T> GetEnumerator()
    {
      for (long i = 0; i < m_cItems; i++)
        yield return this[i];
    }

    private int ChunkLength(int c)
    {
      return (int)Math.Min(m_iChunkSize, m_cItems - (long)c * m_iChunkSize);
    }

    private IEnumerable<T> ChunkItems(int c)
    {
      T[] chunk = m_chunks[c];
      int len = ChunkLength(c);
      for (int i = 0; i < len; i++)
        yield return chunk[i];
    }
  }
}
