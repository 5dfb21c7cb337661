using System;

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
      if (!(obj is Quadruple<T, U, V, W>))
        return false;
      var that = (Quadruple<T, U, V, W>)obj;
      return First.Equals(that.First) && Second.Equals(that.Second) && Third.Equals(that.Third) && Fourth.Equals(that.Fourth);
    }
    public override int GetHashCode()
    {
      return ((First.GetHashCode() * 37 + Second.GetHashCode()) * 37 + Third.GetHashCode()) * 37 + Fourth.GetHashCode();
    }
    public override string ToString()
    {
      return string.Format("({0}, {1}, {2}, {3})", First, Second, Third, Fourth);
    }
  }
}
