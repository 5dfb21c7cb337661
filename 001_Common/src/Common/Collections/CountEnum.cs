using System.Collections.Generic;

namespace Common.Collections
{
  /// <summary>
  /// Turns a sequence into (item, run length) pairs, one per run of equal neighbours;
  /// on sorted input that is each distinct item with its count.
  /// </summary>
  public static class CountEnum<T>
  {
    public static IEnumerable<Pair<T, int>> E(IEnumerable<T> e)
    {
      T prev = default(T);
      int c = 0;
      foreach (T t in e)
      {
        if (c > 0 && EqualityComparer<T>.Default.Equals(t, prev))
        {
          c++;
          continue;
        }
        if (c > 0)
          yield return new Pair<T, int>(prev, c);
        prev = t;
        c = 1;
      }
      if (c > 0)
        yield return new Pair<T, int>(prev, c);
    }
  }
}
