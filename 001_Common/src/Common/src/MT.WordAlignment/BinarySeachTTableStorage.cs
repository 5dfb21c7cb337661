/*
 * Holds per-pair word translation counts and probabilities in flat arrays grouped by target id.
 * m_rgiTgt gives each target's start offset, and within that range m_rgiSrcOffset lists the
 * target's source ids in ascending order; m_rgfC and m_rgfProb hold the values for the pair at the
 * same offset. The corpus constructor collects the pairs and lays out the arrays, and every count,
 * probability and lookup method finds its slot through GetOffset's binary search. Callers clear
 * and accumulate counts, then ComputeNormalizedProbsFromCounts turns each target's counts into
 * smoothed probabilities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Collections;
using Common.IO;
using Common.Utils;

namespace Common.MT.WordAlignment
{
    public class BinarySearchTTableStorage : ITTableStorage, ITTableStorage2, IWordTranslationModel
    {
        protected float[] m_rgfC, m_rgfProb;

        /// <summary>
        /// m_rgiTgt has one entry per target id plus an end marker, so target t owns offsets
        /// m_rgiTgt[t] up to m_rgiTgt[t+1]-1; the binary searches rely on the source ids being
        /// sorted ascending within each range.
        /// </summary>
        protected int[] m_rgiTgt, m_rgiSrcOffset;

        public BinarySearchTTableStorage(ModelOneCorpus moc)
        {
            // Each source word is also paired with this [NULL] target id, so every source seen in
            // the corpus gets at least one stored pair.
            int iNull = moc.TargetVocab["[NULL]"];
            using (new Timer("Building model1 storage"))
            {
                List<List<int>> lliSrc = FindPairs(moc, iNull);
                MakeArrays(lliSrc);
            }
        }

        /// <summary>
        /// Reads the arrays in the order SaveBinary writes them: counts, probabilities, target
        /// offsets, source ids.
        /// </summary>
        public BinarySearchTTableStorage(SerializationBuffer sb)
        {
            m_rgfC = sb.ReadFloatArray();
            m_rgfProb = sb.ReadFloatArray();

            int nonZeros = 0;
            for (int i = 0; i < m_rgfProb.Length; i++)
                if (m_rgfProb[i] > 1e-5f)
                    nonZeros++;
            Logger.WriteLine("{0} / {1} probs are nonzero.", nonZeros, m_rgfProb.Length);

            m_rgiTgt = sb.ReadIntArray();
            m_rgiSrcOffset = sb.ReadIntArray();
        }

        /// <summary>
        /// Drops every pair whose probability is below fThreshold and rebuilds the target offsets
        /// over the survivors; each target keeps its sorted source ids, but its range may become
        /// empty.
        /// </summary>
        public void Trim(float fThreshold)
        {
            int val = 0;
            for (int i = 0; i < m_rgfProb.Length; i++)
                if (m_rgfProb[i] < fThreshold)
                    m_rgfProb[i] = 0f;
                else
                    val++;

            float[] rgfProb = new float[val];
            float[] rgfC = new float[val];
            int[] rgiSrcOffset = new int[val];
            int[] rgiTgt = new int[m_rgiTgt.Length];

            int k = 0;
            int l = 0;

            for (int i = 0; i < m_rgfProb.Length; i++)
            {
                if (m_rgfProb[i] < fThreshold)
                    continue;

                // Sets the new start of every target whose old start is at or before i. Example:
                // old starts [0,2,4] keeping offsets 1 and 3 set start 0 to 0 at i=1 and start 1
                // to 1 at i=3, and the tail loop sets the end marker to 2.
                while (m_rgiTgt[l] <= i)
                    rgiTgt[l++] = k;

                rgfProb[k] = m_rgfProb[i];
                rgfC[k] = m_rgfC[i];
                rgiSrcOffset[k] = m_rgiSrcOffset[i];
                k++;
            }
            while (l < rgiTgt.Length)
                rgiTgt[l++] = k;

            m_rgfProb = rgfProb;
            m_rgfC = rgfC;
            m_rgiSrcOffset = rgiSrcOffset;
            m_rgiTgt = rgiTgt;
        }

        public void SaveBinary(SerializationBuffer sb)
        {
            sb.WriteFloatArray(m_rgfC);
            sb.WriteFloatArray(m_rgfProb);
            sb.WriteIntArray(m_rgiTgt);
            sb.WriteIntArray(m_rgiSrcOffset);
        }

        /// <summary>
        /// Flattens the per-target source lists into the offset layout; a target id with an empty
        /// list gets an empty range because its start equals the next start.
        /// </summary>
        void MakeArrays(List<List<int>> lli)
        {
            // fill-out m_rgiTgt, m_rgiSrcOffset.
            int nTargets = lli.Count;
            int nPairs = 0;
            foreach (List<int> lst in lli)
                nPairs += lst.Count;

            m_rgfC = new float[nPairs];
            m_rgfProb = new float[nPairs];

            m_rgiTgt = new int[nTargets + 1];
            m_rgiSrcOffset = new int[nPairs];

            int k = 0;
            for (int i = 0; i < nTargets; i++)
            {
                m_rgiTgt[i] = k;
                foreach (int iSource in lli[i])
                    m_rgiSrcOffset[k++] = iSource;
            }
            m_rgiTgt[nTargets] = k;
        }

        /// <summary>
        /// For each target id, used as the outer list index, collects the distinct source ids that
        /// share a sentence pair with it.
        /// </summary>
        List<List<int>> FindPairs(ModelOneCorpus moc, int iNull)
        {
            List<List<int>> lli = new List<List<int>>();

            int nSentence = 0;
            foreach (IModelOneSentencePair p in moc.Pairs())
            {
                if (++nSentence % 10000 == 0)
                    Logger.WriteLine("Sentence {0}", nSentence);
                foreach (Pair<int, int> iS in p.Source())
                {
                    AddPair(lli, iS.First, iNull);
                    foreach (Pair<int, int> iT in p.Target())
                        AddPair(lli, iS.First, iT.First);
                }
            }
            return lli;
        }

        void AddPair(List<List<int>> lli, int iSource, int iTarget)
        {
            while (lli.Count <= iTarget)
                lli.Add(new List<int>());

            List<int> lstSrc = lli[iTarget];
            if (lstSrc.Count == 0)
            {
                lstSrc.Add(iSource);
                return;
            }

            // Binary search to insert the source.

            int iPosLow = 0;
            int iPosHigh = lstSrc.Count - 1;

            // Keeps the list sorted and free of duplicates. Example: inserting 8 into [3,7,9] ends
            // with iPosLow=2 and gives [3,7,8,9]; inserting 7 returns early.
            while (iPosLow <= iPosHigh)
            {
                int iPosMid = iPosLow + (iPosHigh - iPosLow) / 2;
                int delta = iSource - lstSrc[iPosMid];
                if (delta < 0)
                    iPosHigh = iPosMid - 1;
                else if (delta > 0)
                    iPosLow = iPosMid + 1;
                else if (delta == 0) // Already inserted.
                    return;
            }
            lstSrc.Insert(iPosLow, iSource);
        }

        #region ITTableStorage2 Members

        public void ClearLambdaC()
        {
            m_rgfC = new float[m_rgfC.Length];            
        }

        public void AddToC(int iSource, int iTarget, float dVal)
        {
            if (float.IsInfinity(dVal) || float.IsNaN(dVal))
            {
                Logger.WriteLine("bad frac count in t-table : {0}", dVal);
                return;
            }

            Statics.ThreadSafeAdd(ref m_rgfC[GetOffset(iSource, iTarget)], dVal);
        }

        public float GetC(int iSource, int iTarget)
        {
            return m_rgfC[GetOffset(iSource, iTarget)];
        }

        public void AddToLambda(int iTarget, float dVal)
        {
            throw new Exception("NYI!");
        }

        public float GetLambda(int iTarget)
        {
            throw new Exception("NYI!");
        }

        public IEnumerable<Pair<int, int>> Keys()
        {
            for (int iTarget = 0; iTarget < m_rgiTgt.Length - 1; iTarget++)
                for (int iSrcPos = m_rgiTgt[iTarget]; iSrcPos < m_rgiTgt[iTarget + 1]; iSrcPos++)
                    yield return new Pair<int, int>(m_rgiSrcOffset[iSrcPos], iTarget);
        }

        public void ClearProbs()
        {
            Array.Clear(m_rgfProb, 0, m_rgfProb.Length);
        }

        public void SetProb(Pair<int, int> p, float dVal)
        {
            m_rgfProb[GetOffset(p.First, p.Second)] = dVal;
        }

        #endregion

        #region IWordTranslationModel Members

        public float Prob(int iSource, int iTarget)
        {
            int offset = GetOffset(iSource, iTarget);
            if (offset == -1)
                return 1E-20f;

            return m_rgfProb[offset];
        }

        #endregion

        /// <summary>
        /// Returns the pair's offset, or -1 when the target id is outside the table or the source
        /// id is not in the target's range.
        /// </summary>
        private int GetOffset(int iSource, int iTarget)
        {
            if (iTarget < 0 || iTarget + 1 >= m_rgiTgt.Length)
                return -1;

            int iPosLow = m_rgiTgt[iTarget];
            int iPosHigh = m_rgiTgt[iTarget + 1] - 1;

            while (iPosLow <= iPosHigh)
            {
                int iPosMid = iPosLow + (iPosHigh - iPosLow) / 2;
                int delta = iSource - m_rgiSrcOffset[iPosMid];
                if (delta == 0)
                    return iPosMid;

                if (delta < 0)
                    iPosHigh = iPosMid - 1;
                else
                    iPosLow = iPosMid + 1;
            }
            return -1;
        }

        #region ITTableStorage2 Members

        public void ComputeNormalizedProbsFromCounts(double addLambda, int outcomes)
        {
            // Normalizes over the source ids of each target with add-lambda smoothing: p = (C +
            // addLambda) / (sum of C + addLambda * outcomes). Example: counts 2 and 0, addLambda
            // 0.5 and outcomes 2 give d = 3 and probabilities 2.5/3 and 0.5/3.
            for (int i = 0; i < m_rgiTgt.Length - 1; i++)
            {
                double d = addLambda * outcomes;
                for (int t = m_rgiTgt[i]; t < m_rgiTgt[i + 1]; t++)
                    d += m_rgfC[t];

                for (int t = m_rgiTgt[i]; t < m_rgiTgt[i + 1]; t++)
                {
                    // d is zero only when the group has no counts and no smoothing mass; those
                    // pairs get 0 instead of a division by zero.
                    if (d == 0)
                        m_rgfProb[t] = 0f;
                    else
                        m_rgfProb[t] = (float)((m_rgfC[t] + addLambda) / d);
                }
            }
        }

        #endregion
    }
}
