using System;
using System.Collections.Generic;
using System.Threading;

namespace Common.Utils
{
    /// <summary>
    /// Small helpers used all over the library; the ones on sequences and arrays are extension methods.
    /// </summary>
    public static class Statics
    {
        public static void Swap<T>(ref T a, ref T b)
        {
            T t = a;
            a = b;
            b = t;
        }

        public static string Join(this IEnumerable<string> e, string separator)
        {
            return string.Join(separator, e);
        }

        public static IEnumerable<U> Map<T, U>(this IEnumerable<T> e, Func<T, U> f)
        {
            foreach (T t in e)
                yield return f(t);
        }

        /// <summary>Moves every item one place to the left, dropping the first; the last keeps its value.</summary>
        public static void ShiftLeft(this int[] a)
        {
            if (a.Length > 0)
                Array.Copy(a, 1, a, 0, a.Length - 1);
        }

        /// <summary>Adds d to f atomically.</summary>
        public static void ThreadSafeAdd(ref float f, float d)
        {
            float old;
            do
            {
                old = f;
            }
            while (Interlocked.CompareExchange(ref f, old + d, old) != old);
        }

        /// <summary>Keeps the n highest set bits of v (counted from its leading 1) and clears the rest: TopBits(13, 3) == 12.</summary>
        public static int TopBits(int v, int n)
        {
            int shift = 0;
            while ((v >> shift) >= (1 << n))
                shift++;
            return (v >> shift) << shift;
        }
    }
}
