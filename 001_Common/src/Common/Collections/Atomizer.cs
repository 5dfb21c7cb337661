using System.Collections.Generic;

namespace Common.Collections
{
    /// <summary>
    /// Atomize assigns unique ids (integers) to unique atoms so that
    /// they can be referenced by id. This is useful when it is difficult
    /// to generate a unique random number for each atom, for example
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class Atomizer<T>
    {
        protected Dictionary<T,int> m_dict;
        protected List<T> m_lt;
        public Atomizer()
        {
            Clear();
        }

        /// <summary>
        /// Reading by atom also interns it. An unseen atom gets the current count as its id, so ids
        /// are dense from 0 in first-seen order. E.g. a, b, a gives 0, 1, 0.
        /// </summary>
        public int this[T t]
        {
            get
            {
                int id;
                if (!m_dict.TryGetValue(t, out id)) {
                    m_dict[t] = id = m_lt.Count;
                    m_lt.Add(t);
                }
                return id;
            }
        }

        /// <summary>
        /// Reverse lookup; an id not yet assigned throws.
        /// </summary>
        public T this[int i]
        {
            get {
                return m_lt[i];
            }
        }

        public void Clear() {
            m_dict = new Dictionary<T,int>();
            m_lt = new List<T>();
        }

        public int Count
        {
            get
            {
                return m_lt.Count;
            }
        }
    }
}
