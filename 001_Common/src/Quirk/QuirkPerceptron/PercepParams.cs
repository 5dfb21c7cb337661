/*
 * Holds linear weights over string-named features for perceptron-style training. The feature
 * vocabulary stays locked except while an update or load adds names, so scoring never grows it.
 * Update turns gold minus response into an int-keyed vector scaled by a step size and hands it to
 * the weight vector. Save and Load read and write "name\tweight" lines.
 */
using System;
using System.Linq;
using System.IO;
using Common.IO;
using Common.Text;

namespace Common.PerceptronUtil
{
	public class PercepParams
	{
        /// <summary>
        /// With an interval of 1, m_iNumUpdates % 1 is 0, so the flag passed to m_weights.Update is
        /// true on every call.
        /// </summary>
        private const int m_iUpdateInterval = 1;
		/// <summary>
		/// Difference components no larger than this in magnitude are dropped before encoding, so
		/// they add no vocabulary entries.
		/// </summary>
		private const double m_tolerance = 0.000001;
        private int m_iNumUpdates = 0;
        private IVocab m_featVoc;
		private IWeightVector m_weights;
        /// <summary>
        /// Upper bound on the step size tau in the loss-scaled Update.
        /// </summary>
        private double m_dReg = 10.0;

        public PercepParams() {
            m_featVoc = new Vocab();
		    m_weights = new DynamicWeightVector ();
            m_featVoc.Lock();
        }

        public PercepParams(double dReg) : this() {
            m_dReg = dReg;
        }


        /// <summary>
        /// Reads lines of the form "s v name value" and stores the name wrapped in brackets; e.g.
        /// "s v foo 0.5" sets "[foo]" to 0.5. Lines without the prefix are skipped.
        /// </summary>
        public PercepParams(double dReg, string sInit)
            : this(dReg)
        {
            if (!string.IsNullOrEmpty(sInit))
            {
                m_featVoc.Unlock();
                string sPrefix = "s v ";
                FeatureVector fvUpdate = new FeatureVector();
                foreach (string sLine in FileEnum.GetLines(sInit))
                {
                    if (sLine.StartsWith(sPrefix))
                    {
                        string[] rgFields = sLine.Substring(sPrefix.Length).Split(new char[] { ' ' });
                        fvUpdate.Add(m_featVoc.Encode("[" + rgFields[0] + "]"), double.Parse(rgFields[1]));
                    }
                }
                m_featVoc.Lock();
                m_weights.Update(fvUpdate, true);
            }
        }

	    public double FWeight(string s) {
		    return m_weights.FWeight (m_featVoc.Lookup(s));
	    }

        public void Update(StrFeatureVector fResp, StrFeatureVector fGold)
        {
            StrFeatureVector fgMinusfr = new StrFeatureVector(fGold);
            fgMinusfr.Subtract(fResp);
            LossUpdate(fgMinusfr, 1.0);
        }

        public void Update(StrFeatureVector fResp, StrFeatureVector fGold, double dLoss)
        {
            StrFeatureVector fgMinusfr = new StrFeatureVector(fGold);
            fgMinusfr.Subtract(fResp);
            double dTau =0.0;
            if (dLoss > 0.0) {
                // tau = min(m_dReg, loss / ||gold - response||); e.g. loss 2 and norm 4 give 0.5.
                // A zero norm makes the ratio infinite, so tau becomes m_dReg. A loss of 0 or less
                // gives no update.
                dTau = Math.Min(m_dReg, dLoss / fgMinusfr.L2Norm());
            }
            LossUpdate(fgMinusfr,dTau);
        }

        private void LossUpdate(StrFeatureVector fvUpdate, double dTau) {
            FeatureVector fvUpdateInt = new FeatureVector();
            // The vocabulary is unlocked so that the indexer can add unseen feature names, and
            // relocked before the weights change.
            m_featVoc.Unlock();
            foreach (var kv in fvUpdate.FeatVals())
            {
                if (Math.Abs(kv.Second) > m_tolerance)
                {
                    fvUpdateInt.Add(m_featVoc[kv.First], dTau * kv.Second);
                }
            }
            m_featVoc.Lock();
            m_weights.Update(fvUpdateInt, (m_iNumUpdates % m_iUpdateInterval) == 0);
        }

        public PercepParams GetAverageParams()
        {
            // The initializer replaces the fresh vocabulary created by the constructor, so the
            // result shares this instance's vocabulary object.
            return new PercepParams() { m_featVoc = m_featVoc, m_weights = m_weights.GetAverageWV() };
        }

        /// <summary>
        /// Only nonzero weights are written, one "name\tweight" line each, in code order.
        /// </summary>
        public void Save(string sFile) {
            using (TextWriter tw = new StreamWriter(sFile)) {
                for (int i = 0; i < m_featVoc.VocabSize; ++i) {
                    if (m_weights.FWeight(i) != 0.0)
                        tw.WriteLine("{0}\t{1}", m_featVoc[i], m_weights.FWeight(i));
                }
            }
        }

        /// <summary>
        /// Reads the format that Save writes and passes each weight to AddWeightedFeat under its
        /// encoded id.
        /// </summary>
        public void Load(string sFile) {
            m_featVoc.Unlock();
            foreach (string sLine in FileEnum.GetLines(sFile)) {
                string[] rgFields = sLine.Split(new char[] { '\t' });
                int iFeat = m_featVoc.Encode(rgFields[0]);
                m_weights.AddWeightedFeat(iFeat, double.Parse(rgFields[1]));
            }
            m_featVoc.Lock();
        }


    }
}
