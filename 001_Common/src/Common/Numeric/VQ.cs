/*
 * Builds and applies a scalar quantizer: a codebook of up to VQsize centroid values learned from a
 * list of doubles, held as leaves of a binary tree of TreeNode statistics. BuildCodebook runs one
 * of the public CreateCodebook0 strategies, found by reflection, to form initial leaves. Each
 * strategy calls SplitDistortedClusters, which splits high-variance leaves at their mean until the
 * size limit is met or nothing is splittable. BuildCodebook then repeatedly reassigns every value
 * to its nearest centroid via ComputeVQ, moves statistics between leaves and splits again, until
 * nothing moves or distortion stops falling.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Globalization;
using System.Runtime.CompilerServices;
using Common.Text;
using Common.Utils;
using Common.Collections;

namespace Common.Numeric
{
    public class VQ0 : IVQ
    {
        /// <summary>
        /// Upper limit on reassignment passes in BuildCodebook; the default is 100.
        /// </summary>
        public int ReShuffles
        {
            get { return m_ReShuffleIters; }
            set { m_ReShuffleIters = value; }
        }
        private int m_ReShuffleIters = 100;
        /// <summary>
        /// Leaves with this many samples or fewer are never split; BuildCodebook raises it to at
        /// least 1.
        /// </summary>
        private int m_minSamples = 1;
        /// <summary>
        /// m_codebooks holds the labelled leaves in left-to-right order and m_cb holds their means,
        /// which are the values ComputeVQ searches. m_VQSize is how many are in use and m_VQMaxSize
        /// is the target size.
        /// </summary>
        protected TreeNode[] m_codebooks;
        protected TreeNode m_root;
        protected double[] m_cb;
        protected int m_VQMaxSize;
        protected int m_VQSize;
        protected List<double> m_data;

        /// <summary>
        /// Shares the tree and arrays with the source by reference. No data or strategy table is
        /// carried over, so the copy can quantize and write its codebook, but BuildCodebook throws
        /// on it.
        /// </summary>
        public VQ0(VQ0 vq)
        {
            m_codebooks = vq.m_codebooks;
            m_root = vq.m_root;
            m_cb = vq.m_cb;
            m_VQMaxSize = vq.m_VQMaxSize;
            m_VQSize = vq.m_VQSize;
        }

        public VQ0()
        {
            m_data = null;
        }

        public VQ0(List<double> data)
        {
            m_data = data;
            if (m_data != null)
            {
                // Registers every public method whose name ends in CreateCodebook0, keyed by full
                // name, for example TopDownTreeCreateCodebook0. This only happens when data is
                // given.
                m_InitialCodebookVersion = new Dictionary<string, MethodInfo>();

                foreach (MethodInfo m in typeof(VQ0).GetMethods())
                {
                    if (m.Name.EndsWith("CreateCodebook0"))
                    {
                        m_InitialCodebookVersion[m.Name] = m;
                    }
                }
            }
        }

        public double[] CODEBOOK { get { return m_cb; } }

        public static bool EqualDouble(double d1, double d2, double eps)
        {
            return (Math.Abs(d1 - d2) <= eps);
        }

        /// <summary>
        /// Returns the index of the nearest codeword, or -1 with no codebook. The binary search
        /// needs m_cb[0..m_VQSize) in ascending order, and LabelCodebook fills it in left-to-right
        /// leaf order.
        /// </summary>
        public int ComputeVQ(double x)
        {
            if (m_cb == null) return -1;
            //bin search;
            int floor = 0; int ceil = m_VQSize; int mid = -1;
            while (floor < ceil)
            {
                mid = (floor + ceil) / 2;
                if (x < m_cb[mid])
                    ceil = mid;
                else if (x > m_cb[mid])
                    floor = mid + 1;
                else
                    return mid;
            }
            // Without an exact match, floor equals ceil and mid is the last probe, so the nearer
            // of mid and its neighbour on the other side of x wins; ties keep mid. Example: with
            // m_cb {1,5,9} and x = 6, the search ends with mid 2 and ceil 2. Then 5 (distance 1)
            // beats 9 (distance 3), and index 1 is returned.
            int vqID = mid;
            if (ceil > mid)
            {
                if (ceil < m_VQSize)
                {
                    if (Math.Abs(x - m_cb[vqID]) > Math.Abs(x - m_cb[ceil]))
                        vqID = ceil;
                }
            }
            else if (ceil > 0)
            {
                if (Math.Abs(x - m_cb[vqID]) > Math.Abs(x - m_cb[ceil - 1]))
                    vqID = ceil - 1;
            }
            return vqID;
        }

        /// <summary>
        /// Returns false before any codebook exists. Only the verbose layout (size line, header
        /// line, then index, mean and count per row) matches what ReadCodebook parses.
        /// </summary>
        public bool WriteCodebook(string filename, bool fVerbose)
        {
            if (m_codebooks == null) return false;

            StreamWriter sw = new StreamWriter(filename);
            if (fVerbose)
            {
                sw.WriteLine("VQSize {0}", m_VQSize);
                sw.WriteLine("Codeword\tMean\tCount");
            }
            for (int i = 0; i < m_VQSize; i++)
            {
                if (fVerbose)
                {
                    sw.WriteLine("{0,8} {1}\t{2}",
                        i, m_codebooks[i].Stat.Mean, m_codebooks[i].Stat.LongCount);
                }
                else
                {
                    sw.WriteLine("{0}", m_codebooks[i].Stat.Mean);
                }
            }
            sw.Close();
            return true;
        }

        public int ReadCodebook(string filename)
        {
            StreamReader sr = new StreamReader(filename);
            if (sr == null) return -1;

            string line = sr.ReadLine();
            if (line == null) return 0;

            // The first number on the first line is taken as the codebook size, and the second
            // (header) line is skipped.
            Regex r = new Regex(@"(\d+)");
            Match m = r.Match(line);
            if (!m.Success)
            {
                sr.Close();
                return -1;
            }

            line = sr.ReadLine();
            if (line == null)
            {
                sr.Close();
                return -1;
            }

            m_VQMaxSize = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            m_codebooks = new TreeNode[m_VQMaxSize];
            m_cb = new double[m_VQMaxSize];
            // Each row becomes a leaf whose stats are rebuilt from the stored count and mean.
            // Every index from 0 to size-1 must appear, because the tree is built over all slots.
            while ((line = sr.ReadLine()) != null)
            {
                string[] tokens = WhitespaceTokenize.TokenizeToArray(line);
                int cw = int.Parse(tokens[0], CultureInfo.InvariantCulture);
                double mean = double.Parse(tokens[1], CultureInfo.InvariantCulture);
                OneVarStats s = new OneVarStats(
                    int.Parse(tokens[2], CultureInfo.InvariantCulture), mean);
                TreeNode node = new TreeNode(s, cw);

                m_codebooks[cw] = node;
            }
            sr.Close();
            // Internal node ids start after the codeword ids so the two never collide.
            m_nodeid = m_VQMaxSize;
            m_root = Bottomup(0, m_VQMaxSize - 1);
            LabelCodebook();
            return m_VQMaxSize;
        }

        public double BuildCodebook(int VQsize)
        {
            return BuildCodebook(VQsize, "TopDownTree");
        }

        /// <summary>
        /// Tries every registered strategy and keeps the tree and arrays of the one with the lowest
        /// final squared-error total; the first one wins a tie. Each run overwrites the shared
        /// fields, so the winner is put back afterwards. Returns the root-mean-square error
        /// sqrt(total / count), or 0 without data.
        /// </summary>
        public double BuildBestCodebook(int VQsize)
        {
            if (m_data == null || m_data.Count == 0 || VQsize <= 0) return 0;

            double score = double.MaxValue;
            TreeNode[] bestCodebooks = null;
            double[] bestC = null;
            TreeNode bestRoot = null;
            string bestVer = null;
            int bestSize = 0;

            foreach (string v in m_InitialCodebookVersion.Keys)
            {
                double s = BuildCodebook(VQsize, v);
                if (s < score)
                {
                    score = s;
                    bestVer = v;
                    bestCodebooks = m_codebooks;
                    bestC = m_cb;
                    bestRoot = m_root;
                    bestSize = m_VQSize;
                }
            }

            score = Math.Sqrt(score / m_data.Count);
            Logger.WriteLine("\nBest version is {0} with stdev {1}", bestVer, score);

            m_codebooks = bestCodebooks;
            m_root = bestRoot;
            m_cb = bestC;
            m_VQSize = bestSize;
            return score;
        }

        public double BuildCodebook(int VQsize, string versionStr)
        {
            if (m_data == null || m_data.Count == 0 || VQsize <= 0)
            {
                throw new Exception("Missing data or illegal VQsize");
            }

            if (!versionStr.EndsWith("CreateCodebook0"))
                versionStr = versionStr + "CreateCodebook0";
            MethodInfo method = null;
            if (m_InitialCodebookVersion.ContainsKey(versionStr))
            {
                method = m_InitialCodebookVersion[versionStr];
            }
            else
            {
                throw new Exception("unknown VQ version");
            }
            Logger.WriteLine("Building initial codebook with {0}({1})", versionStr, VQsize);

            m_VQMaxSize = Math.Min(VQsize, m_data.Count);
            m_codebooks = new TreeNode[m_VQMaxSize];
            m_cb = new double[m_VQMaxSize];

            int min_min = 1;
            m_minSamples = Math.Max(min_min, m_minSamples);
            // DataNode[i] is the leaf that currently owns m_data[i]. The strategy fills it, and
            // the passes below keep it in step with the leaf statistics.
            TreeNode[] DataNode = new TreeNode[m_data.Count];

            method.Invoke(this, new object[] { DataNode });

            double mindis = double.MaxValue;
            double maxdis = double.MinValue;
            double distortion = 0;
            for (int i = 0; i < m_VQSize; i++)
            {
                // Distortion is the total of the leaves' VarN, and stdev is reported as
                // sqrt(distortion / count).
                distortion += m_codebooks[i].Stat.VarN;
                mindis = Math.Min(mindis, m_codebooks[i].Stat.Min);
                maxdis = Math.Max(maxdis, m_codebooks[i].Stat.Max);
            }
            double stdev = Math.Sqrt(distortion / m_data.Count);
            Logger.WriteLine("\n{0} pieces of data: min={1}, max={2}", m_data.Count, mindis, maxdis);
            Logger.WriteLine("Initial codebook size {0}", m_VQSize);

            Logger.WriteLine("Iter 0: Distortion {0} (stdev {1})", distortion, stdev);

            for (int repeat = 1; repeat <= m_ReShuffleIters; repeat++)
            {
                int changes = 0;
                for (int i = 0; i < m_data.Count; i++)
                {
                    // A leaf that loses all its values gets no label in the next LabelCodebook
                    // call. The codebook can therefore shrink here and regrow in
                    // SplitDistortedClusters.
                    int oldVQID = DataNode[i].VQID;

                    int vqID = ComputeVQ(m_data[i]);

                    if (vqID != oldVQID)
                    {
                        m_codebooks[vqID].Stat.AddItem(m_data[i]);
                        m_codebooks[oldVQID].Stat.RemoveItem(m_data[i]);
                        DataNode[i] = m_codebooks[vqID];
                        changes++;
                    }
                }
                double change_ratio = (double)changes / m_data.Count;

                Logger.WriteLine("\nIter {0}: {1} changes ({2:0.0%})", repeat, changes, change_ratio);
                if (changes == 0)
                    break;

                // This also relabels the tree, which refreshes m_cb with the moved means before
                // the next pass.
                SplitDistortedClusters(DataNode);

                //compute distortion and relative improvement
                double newDistor = 0;
                for (int i = 0; i < m_VQSize; i++)
                    newDistor += m_codebooks[i].Stat.VarN;

                stdev = Math.Sqrt(newDistor / m_data.Count);
                Logger.WriteLine("Iter {0}: Distortion {1} (stdev {2})", repeat, newDistor, stdev);

                double imp_ratio = (distortion - newDistor) / distortion;
                Logger.WriteLine("Iter {0}: Rel.Improvement {1}",
                    repeat, imp_ratio);
                if (imp_ratio <= 1.0e-10) break;
                distortion = newDistor;
            }
            // The returned distortion is recomputed as the plain sum of squared errors to the
            // nearest codeword, and this is what BuildBestCodebook compares.
            distortion = VQData(m_data);
            Logger.WriteLine("Final vq distortion {0}\n", distortion);

            // With fewer codewords than the maximum, m_cb is trimmed to exactly m_VQSize means;
            // otherwise the array filled by LabelCodebook stays.
            if (m_VQSize < m_VQMaxSize)
            {
                m_cb = new double[m_VQSize];
                for (int j = 0; j < m_VQSize; j++)
                {
                    m_cb[j] = m_codebooks[j].Stat.Mean;
                }
            }
            return distortion;
        }

        public double VQData(List<double> data)
        {
            return VQData(data, null);
        }
        /// <summary>
        /// Sums the squared difference between each value and its nearest codeword. When cw is
        /// given, the chosen indices are appended to it in data order.
        /// </summary>
        public double VQData(List<double> data, List<int> cw)
        {
            double distortion = 0;
            for (int i = 0; i < data.Count; i++)
            {
                int vqid = ComputeVQ(data[i]);
                double d0 = data[i] - m_cb[vqid];
                distortion += d0 * d0;
                if (cw != null)
                {
                    cw.Add(vqid);
                }
            }
            return distortion;
        }

        /// <summary>
        /// label the leave nodes in the tree with index number from 0 to size-1.
        /// </summary>
        private void LabelCodebook()
        {
            // Leaf indices run depth-first, left before right. For example, leaves with counts 3,
            // 0 and 2 get indices 0 and 1, and m_VQSize becomes 2.
            m_VQSize = m_root.LabelCodebook(0, m_codebooks);
            for (int i = 0; i < m_VQSize; i++)
            {
                m_cb[i] = m_codebooks[i].Stat.Mean;
            }
        }

        /// <summary>
        /// Put a new data piece "in" the tree: data at or below the mean of the node
        /// goes to the left child, the rest to the right child.
        /// </summary>
        /// <param name="data">new data piece</param>
        /// <returns>The node you should put the data into</returns>
        private TreeNode SplitNode(TreeNode node, double data)
        {
            OneVarStats left, right;
            // Children are created on first use with fresh node ids. The parent's own stats stay
            // unchanged, so its mean is a fixed split point while its values are handed down.
            if (node.Left == null)
            {
                left = new OneVarStats();
                right = new OneVarStats();
                node.Left = new TreeNode(left, m_nodeid++);
                node.Right = new TreeNode(right, m_nodeid++);
            }
            else
            {
                left = node.Left.Stat;
                right = node.Right.Stat;
            }

            if (data <= node.Stat.Mean)
            {
                left.AddItem(data);
                return node.Left;
            }
            else
            {
                right.AddItem(data);
                return node.Right;
            }
        }

        /// <summary>
        /// Running node id counter. ReadCodebook resets it, while builds keep counting from its
        /// current value.
        /// </summary>
        int m_nodeid;
        /****** CodebookCreation Strategies **/
        private class VarComparer : IComparer<TreeNode>
        {
            /// <summary>
            /// Orders leaves by VarN for the priority queue that chooses which leaves to split.
            /// </summary>
            public int Compare(TreeNode a, TreeNode b)
            {
                return Math.Sign(a.Stat.VarN - b.Stat.VarN);
            }
        }

        Dictionary<string, MethodInfo> m_InitialCodebookVersion;

        /// <summary>
        /// policy for each codeword has the same # of samples in the beginning
        /// </summary>
        /// 
        public int SampleSizeCreateCodebook0(TreeNode[] DataNode)
        {
            if (m_data.Count <= 0) return 0;
            // Sorts m_data in place, so the caller's list and all later data indices follow sorted
            // order.
            m_data.Sort();

            int uniqval = 1;
            for (int i = 1; i < m_data.Count; i++)
            {
                if (!EqualDouble(m_data[i], m_data[i - 1], 1.0e-10))
                {
                    uniqval++;
                }
            }
            Logger.WriteLine("{0}/{1} uniq values within {2}",
                uniqval, m_data.Count, 1.0e-10);

            int g_end = 0;
            int iCW = 0;
            while (iCW < m_VQMaxSize)
            {
                if (g_end == m_data.Count) break;

                // Each codeword's quota is the remaining count divided by the codewords left,
                // rounded up. For example, 10 values over 3 codewords gives 4, then 6 over 2 gives
                // 3, then 3.
                int remaining = m_data.Count - g_end;
                int capacity_each_cw = remaining / (m_VQMaxSize - iCW);

                if (remaining % (m_VQMaxSize - iCW) > 0)
                    capacity_each_cw++;

                int last_end = g_end + capacity_each_cw;
                OneVarStats ovs = new OneVarStats();
                m_codebooks[iCW] = new TreeNode(ovs, m_nodeid++);

                double value = m_data[g_end];

                int j;
                for (j = g_end; j < m_data.Count; j++)
                {
                    // Past its quota, a codeword still absorbs values equal to the previous one,
                    // so a run of equal values is never spread across codewords. Data can then run
                    // out before every codeword is filled.
                    if (!EqualDouble(value, m_data[j], 1.0E-30) && j >= last_end)
                        break;
                    else
                    {
                        ovs.AddItem(m_data[j]);
                        DataNode[j] = m_codebooks[iCW];
                        value = m_data[j];
                    }
                }
                g_end = j;
                iCW++;
            }
            // The tree covers only the iCW codewords actually filled.
            m_root = Bottomup(0, iCW - 1);
            SplitDistortedClusters(DataNode);
            return m_VQSize;
        }

        /// <summary>
        /// Builds a balanced tree over m_codebooks[firstI..lastI] whose internal nodes carry no
        /// stats; for example, 0..3 splits into 0..1 and 2..3. Keeping index order keeps the leaves
        /// in their original left-to-right order.
        /// </summary>
        private TreeNode Bottomup(int firstI, int lastI)
        {
            if (firstI == lastI)
            {
                return m_codebooks[firstI];
            }
            int midI = (firstI + lastI) / 2;
            TreeNode lc = Bottomup(firstI, midI);
            TreeNode rc = Bottomup(midI + 1, lastI);
            TreeNode node = new TreeNode(null, m_nodeid++);
            node.Left = lc;
            node.Right = rc;
            return node;
        }

        /// <summary>
        /// policy for each CW has the same length of range
        /// </summary>
        public int EqualBucketCreateCodebook0(TreeNode[] DataNode)
        {
            // Uses equal-width buckets over the data range; values at Min or Max fall into the
            // first or last bucket.
            Histogram h = new Histogram(m_data);
            h.SetNBuckets(m_VQMaxSize);

            for (int i = 0; i < m_data.Count; i++)
            {
                int b = h.FindBucket(m_data[i]);
                if (m_codebooks[b] == null)
                {
                    m_codebooks[b] = new TreeNode(new OneVarStats(), m_nodeid++);
                }
                m_codebooks[b].Stat.AddItem(m_data[i]);
                DataNode[i] = m_codebooks[b];
            }

            // Empty buckets get no leaf. The non-empty ones are packed in order to the front of
            // m_codebooks, and the tree is built over the first j.
            int j = 0;
            for (int i = 0; i < m_VQMaxSize; i++)
            {
                if (m_codebooks[i] != null)
                {
                    m_codebooks[j++] = m_codebooks[i];
                }
            }
            m_root = Bottomup(0, j - 1);
            Logger.WriteLine("Initially {0} non-empty buckets", j);
            SplitDistortedClusters(DataNode);
            return m_VQSize;
        }

        /// <summary>
        /// Grows the codebook in rounds until m_VQSize reaches m_VQMaxSize or no leaf can be split.
        /// Each round ranks splittable leaves by VarN and marks leaves to split, counting one extra
        /// codeword each. It then sends their values into two children via SplitNode and relabels.
        /// </summary>
        private void SplitDistortedClusters(TreeNode[] DataNode)
        {
            LabelCodebook();
            if (m_VQSize == m_VQMaxSize)
            {
                return;
            }
            bool[] splitted = new bool[m_VQMaxSize];

            FixedSizePrioQueue<TreeNode> q = new FixedSizePrioQueue<TreeNode>(m_VQMaxSize, new VarComparer());

            Logger.WriteLine("#codewords: Trying to grow from {0} to {1}.", m_VQSize, m_VQMaxSize);

            //pick highest distortion leaf.
            while (m_VQSize < m_VQMaxSize)
            {
                int oldSize = m_VQSize;
                int remain = m_VQMaxSize - oldSize;

                // clear all splitted flag of all nodes
                for (int i = 0; i < oldSize; i++)
                {
                    splitted[i] = false;
                }

                for (int i = 0; i < oldSize; i++)
                {
                    if (!m_codebooks[i].ShouldStop(m_minSamples))
                        q.Enqueue(m_codebooks[i]);
                }

                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("\t{0}/{1} splittable, ", q.Count, oldSize);

                while (m_VQSize < m_VQMaxSize && !q.IsEmpty)
                {
                    TreeNode t = q.PopBest();
                    splitted[t.VQID] = true;
                    m_VQSize++;
                    Logger.WriteLine("Splitting cw {0} with distortion {1}",
                        t.VQID, t.Stat.VarN);

                    // With 128 or fewer codewords left to add, only one leaf is split per round,
                    // so the next choice sees the variances after that split.
                    if (remain <= 128)
                    {
                        break;
                    }
                }

                if (m_VQSize == oldSize)
                {
                    //no more splitting wanted
                    break;
                }

                sb.AppendFormat("growing to {0}...", m_VQSize);
                Logger.WriteLine(sb.ToString());

                //shuffle data points.
                for (int i = 0; i < m_data.Count; i++)
                {
                    TreeNode n = DataNode[i];
                    if (splitted[n.VQID] == true)
                    {
                        DataNode[i] = SplitNode(n, m_data[i]);
                    }
                }
                // Relabelling recomputes m_VQSize from the leaves that actually hold data, and
                // that count drives the loop condition.
                LabelCodebook();
                q.Clear();
            }
        }

        /// <summary>
        /// top-down. policy is the grow of tree
        /// </summary>
        /// 
        public int TopDownTreeCreateCodebook0(TreeNode[] DataNode)
        {
            // Starts from one leaf holding all values; SplitDistortedClusters then splits it at
            // means up to the size limit.
            OneVarStats root_ovs = new OneVarStats();
            m_root = new TreeNode(root_ovs, m_nodeid++);

            //put every point into the tree
            for (int i = 0; i < m_data.Count; i++)
            {
                root_ovs.AddItem(m_data[i]);
                DataNode[i] = m_root;
            }
            SplitDistortedClusters(DataNode);

            return m_VQSize;
        }

        /// <summary>
        /// Leaves carry the statistics of the values they own, while internal nodes built by
        /// Bottomup have none. vqID is the codeword index from the last labelling, or -1 when the
        /// node is unlabelled or empty.
        /// </summary>
        public class TreeNode
        {
            private OneVarStats stat;
            private TreeNode left;
            private TreeNode right;
            int nodeID = -1;
            int vqID = -1;

            public TreeNode(OneVarStats s, int nid)
            {
                stat = s;
                nodeID = nid;
            }

            public int VQID { get { return vqID; } }

            public OneVarStats Stat { get { return stat; } }

            public TreeNode Left { get { return left; } set { left = value; } }

            public TreeNode Right { get { return right; } set { right = value; } }

            /// <summary>
            /// if the height is 1, this costs almost as much as ComputeVQ
            /// else it saves half of the computation.
            /// </summary>
            public int LabelCodebook(int num, TreeNode[] codebooks)
            {
                // Only leaves get labels, and empty leaves are skipped so they never become
                // codewords. Returns the next free index.
                if (left == null)
                {
                    if (stat.LongCount > 0)
                    {
                        codebooks[num] = this;
                        vqID = num;
                        return ++num;
                    }
                    else
                    {
                        vqID = -1;
                        return num;
                    }
                }
                num = left.LabelCodebook(num, codebooks);
                num = right.LabelCodebook(num, codebooks);
                return num;
            }

            /// <summary>
            /// A leaf stops splitting once it holds minCount values or fewer, or its variance is
            /// below 1e-60.
            /// </summary>
            public bool ShouldStop(int minCount)
            {
                return stat.LongCount <= minCount ||
                    stat.Var < 1.0e-60;
            }
        }
    }

}
