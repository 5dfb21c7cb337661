using System.Collections.Generic;

namespace Common.Collections
{
  /// <summary>
  /// Walks two sequences in step, as pairs, until the shorter ends.
  /// </summary>
  public static class PairEnum<A, B>
  {
    public static IEnumerable<Pair<A, B>> E(IEnumerable<A> a, IEnumerable<B> b)
    {
      using (IEnumerator<A> ea = a.GetEnumerator())
      using (IEnumerator<B> eb = b.GetEnumerator())
      {
        while (ea.MoveNext() && eb.MoveNext())
          yield return new Pair<A, B>(ea.Current, eb.Current);
      }
    }
  }

  public static class PairEnum
  {
    public static IEnumerable<Pair<A, B>> E<A, B>(IEnumerable<A> a, IEnumerable<B> b)
    {
      return PairEnum<A, B>.E(a, b);
    }
  }
}
