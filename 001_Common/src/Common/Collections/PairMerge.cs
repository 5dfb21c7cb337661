using System;
using System.Collections.Generic;

namespace Common.Collections
{
  /// <summary>
  /// Merges two sequences sorted by the same comparison: items that compare equal come out as one pair,
  /// an item found on one side only comes out with default(T) (null) on the other.
  /// </summary>
  public static class PairMerge<T>
  {
    public static IEnumerable<Pair<T, T>> Merge(IEnumerable<T> a, IEnumerable<T> b, Comparison<T> cmp)
    {
      using (IEnumerator<T> ea = a.GetEnumerator())
      using (IEnumerator<T> eb = b.GetEnumerator())
      {
        bool fA = ea.MoveNext();
        bool fB = eb.MoveNext();
        while (fA || fB)
        {
          int c = !fA ? 1 : !fB ? -1 : cmp(ea.Current, eb.Current);
          if (c < 0)
          {
            yield return new Pair<T, T>(ea.Current, default(T));
            fA = ea.MoveNext();
          }
          else if (c > 0)
          {
            yield return new Pair<T, T>(default(T), eb.Current);
            fB = eb.MoveNext();
          }
          else
          {
            yield return new Pair<T, T>(ea.Current, eb.Current);
            fA = ea.MoveNext();
            fB = eb.MoveNext();
          }
        }
      }
    }
  }
}
