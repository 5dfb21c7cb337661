/*
 * Loads a Huffman tree saved as pre-order shape bits (1 for an inner node, 0 for a leaf) followed
 * by one label per node in the same order, and decodes symbols by walking it. The tree is
 * flattened into m_structure: an inner node holds the index of its right child, its left child
 * sits right after it, and a leaf holds minus its object index minus one. Encoding and saving are
 * not supported.
 */
using System;
using System.Collections.Generic;
using Common.IO;

namespace Common.Compression
{
    public class CompactHuffmanDecoder<T> : IHuffman<T>
    {
        public CompactHuffmanDecoder(SerializationBuffer sb, Reader<T> reader)
        {
            BitStreamReader bsr = new BitStreamReader(sb);

            m_structure = new List<int>();
            if (BuildStructure(bsr) != 0) // the root at m_structure[0]
                throw new InvalidOperationException("internal error: root should be the 0th entry.");
            m_objects = new List<T>();
            LoadObjects(sb, reader, 0);
        }

        protected int BuildStructure(BitStreamReader bsr)
        {
            int cur = m_structure.Count;
            bool f = bsr.NextBit();
            if (f)
            {
                m_structure.Add(0);// placeholder
                if (BuildStructure(bsr) != cur + 1)
                    throw new InvalidOperationException("internal error: left pointer should be cur + 1");// for left pointer
                int ptr = BuildStructure(bsr);
                m_structure[cur] = ptr;// set the right pointer

                return cur;
            }
            else
            {
                m_structure.Add(-1);// is leaf
                return cur;
            }
        }

        /// <summary>
        /// Labels of inner nodes are read too, to keep the buffer in step, but only leaf labels are
        /// stored.
        /// </summary>
        protected void LoadObjects(SerializationBuffer sb, Reader<T> reader, int node)
        {
            T o = reader(sb);
            if (m_structure[node] != -1)
            {
                LoadObjects(sb, reader, node + 1);
                LoadObjects(sb, reader, m_structure[node]);
            }
            else
            {
                int next = m_objects.Count;
                m_objects.Add(o);
                // Example: shape bits 1,0,0 give [2,-1,-1]; loading turns it into [2,-1,-2] with
                // the two leaf labels at objects 0 and 1, so a 0 bit decodes to the first label.
                m_structure[node] = -next - 1;// points to objects.
            }
        }

        #region IHuffman<T> Members

        /// <summary>
        /// A tree that is a single leaf returns its object without reading any bit.
        /// </summary>
        public T Decode(BitStreamReader bsr)
        {
            int cur = 0;
            while (true)
            {
                int curval = m_structure[cur];
                if (curval < 0) // leaf
                {
                    return m_objects[-curval - 1];
                }
                else
                {
                    bool f = bsr.NextBit();
                    if (f)
                    {
                        cur = m_structure[cur];
                    }
                    else
                    {
                        cur++;
                    }
                }
            }
        }

        public void Encode(BitStreamWriter bsw, T t)
        {
            throw new NotSupportedException();
        }

        public void SaveCodebook(SerializationBuffer sb, Writer<T> writer)
        {
            throw new NotSupportedException();
        }

        #endregion

        protected List<int> m_structure;
        protected List<T> m_objects;
    }
}
