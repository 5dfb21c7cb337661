using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Collections.Extensions
{
  public static partial class EnumerableExtensions
  {
    /// <summary>
    /// Splits the specified collection into 
    /// sub-collections, separated by the sequence. 
    /// Note that the output may return empty sub-collections.
    /// 
    /// If no match is found, collection is returned.
    /// </summary>
    /// <typeparam name="T">The type contained by the collections</typeparam>
    /// <param name="collection">Collection to split</param>
    /// <param name="sequence">Sequence acting as a separator</param>
    /// <param name="maxCount">The maximum number of sub-collections to return.  This must be greater than or equal to 1.</param>
    /// <returns>Collections split by separator</returns>
    public static T[][] Split<T>(this IEnumerable<T> collection, IEnumerable<T> sequence, int maxCount)
    {
      if (maxCount < 1) throw new System.ArgumentOutOfRangeException("maxCount", "maxCount must be greater than 0");

      // Arrays are used as they are; other sequences are read once into an array.
      var array = collection as T[] ?? collection.ToArray();
      var separator = sequence as T[] ?? sequence.ToArray();

      var ret = new List<T[]>();

      int startIndex = 0;
      int num;

      // The last slot is kept for the remainder, so at most maxCount - 1 splits happen. Example:
      // "a,b,c" split on "," with maxCount 2 gives "a" and "b,c".
      while (ret.Count < maxCount - 1 && (num = FindSequence(array, separator, startIndex)) >= 0)
      {
        ret.Add(array.Subset(startIndex, num - startIndex));

        // Matching resumes after the separator, so matches never overlap.
        startIndex = num + separator.Length;
      }

      // The remainder is always added: no match returns the whole input as one piece, and a
      // trailing separator gives an empty last piece.
      ret.Add(array.Subset(startIndex));

      return ret.ToArray();
    }
    /// <summary>
    /// Finds the starting index where collection matches sequence.
    /// This can be used as an equivalent of string.IndexOf, except
    /// the object can be something other than a string.
    /// </summary>
    /// <typeparam name="T">The type of collections</typeparam>
    /// <param name="collection">The collection that acts as the boundary</param>
    /// <param name="sequence">The sequence that we are trying to match</param>
    /// <returns>The first index that sequence matches colleciton, or -1 if 
    /// it is not found.</returns>
    public static int FindSequence<T>(this IEnumerable<T> collection, IEnumerable<T> sequence) { return FindSequence(collection, sequence, 0); }

    /// <summary>
    /// Concats second safely, if first isn't null, uses linq concat, if it is null, can't use
    /// linq, because of null exception, returns second.
    /// </summary>
    public static IEnumerable<T> SafeConcat<T>(this IEnumerable<T> first, IEnumerable<T> second)
    {
      if (first == null) return second;
      return first.Concat(second);
    }
  }
}
