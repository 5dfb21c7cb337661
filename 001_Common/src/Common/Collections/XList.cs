/*
 * A list that reuses its backing storage: Count is a logical size kept apart from the inner List,
 * so Clear and Set only reset that size, and later Adds overwrite old slots instead of growing the
 * list.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace Common.Collections
{
  public class XList<T> : IEnumerable<T>
  {
    protected List<T> m_list = new List<T>();
    protected int m_iSize;
    
    public XList() { }
    public void Resize(int i)
    {
      while (m_list.Count < i) m_list.Add(default(T));
      m_iSize = i;
    }
    public void Set(IEnumerable<T> it)
    {
      m_iSize = 0;
      foreach (T t in it)
      {
        if (m_iSize < m_list.Count)
          m_list[m_iSize] = t;
        else m_list.Add(t);
        ++m_iSize;
      }
    }
    public void Clear()
    {
      m_iSize = 0;
    }
    public void Add(T t)
    {
      if (m_iSize < m_list.Count)
        m_list[m_iSize] = t;
      else m_list.Add(t);
      ++m_iSize;
    }
    public int Count { get { return m_iSize; } }
    /// <summary>
    /// The indexer checks only the backing list, not Count, so it can reach slots past Count that
    /// still hold stale items.
    /// </summary>
    public T this[int i]
    {
      get { return m_list[i]; }
      set { m_list[i] = value; }
    }
    public IEnumerable<T> Items()
    {
      for (int i = 0; i < m_iSize; ++i) yield return m_list[i];
    }
    public IEnumerator<T> GetEnumerator() { return Items().GetEnumerator(); }
    IEnumerator IEnumerable.GetEnumerator() { return Items().GetEnumerator(); }
  }
}
