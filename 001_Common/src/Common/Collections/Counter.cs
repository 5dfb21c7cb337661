using System.Collections.Generic;

namespace Common.Collections
{
  /// <summary>
  /// Counts occurrences of keys. It is a Dictionary, so callers enumerate, remove and look up as usual.
  /// </summary>
  public class Counter<T> : Dictionary<T, int>
  {
    /// <summary>Adds one to the count of t and returns the new count.</summary>
    public int Increment(T t) { return Increment(t, 1); }

    /// <summary>Adds n to the count of t and returns the new count.</summary>
    public int Increment(T t, int n)
    {
      int c;
      TryGetValue(t, out c);
      c += n;
      this[t] = c;
      return c;
    }

    /// <summary>The count of t, 0 if it was never counted.</summary>
    public int GetCount(T t)
    {
      int c;
      TryGetValue(t, out c);
      return c;
    }

    /// <summary>Raises each count to the other counter's count where that is greater.</summary>
    public void CombineMax(Counter<T> other)
    {
      foreach (KeyValuePair<T, int> kv in other)
      {
        int c;
        if (!TryGetValue(kv.Key, out c) || kv.Value > c)
          this[kv.Key] = kv.Value;
      }
    }
  }

  /// <summary>
  /// Sums fractional (weighted) counts of keys.
  /// </summary>
  public class FractionalCounter<T> : Dictionary<T, float>
  {
    /// <summary>Adds f to the count of t and returns the new count.</summary>
    public float Increment(T t, float f)
    {
      float c;
      TryGetValue(t, out c);
      c += f;
      this[t] = c;
      return c;
    }
  }
}
