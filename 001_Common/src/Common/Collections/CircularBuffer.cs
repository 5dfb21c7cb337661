using System;

namespace Common.Collections
{
  /// <summary>
  /// Keeps the last items appended, as many as the capacity given; [0] is the oldest kept, [Count - 1] the newest.
  /// </summary>
  [Serializable]
  public class CircularBuffer<T>
  {
    protected T[] m_rg;
    protected int m_iStart;
    protected int m_iCount;

    public CircularBuffer(int capacity) { m_rg = new T[capacity]; }

    public CircularBuffer(CircularBuffer<T> cb)
    {
      m_rg = (T[])cb.m_rg.Clone();
      m_iStart = cb.m_iStart;
      m_iCount = cb.m_iCount;
    }

    public int Count { get { return m_iCount; } }

    /// <summary>Adds t as the newest item, dropping the oldest when full.</summary>
    public void Append(T t)
    {
      if (m_iCount < m_rg.Length)
      {
        m_rg[(m_iStart + m_iCount) % m_rg.Length] = t;
        m_iCount++;
      }
      else
      {
        m_rg[m_iStart] = t;
        m_iStart = (m_iStart + 1) % m_rg.Length;
      }
    }

    public T this[int i] { get { return m_rg[(m_iStart + i) % m_rg.Length]; } }
  }
}
