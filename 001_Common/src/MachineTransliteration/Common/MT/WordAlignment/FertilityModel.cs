/*
 * Two fertility models give, for a word id and a fertility, a probability over nine buckets, with
 * fertilities of 8 or more folded into the last bucket. Both start from a Poisson prior with mean
 * 1 and use the same cycle. Callers add fractional counts with AddToFractionalCount during a pass,
 * then call RecomputeProbs, which turns the counts into per-word probabilities and clears the
 * counts for the next pass. FertilityModel smooths the counts with the prior.
 * FeaturizedFertilityModel fits feature weights with RProp and normalizes the scores per word.
 * SaveBinary and the SerializationBuffer constructor share one field order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Numeric;
using Common.MachineLearning;
using Common.Optimization;
using Common.Collections;
using Common.Text;
using Common.Probability;
using Common.IO;

namespace Common.MT.WordAlignment
{
	public class FertilityModel : IFertilityModel
	{
		public FertilityModel()
		{
			// Fills the prior for buckets 0..7 and gives bucket 8 the leftover mass, so the nine
			// values sum to 1. With mean 1, P(0) = P(1) = e^-1 ≈ 0.368 and P(2) ≈ 0.184.
			double dCumulative = 0;
			for (int i = 0; i < MAX_FERTILITY-1; i++)
				dCumulative += m_rgdPoissonProb[i] = PoissonProb(i, m_dPoissonMean);
			m_rgdPoissonProb[MAX_FERTILITY - 1] = 1 - dCumulative;
		}

		public FertilityModel(SerializationBuffer sb)
		{
			// A loaded model counts as trained, so FertilityProb reads the stored per-word
			// probabilities. Reads follow SaveBinary's order: mean, prior, word count, then counts
			// and probabilities for each word.
			m_fInit = true;
			m_dPoissonMean = sb.ReadDouble();
			m_rgdPoissonProb = sb.ReadDoubleArray();
			int cLine = sb.ReadInt();
			for (int l = 0; l < cLine; l++)
			{
				Counts c = new Counts();
				c.m_rgdCounts = sb.ReadDoubleArray();
				c.m_rgdProbs = sb.ReadDoubleArray();
				m_lc.Add(c);
			}
		}
		public void SaveBinary(SerializationBuffer sb)
		{
			sb.WriteDouble(m_dPoissonMean);
			sb.WriteDoubleArray(m_rgdPoissonProb);
			sb.WriteInt(m_lc.Count);
			for (int l = 0; l < m_lc.Count; l++)
			{
				sb.WriteDoubleArray(m_lc[l].m_rgdCounts);
				sb.WriteDoubleArray(m_lc[l].m_rgdProbs);
			}
		}

		private double PoissonProb(int k, double dPoissonMean)
		{
			// Poisson probability e^-mean · mean^k / k!, computed through logs so that k! is never
			// formed directly.
			return Math.Exp(-dPoissonMean + k * Math.Log(dPoissonMean) - LogFactorial(k));
		}
		private double LogFactorial(int k)
		{
			double r = 0;
			for (int i = 2; i <= k; i++)
				r += Math.Log(i);
			return r;
		}


		public double FertilityProb(int iWord, int iFertility)
		{
			// Fertilities above 8 are clamped into the last bucket. Before the first
			// RecomputeProbs, or for a word id past the list, the Poisson prior is returned
			// instead.
			iFertility = Math.Min(iFertility, MAX_FERTILITY - 1);
			if (!m_fInit || m_lc.Count <= iWord || m_lc[iWord] == null)
				return m_rgdPoissonProb[iFertility];
			return m_lc[iWord].m_rgdProbs[iFertility];
		}


		public void AddToFractionalCount(int iWord, int iFertility, double fracCount)
		{
			// Grows the list to cover iWord. Words skipped over get zero-count entries, which hold
			// exactly the prior after RecomputeProbs.
			while (m_lc.Count <= iWord)
				m_lc.Add(new Counts());
			iFertility = Math.Min(iFertility, MAX_FERTILITY - 1);
			m_lc[iWord].m_rgdCounts[iFertility] += fracCount;
		}

		public void RecomputeProbs()
		{
			m_fInit = true;
			foreach (var c in m_lc)
			{
				// Starting the total at 1 accounts for the prior's mass, so each probability is
				// (count + prior) / (total counts + 1) and the nine sum to 1. Example: 3.0 counts
				// all on fertility 1 give a total of 4, so P(1) = (3 + 0.368) / 4 ≈ 0.842 and P(0)
				// = 0.368 / 4 ≈ 0.092.
				double dTotal = 1;
				for (int i = 0; i < MAX_FERTILITY; i++)
					dTotal += c.m_rgdCounts[i];

				for (int i = 0; i < MAX_FERTILITY; i++)
				{
					c.m_rgdProbs[i] = (c.m_rgdCounts[i] + m_rgdPoissonProb[i]) / dTotal;
					// Counts are cleared so the next pass accumulates from zero.
					c.m_rgdCounts[i] = 0;
				}
			}
		}
		public void WriteModel(IVocab v, string sOutfile)
		{
			using (var sw = new System.IO.StreamWriter(sOutfile))

				for (int i = 0; i < m_lc.Count; i++)
				{
					// Writes one line per word id: the vocab entry, then its nine probabilities,
					// tab-separated, to four decimals.
					sw.Write(v[i]);
					foreach (var d in m_lc[i].m_rgdProbs)
						sw.Write("\t{0:0.0000}", d);
					sw.WriteLine();
				}
		}

        /// <summary>
        /// Per-word buckets: the counts gathered during a pass and the probabilities FertilityProb
        /// reads.
        /// </summary>
        class Counts
        {
            public double[] m_rgdCounts = new double[MAX_FERTILITY];
            public double[] m_rgdProbs = new double[MAX_FERTILITY];
        }

        public const int MAX_FERTILITY = 9;
        bool m_fInit = false;

        double m_dPoissonMean = 1;
        double[] m_rgdPoissonProb = new double[MAX_FERTILITY];

        List<Counts> m_lc = new List<Counts>();
	}

    /// <summary>
    /// Same interface and storage as FertilityModel, but RecomputeProbs fits feature weights
    /// instead of smoothing with the prior.
    /// </summary>
    public class FeaturizedFertilityModel : IFertilityModel
    {
        public FeaturizedFertilityModel()
        {
            double dCumulative = 0;
            for (int i = 0; i < MAX_FERTILITY - 1; i++)
                dCumulative += m_rgdPoissonProb[i] = PoissonProb(i, m_dPoissonMean);
            m_rgdPoissonProb[MAX_FERTILITY - 1] = 1 - dCumulative;
        }

        public FeaturizedFertilityModel(SerializationBuffer sb)
        {
            m_fInit = true;
            if (System.Diagnostics.Debugger.IsAttached)
                System.Diagnostics.Debugger.Break();
            m_dPoissonMean = sb.ReadDouble();
            m_rgdPoissonProb = sb.ReadDoubleArray();
            int cLine = sb.ReadInt();
            for (int l = 0; l < cLine; l++)
            {
                Counts c = new Counts();
                c.m_rgdCounts = sb.ReadDoubleArray();
                c.m_rgdProbs = sb.ReadDoubleArray();
                m_lc.Add(c);
            }
        }
        public void SaveBinary(SerializationBuffer sb)
        {
            sb.WriteDouble(m_dPoissonMean);
            sb.WriteDoubleArray(m_rgdPoissonProb);
            sb.WriteInt(m_lc.Count);
            for (int l = 0; l < m_lc.Count; l++)
            {
                sb.WriteDoubleArray(m_lc[l].m_rgdCounts);
                sb.WriteDoubleArray(m_lc[l].m_rgdProbs);
            }
        }

        private double PoissonProb(int k, double dPoissonMean)
        {
            return Math.Exp(-dPoissonMean + k * Math.Log(dPoissonMean) - LogFactorial(k));
        }
        private double LogFactorial(int k)
        {
            double r = 0;
            for (int i = 2; i <= k; i++)
                r += Math.Log(i);
            return r;
        }


        public double FertilityProb(int iWord, int iFertility)
        {
            iFertility = Math.Min(iFertility, MAX_FERTILITY - 1);
            if (!m_fInit || m_lc.Count <= iWord || m_lc[iWord] == null)
                return m_rgdPoissonProb[iFertility];
            return m_lc[iWord].m_rgdProbs[iFertility];
        }


        public void AddToFractionalCount(int iWord, int iFertility, double fracCount)
        {
            while (m_lc.Count <= iWord)
                m_lc.Add(new Counts());
            iFertility = Math.Min(iFertility, MAX_FERTILITY - 1);
            m_lc[iWord].m_rgdCounts[iFertility] += fracCount;
        }

        public void RecomputeProbs()
        {
            m_fInit = true;

            // Builds one group per word, weighted by its total count, with one example per
            // fertility weighted by that bucket's count. Unlike FertilityModel, no prior mass is
            // added.
            var ds = new FeaturizedEMDataset();
            ds.BeginTraining();
            for (var iWord = 0; iWord < m_lc.Count; iWord++)
            {
                var c = m_lc[iWord];

                double dTotal = 0;
                for (int iFertility = 0; iFertility < MAX_FERTILITY; iFertility++)
                    dTotal += c.m_rgdCounts[iFertility];

                ds.BeginGroup(dTotal);
                for (int iFertility = 0; iFertility < MAX_FERTILITY; iFertility++)
                {
                    ds.BeginExample(c.m_rgdCounts[iFertility]);
                    ExtractFeatures(iWord, iFertility, c.m_rgdCounts[iFertility],
                        feat =>
                        {
                            ds.AddBinaryFeature(feat);
                        },
                        (feat, val) =>
                        {
                            ds.AddRealFeature(feat, val);
                        });

                    ds.EndExample();
                }
                ds.EndGroup();
            }

            ds.EndTraining();

            ds.AddL0 = false;
            // The previous weights are kept as the starting point when the feature dimension is
            // unchanged.
            if (m_params == null || m_params.Length != ds.Dimension)
                m_params = new double[ds.Dimension];

            var rp = new RProp();
            // RProp minimizes the dataset objective wrapped with a Gaussian prior term of 1.0, to
            // a tolerance of .001.
            m_params = rp.Minimize(new LogGaussianPriorWrapper(ds, 1.0), .001, m_params);

            int cBins = ds.BinaryFeatures;
            // Groups the binary feature names by FeaturizedTTable.BeforeEqual and prints, for each
            // group, up to 20 weights of largest magnitude to the console.
            foreach (var g in FeaturizedTTable.Range(0, ds.BinaryFeatures, 1).Select(i => new KeyValuePair<string, double>(m_binFeatVocab[i], m_params[i])).GroupBy(kvp => FeaturizedTTable.BeforeEqual(kvp.Key)))
            {
                foreach (var kvp in g.OrderByDescending(kvp => Math.Abs(kvp.Value)).Take(20))
                    Console.WriteLine("{0:0.0000}\t{1}", kvp.Value, kvp.Key);
            }

            // Binary weights come first in m_params, so real-valued feature j sits at cBinFeatures
            // + j.
            int cBinFeatures = cBins;
            for (var iWord = 0; iWord < m_lc.Count; iWord++)
            {
                var c = m_lc[iWord];

                for (int iFertility = 0; iFertility < MAX_FERTILITY; iFertility++)
                {
                    double tot = 0;
                    ExtractFeatures(iWord, iFertility, c.m_rgdCounts[iFertility],
                        feat =>
                        {
                            tot += m_params[feat];
                        },
                        (feat, val) =>
                        {
                            tot += m_params[cBinFeatures + feat] * val;
                        });
                    c.m_rgdProbs[iFertility] = tot;
                    c.m_rgdCounts[iFertility] = 0;
                }
                // Each probability is exp of its score minus the SoftMax result over the nine
                // scores. The counts were already cleared above.
                var soft = MyMath.SoftMax(c.m_rgdProbs, MAX_FERTILITY);
                for (int i = 0; i < MAX_FERTILITY; i++)
                    c.m_rgdProbs[i] = Math.Exp(c.m_rgdProbs[i] - soft);
            }
        }


        /// <summary>
        /// Emits a single binary feature per example, named by the fertility value. Since no
        /// feature depends on the word, every word gets the same scores and so the same
        /// distribution.
        /// </summary>
        private void ExtractFeatures(int word, int fertility, double fracCount, Action<int> addBinaryFeat, Action<int, double> addRealFeat)
        {
            addBinaryFeat(m_binFeatVocab["fertility = " + fertility.ToString()]);
        }

        /// <summary>
        /// Cuts p to len characters and appends "...". For example, Prefix("abcdef", 3) gives
        /// "abc...".
        /// </summary>
        private string Prefix(string p, int len)
        {
            if (p.Length <= len)
                return p;

            return p.Substring(0, len) + "...";
        }


        public void WriteModel(IVocab v, string sOutfile)
        {
            using (var sw = new System.IO.StreamWriter(sOutfile))

                for (int i = 0; i < m_lc.Count; i++)
                {
                    sw.Write(v[i]);
                    foreach (var d in m_lc[i].m_rgdProbs)
                        sw.Write("\t{0:0.0000}", d);
                    sw.WriteLine();
                }
        }

        class Counts
        {
            public double[] m_rgdCounts = new double[MAX_FERTILITY];
            public double[] m_rgdProbs = new double[MAX_FERTILITY];
        }
        public const int MAX_FERTILITY = 9;

        public Common.Text.Vocab m_vocab;
        Common.Text.Vocab m_binFeatVocab = new Common.Text.Vocab();
        Common.Text.Vocab m_realFeatVocab = new Common.Text.Vocab();
        bool m_fInit = false;

        double m_dPoissonMean = 1;
        double[] m_rgdPoissonProb = new double[MAX_FERTILITY];

        List<Counts> m_lc = new List<Counts>();

        public double[] m_params;
        public int[] m_freqBucket;
    }
}
