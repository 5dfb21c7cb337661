/*
 * Quantizes a one-dimensional set of doubles into a small codebook of representative values, and
 * maps new values to their nearest codeword. Input arrives either as a ChunkedList or as
 * enumerators that are each already sorted. SortInput merges them into one ascending m_data,
 * optionally collapsing near-equal values into weighted points. BuildCodebook (divisive splitting
 * at the mean plus boundary reshuffling) or UniformlyFilledCodebook (ranges of roughly equal
 * weight) then partitions m_data into contiguous clusters. CodebookAndDistortion copies the
 * cluster means into m_codebook, which ComputeVQ searches and which WriteCodebook and ReadCodebook
 * save and load as text. Values at or above 1e38 count as undefined: they sort to the tail and get
 * their own final codeword.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using System.Globalization;

using Common.Collections;
using Common.Text;
using Common.Utils;
using System.Xml.Serialization;

namespace Common.Numeric {
    /// <summary>
    /// This class implements a basic k-means vector quantizer algorithm. 
    /// Calling <see cref="BuildCodebook(int)"/> will 
    /// run the k-means algorithm (through a kind of binary split k-means). 
    /// <see cref="ComputeVQ(double)"/> will return a vector quantization
    /// for the (empirical) distribution.
    /// </summary>

    [Serializable]
    public class ChunkVQ {
        /// <summary>
        /// A cluster whose stored squared-deviation sum falls below this counts as having zero
        /// spread, so it is never split again.
        /// </summary>
        public static readonly double ZEROVAR = 1e-60;
        /// <summary>
        /// Mean given to the cluster that holds undefined values; it is above the 1e38 threshold of
        /// IsUndefined, so ReadCodebook recognises it again when a written codebook is loaded.
        /// </summary>
        public static readonly double UNDEFINED_PROB = 1.1e38;

        /// <summary>
        /// Each codeword represents an area in the 1-d distribution.
        /// </summary>
        protected List<clus> m_clus = new List<clus>();

        /// <summary>
        /// This holds all the actual codebook (1-d) data, one value per codeword.
        /// The error is kind of already implicitly encoded in the 
        /// <see cref="clus"/> objects.
        /// </summary>
        protected double[] m_codebook = new double[0];

        /// <summary>
        /// Maximum number of reshuffle passes in the final round of BuildCodebook.
        /// </summary>
        protected int m_reShuffle = 100;

        /// <summary>
        /// After SortInput this holds the input in ascending order. In fast mode each entry is the
        /// mean of a run of near-equal values, and its multiplicity is stored in m_weight at the
        /// same index.
        /// </summary>
        protected ChunkedList<double> m_data = null;
        /// <summary>
        /// Multiplicity of each m_data entry; null when every entry counts once. Split,
        /// CodebookAndDistortion and WriteCodebook all weight by it when it is present.
        /// </summary>
        protected ChunkedList<long> m_weight = null;
        /// <summary>
        /// Set when undefined values are found; the last codeword is then reserved for them.
        /// </summary>
        protected bool m_fUndefined = false;
        /// <summary>
        /// Number of codewords, set by CodebookAndDistortion or ReadCodebook; BinarySearch searches
        /// only this many entries.
        /// </summary>
        protected int m_VQSize;
        /// <summary>
        /// When true, SortInput streams m_data in its stored order instead of sorting its chunks.
        /// </summary>
        protected bool m_sortedAlready = false;
        /// <summary>
        /// Index of the codeword with the largest count, filled only by verbose WriteCodebook or
        /// ReadCodebook.
        /// </summary>
        protected int m_MostFreqCW;

        /// <summary>
        /// Input streams, each assumed ascending; SortInput merges them once and then drops them.
        /// </summary>
        protected IEnumerator<double>[] m_SortedEnumerators;

        /// <summary>
        /// Any value at or above 1e38, including positive infinity, counts as undefined; NaN fails
        /// the comparison and counts as defined.
        /// </summary>
        public static bool IsUndefined(double x) {
            return x >= 1e38;
        }

        /// <summary>
        /// Strict comparison: a difference of exactly epsilon is not identical.
        /// </summary>
        public static bool Identical(double f1, double f2, double epsilon) {
            return Math.Abs(f1 - f2) < epsilon;
        }

        /// <summary>
        /// Lazily widens each float as the caller enumerates.
        /// </summary>
        public static IEnumerable<double> Float2Double(IEnumerable<float> E) {
            foreach (float v in E)
                yield return v;
        }

        /// <summary>
        /// Chunk capacity handed to every ChunkedList this class creates.
        /// </summary>
        public static readonly int ChunkSize = 1000000;

        public int MostFreqCW {
            get {
                return m_MostFreqCW;
            }
        }

        public int FinalVQSize {
            get {
                return m_codebook.Length;
            }
        }

        /// <summary>
        /// Returns the internal array itself, so writes through it change what ComputeVQ searches.
        /// </summary>
        public double[] CODEBOOK {
            get {
                return m_codebook;
            }
        }

        public bool Undefined {
            get {
                return m_fUndefined;
            }

            set {
                m_fUndefined = value;
            }
        }

        /// <summary>
        /// With fSortedAlready true the data is read in stored order and never sorted, so it must
        /// already be ascending with undefined values last.
        /// </summary>
        public ChunkVQ(ChunkedList<double>data, bool fSortedAlready) {
            m_data = data;
            m_sortedAlready = fSortedAlready;
        }

        /// <summary>
        /// Create VQ from existing codebook
        /// </summary>
        /// <param name="codebook"></param>
        public ChunkVQ(List<clus> codebook) {
            // The list is stored as is; m_codebook stays empty and m_VQSize zero until
            // CodebookAndDistortion runs, so ComputeVQ returns -1 before then.
            m_clus = codebook;
        }

        /// <summary>
        /// Holds no data, so both codebook builders return -1; a codebook can still be loaded with
        /// ReadCodebook.
        /// </summary>
        public ChunkVQ() {
        }

        /// <summary>
        /// Each enumerator must yield ascending values; SortInput merges them into m_data.
        /// </summary>
        public ChunkVQ(IEnumerator<double>[] SortedE) {
            m_SortedEnumerators = SortedE;
        }

        /// <summary>
        /// Perform a vector quantization for a datapoint.
        /// </summary>
        /// <param name="data"></param>
        /// <returns>Codeword index (from <see cref="CODEBOOK"/>) containing <paramref name="data"/>.</returns>
        public int ComputeVQ(double data) {
            // The undefined codeword is the last one, as both builders append it after all defined
            // clusters.
            if (m_fUndefined && IsUndefined(data))
                return m_VQSize - 1;

            // Without the undefined flag, even a huge value simply maps to the nearest codeword.
            return BinarySearch(data);
        }

        /// <summary>
        /// Partitions the sorted data into ranges of roughly equal total weight rather than by
        /// variance, and returns the RMS distortion, or -1 for no data, a size below 2 or no
        /// defined values.
        /// </summary>
        public double UniformlyFilledCodebook(int vqSizeRequested) {
            if (m_data == null && m_SortedEnumerators == null)
                return -1;

            if (vqSizeRequested <= 1)
                return -1;

            m_clus.Clear();
            m_fUndefined = false;
            // Fast mode creates m_weight on a first call, which the loops below rely on.
            long cItems = SortInput(true);
            if (cItems <= 0)
                return -1;

            // One codeword is held back for the undefined cluster appended at the end.
            if (m_fUndefined)
                vqSizeRequested--;

            long iSentSum = 0;
            for (long k = 0; k < cItems; k++)
                iSentSum += m_weight[k];

            // Target weight per range. For weights 3,1,1,3,2 and two ranges this is 10 / 2 = 5.
            float iSentEach = (float)iSentSum / (float)vqSizeRequested;
            long curSum = 0;
            long prevSum = 0;
            long iSentRemain = iSentSum;
            bool toggle = true;
            for (long k = 0; k < cItems; k++) {
                long curWeights = m_weight[k];
                curSum += curWeights;
                // A range closes once its accumulated weight reaches the current target.
                if (curSum >= iSentEach) {
                    if (Enumerable.Count(m_clus) >= vqSizeRequested)
                        break;
                    // Ranges alternately keep the item that crossed the target and hand it to the
                    // next range, so overshoot and undershoot balance. A range starting at k must
                    // keep item k, or it would be empty. In the example, items 0 to 2 reach 5 and
                    // close inclusively; then items 3 and 4 reach 5 and item 4 is pushed to the
                    // next range.
                    if (toggle || k == prevSum) {
                        Split(prevSum, k, 0, 0, -1);
                        prevSum = k + 1;
                        curWeights = 0;
                    } else {
                        Split(prevSum, k - 1, 0, 0, -1);
                        curSum -= curWeights;
                        prevSum = k;
                    }
                    // The target is recomputed from the weight still unassigned. In the example
                    // the remaining weight after the second range is 2 with no ranges left, so the
                    // float division gives infinity and no further range closes.
                    iSentRemain -= curSum;
                    curSum = curWeights;
                    iSentEach = (float)iSentRemain / (float)(vqSizeRequested - Enumerable.Count(m_clus));
                    toggle = !toggle;
                }
            }
            // Leftover weight either becomes a new range after the last one or, when all ranges
            // are used, is merged into the last range by re-splitting it from its start. In the
            // example, the range 3..3 grows to 3..4.
            if (curSum > 0) {
                int maxC = -1;
                int Z = Enumerable.Count(m_clus) - 1;
                prevSum = m_clus[Z].iEnd + 1;
                if (Enumerable.Count(m_clus) == vqSizeRequested) {
                    prevSum = m_clus[Z].iStart;
                    maxC = Z;
                }
                Split(prevSum, cItems - 1, 0, 0, maxC);
            }
            if (m_fUndefined) {
                // Covers the undefined tail of m_data, from cItems to the end, with zero variance
                // and the UNDEFINED_PROB mean.
                clus c1 = new clus(UNDEFINED_PROB, 0, cItems, m_data.LongCount - 1);
                m_clus.Add(c1);
            }

            return (CodebookAndDistortion());
        }

        public double BuildCodebook(int vqSizeRequested) {
            return BuildCodebook(vqSizeRequested, false);
        }

        /// <summary>
        /// Build the codebook. Implements a simple sort of binary division approach.
        /// Repeated splits at the mean give the initial codebook; after that the
        /// cluster with the largest variance is split until the requested size is reached.
        /// </summary>
        /// <param name="vqSizeRequested"></param>
        public double BuildCodebook(int vqSizeRequested, bool fastVQ) {
            // Returns the RMS distortion of the final codebook, or -1 for no data, a size below 2
            // or no defined values.
            if (m_data == null && m_SortedEnumerators == null)
                return -1.0;

            if (vqSizeRequested <= 1)
                return -1.0;

            m_clus.Clear();
            m_fUndefined = false;

            using (new Timer("VQing...")) {
                // In fast mode near-equal values collapse into weighted points, which shortens
                // every later pass over m_data.
                long cItems = SortInput(fastVQ);

                if (cItems <= 0)
                    return -1;

                // One codeword is held back for the undefined cluster.
                if (m_fUndefined)
                    vqSizeRequested--;

                // just do a straight split in 2^log2(size) pieces
                clus c = new clus();
                int stupidMaxLevel = 0;

                bool d = false;
                if (vqSizeRequested > 1 & d) {
                    stupidMaxLevel = (int)(Math.Log(vqSizeRequested, 2));

                    // in case vqSizeRequested is a powwer of 2; stupidMaxLevel might
                    // be off by 1
                    if (1 << stupidMaxLevel >= vqSizeRequested)
                        stupidMaxLevel--;
                }

                // Split recurses at the mean until stopLevel, so a stopLevel of k yields up to 2^k
                // clusters; at 0 the whole defined range becomes a single cluster.
                Split(0, cItems - 1, 0, stupidMaxLevel, -1);

                // presort the clusters to avoid having to keep
                // doing it in ReShuffle. Keep them sorted each round.
                m_clus.Sort(c);


                Logger.WriteLine("Initial codebook size = {0}", m_clus.Count);

                if (vqSizeRequested > 1) {
                    // ReShuffle works on neighbouring pairs, so a single cluster has nothing to
                    // exchange.
                    if (m_clus.Count > 1)
                        ReShuffle(10, m_clus.Count);

                    int sizeAtLastResort = m_clus.Count;

                    while (m_clus.Count < vqSizeRequested) {
                        // Growth stops early when every cluster holds only one repeated value, so
                        // the codebook can end up smaller than requested.
                        int maxc = MaxVarCluster();
                        if (maxc < 0)
                            break;

                        // midrise split? then we would have an even # of clusters and ReShuffle becomes wasteful;
                        // but might be good for small VQ sizes?
                        Split(m_clus[maxc].iStart, m_clus[maxc].iEnd, 0, 1, maxc);

                        // The split above overwrites cluster maxc with its lower half and appends
                        // the upper half at the end, which breaks the order. Every 50 new clusters
                        // the list is therefore re-sorted and its boundaries reshuffled for up to
                        // 10 passes.
                        if (m_clus.Count == sizeAtLastResort + 50) {
                            m_clus.Sort(c);  // sort after reshuffle to enable binary search and improve accuracy
                            ReShuffle(10, m_clus.Count);
                            sizeAtLastResort = m_clus.Count;
                        }
                    }

                    // ReShuffle compares each cluster with its list neighbour and BinarySearch
                    // expects ascending codewords, so this sort must precede both.
                    m_clus.Sort(c); // sort after reshuffle to enable binary search and improve accuracy
                    ReShuffle(m_reShuffle, m_clus.Count);

                    // Appended after the final sort so it stays last, where ComputeVQ and
                    // CodebookAndDistortion expect it.
                    if (m_fUndefined) {
                        clus C = new clus(UNDEFINED_PROB, 0, cItems, m_data.LongCount - 1);
                        m_clus.Add(C);
                    }
                }
            }

            return (CodebookAndDistortion());
        }

        /// <summary>
        /// Copies each cluster mean into m_codebook and returns the weighted RMS error, sqrt(sum
        /// w*(x-c)^2 / sum w). Values 1 and 3 in one cluster with mean 2 give sqrt(2/2) = 1.
        /// Without m_data the result is 0.
        /// </summary>
        protected double CodebookAndDistortion() {
            double err = 0.0;

            //setup the codebook
            m_VQSize = m_clus.Count;

            m_codebook = new double[m_VQSize];
            long totalElems = 0;
            for (int i = 0; i < m_VQSize; i++) {
                m_codebook[i] = m_clus[i].mean;
             
                if (m_data != null) {
                    // The undefined cluster, last when present, is left out of the error.
                    if (i < m_VQSize - 1 || !m_fUndefined) {
                        for (long j = m_clus[i].iStart; j <= m_clus[i].iEnd; j++) {
                            long weight = (m_weight == null) ? 1 : m_weight[j];
                            double diff = m_data[j] - m_codebook[i];
                            err += diff * diff * weight;
                            totalElems += weight;
                        }
                    }
                }
            }
            if (m_data != null && totalElems > 0)
                err = Math.Sqrt(err / totalElems);

            return err;
        }

        public bool WriteCodebook(String filename, bool fVerbose) {
            if (m_codebook == null)
                return false;

            // Verbose output needs one cluster per codeword, which a codebook loaded from a file
            // does not have.
            if (m_clus == null || m_clus.Count < m_VQSize)
                fVerbose = false;
            StreamWriter wtr = new StreamWriter(filename);
            if (fVerbose) {
                wtr.WriteLine("VQSize {0}", m_VQSize);
                wtr.WriteLine("Codeword\tMean\tCount");
            }
            // The most frequent codeword is only tracked in verbose mode; otherwise it stays 0.
            m_MostFreqCW = 0;
            long MaxCount = -1;
            for (int i = 0; i < m_VQSize; i++) {
                if (fVerbose && m_clus != null) {
                    long iCount = (m_clus[i].iEnd - m_clus[i].iStart) + 1;
                    if (m_weight != null) {
                        iCount = 0;
                        for (long j = m_clus[i].iStart; j <= m_clus[i].iEnd; j++)
                            iCount += m_weight[j];
                    }
                    wtr.WriteLine("{0,8} {1}\t{2}", i, m_codebook[i], iCount);
                    if (iCount > MaxCount) {
                        MaxCount = iCount;
                        m_MostFreqCW = i;
                    }
                } else {
                    // just write out the x value
                    wtr.WriteLine("{0}", m_codebook[i]);
                }
            }
            wtr.Close();

            return true;
        }

        /// <summary>
        /// Returns the number of codewords read, 0 for an empty file, or -1 when a verbose header
        /// is not followed by the number of lines it announces.
        /// </summary>
        public int ReadCodebook(String filename) {
            bool fVerbose = false;
            List<double> tempC = new List<double>();
            m_VQSize = 0;
            m_MostFreqCW = 0;
            long MaxCount = -1;

            using (StreamReader rdr = new StreamReader(filename)) {
                String L = rdr.ReadLine();
                // An empty file leaves the existing codebook untouched.
                if (L == null)
                    return 0;

                // first line may have data tag if verbose
                Regex vqSize = new Regex(@"VQSize (\d+)");
                Match m = vqSize.Match(L);
                // A first line of the form "VQSize n" marks the verbose layout written by
                // WriteCodebook.
                if ((fVerbose = m.Success)) {
                    m_VQSize = Int32.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                    L = rdr.ReadLine();
                    if (L == null)
                        return -1;
                    // skip the column header line
                    L = rdr.ReadLine();
                }

                while (L != null) {
                    // this code is compatible with the old verbose formatting
                    // and with the non-verbose

                    String[] aFields = WhitespaceTokenize.TokenizeToArray(L);
                    double xVal = 0;
                    if (fVerbose) {
                        int CWInd = Int32.Parse(aFields[0],CultureInfo.InvariantCulture);
                        xVal = Double.Parse(aFields[1], CultureInfo.InvariantCulture);
                        long Count = Int64.Parse(aFields[2]);
                        tempC.Add(xVal);
                        // On equal counts the earlier codeword is kept.
                        if (Count > MaxCount) {
                            MaxCount = Count;
                            m_MostFreqCW = CWInd;
                        }
                    } else {
                        xVal = Double.Parse(aFields[0], CultureInfo.InvariantCulture);
                        tempC.Add(xVal);
                    }

                    // An undefined value in the file turns on the reserved last codeword for
                    // ComputeVQ.
                    if (IsUndefined(xVal))
                        m_fUndefined = true;

                    L = rdr.ReadLine();
                }
            }

            if (fVerbose && tempC.Count != m_VQSize)
                return -1;

            m_VQSize = tempC.Count;
            m_codebook = tempC.ToArray();
            return m_VQSize;
        }

        #region private stuff

        // work with a fixed size array so can avoid duplicates
        protected long FastVQInitDataGivenEnum(IEnumerator<double>[] sorted_data) {
            // Collapses the merged stream into weighted points. Returns the number of points.
            ChunkedList<double> newData = new ChunkedList<double>(ChunkSize);
            m_weight = new ChunkedList<long>(ChunkSize);

            OneVarStats stats = new OneVarStats();
            double lastf = double.MinValue;
            long totalElems = 0;

            foreach (double f in MergeSortedCollections(sorted_data)) {
                totalElems++;
                // A run is grouped against its first value, not the previous one. Sorted 1.0,
                // 1.0000005, 1.0000009, 2.0 gives one point with mean of about 1.00000047 and
                // weight 3, then 2.0 with weight 1.
                if (!Identical(f, lastf, 1e-6)) {
                    if (stats.LongCount > 0) {
                        newData.Add(stats.Mean);
                        m_weight.Add(stats.LongCount);
                    }
                    stats.Clear();
                    lastf = f;
                }
                stats.AddItem(f);
            }

            // Flushes the final run, which the loop itself never emits.
            if (stats.LongCount > 0) {
                newData.Add(stats.Mean);
                m_weight.Add(stats.LongCount);
            }

            // create the real corpus
            if (m_data != null)
                m_data.Clear();

            // The previous list is cleared after the merge has read it fully, so a list passed to
            // the constructor ends up empty.
            m_data = newData;

            Logger.WriteLine("InitFastVQ: {0:#,0}/{1:#,0} data clusters initially", m_data.LongCount, totalElems);
            
            return m_data.LongCount;
        }

        /// <summary>
        /// Copies the merged stream into a fresh list without weights, leaving any existing
        /// m_weight in place.
        /// </summary>
        protected long InitDataGivenEnum(IEnumerator<double>[] enumerators) {
            ChunkedList<double> newData = new ChunkedList<double>(ChunkSize);

            foreach (double f in MergeSortedCollections(enumerators))
                newData.Add(f);

            Logger.WriteLine("{0:#,0} sorted doubles to be VQed...", newData.LongCount);

            if (m_data != null)
                m_data.Clear();

            m_data = newData;
            return m_data.LongCount;
        }

        /// <summary>
        /// k-way merge: the queue holds one head value per enumerator, tagged with its index. Each
        /// dequeued value is yielded and replaced by the next value from the same enumerator. A
        /// single enumerator is streamed directly.
        /// </summary>
        private IEnumerable<double> MergeSortedCollections(IEnumerator<double>[] enumerators) {
            if (enumerators.Length == 1) {
                IEnumerator<double> E = enumerators[0];
                while (E.MoveNext())
                    yield return E.Current;
                yield break;
            }

            PriorityQueue<Pair<double, int>> q =
                new PriorityQueue<Pair<double, int>>(new FirstPairComparer<double, int>(false));

            for (int i = 0; i < enumerators.Length; i++) {
                if (enumerators[i].MoveNext())
                    q.Enqueue(new Pair<double, int>(enumerators[i].Current, i));
            }

            while (q.Count > 0) {
                Pair<double, int> p = q.Dequeue();

                yield return p.First;

                // Only the enumerator that supplied the dequeued value advances, so each
                // enumerator is read once and in order.
                int origEnumerator = p.Second;
                IEnumerator<double> E = enumerators[origEnumerator];
                if (E.MoveNext())
                    q.Enqueue(new Pair<double, int>(E.Current, origEnumerator));
            }
        }

        /// <summary>
        /// Produces an ascending m_data and returns how many leading entries are defined. Because
        /// undefined values sort last, scanning back from the end finds the boundary.
        /// </summary>
        private long SortInput(bool fastVQ) {
            if (m_data == null && m_SortedEnumerators == null)
                return 0;

            // Stays -1 when m_data is empty or every value is undefined; callers treat any count
            // of 0 or less as failure.
            long cItems = -1;

            if (m_SortedEnumerators == null) {
                if (!m_sortedAlready) {
                    Logger.WriteLine("Sorting {0:#,0} doubles in {1} chunks...", m_data.LongCount, m_data.NumChunks);
                    m_SortedEnumerators = m_data.SortChunks();
                } else {
                    m_SortedEnumerators = new IEnumerator<double>[1];
                    m_SortedEnumerators[0] = m_data.GetEnumerator();
                }
            }

            // Weights are created only once; later fast calls keep the existing m_weight and
            // re-read the already collapsed data.
            if (fastVQ && m_weight == null)
                FastVQInitDataGivenEnum(m_SortedEnumerators);
            else
                InitDataGivenEnum(m_SortedEnumerators);
            m_SortedEnumerators = null; // used up: a later call reads the sorted m_data (and its weights) again

            // search for last defined entry
            for (long i = m_data.LongCount - 1; i >= 0; i--) {
                if (IsUndefined(m_data[i])) {
                    m_fUndefined = true;
                } else {
                    cItems = i + 1;
                    break;
                }
            }
            if (cItems > 0)
                Logger.WriteLine("min={0}, max={1}", m_data[0], m_data[cItems - 1]);
            if (m_fUndefined)
                Logger.WriteLine("Contains undefined value/");

            // From here on m_data itself is the sorted source for later calls.
            m_sortedAlready = true;
            return cItems;
        }

        /// <summary>
        /// Moves each boundary between neighbouring clusters toward the midpoint of their means,
        /// then recomputes both clusters, until a pass changes nothing or MaxIters passes have run.
        /// It requires the clusters to be sorted and contiguous.
        /// </summary>
        int ReShuffle(int MaxIters, int vqsize) {
            int j;
            bool fDidWork = true;

            long cItems = m_clus[vqsize - 1].iEnd;

            Logger.WriteLine("Re-shuffle at codebook size {0}", vqsize);

            for (j = 0; j < MaxIters && fDidWork; j++) {
                fDidWork = false;

                for (int i = 1; i < vqsize; i++) {
                    // Walks back from the left cluster's end while a value lies above the left
                    // mean and strictly closer to the right mean. With means 2 and 6, a value of
                    // 4.5 moves right, while 3.5 stops the walk. Ties stay where they are.
                    long clIndBegin = m_clus[i - 1].iEnd;

                    while (true) {
                        double val = m_data[clIndBegin];
                        double distFromLeft = val - m_clus[i - 1].mean;
                        if (distFromLeft <= 0)
                            break;

                        double distFromRight = m_clus[i].mean - val;
                        if (distFromLeft <= distFromRight)
                            break;

                        clIndBegin--;
                    }

                    // The stopping index becomes the left cluster's new end. Split with stopLevel
                    // 0 recomputes each cluster's mean and variance in place.
                    if (clIndBegin < m_clus[i - 1].iEnd) {
                        Split(m_clus[i - 1].iStart, clIndBegin, 0, 0, i - 1);
                        Split(clIndBegin + 1, m_clus[i].iEnd, 0, 0, i);

                        fDidWork = true;
                        continue;
                    }

                    // Only when nothing moved right does the right cluster's head get the mirrored
                    // check for moving left.
                    clIndBegin = m_clus[i].iStart;

                    while (true) {
                        double val = m_data[clIndBegin];
                        double distFromRight = m_clus[i].mean - val;
                        if (distFromRight <= 0)
                            break;

                        double distFromLeft = val - m_clus[i - 1].mean;
                        if (distFromRight <= distFromLeft)
                            break;

                        clIndBegin++;
                    }

                    // The values before the stopping index move into the left cluster.
                    if (clIndBegin > m_clus[i].iStart) {
                        Split(m_clus[i - 1].iStart, clIndBegin - 1, 0, 0, i - 1);
                        Split(clIndBegin, m_clus[i].iEnd, 0, 0, i);
                        fDidWork = true;
                    }
                }
            }

            // The final pass that found nothing is not counted, so the result is the number of
            // passes that moved a boundary.
            if (!fDidWork)
                j--;

            Logger.WriteLine("\t{0} Iterations of re-shuffling", j);

            return j;
        }

        /// <summary>
        /// Finds the codeword nearest to d in the ascending m_codebook: an exact match is returned
        /// at once, otherwise the last probed index and its two neighbours are compared. Returns -1
        /// when the codebook is empty.
        /// </summary>
        private int BinarySearch(double d) {
            if (m_VQSize <= 0)
                return -1;

            int lo = 0;
            int hi = m_VQSize;
            int mid = 0;

            while (lo < hi) {
                mid = ((hi - lo) / 2) + lo;

                if (d > m_codebook[mid])
                    lo = mid + 1;
                else if (d < m_codebook[mid])
                    hi = mid;
                else
                    return mid;
            }

            // at this point, we've arrived at the index which would take d in the sequence:
            // m_cb[0] < m_cb[1] < ... < m_cb[mid] < d < m_cb[mid+1] < ...

            // now, we get the distance to both nearest neighbors and take the closer one (or use
            // available one in case near the edges)
            int bestDist = mid;
            // With codewords 1, 4, 9 and d = 5 the search ends at mid = 2 (distance 4); index 1 is
            // closer (distance 1) and wins. On equal distances the earlier candidate is kept.
            double currDist = Math.Abs(d - m_codebook[bestDist]);

            if (mid + 1 < m_VQSize) {
                double nextDist = Math.Abs(d - m_codebook[mid + 1]);

                if (nextDist < currDist) {
                    bestDist = mid + 1;
                    currDist = nextDist;
                }
            }

            if (mid - 1 >= 0) {
                double prevDist = Math.Abs(d - m_codebook[mid - 1]);
                if (prevDist < currDist) {
                    bestDist = mid - 1;
                    currDist = prevDist;
                }
            }

            return bestDist;
        }

        /// <summary>
        /// Picks the cluster with the largest squared-deviation sum; on ties the first one wins.
        /// </summary>
        private int MaxVarCluster() {
            double maxvar = -1;
            int maxc = -1;

            for (int i = 0; i < m_clus.Count; i++)
                if (m_clus[i].var > maxvar) {
                    maxvar = m_clus[i].var;
                    maxc = i;
                }

            // Also covers an empty list, where maxvar stays -1.
            if (maxvar < ZEROVAR)
                return -1;

            return maxc;
        }

        /// <summary>
        /// Computes the mean and the squared-deviation sum of m_data[iStart..iEnd], weighted when
        /// m_weight exists. It then either stores the range as one cluster or splits it at the mean
        /// and recurses, adding at most one level per call until stopLevel.
        /// </summary>
        private void Split(long iStart, long iEnd, int currLevel, int stopLevel, int maxc) {
            double mdata = 0;
            double newmean = 0;
            double var = 0;

            // For distributions w/ a lot of repeats, this version speeds
            // the VQ along
            if (m_weight != null) {
                long scount = 0;
                for (long j = iStart; j <= iEnd; j++) {
                    mdata += m_data[j] * m_weight[j];
                    scount += m_weight[j];
                }
                newmean = mdata / scount;
                mdata = 0;
                for (long j = iStart; j <= iEnd; j++) {
                    double diff = m_data[j] - newmean;
                    mdata += diff * diff * m_weight[j];
                }
                // Stored as a total rather than an average, so larger clusters with the same
                // spread rank higher in MaxVarCluster.
                var = mdata;
            } else {
                for (long j = iStart; j <= iEnd; j++)
                    mdata += m_data[j];

                newmean = mdata / (iEnd - iStart + 1);

                mdata = 0;
                for (long j = iStart; j <= iEnd; j++) {
                    double diff = m_data[j] - newmean;
                    mdata += diff * diff;
                }
                var = mdata;
            }
            if (iStart <= iEnd && m_data[iStart] == m_data[iEnd])
                var = 0; // one value repeated (m_data is sorted): its mean's rounding must not make it splittable

            // A stored range writes into slot maxc when one is given; otherwise it is appended.
            if ((currLevel == stopLevel) || (var < ZEROVAR)) {
                if (maxc >= 0) {
                    m_clus[maxc].iStart = iStart;
                    m_clus[maxc].iEnd = iEnd;
                    m_clus[maxc].mean = newmean;
                    m_clus[maxc].var = var;
                } else {
                    clus temp = new clus(newmean, var, iStart, iEnd);
                    m_clus.Add(temp);
                }

                return;
            }

            // The split point is the first value above the mean; the data is sorted and not all
            // equal here, so both halves are non-empty.
            long splitter = iStart;
            for (; splitter <= iEnd; splitter++) {
                if (m_data[splitter] > newmean)
                    break;
            }

            // The lower half reuses slot maxc and the upper half is appended, which is why
            // BuildCodebook re-sorts before reshuffling.
            Split(iStart, splitter - 1, currLevel + 1, stopLevel, maxc);
            Split(splitter, iEnd, currLevel + 1, stopLevel, -1);
        }

        #endregion
    }
}
