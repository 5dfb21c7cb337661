using System;
using System.Collections.Generic;

namespace Common.Collections
{
  /// <summary>
  /// Orders pairs by their First member, increasing unless asked otherwise.
  /// </summary>
  public class FirstPairComparer<T, U> : IComparer<Pair<T, U>>
    where T : IComparable<T>
  {
    protected bool m_fIncreasingOrder = true;
    public FirstPairComparer() { }
    public FirstPairComparer(bool fIncreasing) { m_fIncreasingOrder = fIncreasing; }

    public int Compare(Pair<T, U> a, Pair<T, U> b)
    {
      if (m_fIncreasingOrder)
        return a.First.CompareTo(b.First);
      else
        return b.First.CompareTo(a.First);
    }
  }

  /// <summary>
  /// Orders pairs by their Second member, increasing unless asked otherwise.
  /// </summary>
  public class SecondPairComparer<T, U> : IComparer<Pair<T, U>>
    where U : IComparable<U>
  {
    protected bool m_fIncreasingOrder = true;
    public SecondPairComparer() { }
    public SecondPairComparer(bool fIncreasing) { m_fIncreasingOrder = fIncreasing; }

    public int Compare(Pair<T, U> a, Pair<T, U> b)
    {
      if (m_fIncreasingOrder)
        return a.Second.CompareTo(b.Second);
      else
        return b.Second.CompareTo(a.Second);
    }
  }

  /// <summary>
  /// Orders pairs lexicographically: by First, then by Second.
  /// </summary>
  public class PairCompare<T, U> : IComparer<Pair<T, U>>
    where T : IComparable<T>
    where U : IComparable<U>
  {
    public int Compare(Pair<T, U> a, Pair<T, U> b)
    {
      int c = a.First.CompareTo(b.First);
      if (c != 0)
        return c;
      return a.Second.CompareTo(b.Second);
    }
  }
}
