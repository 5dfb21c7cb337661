using System;
using System.Collections.Generic;

using Common;
using Common.Collections;

namespace Common.MT.BLEU
{
    /// <summary>
    /// Supports incremental computation of a BLEU score, with lookahead capabilities.
    /// </summary>
    [Serializable]
    public class IncrementalBleuFeatures : BleuFeatures
    {
        /// <summary>
        /// Holds reference n-grams up to iLen, with each path stored from the last word backwards.
        /// AppendInPlace walks from the newest token for the same reason.
        /// </summary>
        [Serializable]
        protected class RefTrie : HashTrie
        {
            public RefTrie (int iLen, IEnumerable <int> iiRefTokens) : base ()
            {
                m_liCount = new List <int> ();

                List <int> li = new List<int> (iiRefTokens);
                m_iRefLen = li.Count;

                // Go backward for fast computation of reference copy.
                for (int x = li.Count; x > 0; x--)
                {
                    int idThis = Root;

                    // For the n-gram ending at x - 1, the path reads li[x - 1], li[x - 2] and so
                    // on, stopping at the start of the list.
                    for (int l = 1; l <= iLen && x - l >= 0; l++)   // The length of the substring
                    {
                        idThis = Add (idThis, li [x - l]);

                        // Counts are indexed by node id, so the list grows to cover each new id,
                        // and the gaps stay 0.
                        while (m_liCount.Count <= idThis)
                        {
                            m_liCount.Add (0);
                        }

                        // Each occurrence adds one; a reference a b a gives the node for a a count
                        // of 2.
                        m_liCount [idThis] ++;              // Count this n-gram
                    }
                }
            }

            /// <summary>
            /// Creates a copy of the counts of ngrams in the trie.
            /// Caller mutates to keep track of ngram hits.
            /// </summary>
            /// <returns>The copy of the ngram counts.</returns>
            public int [] GetCountsCopy ()
            {
                // Returns a fresh array, so each scorer can decrement its own counts without
                // touching the shared trie.
                int[] counts = new int[m_liCount.Count];
                m_liCount.CopyTo(counts);
                return counts;
            }

            public int RefLen
            {
                get { return m_iRefLen; }
            }

            protected int m_iRefLen;
            protected List <int> m_liCount;
        }

        public IncrementalBleuFeatures (int iLen, IEnumerable <int> iiRefTokens, bool fPadBeginning)
            : base (iLen)
        {
            m_fPadBeginning = fPadBeginning;

            int[] adummies;

            // Three dummy tokens go in front of the reference here and are appended to the
            // hypothesis below. The opening words then form full-length n-grams that can match.
            if (fPadBeginning)
            {
                adummies = new int[3] { -3, -2, -1 };
                List<int> li = new List<int>(adummies);
                li.AddRange(iiRefTokens);
                iiRefTokens = li;
            }
            else
            {
                adummies = new int[0];
            }

            // Compile reference trie: Copy ref tokens and build trie
            m_reftrie = new RefTrie(iLen, iiRefTokens);

            // Includes the three padding tokens when padding is on; UnpaddedRefLen removes them.
            RefLen = m_reftrie.RefLen;

            // Set current stuff        
            m_cbiTokens = new CircularBuffer<int>(4);

            // Copy trie counts ("available counts") so that you can mutate them
            m_rgiCountsAvail = m_reftrie.GetCountsCopy();

            // Add padding

            foreach (int i in adummies)
            {
                // The counts were copied before this point, so the padding n-grams use up their
                // own reference counts and add to OutLen, NGrams and MatchedNGrams like real
                // tokens.
                AppendInPlace(i);
            }
        }

        public double UnpaddedRefLen
        {
            get
            {
                if (!m_fPadBeginning) return RefLen;
                return RefLen - 3;
            }
        }

        /// <summary>
        /// This function supports incremental computation by returning a new appended version of this
        /// score with an appended word.  The score object is NOT mutated.
        /// </summary>
        /// <param name="iToken">Token to anticipate appending</param>
        /// <returns>A new score object with the token anticipated appended to the source</returns>
        public IncrementalBleuFeatures Append(int iToken)
        {
            // Copy first, then mutate, so this object stays unchanged; the reference trie is
            // shared with the copy.
            IncrementalBleuFeatures ibf = new IncrementalBleuFeatures(this);
            ibf.AppendInPlace(iToken);
            return ibf;
        }
        /// <summary>
        /// This function supports incremental computation by returning a new appended version of this
        /// score with an appended word.  The score object is NOT mutated.
        /// </summary>
        /// <param name="iiTokens">Tokens to anticipate appending</param>
        /// <returns>A new score object with the token anticipated appended to the source</returns>
        public IncrementalBleuFeatures Append(IEnumerable<int> iiTokens)
        {
            IncrementalBleuFeatures ibf = new IncrementalBleuFeatures(this);
            foreach (int iToken in iiTokens)
            {
                ibf.AppendInPlace(iToken);
            }
            return ibf;
        }

        /// <summary>
        /// Renormalized BLEU2 that acts like BLEU at the end
        /// </summary>
        /// <param name="iSourceWords">Number of words in source</param>
        /// <param name="iSourceWordsCovered">Number covered so far</param>
        /// <returns>A renormalized BLEU2 score</returns>
        public double SmoothedBleuScore2(int iSourceWords, int iSourceWordsCovered)
        {
            // Padding counts as covered on both sides, so coverage starts above 0. With 10 source
            // words, 2 covered and padding on, the ratio is (2 + 3) / (10 + 3) ≈ 0.385.
            int iPadLen = m_fPadBeginning ? 3 : 0;
            double SourceFracCovered = (double)(iSourceWordsCovered + iPadLen) / (iSourceWords + iPadLen);
            double adjustedBleu = SmoothedBleuScore();
            double adjustedBrevity = AdjustedBrevityPenalty(SourceFracCovered);
            return adjustedBleu * adjustedBrevity;
        }

        /// <summary>
        /// Compute something along the lines of the expected BP for the entire reference * frac completeness.
        /// </summary>
        /// <param name="dSrcFracCovered">Fractional completeness</param>
        /// <returns>Expected BP2 BP1 with parity when translation complete</returns>
        private double AdjustedBrevityPenalty(double dSrcFracCovered)
        {
            // The reference length is scaled by coverage, so a partial hypothesis is compared with
            // its expected share of the reference. The exponent is capped at 0, so the result
            // never exceeds 1. With RefLen 20, coverage 0.5 and OutLen 8 it is exp(1 - 10/8) ≈
            // 0.78.
            return Math.Exp(Math.Min(1 - RefLen*dSrcFracCovered/OutLen, 0));
        }
        
        /// <summary>
        /// This function supports incremental computation by appending a word
        /// to the source hypothesis and modifying the score in-place.
        /// </summary>
        /// <param name="iToken">Token to consider appending</param>
        public void AppendInPlace(int iToken)
        {
            // Update all length information
            OutLen++;
            
            m_cbiTokens.Append(iToken);
            int cTokens = m_cbiTokens.Count;

            // Update n-gram hits
            int idNext = m_reftrie.Root;
            // Walks from the newest token backwards, matching how RefTrie stores its paths. The
            // l-gram totals rise whether or not anything matches.
            for (int w = Math.Min(N, cTokens), l = 1; l <= w; l++)
            {
                // Register an l-gram occurrence
                NGrams[l - 1]++;

                // Check to see if we have an l-gram occurrence matching the last l tokens
                idNext = m_reftrie.Walk(idNext, m_cbiTokens[cTokens - l]);

                // continue rather than break, so NGrams still counts every longer order ending
                // here.
                if (idNext == m_reftrie.Nil) continue;  // not found: not found for longer ones either!

                // This is the clipping step: each reference occurrence can be matched only once
                // over the whole hypothesis.
                if (m_rgiCountsAvail[idNext] > 0)
                {
                    MatchedNGrams[l - 1]++;
                    m_rgiCountsAvail[idNext]--;
                }
            }
        }
        
        /// <summary>
        /// The copy shares the reference trie but gets its own token buffer and counts array, so
        /// appending to it leaves the original's matches alone. Adding onto a fresh base of the
        /// same order carries over the running totals.
        /// </summary>
        public IncrementalBleuFeatures (IncrementalBleuFeatures ibf) :
            base(ibf.N)     
        {
            Add(ibf);
            m_fPadBeginning = ibf.m_fPadBeginning;
            m_reftrie = ibf.m_reftrie;
            m_cbiTokens = new CircularBuffer<int>(ibf.m_cbiTokens);
            m_rgiCountsAvail = new int[ibf.m_rgiCountsAvail.Length];
            ibf.m_rgiCountsAvail.CopyTo(m_rgiCountsAvail, 0);
        }
        
        protected CircularBuffer<int> m_cbiTokens;
        protected RefTrie m_reftrie;

        // Counts available in the reference
        protected int[] m_rgiCountsAvail;

        /// <summary>
        /// Flags whether the reference and hypothesis are padded at the beginning.
        /// </summary>
        protected bool m_fPadBeginning = true;
    }
}
