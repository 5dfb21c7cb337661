/*
 * Declares trie nodes linked through integer label, parent and first-child fields, kept in a list
 * of chunked arrays that starts with one.
 */
using System.Collections.Generic;
using Common.Utils;

namespace Common.Collections
{
    public class ArrayTrie
    {
        private class Node
        {
            public int Label;
            public int Parent;
            public int FirstChild;
        }

        private List<ChunkedArray<Node>> m_lnodes = new List<ChunkedArray<Node>>();

        public ArrayTrie(ListTrie lt)
        {
            m_lnodes.Add(new ChunkedArray<Node>(1));
        }
    }
}
