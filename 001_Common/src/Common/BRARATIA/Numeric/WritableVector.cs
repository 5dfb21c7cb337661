using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.BRARATIA.Numeric
{
    /// <summary>
    /// A vector that can be changed in place. Adding a dense vector makes it dense; unless KeepDense is set,
    /// a dense vector that an in-place operation leaves less than a quarter full becomes sparse again.
    /// </summary>
    [Serializable]
    public class WritableVector : Vector
    {
        /// <summary>
        /// Keep the dense form after in-place operations (set for a vector made from a double[]).
        /// </summary>
        public bool KeepDense { get; set; }

        /// <summary>
        /// The zero vector.
        /// </summary>
        public WritableVector(int length)
            : base(length, new int[0], new double[0])
        {
        }

        public WritableVector(Vector v)
            : base(v.length, Copy(v.indices), Copy(v.values))
        {
        }

        /// <summary>
        /// A binary vector: the entries at the given sorted indices are 1.  Without copy, an int[] is used as it is.
        /// </summary>
        public WritableVector(int length, IList<int> indices, bool copy)
            : base(length, ToArray(indices, copy), null)
        {
        }

        public WritableVector(int length, IList<int> indices, IList<double> values)
            : this(length, indices, values, false)
        {
        }

        /// <summary>
        /// A sparse vector of the given sorted indices and their values.  Without copy, arrays are used as they are.
        /// </summary>
        public WritableVector(int length, IList<int> indices, IList<double> values, bool copy)
            : base(length, ToArray(indices, copy), ToArray(values, copy))
        {
        }

        /// <summary>
        /// A dense vector over the given array (not copied).
        /// </summary>
        public static explicit operator WritableVector(double[] values)
        {
            return new WritableVector(values.Length, null, values, false) { KeepDense = true };
        }

        private static T[] Copy<T>(T[] a)
        {
            return a == null ? null : (T[])a.Clone();
        }

        private static T[] ToArray<T>(IList<T> l, bool copy)
        {
            T[] a = l as T[];
            return (a == null || copy) ? (l == null ? null : l.ToArray()) : a;
        }

        /// <summary>
        /// A read-only view sharing this vector's storage.
        /// </summary>
        public Vector AsReadOnly()
        {
            return new Vector(length, indices, values);
        }

        public void Add(Vector v)
        {
            AddMult(v, 1);
        }

        /// <summary>
        /// this += d * v
        /// </summary>
        public void AddMult(Vector v, double d)
        {
            if (v.Length != length)
            {
                throw new ArgumentException("vectors must have the same length");
            }
            if (v.IsDense && !IsDense)
            {
                double[] vals = new double[length];
                ForEach(delegate(int i, double x) { vals[i] = x; });
                indices = null;
                values = vals;
            }
            if (IsDense)
            {
                double[] vals = values;
                v.ForEach(delegate(int i, double x) { vals[i] += d * x; });
                Settle();
                return;
            }
            List<int> ri = new List<int>(Count + v.Count);
            List<double> rv = new List<double>(Count + v.Count);
            int p = 0, q = 0;
            while (p < indices.Length || q < v.indices.Length)
            {
                if (q == v.indices.Length || (p < indices.Length && indices[p] < v.indices[q]))
                {
                    ri.Add(indices[p]);
                    rv.Add(Stored(p++));
                }
                else if (p == indices.Length || v.indices[q] < indices[p])
                {
                    ri.Add(v.indices[q]);
                    rv.Add(d * v.Stored(q++));
                }
                else
                {
                    ri.Add(indices[p]);
                    rv.Add(Stored(p++) + d * v.Stored(q++));
                }
            }
            indices = ri.ToArray();
            values = rv.ToArray();
        }

        public void ScaleBy(double d)
        {
            MakeValued();
            for (int k = 0; k < values.Length; k++)
            {
                values[k] *= d;
            }
            Settle();
        }

        /// <summary>
        /// Multiplies each entry by the entry of v at the same index.
        /// </summary>
        public void ScaleBy(Vector v)
        {
            MakeValued();
            for (int k = 0; k < values.Length; k++)
            {
                values[k] *= v[IsDense ? k : indices[k]];
            }
            Settle();
        }

        /// <summary>
        /// this = d * v
        /// </summary>
        public void ScaleInto(Vector v, double d)
        {
            length = v.length;
            indices = Copy(v.indices);
            values = Copy(v.values);
            ScaleBy(d);
        }

        /// <summary>
        /// Keeps only the non-zero entries, in sparse form.
        /// </summary>
        public void Sparsify()
        {
            if (IsBinary)
            {
                return;
            }
            List<int> ri = new List<int>();
            List<double> rv = new List<double>();
            ForEach(delegate(int i, double x)
            {
                if (x != 0)
                {
                    ri.Add(i);
                    rv.Add(x);
                }
            });
            indices = ri.ToArray();
            values = rv.ToArray();
        }

        private void MakeValued()
        {
            if (IsBinary)
            {
                values = Enumerable.Repeat(1.0, indices.Length).ToArray();
            }
        }

        private void Settle()
        {
            if (IsDense && !KeepDense && values.Count(x => x != 0) < 0.25 * length)
            {
                Sparsify();
            }
        }
    }
}
