/*
 * A mutable value type holding four fields of independent types, with value equality that compares
 * each field using its type's default equality comparer, a matching hash and a tuple-style string.
 */
using System;
using System.Collections.Generic;

namespace Common.Collections
{
  [Serializable]
  [CLSCompliant(true)]
  public struct Quadruple<T, U, V, W>
  {
    public T First;
    public U Second;
    public V Third;
    public W Fourth;
    public Quadruple(T t, U u, V v, W w)
    {
      First = t; Second = u; Third = v; Fourth = w;
    }

    public override bool Equals(object obj)
    {
      // Null or any object that is not this exact Quadruple instantiation compares unequal.
      if (!(obj is Quadruple<T, U, V, W>))
        return false;
      var that = (Quadruple<T, U, V, W>)obj;
      return EqualityComparer<T>.Default.Equals(First, that.First) && EqualityComparer<U>.Default.Equals(Second, that.Second) && EqualityComparer<V>.Default.Equals(Third, that.Third) && EqualityComparer<W>.Default.Equals(Fourth, that.Fourth);
    }
    public override int GetHashCode()
    {
      // Field order matters in the hash: for field hashes 1, 2, 3, 4 the result is
      // ((1*37+2)*37+3)*37+4 = 53506.
      return ((EqualityComparer<T>.Default.GetHashCode(First) * 37 + EqualityComparer<U>.Default.GetHashCode(Second)) * 37 + EqualityComparer<V>.Default.GetHashCode(Third)) * 37 + EqualityComparer<W>.Default.GetHashCode(Fourth);
    }
    public override string ToString()
    {
      return string.Format("({0}, {1}, {2}, {3})", First, Second, Third, Fourth);
    }
  }
}
