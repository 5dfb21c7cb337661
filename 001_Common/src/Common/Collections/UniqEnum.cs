using System.Collections.Generic;

namespace Common.Collections
{
  /// <summary>
  /// Drops items equal to the one just before them; on sorted input that leaves each distinct item once.
  /// </summary>
  public static class UniqEnum<T>
  {
    public static IEnumerable<T> E(IEnumerable<T> e)
    {
      T prev = default(T);
      bool fFirst = true;
      foreach (T t in e)
      {
        if (fFirst || !EqualityComparer<T>.Default.Equals(t, prev))
          yield return t;
        prev = t;
        fFirst = false;
      }
    }
  }
}
