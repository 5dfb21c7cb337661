/*
 * Keeps the highest-scoring candidates of a search, sorted by descending BeamScore, within a
 * maximum width and a score threshold relative to the best. The threshold is stored as a
 * logarithm, so a candidate survives only if its score is at least best + log(Threshold).
 * Candidates that share a Signature recombine, so only the better of the two stays. Add can let
 * the list grow beyond the width, and Prune trims it back.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Collections
{
    public class Beam<T> : IBeam<T>
        where T : ICandidate
    {
        protected int m_iMaxWidth;
        protected float m_fThresh;
        protected float m_fBestScore;
        protected List<T> m_lt;
        protected CandidateComparer m_cc = new CandidateComparer();

        public Beam(int MaxWidth, float Threshold)
        {
            m_iMaxWidth = MaxWidth;
            // For example, a Threshold of 0.01 gives about -4.6, so with a best score of -2
            // anything below about -6.6 is rejected.
            m_fThresh = (float)Math.Log(Threshold);
            m_lt = new List<T>();
        }

        public class CandidateComparer : IComparer<T>
        {
            public int Compare(T x, T y)
            {
                // Taking the sign of y minus x puts higher scores first, so index 0 is always the
                // best.
                return Math.Sign(y.BeamScore - x.BeamScore);
            }
        }

        public BeamAddResult Add(T t, out T tReplaced, out bool fNewBest)
        {
            tReplaced = default(T);
            fNewBest = m_lt.Count == 0 || t.BeamScore > Best.BeamScore;
            if (m_lt.Count > 0)
            {
                if (Best.BeamScore + m_fThresh > t.BeamScore ||
                    (m_lt.Count == m_iMaxWidth && t.BeamScore < Worst.BeamScore))
                {
                    return BeamAddResult.Discarded;
                }
            }

            for (int i = 0; i < m_lt.Count; i++)
            {
                // A matching signature means the two candidates recombine: the better-scored one
                // keeps the slot, and the list is re-sorted.
                if (m_lt[i].Signature == t.Signature)
                {
                    if (m_lt[i].BeamScore < t.BeamScore)
                    {
                        tReplaced = m_lt[i];
                        m_lt[i] = t;
                        m_lt.Sort(m_cc);
                        return BeamAddResult.RecombinedBetter;
                    }
                    return BeamAddResult.RecombinedWorse;
                }
            }

            m_lt.Add(t);
            m_lt.Sort(m_cc);
            return BeamAddResult.Added;
        }

        public int Prune()
        {
            int iPruned = 0;
            if (m_lt.Count > m_iMaxWidth)
            {
                int iCount = m_lt.Count;
                // The entries past the width are the lowest scores, because the list stays sorted.
                m_lt.RemoveRange(m_iMaxWidth, m_lt.Count - m_iMaxWidth);
                iPruned += iCount - m_lt.Count;
            }
            if (m_lt.Count == 0)
            {
                return iPruned;
            }
            m_lt.Sort(m_cc);
            float fPrune = Best.BeamScore + m_fThresh;
            int i = m_lt.Count;
            // Walks back from the worst entry and stops at index 1, so the best candidate is never
            // pruned.
            while (i > 1 && m_lt[i - 1].BeamScore < fPrune)
            {
                i--;
            }
            if (i < m_lt.Count)
            {
                iPruned = m_lt.Count - i;
                m_lt.RemoveRange(i, m_lt.Count - i);
            }
            return iPruned;
        }

        public T Best
        {
            get
            {
                return m_lt[0];
            }
        }

        public T Worst
        {
            get
            {
                return m_lt[m_lt.Count - 1];
            }
        }

        public int Count
        {
            get
            {
                return m_lt.Count;
            }
        }

        public float LowerBound
        {
            get
            {
                if (m_lt.Count == 0)
                {
                    return float.NegativeInfinity;
                }
                // The lowest score Add would still accept: the threshold cutoff, raised to the
                // worst score on the beam once the beam is exactly full.
                float fLowerBound = Best.BeamScore + m_fThresh;
                if (m_lt.Count == m_iMaxWidth)
                {
                    float fWorstOnBeam = Worst.BeamScore;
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
            return m_lt.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return m_lt.GetEnumerator();
        }

        
    }
}
