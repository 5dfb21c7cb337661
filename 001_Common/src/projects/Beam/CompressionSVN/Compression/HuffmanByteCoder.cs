/*
 * Estimates how many bytes a stream would take if each byte were Huffman coded by a codebook
 * chosen from the bytes before it. BuildCode counts each byte against a hash bucket of its
 * preceding bytes, then builds one 256-leaf tree per bucket, storing each byte's code length and
 * code bits on its leaf. CompressedSize replays a stream through the same hash and sums the code
 * lengths of its bytes. BuildCode must run before CompressedSize, as both constructors ensure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Common.Collections;
using Common.IO;
using Common.Utils;

namespace Common.Compression
{
    public class HuffmanByteCoder
    {
        /// <summary>
        /// CompareTo ranks a higher score as smaller, and PullMin relies on this sign to take the
        /// lower-scored node.
        /// </summary>
        [CLSCompliant(false)]
        protected class Node : IComparable<Node>
        {
            public Node nLeft, nRight;
            public byte b;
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
        /// One codebook per hash bucket, each indexed by byte value; a leaf's Length and bitmask
        /// give that byte's code.
        /// </summary>
        Node [][] m_rgrgnConditionalCodebooks;
        int m_iPrime;

        public HuffmanByteCoder(string sFilename)
        {
            using (FileStream fs = new FileStream(sFilename, FileMode.Open, FileAccess.Read))
            {
                BuildCode(fs);
            }
        }

        public HuffmanByteCoder(Stream s)
        {
            BuildCode(s);
        }

        /// <summary>
        /// The first argument is not used, so the bucket depends only on the three most recent
        /// bytes; with all three at the start value 256 the bucket is 98560 mod 3041 = 1248.
        /// </summary>
        public int Hash(int h, int i, int j, int k)
        {
            return (i * 347 + j * 37 + k) % m_iPrime;
        }

        public void BuildCode(Stream s)
        {
            m_iPrime = 3041;

            double [,] rgrgdCounts = new double [m_iPrime, 256];

            int iTotal;
            int h;

            using (Timer t = new Timer("Gathering counts"))
            {
                // 256 lies outside the byte range, so it marks positions before the stream's
                // start.
                int iMinusFour = 256;
                int iMinusThree = 256;
                int iMinusTwo = 256;
                int iMinusOne = 256;

                while (-1 != (h = s.ReadByte()))
                {
                    rgrgdCounts[Hash(iMinusFour, iMinusThree, iMinusTwo, iMinusOne), h]++;

                    iMinusFour = iMinusThree;
                    iMinusThree = iMinusTwo;
                    iMinusTwo = iMinusOne;
                    iMinusOne = h;
                }
            }

            iTotal = 0;

            using (Timer tm = new Timer("Building codebooks"))
            {
                m_rgrgnConditionalCodebooks = new Node[m_iPrime][];
                // The array is reused across buckets; each pass overwrites all 256 entries before
                // BuildCode scales it in place.
                double[] rgdCountsConditional = new double[256];
                for (int i = 0; i < m_iPrime; i++)
                {
                    for (int j = 0; j < 256; j++)
                    {
                        rgdCountsConditional[j] = rgrgdCounts[i, j];
                    }
                    if (null != (m_rgrgnConditionalCodebooks[i] = BuildCode(rgdCountsConditional)))
                        iTotal++;
                }
            }

            Console.WriteLine("Total codebooks : {0}", iTotal);
        }
        
        protected static Node[] BuildCode(double[] rgd)
        {
            if (rgd.Length != 256)
                throw new Exception("bad!");

            Node[] rgnRes = new Node[256];

            double dTotal = 0.0;
            for (int i = 0; i < 256; i++)
                dTotal += rgd[i];

            // Counts are scaled to probabilities; an all-zero row is left as zeros to avoid
            // dividing by zero.
            if (dTotal != 0.0)
            {
                for (int i = 0; i < 256; i++)
                    rgd[i] /= dTotal;
            }

            PriorityQueue<Node> q = new PriorityQueue<Node>();
            for (int i = 0; i < 256; i++)
            {
                Node n = new Node();
                n.nLeft = n.nRight = null;
                n.b = (byte)i;
                n.dScore = rgd[i];
                n.bitmask = new Bitmask();

                rgnRes[i] = n;

                q.Enqueue(n);
            }

            if (q.Count == 0)
                return null;

            // The two-queue merge takes the smaller front each time and yields an optimal tree
            // only if q1 holds the leaves in ascending score, in which case merged nodes reach q2
            // in non-decreasing score.
            Queue<Node> q1 = new Queue<Node>();
            while (q.Count > 0)
                q1.Enqueue(q.Dequeue());

            Queue<Node> q2 = new Queue<Node>();

            while (q1.Count + q2.Count > 1)
            {
                Node n = new Node();

                n.nLeft = PullMin(q1, q2);
                n.nRight = PullMin(q1, q2);
                n.dScore = n.nLeft.dScore + n.nRight.dScore;

                q2.Enqueue(n);
            }

            if (q1.Count == 1)
                q2.Enqueue(q1.Dequeue());

            Node nRoot = q2.Dequeue();

            q2 = new Queue<Node>();
            
            nRoot.Length = 0;
            nRoot.bitmask = new Bitmask();

            q2.Enqueue(nRoot);

            while (q2.Count > 0)
            {
                Node n = q2.Dequeue();
                // Scores become self-information in bits, -log2 p; a probability of zero gives
                // positive infinity.
                n.dScore = -Math.Log(n.dScore) / Math.Log(2);

                if (n.nLeft != null)
                {
                    n.nLeft.bitmask = new Bitmask(n.bitmask);
                    n.nLeft.Length = n.Length + 1;
                    q2.Enqueue(n.nLeft);

                    n.nRight.bitmask = new Bitmask(n.bitmask);
                    // Each child copies its parent's bits and the right child also sets the bit at
                    // the parent's depth, so bit i records the branch at depth i and Length equals
                    // the code length.
                    n.nRight.bitmask[n.Length] = true;
                    n.nRight.Length = n.Length + 1;
                    q2.Enqueue(n.nRight);
                }
            }

            return rgnRes;
        }

        [CLSCompliant(false)]
        protected static Node PullMin(Queue<Node> q1, Queue<Node> q2)
        {
            if (q1.Count == 0)
                return q2.Dequeue();

            if (q2.Count == 0)
                return q1.Dequeue();

            // Ties go to q1.
            if (q1.Peek().CompareTo(q2.Peek()) >= 0)
                return q1.Dequeue();

            return q2.Dequeue();
        }

        public long CompressedSize(string sFilename)
        {
            using (FileStream fs = new FileStream(sFilename, FileMode.Open, FileAccess.Read))
            {
                return CompressedSize(fs);
            }
        }

        public long CompressedSize(Stream s)
        {
            int iMinusFour = 256;
            int iMinusThree = 256;
            int iMinusTwo = 256;
            int iMinusOne = 256;

            long iTotalBits = 0;
            double dTotalScore = 0.0;

            int h;
            while (-1 != (h = s.ReadByte()))
            {
                Node n = m_rgrgnConditionalCodebooks[Hash(iMinusFour, iMinusThree, iMinusTwo, iMinusOne)][h];
                // A byte never seen in its bucket while building still has a finite Length but a
                // score of positive infinity.
                iTotalBits += n.Length;
                dTotalScore += n.dScore;

                iMinusFour = iMinusThree;
                iMinusThree = iMinusTwo;
                iMinusTwo = iMinusOne;
                iMinusOne = h;
            }

            Console.WriteLine("theoretical len   = {0}", dTotalScore / 8.0);
            long iLen = iTotalBits / 8;
            int iFinal;
            // Bits are rounded up to whole bytes: 17 bits give 2 + 1 = 3.
            if (0 == iTotalBits % 8)
                iFinal = 0;
            else
                iFinal = 1;

            return iLen + iFinal;
        }

        public void Print()
        {
        }
    }
}
