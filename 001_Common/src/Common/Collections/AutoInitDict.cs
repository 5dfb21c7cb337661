/*
 * A dictionary whose indexer getter inserts and returns an initializer's value when the key is
 * missing.
 */
using System.Collections.Generic;

namespace Common.Collections
{
    public class AutoInitDict<K, V> : Dictionary<K, V>
    {
        public delegate V Initializer();

        protected Initializer m_init;

        public AutoInitDict(V vDefault)
        {
            // Every missing key receives this same vDefault; for a reference type, that is one
            // shared instance.
            m_init =
                delegate()
                {
                    return vDefault;
                };
        }

        public AutoInitDict(Initializer init)
        {
            m_init = init;
        }

        /// <summary>
        /// The indexer hides the base one with new, so auto-insertion happens only through an
        /// AutoInitDict-typed reference.
        /// </summary>
        public new V this[K key]
        {
            get
            {
                V ret;
                if (!TryGetValue(key, out ret))
                {
                    Add(key, ret = m_init());
                }
                return ret;
            }
            set
            {
                base[key] = value;
            }
        }
    }
}
