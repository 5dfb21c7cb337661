/*
 * Builds a Huffman code over arbitrary objects from weights, or loads one from a buffer, and
 * encodes or decodes single objects against a bit stream. Init merges nodes through a priority
 * queue, then walks the finished tree breadth-first to give each node its code bits and length,
 * while m_dict maps each object to its leaf for encoding. SaveCodebook writes the tree shape as
 * pre-order bits (1 inner, 0 leaf) and then one label per node in pre-order, the layout that the
 * loading constructor and CompactHuffmanDecoder read back.
 */
using System;
using System.Collections.Generic;
using Common.IO;
using Common.Collections;
using Common.Utils;

namespace Common.Compression
{
    public class HuffmanCodebook<T> : IHuffman<T>
    {
        private class Node : IComparable<Node>
        {
            public Node nLeft, nRight;
            public T tObject;
            public double dScore;
            public Bitmask bitmask;
            public int Length;

            #region IComparable<Node> Members

            public int CompareTo(Node other)
            {
                return -Math.Sign(dScore - other.dScore);
            }

            #endregion
        }

        /// <summary>
        /// A codebook loaded here has no dictionary and no code bits on its leaves, so only Decode
        /// works on it.
        /// </summary>
        public HuffmanCodebook(SerializationBuffer sb, Reader<T> reader)
        {
            BitStreamReader bsr = new BitStreamReader(sb);

            m_nRoot = ReadTreeStructure(bsr);
            ReadLabels(sb, m_nRoot, reader);
        }

        public HuffmanCodebook(Counter<T> c)
        {
            List<Pair<T, double>> l = new List<Pair<T, double>>();
            foreach (KeyValuePair<T, int> kvp in c)
            {
                l.Add(new Pair<T, double>(kvp.Key, kvp.Value));
            }
            Init(l);
        }

        public HuffmanCodebook(List<Pair<T, double>> l)
        {
            Init(l);
        }

        /// <summary>
        /// Stack&lt;bool&gt; enumerates from the latest push, so the branch bits are handed to Map
        /// deepest first.
        /// </summary>
        private void PrintTree(Node n, Stack<bool> stack)
        {
            if (n.nLeft == null)
            {
                Console.WriteLine("{0}\t{1}",
                    n.tObject.ToString(),
                    Statics.Join(
                    Statics.Map<bool, string>(
                    stack,
                    delegate(bool b)
                    {
                        return b ? "1" : "0";
                    }),""));
            }
            else
            {
                stack.Push(false);
                PrintTree(n.nLeft, stack);
                stack.Pop();
                stack.Push(true);
                PrintTree(n.nRight, stack);
                stack.Pop();
            }
        }

        private void Init(List<Pair<T, double>> l)
        {
            m_dict = new Dictionary<T, Node>();

            PriorityQueue<Node> q = new PriorityQueue<Node>();
            foreach (Pair<T, double> p in l)
            {
                Node n = new Node();
                n.nLeft = n.nRight = null;
                n.tObject = p.First;
                n.dScore = p.Second;
                n.bitmask = new Bitmask();

                // A repeated object keeps only its last node in m_dict, though every copy still
                // becomes a leaf.
                m_dict[p.First] = n;

                q.Enqueue(n);
            }

            // A single entry leaves the root as a leaf with Length 0, so Encode writes no bits and
            // Decode reads none.
            while (q.Count > 1)
            {
                Node n = new Node();

                n.nLeft = q.Dequeue();
                n.nRight = q.Dequeue();
                n.dScore = n.nLeft.dScore + n.nRight.dScore;

                q.Enqueue(n);
            }

            m_nRoot = q.Dequeue();

            Queue<Node> q2 = new Queue<Node>();

            m_nRoot.Length = 0;
            m_nRoot.bitmask = new Bitmask();

            q2.Enqueue(m_nRoot);

            while (q2.Count > 0)
            {
                Node n = q2.Dequeue();

                if (n.nLeft != null)
                {
                    n.nLeft.bitmask = new Bitmask(n.bitmask);
                    n.nLeft.Length = n.Length + 1;
                    q2.Enqueue(n.nLeft);

                    n.nRight.bitmask = new Bitmask(n.bitmask);
                    // Bit i of a mask is the branch taken at depth i, true meaning right, which is
                    // the direction Decode follows for a 1.
                    n.nRight.bitmask[n.Length] = true;
                    n.nRight.Length = n.Length + 1;
                    q2.Enqueue(n.nRight);
                }
            }
        }

        public void SaveCodebook(SerializationBuffer sb, Writer<T> writer)
        {
            // Disposing the bit writer flushes the padded last byte, so the labels start on a byte
            // boundary where the readers expect them.
            using (BitStreamWriter bsw = new BitStreamWriter(sb))
            {
                WriteTreeStructure(bsw, m_nRoot);
            }

            WriteLabels(sb, m_nRoot, writer);
        }

        private void ReadLabels(SerializationBuffer sb, Node n, Reader<T> reader)
        {
            // Labels arrive in the same pre-order as the shape bits.
            n.tObject = reader(sb);
            if (n.nLeft == null)
                return;

            ReadLabels(sb, n.nLeft, reader);
            ReadLabels(sb, n.nRight, reader);
        }

        private void WriteLabels(SerializationBuffer sb, Node n, Writer<T> writer)
        {
            // Inner nodes are written too, with default(T) as their label, so writer must accept
            // that value.
            writer(sb, n.tObject);

            if (n.nLeft == null)
                return;

            WriteLabels(sb, n.nLeft, writer);
            WriteLabels(sb, n.nRight, writer);
        }

        private Node ReadTreeStructure(BitStreamReader bsr)
        {
            bool f = bsr.NextBit();
            if (!f)
                return new Node();

            Node n = new Node();

            n.nLeft = ReadTreeStructure(bsr);
            n.nRight = ReadTreeStructure(bsr);

            return n;
        }

        private void WriteTreeStructure(BitStreamWriter bsw, Node n)
        {
            if (n.nLeft == null)
            {
                bsw.AddBit(false);
            }
            else
            {
                bsw.AddBit(true);
                WriteTreeStructure(bsw, n.nLeft);
                WriteTreeStructure(bsw, n.nRight);
            }
        }

        #region IHuffman<T> Members

        public void Encode(BitStreamWriter bsw, T t)
        {
            Node n = m_dict[t];

            // Throws from the dictionary lookup if t was not among the weights.
            bsw.AddBitmask(n.bitmask, n.Length);
        }

        public T Decode(BitStreamReader bsr)
        {
            Node n = m_nRoot;

            while (null != n.nRight)
            {
                if (bsr.NextBit())
                    n = n.nRight;
                else
                    n = n.nLeft;
            }

            return n.tObject;
        }

        #endregion

        private Node m_nRoot;
        
        private Dictionary<T, Node> m_dict;
    }
}
