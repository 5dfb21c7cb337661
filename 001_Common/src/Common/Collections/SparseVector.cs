using System;
using System.Collections.Generic;

using Common.Text;

using Common.Collections;

namespace Common.Parsing.SplitMerge
{
    /// <summary>
    /// Provides a sparse vector with constant-time access and access to a collection
    /// of key-value tuples describing the nonzero elements.
    /// 
    /// Supplies a default.  If sparse vector[i] hasn't been set, this is equal to the default.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class SparseVector<T>
    {
        List<T> m_list;
        T m_default;
        private SparseVector() {}
        public SparseVector(T tdefault)
        {
            m_list = new List<T>();
            m_default = tdefault;
        }

        /// <summary>
        /// Reads past the stored range return the default. A write pads the backing list with the
        /// default up to i, so setting index 1000 allocates 1001 slots.
        /// </summary>
        public T this[int i]
        {
            get
            {
                if (i >= m_list.Count)
                    return m_default;
                else
                    return m_list[i];
            }
            set
            {
                while (i >= m_list.Count)
                {
                    m_list.Add(m_default);
                }
                m_list[i] = value;
            }
        }
        /// <summary>
        /// Entries equal to the default are skipped even if they were set explicitly, so setting a
        /// slot back to the default drops it from this enumeration and from Count.
        /// </summary>
        public IEnumerable<Pair<int, T>> KeyValuePairs
        {
            get
            {
                for (int i = 0; i < m_list.Count; ++i)
                    if (!m_list[i].Equals(m_default))
                        yield return new Pair<int, T>(i, m_list[i]);
            }
        }
        public T Default { get { return m_default; } }

        /// <summary>
        /// Scans every stored slot, so the cost is linear in the highest index ever written.
        /// </summary>
        public int Count { get {
            int iCount = 0;
            for (int i = 0; i < m_list.Count; ++i)
                if (!m_list[i].Equals(m_default))
                    ++iCount;
            return iCount;
        } }
    }    
}
