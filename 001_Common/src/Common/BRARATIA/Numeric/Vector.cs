using System;

namespace Common.BRARATIA.Numeric
{
    /// <summary>
    /// A read-only vector of doubles, kept dense (values only), sparse (sorted indices with their values)
    /// or binary (sorted indices whose values are all 1).
    /// </summary>
    [Serializable]
    public class Vector
    {
        protected internal int length;
        protected internal int[] indices;
        protected internal double[] values;

        protected internal Vector(int length, int[] indices, double[] values)
        {
            this.length = length;
            this.indices = indices;
            this.values = values;
        }

        public int Length
        {
            get { return length; }
        }

        /// <summary>
        /// The number of entries stored (every entry of a dense vector).
        /// </summary>
        public int Count
        {
            get { return indices == null ? values.Length : indices.Length; }
        }

        public bool IsDense
        {
            get { return indices == null; }
        }

        public bool IsBinary
        {
            get { return values == null; }
        }

        public double this[int i]
        {
            get
            {
                if (IsDense)
                {
                    return values[i];
                }
                int k = Array.BinarySearch(indices, i);
                return k < 0 ? 0 : Stored(k);
            }
        }

        /// <summary>
        /// Calls f on each stored entry, in increasing order of index.
        /// </summary>
        public void ForEach(Action<int, double> f)
        {
            if (IsDense)
            {
                for (int i = 0; i < values.Length; i++)
                {
                    f(i, values[i]);
                }
                return;
            }
            for (int k = 0; k < indices.Length; k++)
            {
                f(indices[k], Stored(k));
            }
        }

        /// <summary>
        /// The value of the k-th stored entry.
        /// </summary>
        protected internal double Stored(int k)
        {
            return IsBinary ? 1 : values[k];
        }

        public bool AlmostEquals(Vector other)
        {
            if (other.Length != Length)
            {
                return false;
            }
            bool fEqual = true;
            ForEach(delegate(int i, double v) { fEqual &= MathUtil.AlmostEqual(v, other[i]); });
            other.ForEach(delegate(int i, double v) { fEqual &= MathUtil.AlmostEqual(v, this[i]); });
            return fEqual;
        }

        public static WritableVector operator +(Vector a, Vector b)
        {
            WritableVector r = new WritableVector(a);
            r.Add(b);
            return r;
        }

        public static WritableVector operator -(Vector a, Vector b)
        {
            WritableVector r = new WritableVector(a);
            r.AddMult(b, -1);
            return r;
        }
    }
}
