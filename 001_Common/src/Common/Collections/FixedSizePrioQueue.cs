using System.Collections;
using System.Collections.Generic;

namespace Common.Collections
{
  /// <summary>
  /// Keeps the best (greatest, under the comparer) items enqueued, at most the size given;
  /// a worse item is dropped when it is full. Enumerates best first.
  /// </summary>
  public class FixedSizePrioQueue<T> : IEnumerable<T>
  {
    // sorted increasing: the worst first, the best last
    protected List<T> m_items = new List<T>();
    protected int m_iSize;
    protected IComparer<T> m_comparer;

    public FixedSizePrioQueue(int size) : this(size, Comparer<T>.Default) { }

    public FixedSizePrioQueue(int size, IComparer<T> comparer)
    {
      m_iSize = size;
      m_comparer = comparer;
    }

    public int Count { get { return m_items.Count; } }

    public bool IsEmpty { get { return m_items.Count == 0; } }

    public void Enqueue(T t)
    {
      if (m_items.Count == m_iSize)
      {
        if (m_iSize == 0 || m_comparer.Compare(t, m_items[0]) <= 0)
          return;
        m_items.RemoveAt(0);
      }
      int i = m_items.BinarySearch(t, m_comparer);
      m_items.Insert(i < 0 ? ~i : i, t);
    }

    public T PeekAtBest() { return m_items[m_items.Count - 1]; }

    public T PeekAtWorst() { return m_items[0]; }

    public T PopBest()
    {
      T t = m_items[m_items.Count - 1];
      m_items.RemoveAt(m_items.Count - 1);
      return t;
    }

    public void Clear() { m_items.Clear(); }

    public IEnumerator<T> GetEnumerator()
    {
      for (int i = m_items.Count - 1; i >= 0; i--)
        yield return m_items[i];
    }
    IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
  }
}
