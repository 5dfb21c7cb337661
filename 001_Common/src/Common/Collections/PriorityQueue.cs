/*
 * Keeps the items in a list laid out as an implicit binary tree: the children of index i sit at
 * 2i+1 and 2i+2, and its parent at (i-1)/2. Enqueue appends at the end and sifts that item up.
 * Dequeue moves the last item to the root and sifts it down. Both take logarithmic time.
 */
using System.Collections.Generic;

namespace Common.Collections
{
  /// <summary>
  /// A binary max-heap: Top and Dequeue give the greatest item under the comparer
  /// (Comparer&lt;T&gt;.Default unless one is given). Callers that want the smallest first pass a reversed comparer.
  /// </summary>
  public class PriorityQueue<T>
  {
    protected List<T> m_heap = new List<T>();
    protected IComparer<T> m_comparer;

    public PriorityQueue() : this(Comparer<T>.Default) { }
    public PriorityQueue(IComparer<T> comparer) { m_comparer = comparer; }

    public int Count { get { return m_heap.Count; } }

    public T Top { get { return m_heap[0]; } }

    public void Add(T t) { Enqueue(t); }

    public void Enqueue(T t)
    {
      int i = m_heap.Count;
      m_heap.Add(t);
      while (i > 0)
      {
        int parent = (i - 1) / 2;
        // A tie stops the climb, so an item equal to its parent stays below it, and equal items
        // come out in no set order.
        if (m_comparer.Compare(m_heap[i], m_heap[parent]) <= 0)
          break;
        Swap(i, parent);
        i = parent;
      }
    }

    public T Dequeue()
    {
      T top = m_heap[0];
      int last = m_heap.Count - 1;
      // With a single item, last is 0: the item overwrites itself and is then removed, so the loop
      // below sees an empty heap and stops at once.
      m_heap[0] = m_heap[last];
      m_heap.RemoveAt(last);
      int i = 0;
      while (true)
      {
        int child = 2 * i + 1;
        if (child >= m_heap.Count)
          break;
        if (child + 1 < m_heap.Count && m_comparer.Compare(m_heap[child + 1], m_heap[child]) > 0)
          child++;
        if (m_comparer.Compare(m_heap[child], m_heap[i]) <= 0)
          break;
        Swap(i, child);
        i = child;
      }
      return top;
    }

    public bool TryDequeue(out T t)
    {
      if (m_heap.Count == 0)
      {
        t = default(T);
        return false;
      }
      t = Dequeue();
      return true;
    }

    public void Clear() { m_heap.Clear(); }

    private void Swap(int i, int j)
    {
      T t = m_heap[i];
      m_heap[i] = m_heap[j];
      m_heap[j] = t;
    }
  }
}
