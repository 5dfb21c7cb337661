using System.Collections.Generic;
using System.Linq;
using Common.Utils;

namespace Common.Collections
{
    namespace PrefixTrie
    {
        public delegate Atom AtomFunc<K, Atom>(K k, int i);
        public delegate int LengthFunc<K>(K k);
        public delegate bool EmptyFunc<T>(T t);
        // used to allow input strings with spaces or joiners to match entries without those characters (and with matching offset lengths)
        // this comes up alot on normalized words, etc
        public delegate bool Skip<Atom>(Atom t);
        // used to prevent prefix matches shorter than the key (e.g. punctuation between strings that otherwise might look like a good prefix match).
        // this comes up very rarely, since punctuation usually separates dictionary entries
        public delegate bool Break<Atom>(Atom t);
    }

    /// <summary>
    /// Trie over keys split into atoms by GetAtom and GetLength. A node holding emptyValue marks a
    /// pure prefix; any other value marks a stored entry. IsEmptyValue must recognise emptyValue
    /// for Count and matching to be correct.
    /// </summary>
    public class PrefixTrie<K, V, Atom>
    {
        private Node root;
        private readonly V emptyValue;
        int count;

        PrefixTrie.AtomFunc<K, Atom> GetAtom;
        PrefixTrie.LengthFunc<K> GetLength;
        PrefixTrie.Skip<Atom> Skipp;
        PrefixTrie.Break<Atom> Break;
        PrefixTrie.EmptyFunc<V> IsEmptyValue;

        public PrefixTrie(V emptyValue, PrefixTrie.AtomFunc<K, Atom> GetAtom, PrefixTrie.LengthFunc<K> GetLength, PrefixTrie.EmptyFunc<V> IsEmptyValue, PrefixTrie.Skip<Atom> Skip, PrefixTrie.Break<Atom> Break)
        {
            this.emptyValue = emptyValue;
            root = new Node(emptyValue);
            this.GetAtom = GetAtom;
            this.GetLength = GetLength;
            this.IsEmptyValue = IsEmptyValue;
            this.Skipp = Skip;
            this.Break = Break;
        }

        /// <summary>
        /// Without Skip or Break, every atom takes part in matching.
        /// </summary>
        public PrefixTrie(V emptyValue, PrefixTrie.AtomFunc<K, Atom> GetAtom, PrefixTrie.LengthFunc<K> GetLength, PrefixTrie.EmptyFunc<V> IsEmptyValue)
            : this(emptyValue, GetAtom, GetLength, IsEmptyValue, null, null)
        {
        }



        /// <summary>
        /// Creates or walks one node per atom; intermediate nodes get emptyValue and the last gets
        /// value. Count rises only when the last node is new or held an empty value, so re-adding a
        /// key is not counted twice. A zero-length key stores nothing.
        /// </summary>
        public void AddEntry(K key, V value)
        {
            // the last node will invariably contain a value
            Node pn = root;
            int cEntry = GetLength(key);
            for (int i = 0; i < cEntry; i++)
            {
                Atom c = GetAtom(key, i);
                Node pnNewNode = pn.GetChild(c);

                if (pnNewNode == null)
                {
                    if (i == cEntry - 1)
                    {
                        pnNewNode = new Node(value);
                        count++;
                    }
                    else 
                    {
                        pnNewNode = new Node(emptyValue);
                    }
                    pn.AddChild(c, pnNewNode);
                }
                else if (i == cEntry - 1)
                {
                    // overwrite previous value
                    if (IsEmptyValue(pnNewNode.Value))
                    {
                        count++;
                    }
                    pnNewNode.Value = value;
                }
                pn = pnNewNode;
            }
        }

        public int Count
        {
            get
            {
                return count;
            }
        }

        public V FindLongestMatch(K key, int iStart, out int iLength)
        {
            int iSkippedCount;
            return FindLongestMatch(key, iStart, out iLength, out iSkippedCount);
        }

        /// <summary>
        /// Scans from iStart and returns the value of the longest stored entry that prefixes the
        /// rest of key, or emptyValue if none. Skipped atoms are consumed without moving in the
        /// trie.
        /// </summary>
        public V FindLongestMatch(K key, int iStart, out int iLength, out int iSkippedCount) {
            int cKey = GetLength(key);
            int iCurrent = iStart;
            Node n = root;

            V vCurrentBest = emptyValue;
            iLength = 0;
            iSkippedCount = 0;
            for (;iCurrent < cKey; iCurrent++) {
                Atom atom = GetAtom(key, iCurrent);
                if (Skipp != null && Skipp(atom)) {
                    // Counts every skipped atom seen, including those after the last match.
                    iSkippedCount++;
                    continue;
                }
                if (Break != null && Break(atom))
                {
                    // treat some atoms as a hard break, preventing prefix matches
                    // spanning them. this addresses a rare problem with matching
                    // whole dictionary k1,v1,k2,v2 k3,v3,k4,v4  ... lines to input
                    // merged lines k1,v1,lost_k2,lost_v2 k3,v3,k4,v4
                    return vCurrentBest;
                }
                Node nChild = n.GetChild(atom);
                if (nChild == null) {
                    return vCurrentBest;
                }
                // E.g. iStart 0, input "a b" with the space skipped and stored entry "ab": the
                // match ends at index 2, so iLength is 3.
                if (!IsEmptyValue(nChild.Value))
                {
                    vCurrentBest = nChild.Value;
                    // length does not include any match to "emptyValue", so it's important
                    // to include the skipped tokens in the match length in this case
                    iLength = iCurrent - iStart + 1;
                }
                n = nChild;
                continue;
            }
            return vCurrentBest;
        }

        private class Node {
            /// <summary>
            /// AddChild throws on a duplicate atom; AddEntry avoids this by checking GetChild
            /// first.
            /// </summary>
            private SortedList<Atom, Node> m_children = new SortedList<Atom, Node>();

            public Node(V value)
            {
                this.Value = value;
            }

            public V Value { get; set; }

            public bool HasChildren() {
                return m_children.Count > 0;
            }

            public Node GetChild(Atom atom) {
                Node c = null;
                if (m_children.TryGetValue(atom, out c))
                {
                    return c;
                }
                return null;
            }

            public void AddChild(Atom cChar, Node nNode) {
                m_children.Add(cChar, nNode);
            }
        }
    }
}
