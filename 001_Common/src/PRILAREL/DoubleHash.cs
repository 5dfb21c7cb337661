using System.Collections.Generic;

namespace PRILAREL
{
    /// <summary>
    /// A table keyed by two keys (e.g. a word-translation table, source word then target word).
    /// </summary>
    public class DoubleHash<K1, K2, V>
    {
        protected Dictionary<K1, Dictionary<K2, V>> m_dict = new Dictionary<K1, Dictionary<K2, V>>();

        /// <summary>Adds the value unless the key pair is already present; the first value stays.</summary>
        public void AddExplictCheck(K1 k1, K2 k2, V v)
        {
            Dictionary<K2, V> d;
            if (!m_dict.TryGetValue(k1, out d))
            {
                d = new Dictionary<K2, V>();
                m_dict.Add(k1, d);
            }
            if (!d.ContainsKey(k2))
                d.Add(k2, v);
        }

        /// <summary>The value of the key pair; throws KeyNotFoundException when it is absent.</summary>
        public V this[K1 k1, K2 k2] { get { return m_dict[k1][k2]; } }

        public bool ContainsKey(K1 k1, K2 k2)
        {
            Dictionary<K2, V> d;
            return m_dict.TryGetValue(k1, out d) && d.ContainsKey(k2);
        }

        public void Clear() { m_dict.Clear(); }
    }
}
