using System;
using System.Collections.Generic;

namespace Common.Collections
{
    /// <summary>
    /// Fixed-capacity beam stored in parallel arrays, sorted best-first over the first m_iCount
    /// slots. Slots past m_iCount can still hold stale items.
    /// </summary>
    public class Beam2<T> : IBeam<T>
        where T : ICandidate
    {
        private int m_iMaxWidth;
        private float m_fThreshold;
        private int m_iCount;
        private int m_iPrunedSinceLastCheck;

        private T[] m_rgt;
        private float[] m_rgfScores;
        

        public Beam2(int iMaxWidth, float fThreshold)
        {
            m_iMaxWidth = iMaxWidth;
            m_iCount = 0;
            m_fThreshold = (float)Math.Log(fThreshold);
            m_rgt = new T[m_iMaxWidth];
            m_rgfScores = new float[m_iMaxWidth];
        }

        public BeamAddResult Add(T t, out T tReplaced, out bool fNewBest)
        {
            float fTScore = t.BeamScore;
            int iTSignature = t.Signature;
            tReplaced = default(T);
            // With an empty beam the best is negative infinity, so any finite score is a new best
            // and passes the threshold test.
            float fBestScore = m_iCount > 0 ? m_rgfScores[0] : float.NegativeInfinity;
            fNewBest = fTScore > fBestScore;

            // special check, as it's cheap and avoids an O(N) search for the sig when we can
            // simply throw the candidate away
            if (m_iCount == m_iMaxWidth && fTScore < m_rgfScores[m_iCount - 1])
            {
                return BeamAddResult.Discarded;
            }

            if (fTScore < fBestScore + m_fThreshold)
            {
                return BeamAddResult.Discarded;
            }
                        
            int iInsertAt = m_iCount;
            // One pass finds a matching Signature and records the first slot whose score is below
            // t's, which is t's sorted position.
            for (int i = 0; i < m_iCount; i++)
            {
                T tCurr = m_rgt[i];
                int iCurrSignature = tCurr.Signature;
                float fScore = m_rgfScores[i];

                if (iTSignature == iCurrSignature)
                {
                    // An equal score replaces the old candidate here.
                    if (fTScore < fScore)
                    {
                        return BeamAddResult.RecombinedWorse;
                    }
                    tReplaced = tCurr;
                    
                    // try to find a better sorted position for the new candidate, but 
                    // retain the spot formerly occupied by the replaced candidate
                    if (i != 0 && iInsertAt != i && iInsertAt != m_iCount)
                    {
                        // copy sig and cost items between former iInsertAt and new iInsert at over to iInsertAt + 1, 
                        // so that we can squeeze our new candidate into iInsertAt
                        Array.Copy(m_rgt, iInsertAt, m_rgt, iInsertAt + 1, i - iInsertAt);
                        Array.Copy(m_rgfScores, iInsertAt, m_rgfScores, iInsertAt + 1, i - iInsertAt);
                    }
                    else
                    {
                        // use the sig and cost items currently occupied by the item being replaced
                        iInsertAt = i;
                    }
                                              
                    // ok, we've got an empty spot and it's going to have sig(t), cost(t)
                    m_rgt[iInsertAt] = t;
                    m_rgfScores[iInsertAt] = fTScore;
                    // A recombined candidate can become the new best, which raises the cutoff for
                    // every entry below it.
                    ThresholdPrune();  // important: must call here, to get the threshold behavior right
                    return BeamAddResult.RecombinedBetter;
                }
                else if (iInsertAt == m_iCount && fTScore > fScore)
                {
                    iInsertAt = i;
                }
            }

            // no sigs match exactly once - stick new candidate in beam
            if (iInsertAt == m_iMaxWidth)
            {
                // Reached only on a full beam when t beats no entry, i.e. ties the worst.
                return BeamAddResult.Discarded;
            }
            if (m_iCount == m_iMaxWidth)
            {
                // On a full beam the last item is shifted off the end and counted as pruned.
                m_iPrunedSinceLastCheck++;
            }
            else
            {
                m_iCount++;
            }
            // we know we've either got to do this, or we've got an open slot at
            // position m_iCount - 1
            // copy the rest of sigs and costs items forward
            // final array is big enough, and all that'll get overwritten is the last
            // element, throwing away our "worst", exactly as we want
            Array.Copy(m_rgt, iInsertAt, m_rgt, iInsertAt + 1, m_iCount - iInsertAt - 1);
            // E.g. width 4 holding 3, inserting at 1: the count becomes 4 and two entries move
            // from slots 1-2 to 2-3.
            Array.Copy(m_rgfScores, iInsertAt, m_rgfScores, iInsertAt + 1, m_iCount - iInsertAt - 1);
            m_rgt[iInsertAt] = t;
            m_rgfScores[iInsertAt] = fTScore;
            ThresholdPrune();

            return BeamAddResult.Added;
            
        }

        /// <summary>
        /// Throws if two non-null items share a Signature. It scans every slot, not only the first
        /// m_iCount.
        /// </summary>
        private void CheckBeam()
        {
            Dictionary<int, T> ht = new Dictionary<int, T>();
            foreach (T t in m_rgt) {
                if (t == null) {
                    continue;
                }
                T tCurr;
                if (ht.TryGetValue(t.Signature, out tCurr)) {
                    throw new Exception("dup sigs on beam!");
                }
                ht[t.Signature] = t;
            }

        }

        

        /// <summary>
        /// Drops trailing items below best plus threshold by shrinking m_iCount. Slot 0 is never
        /// dropped. Scores are read from the items, not the cached array.
        /// </summary>
        private void ThresholdPrune()
        {
            if (m_iCount == 0)
            {
                return;
            }
            float fBest = m_rgt[0].BeamScore;
            float fThreshold = fBest + m_fThreshold;
            for (int i = m_iCount - 1; i > 0; i--) {
                if (m_rgt[i].BeamScore >= fThreshold) {
                    break;
                }
                m_iCount--;
                m_iPrunedSinceLastCheck++;
            }
        }

        /// <summary>
        /// Pruning happens inside Add; this only reports and resets the count dropped since the
        /// last call.
        /// </summary>
        public int Prune()
        {
            int iPruned = m_iPrunedSinceLastCheck;
            m_iPrunedSinceLastCheck = 0;
            return iPruned;
        }

        /// <summary>
        /// On an empty beam this returns whatever slot 0 holds instead of throwing; Worst throws.
        /// </summary>
        public T Best
        {
            get
            {
                return m_rgt[0];
            }
        }

        public T Worst
        {
            get
            {
                return m_rgt[m_iCount - 1];
            }
        }

        public int Count
        {
            get
            {
                return m_iCount;
            }
        }

        public float LowerBound
        {
            get
            {
                if (m_iCount == 0)
                {
                    return float.NegativeInfinity;
                }
                float fLowerBound = m_rgfScores[0] + m_fThreshold;
                if (m_iCount == m_iMaxWidth)
                {
                    // The beam is full, so this slot equals m_iCount - 1.
                    float fWorstOnBeam = m_rgfScores[m_iMaxWidth - 1];
                    if (fWorstOnBeam > fLowerBound)
                    {
                        fLowerBound = fWorstOnBeam;
                    }
                }
                return fLowerBound;
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < m_iCount; i++) {
                yield return m_rgt[i];
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            for (int i = 0; i < m_iCount; i++)
            {
                yield return m_rgt[i];
            }
        }
    }
}
