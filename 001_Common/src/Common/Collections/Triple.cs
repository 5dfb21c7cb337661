/*
 * Holds three fields of independent types as a mutable value type with field-wise equality and
 * hashing, plus a comparer that orders triples by First alone, ascending by default or descending
 * when constructed with false.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace Common.Collections
{
  [Serializable]
  public struct Triple<T, U, V>
  {
    public T First;
    public U Second;
    public V Third;
    public Triple(T t, U u, V v)
    {
      First = t; Second = u; Third = v;
    }

    public override bool Equals(object obj)
    {
      if (!(obj is Triple<T, U, V>))
        return false;
      var that = (Triple<T, U, V>)obj;
      return EqualityComparer<T>.Default.Equals(First, that.First) && EqualityComparer<U>.Default.Equals(Second, that.Second) && EqualityComparer<V>.Default.Equals(Third, that.Third);
    }
    public override int GetHashCode()
    {
      // For field hashes 1, 2, 3 this gives (1*37+2)*37+3 = 1446, so swapping fields usually
      // changes the hash.
      return (EqualityComparer<T>.Default.GetHashCode(First) * 37 + EqualityComparer<U>.Default.GetHashCode(Second)) * 37 + EqualityComparer<V>.Default.GetHashCode(Third);
    }
    public override string ToString()
    {
      return string.Format("({0}, {1}, {2})", First, Second, Third);
    }
  }
  public class TripleFirstComparer<T, U, V> : IComparer<Triple<T, U, V>>
    where T : IComparable<T>
  {
    protected bool m_fIncreasingOrder = true;
    public TripleFirstComparer() { }
    public TripleFirstComparer(bool fIncreasing) { m_fIncreasingOrder = fIncreasing; }

    public int Compare(Triple<T, U, V> a, Triple<T, U, V> b)
    {
      // Descending order swaps the operands instead of negating the result; Second and Third are
      // ignored, so triples tying on First compare equal.
      if (m_fIncreasingOrder)
        return a.First.CompareTo(b.First);
      else
        return b.First.CompareTo(a.First);
    }
  }
}
