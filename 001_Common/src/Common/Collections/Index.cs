using System.Collections.Generic;

namespace Common.Collections
{
  /// <summary>
  /// Numbers distinct items 0, 1, 2, ... in the order they are added, both ways; once Frozen it adds nothing.
  /// </summary>
  public class Index<T>
  {
    protected List<T> m_items = new List<T>();
    protected Dictionary<T, int> m_ids = new Dictionary<T, int>();

    public bool Frozen { get; set; }

    public int Count { get { return m_items.Count; } }

    public void Add(T t)
    {
      if (Frozen || m_ids.ContainsKey(t))
        return;
      m_ids.Add(t, m_items.Count);
      m_items.Add(t);
    }

    public bool Contains(T t) { return m_ids.ContainsKey(t); }

    public T this[int i] { get { return m_items[i]; } }

    /// <summary>The number of t, -1 if it is not in the index.</summary>
    public int this[T t]
    {
      get
      {
        int i;
        if (m_ids.TryGetValue(t, out i))
          return i;
        return -1;
      }
    }
  }
}
