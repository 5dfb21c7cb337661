using System;
using System.Collections.Generic;

namespace Common.MachineLearning.ConditionalRandomField
{
    public partial class NgramStateSpace<T>
    {
        /// <summary>
        /// The equality half of the array-key comparer: two arrays are equal when they hold equal elements in order.
        /// </summary>
        partial class ArrayComparer<P>
        {
            public bool Equals(P[] x, P[] y)
            {
                if (x == y)
                    return true;
                if (x == null || y == null || x.Length != y.Length)
                    return false;
                for (int i = 0; i < x.Length; i++)
                {
                    if (!EqualityComparer<P>.Default.Equals(x[i], y[i]))
                        return false;
                }
                return true;
            }
        }
    }
}
