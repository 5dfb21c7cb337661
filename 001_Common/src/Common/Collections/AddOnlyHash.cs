/*
 * Maps keys to values with a fixed number of hash buckets and separate chaining, where chains are
 * linked by integer indices into one growing chunked array rather than by references. Each bucket
 * in m_rgiIndices holds the index of its chain head, and each ChainElement holds the index of the
 * next element. Index 0 is reserved as the end marker. Entries can be added or overwritten but
 * never removed; Clear resets everything.
 */
using System;
using System.Collections.Generic;

namespace Common.Collections
{
    public class AddOnlyHash<KEY, VALUE>
    {
        public AddOnlyHash(int iTableSize)
        {
            // iTableSize must be positive, because it is the modulus for every bucket computation.
            m_rgiIndices = new int[iTableSize];
            m_iSize = (uint)iTableSize;

            // as position 0 serves as the empty terminal
            // we'll fill it in with a default entry
            m_chains.Add(new ChainElement(default(KEY), default(VALUE)));
        }

        public void Clear()
        {
            System.Array.Clear(m_rgiIndices, 0, (int)m_iSize);
            m_chains.Clear();
            m_chains.Add(new ChainElement(default(KEY), default(VALUE)));
        }

        public VALUE this[KEY key]
        {
            get
            {
                VALUE value;
                if (TryGetValue(key, out value))
                {
                    return value;
                }
                throw new Exception("element not found!");
            }

            set
            {
                // The hash is cast to uint before the modulus so that negative hashes still land
                // in range: a hash of -1 becomes 4294967295, which gives bucket 5 with 10 buckets.
                // A null reference key throws here.
                uint iHashBucket = (uint)key.GetHashCode() % m_iSize;
                int iIndex = m_rgiIndices[iHashBucket];
                while (iIndex != 0)
                {
                    ChainElement prev = m_chains[iIndex];

                    if (prev.key.Equals(key))
                    {
                        // An existing key is overwritten in place and keeps its Next link, so the
                        // chain stays intact.
                        m_chains[iIndex] = new ChainElement(key, value, m_chains[iIndex].Next);
                        return;
                    }
                    iIndex = m_chains[iIndex].Next;
                }

                // scope
                {
                    // A new key is pushed onto the front of its bucket's chain: it links to the
                    // old head, and its own array index becomes the new head.
                    m_chains.Add(new ChainElement(key, value, m_rgiIndices[iHashBucket]));
                    m_rgiIndices[iHashBucket] = m_chains.Count - 1;
                }
            }
        }

        public IEnumerable<KEY> Keys
        {
            get 
            {
                // Starts at 1 to skip the sentinel. Keys come out in insertion order, since
                // entries are only ever appended.
                for (int i = 1; i < m_chains.Count; i++ )
                {
                    yield return m_chains[i].key;
                }
            }
        }

        public bool TryGetValue(KEY key, out VALUE value)
        {
            value = default(VALUE);

            uint iHashBucket = (uint)key.GetHashCode() % m_iSize;
            int iIndex = m_rgiIndices[iHashBucket];
            while (iIndex != 0)
            {
                ChainElement chainElement = m_chains[iIndex];
                if (chainElement.key.Equals(key)) {
                    value = m_chains[iIndex].value;
                    return true;
                }
                iIndex = m_chains[iIndex].Next;
            }
            return false;
        }

        protected struct ChainElement
        {
            public KEY key;
            public VALUE value;
            public Int32 Next;

            public ChainElement(KEY k, VALUE v)
            {
                key = k;
                value = v;
                Next = 0;
            }

            public ChainElement(KEY k, VALUE v, Int32 iNext)
            {
                key = k;
                value = v;
                Next = iNext;
            }
        }

        protected int[] m_rgiIndices;
        protected uint m_iSize;
        protected ChunkedArray<ChainElement> m_chains = new ChunkedArray<ChainElement>(1048576);
    }
}
