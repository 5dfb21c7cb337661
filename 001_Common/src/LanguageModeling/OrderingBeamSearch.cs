using System;
using System.Collections.Generic;
using Common.Collections;
using Common.Text;

namespace Common.LanguageModeling
{
    /// <summary>
    /// Looks for the orders of a bag of words that a language model likes best: a beam search that appends one
    /// unused word at a time, scored like LanguageModelUtils.SentenceLogprob.
    /// </summary>
    public class OrderingBeamSearch
    {
        private const int BeamSize = 100;

        private ILanguageModel m_lm;

        public OrderingBeamSearch(ILanguageModel lm)
        {
            m_lm = lm;
        }

        /// <summary>
        /// The complete orderings left in the beam, best first under the comparer (null: the highest score).
        /// </summary>
        public IList<Candidate> BestOrderings(int[] words, IComparer<Candidate> comparer)
        {
            if (comparer == null)
            {
                comparer = Comparer<Candidate>.Default;
            }
            // each sequence holds the begin markers, the words placed so far and a slot for the end marker
            int[] frame = LanguageModelUtils.Frame(m_lm, new int[words.Length]);
            int pre = m_lm.NGramOrder - 1;
            List<Candidate> beam = new List<Candidate>();
            beam.Add(new Candidate(frame, new bool[words.Length], 0));
            for (int pos = pre; pos < frame.Length; pos++)
            {
                FixedSizePrioQueue<Candidate> next = new FixedSizePrioQueue<Candidate>(BeamSize, comparer);
                foreach (Candidate c in beam)
                {
                    if (pos == frame.Length - 1)
                    {
                        next.Enqueue(Extend(c, pos, -1, m_lm.EndBoundaryMarkerID));
                        continue;
                    }
                    HashSet<int> tried = new HashSet<int>();
                    for (int i = 0; i < words.Length; i++)
                    {
                        if (!c.m_used[i] && tried.Add(words[i]))
                        {
                            next.Enqueue(Extend(c, pos, i, words[i]));
                        }
                    }
                }
                beam = new List<Candidate>(next);
            }
            foreach (Candidate c in beam)
            {
                c.TargetString = VocabUtils.UntokenizeSublist(c.m_seq, pre, words.Length, m_lm.Vocab);
            }
            return beam;
        }

        private Candidate Extend(Candidate c, int pos, int iWord, int id)
        {
            int[] seq = (int[])c.m_seq.Clone();
            seq[pos] = id;
            bool[] used = (bool[])c.m_used.Clone();
            if (iWord >= 0)
            {
                used[iWord] = true;
            }
            return new Candidate(seq, used, c.Score + LanguageModelUtils.WordLogprob(m_lm, seq, pos));
        }

        /// <summary>
        /// An ordering (complete or not) and its log probability; ordered by score.
        /// </summary>
        public class Candidate : IComparable<Candidate>
        {
            internal int[] m_seq;
            internal bool[] m_used;

            internal Candidate(int[] seq, bool[] used, double score)
            {
                m_seq = seq;
                m_used = used;
                Score = score;
            }

            public double Score { get; private set; }

            /// <summary>The words in this order, separated by a space.</summary>
            public string TargetString { get; internal set; }

            public int CompareTo(Candidate other)
            {
                return Score.CompareTo(other.Score);
            }

            public override string ToString()
            {
                return string.Format("{0:0.000}\t{1}", Score, TargetString);
            }
        }

        /// <summary>
        /// Reverses the natural order of T, so that the search keeps the worst candidates.
        /// </summary>
        public class AntiComparer<T> : IComparer<T> where T : IComparable<T>
        {
            public int Compare(T x, T y)
            {
                return y.CompareTo(x);
            }
        }
    }
}
