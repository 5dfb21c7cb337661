/*
 * Tracks the largest value seen so far, together with the backtrace item that goes with it,
 * starting empty.
 */
using System;

namespace Common.Collections
{
    public class Argmax<V, T> where V : IComparable<V>
    {
        public bool Initialized;
        public V Value;
        public T Backtrace;

        public Argmax()
        {
            Initialized = false;
            Value = default(V);
            Backtrace = default(T);
        }

        public Argmax(V v, T t)
        {
            Initialized = true;
            Value = v;
            Backtrace = t;
        }

        public bool Update(Argmax<V, T> a)
        {
            return Update(a.Value, a.Backtrace);
        }

        public virtual bool Update(V v, T t)
        {
            // The first update always wins. After that, only a strictly greater value replaces the
            // stored one, so ties keep the earlier backtrace.
            if (Initialized && v.CompareTo(Value) <= 0)
            {
                return false;
            }
            Initialized = true;
            Value = v;
            Backtrace = t;
            return true;
        }       
    }
}
