/*
 * Copies a slice of an array into a new array; the one-index form takes everything from index to
 * the end.
 */
using System;

namespace Common.Collections.Extensions
{
  public static class ArrayExtensions
  {
    public static T[] Subset<T>(this T[] array, int index) { return Subset<T>(array, index, array.Length - index); }
    public static T[] Subset<T>(this T[] array, int index, int length)
    {
      var subset = new T[length];
      Array.Copy(array, index, subset, 0, length);
      return subset;
    }
  }
}
