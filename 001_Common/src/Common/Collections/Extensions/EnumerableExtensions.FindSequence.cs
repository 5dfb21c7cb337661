using System.Collections.Generic;
using System.Linq;

namespace Common.Collections.Extensions
{
  public static partial class EnumerableExtensions
  {
    /// <summary>
    /// Finds the first index, at or after startIndex, where collection matches sequence.
    /// </summary>
    /// <returns>The index, or -1 if sequence does not occur there.</returns>
    public static int FindSequence<T>(this IEnumerable<T> collection, IEnumerable<T> sequence, int startIndex)
    {
      var array = collection as T[] ?? collection.ToArray();
      var seq = sequence as T[] ?? sequence.ToArray();
      var eq = EqualityComparer<T>.Default;

      for (int i = startIndex; i + seq.Length <= array.Length; i++)
      {
        int j = 0;
        while (j < seq.Length && eq.Equals(array[i + j], seq[j]))
          j++;
        if (j == seq.Length)
          return i;
      }
      return -1;
    }
  }
}
