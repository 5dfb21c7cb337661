using System;

namespace Common
{
    /// <summary>
    /// A closed interval [Min, Max] that grows to take in what is added; empty until something is.
    /// </summary>
    [Serializable]
    public class Range<T> where T : IComparable<T>
    {
        public T Min;
        public T Max;
        public bool Empty = true;

        public Range() { }

        public Range(T t) : this(t, t) { }

        public Range(T min, T max)
        {
            Min = min;
            Max = max;
            Empty = false;
        }

        public void Add(T t)
        {
            if (Empty || t.CompareTo(Min) < 0)
                Min = t;
            if (Empty || t.CompareTo(Max) > 0)
                Max = t;
            Empty = false;
        }

        public void AddRange(Range<T> r)
        {
            if (r.Empty)
                return;
            Add(r.Min);
            Add(r.Max);
        }

        public override string ToString()
        {
            return Empty ? "[]" : string.Format("[{0}, {1}]", Min, Max);
        }
    }
}
