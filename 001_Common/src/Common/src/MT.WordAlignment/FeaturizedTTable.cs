/*
 * Replaces the base table's count normalization with a log-linear model fitted to the expected
 * counts, where each source-target pair is scored from its log count and from edit-distance
 * features of the two words' strings. The constructor first fills the base counts with raw
 * sentence co-occurrences to derive Fisher exact test scores, then clears those counts, and
 * precomputes frequency buckets, character-category signatures and per-pair edit distances. On
 * each normalization step the pairs are grouped by target, RProp fits the weights under a Gaussian
 * prior starting from the previous weights, and the scores are turned into probabilities
 * normalized within each target's group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Text;
using Common.Utils;
using Common.Contract;
using Common.IO;
using Common.Collections;
using Common.Optimization;
using Common.Numeric;
using Common.MachineLearning;

namespace Common.MT.WordAlignment
{
    public class FeaturizedTTable : BinarySearchTTableStorage, ITTableStorage2
    {
        protected ModelOneCorpus m_moc;

        protected Vocab m_featureVocab;

        /// <summary>
        /// Accumulate per-word sums of the corpus entries' Second values, then are overwritten in
        /// place with their FreqBucket values.
        /// </summary>
        public int[] m_srcFreqBucket;
        public int[] m_tgtFreqBucket;

        /// <summary>
        /// Weights from the last fit, reused as the starting point while the feature dimension
        /// stays the same.
        /// </summary>
        protected double[] m_prevParams = null;

        protected double[] m_fishers;
        protected double[] m_srcFisherMax;
        protected double[] m_tgtFisherMax;

        protected string[] m_srcSigs;
        protected string[] m_tgtSigs;

        /// <summary>
        /// Edit distance between each pair's source and target strings, indexed by pair offset like
        /// the base arrays.
        /// </summary>
        protected int[] m_distances;

        /// <summary>
        /// Per-pair cache of binary feature ids, filled lazily by ExtractFeatures because these
        /// features depend only on the pair, not on its count.
        /// </summary>
        protected int[][] m_binFeats;
        protected KeyValuePair<int, double>[][] m_realFeats;

        public FeaturizedTTable(ModelOneCorpus c)
            : base(c)
        {
            m_moc = c;
            m_featureVocab = new Vocab(false);

            m_srcFreqBucket = new int[c.SourceVocab.Count];
            m_tgtFreqBucket = new int[c.TargetVocab.Count];

            using (new Timer("computing Fisher's"))
            {
                int[] srcTotCount = new int[c.SourceVocab.Count];
                int[] tgtTotCount = new int[c.TargetVocab.Count];

                m_srcFisherMax = new double[c.SourceVocab.Count];
                m_tgtFisherMax = new double[c.TargetVocab.Count];

                int cPairs = 0;
                foreach (IModelOneSentencePair sp in c.Pairs())
                {
                    cPairs++;
                    foreach (Pair<int, int> p in sp.Source())
                    {
                        srcTotCount[p.First]++;
                        m_srcFreqBucket[p.First] += p.Second;

                        // Each source entry adds one with every target entry of the same sentence
                        // pair, so m_rgfC briefly holds co-occurrence counts.
                        foreach (Pair<int, int> q in sp.Target())
                            AddToC(p.First, q.First, 1f);
                    }

                    foreach (Pair<int, int> p in sp.Target())
                    {
                        tgtTotCount[p.First]++;
                        m_tgtFreqBucket[p.First] += p.Second;
                    }
                }

                m_fishers = new double[m_rgfProb.Length];
                for (int iTgt = 0; iTgt < m_rgiTgt.Length - 1; iTgt++)
                    for (int iOffs = m_rgiTgt[iTgt]; iOffs < m_rgiTgt[iTgt + 1]; iOffs++)
                    {
                        int iSrc = m_rgiSrcOffset[iOffs];
                        // Stores the negated log probability of the null hypothesis from the
                        // sentence total, both words' totals and the co-occurrence count; its log,
                        // floored at 1e-10, updates the per-word maxima.
                        m_fishers[iOffs] = -FishersExactTest.LogprobOfNullHyp(cPairs, srcTotCount[iSrc], tgtTotCount[iTgt], (int)m_rgfC[iOffs]);
                        double d = Math.Log(Math.Max(1e-10, m_fishers[iOffs]));

                        m_srcFisherMax[iSrc] = Math.Max(m_srcFisherMax[iSrc], d);
                        m_tgtFisherMax[iTgt] = Math.Max(m_tgtFisherMax[iTgt], d);

                        // Clears the borrowed count slot so the expected counts later start from
                        // zero.
                        m_rgfC[iOffs] = 0f;
                    }
            }

            using (new Timer("Computing sigs"))
            {
                m_srcSigs = new string[c.SourceVocab.Count];
                m_tgtSigs = new string[c.TargetVocab.Count];
                for (int i = 0; i < c.SourceVocab.Count; i++)
                {
                    // Must come after the corpus scan, since it replaces the accumulated total in
                    // place.
                    m_srcFreqBucket[i] = FreqBucket(m_srcFreqBucket[i]);
                    m_srcSigs[i] = Sig(c.SourceVocab[i]);
                }
                for (int i = 0; i < c.TargetVocab.Count; i++)
                {
                    m_tgtFreqBucket[i] = FreqBucket(m_tgtFreqBucket[i]);
                    m_tgtSigs[i] = Sig(c.TargetVocab[i]);
                }
            }

            for (int i = 0; i < 10; i++)
                Console.WriteLine("{0} -> {1} {2}", c.SourceVocab[i], m_srcFreqBucket[i], Sig(c.SourceVocab[i]));
            for (int i = 0; i < 10; i++)
                Console.WriteLine("{0} -> {1} {2}", c.TargetVocab[i], m_tgtFreqBucket[i], Sig(c.TargetVocab[i]));

            using (new Timer("Computing distances"))
            {
                m_distances = new int[m_rgfProb.Length];
                for (int iTgt = 0; iTgt < m_rgiTgt.Length - 1; iTgt++)
                    for (int iOffs = m_rgiTgt[iTgt]; iOffs < m_rgiTgt[iTgt + 1]; iOffs++)
                    {
                        int iSrc = m_rgiSrcOffset[iOffs];
                        m_distances[iOffs] = EditDistance.Distance(c.SourceVocab[iSrc], c.TargetVocab[iTgt]);
                    }
            }

            m_binFeats = new int[m_rgfProb.Length][];
            m_realFeats = new KeyValuePair<int, double>[m_rgfProb.Length][];
        }

        int FreqBucket(int i)
        {
            return Statics.TopBits(i, 3);
        }

        /// <summary>
        /// Loads only the base storage; the corpus, vocabularies and feature caches stay unset.
        /// </summary>
        public FeaturizedTTable(SerializationBuffer sb) : base(sb) { }

        void ITTableStorage2.ComputeNormalizedProbsFromCounts(double addLambda, int outcomes) 
        {
            FeaturizedEMDataset ds = new FeaturizedEMDataset();
            ds.BeginTraining();
            int j = 0;
            // Each target id becomes one group begun with its summed count, and each of its pairs
            // is an example weighted by its own count.
            for (int t = 0; t < m_rgiTgt.Length - 1; t++)
            {
                // Prints progress once more than 10000 offsets have passed since the last print.
                if (m_rgiTgt[t] - j > 10000)
                {
                    Console.Out.Write("{0} / {1}   \r", m_rgiTgt[t], m_rgfC.Length - 1);
                    Console.Out.Flush();
                    j = m_rgiTgt[t];
                }
                double lambda = 0;
                for (int x = m_rgiTgt[t]; x < m_rgiTgt[t + 1]; x++)
                    lambda += m_rgfC[x];
                ds.BeginGroup(lambda);

                for (int x = m_rgiTgt[t]; x < m_rgiTgt[t + 1]; x++)
                {
                    ds.BeginExample(m_rgfC[x]);
                    ExtractFeatures(m_rgiSrcOffset[x], t, x, m_rgfC[x], delegate(int idx) { ds.AddBinaryFeature(idx); }, delegate(int idx, double val) { ds.AddRealFeature(idx, val); });
                    ds.EndExample();
                }
                ds.EndGroup();
            }
            Console.WriteLine();
            ds.EndTraining();
            RProp rp = new RProp();
            // On a fresh start every weight is 1.0, and with at least two real features the first
            // two real-feature weights are set to fixed values; otherwise the last fit is the
            // starting point.
            if (m_prevParams == null || m_prevParams.Length != ds.Dimension)
            {
                double[] p = new double[ds.Dimension];
                for (int x = 0; x < ds.Dimension; x++)
                    p[x] = 1.0;
                if (ds.RealFeatures >= 2)
                {
                    p[ds.BinaryFeatures] =      0.038122110450421;
                    p[ds.BinaryFeatures + 1] =  0.749961222182256;
                }
                m_prevParams = p;            
            }
            ds.AddL0 = false;
            // RProp minimizes the dataset objective wrapped with a Gaussian prior of parameter
            // 100, with tolerance 0.01.
            double[] vec = rp.Minimize(new LogGaussianPriorWrapper(ds, 100), 0.01, m_prevParams);
            m_prevParams = vec;

            // Groups binary features by the part of their name before '=' and prints the 20
            // largest weights by absolute value in each group.
            var gr = from i in Range(0, ds.BinaryFeatures, 1)
                     let kvp = new KeyValuePair<string, double>(m_featureVocab[i], m_prevParams[i])
                     group kvp by BeforeEqual(kvp.Key) into g
                     select g;
            foreach (var group in gr)
            {
                foreach (var item in (from p in @group orderby Math.Abs(p.Value) descending select p).Take(20))
                    Console.WriteLine("{0:0.0000}\t{1}", item.Value, item.Key);
            }

            if (ds.RealFeatures > 0)
                Console.WriteLine("RealParams = {0}", Range(ds.BinaryFeatures, ds.Dimension, 1).Select(i => vec[i]).Select(x => x.ToString()).Aggregate((x, y) => x + ", " + y));

            int numBinaryFeatures = ds.BinaryFeatures;
            // The weight vector lays out binary features first and real features after them, hence
            // the numBinaryFeatures shift for real feature ids.
            for (int t = 0; t < m_rgiTgt.Length - 1; t++)
            {
                double groupSum = double.NegativeInfinity;
                for (int x = m_rgiTgt[t]; x < m_rgiTgt[t + 1]; x++)
                {
                    double candidateSum = 0.0;
                    ExtractFeatures(m_rgiSrcOffset[x], t, x, m_rgfC[x], delegate(int idx) { candidateSum += vec[idx]; }, delegate(int idx, double val) { candidateSum += vec[idx + numBinaryFeatures]*val;  });
                    m_rgfProb[x] = (float) candidateSum;
                    // groupSum folds the scores with MyMath.SoftMax starting from negative
                    // infinity, and each stored score then becomes exp(score - groupSum),
                    // normalizing within the target's group.
                    groupSum = MyMath.SoftMax(groupSum, candidateSum);
                }
                for (int x = m_rgiTgt[t]; x < m_rgiTgt[t + 1]; x++)
                {
                    m_rgfProb[x] = (float)Math.Exp(m_rgfProb[x] - groupSum);
                }
            }
        }

        /// <summary>
        /// Example: "edit dist = 4" gives "edit dist ", while "identity", having no '=', is
        /// returned whole.
        /// </summary>
        public static string BeforeEqual(string s)
        {
            var equal = s.IndexOf('=');
            if (equal == -1)
                return s;
            else
                return s.Substring(0, equal);
        }

        public static IEnumerable<int> Range(int min, int exclusiveMax, int step)
        {
            for (int i = min; i < exclusiveMax; i += step)
                yield return i;
        }
        /// <summary>
        /// Example: Prefix("alignment", 4) gives "alig..."; strings of length len or less come back
        /// unchanged.
        /// </summary>
        string Prefix(string s, int len)
        {
            if (s.Length > len)
                return s.Substring(0, len) + "...";
            else
                return s;
        } 
        /// <summary>
        /// Joins the distinct Unicode categories of the characters with '-'; the empty check is
        /// needed because Aggregate throws on an empty sequence.
        /// </summary>
        string Sig(string s)
        {
            if (string.IsNullOrEmpty(s))
                return "";
            else
                return (from c in s select char.GetUnicodeCategory(c)).Distinct().Select(cat => cat.ToString()).Aggregate((x, y) => x + "-" + y);
        }

        void ExtractFeatures(int src, int tgt, int pairid, float count, Action<int> addBinaryFeat, Action<int, double> addRealFeat)
        {
            // Real feature 0 is the log of the pair's count, floored so a count of 0 gives
            // log(1e-10), about -23.03; it is recomputed on every call because counts change
            // between steps.
            addRealFeat(0, Math.Log(Math.Max(count, 1e-10)));

            if (m_binFeats[pairid] == null)
            {
                var bins = new List<int>();

                string ws = m_moc.SourceVocab[src];
                string es = m_moc.TargetVocab[tgt];
                if (m_distances[pairid] == 0)
                    bins.Add(m_featureVocab["identity"]);

                // Scales the edit distance by the combined length. Example: distance 2 between two
                // 5-letter words gives 2*20/10 = 4 and the feature "edit dist = 4"; values above 5
                // add nothing, and an identical pair gets both "identity" and "edit dist = 0".
                int rel = m_distances[pairid] * 20 / (ws.Length + es.Length);
                if (rel <= 5)
                    bins.Add(m_featureVocab["edit dist = " + rel]);
                m_binFeats[pairid] = bins.ToArray();
            }

            foreach (int item in m_binFeats[pairid])
                addBinaryFeat(item);
        }
    }
}
