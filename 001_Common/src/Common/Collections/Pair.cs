/*
 * Holds two values in one mutable value type. Equality and hash come from each member type's
 * default comparer, so pairs can serve as dictionary keys, as CompositeMachine's state map uses
 * them.
 */
using System;
using System.Collections.Generic;

namespace Common.Collections
{
  [Serializable]
  public struct Pair<T, U>
  {
    public T First;
    public U Second;
    public Pair(T t, U u)
    {
      First = t; Second = u;
    }

    public override bool Equals(object obj)
    {
      if (!(obj is Pair<T, U>))
        return false;
      var that = (Pair<T, U>)obj;
      return EqualityComparer<T>.Default.Equals(First, that.First) && EqualityComparer<U>.Default.Equals(Second, that.Second);
    }
    public override int GetHashCode()
    {
      // Hashes 2 and 5 give 2*37+5 = 79, while 5 and 2 give 187, so swapped members usually hash
      // differently.
      return EqualityComparer<T>.Default.GetHashCode(First) * 37 + EqualityComparer<U>.Default.GetHashCode(Second);
    }
    public override string ToString()
    {
      return string.Format("({0}, {1})", First, Second);
    }
  }
}
