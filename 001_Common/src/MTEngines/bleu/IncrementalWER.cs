using System;
using System.Text;
using System.Collections.Generic;

using Common.Utils;

namespace Common.MT.BLEU
{
    /// <summary>
    /// Helper class that supports incremental word error rate computation including
    /// the ability to compute lookahead statistics.
    /// </summary>
    public class IncrementalWER
    {
        /// <summary>
        /// Create a new incremental word error rate score from a reference sentence
        /// </summary>
        /// <param name="iiRefTokens">Reference sentence tokens</param>
        public IncrementalWER(IEnumerable<int> iiRefTokens, bool fReverse)
        {
            m_rgiRefTokens = new List<int> (iiRefTokens);
            // The reference must not be empty: WER, EditCount and EditCountFromComplement read
            // index RefLen - 1.
            int iRefLen = m_rgiRefTokens.Count;
            // m_rgfCost[j] is the edit cost of aligning the hypothesis so far with the first j + 1
            // reference tokens.
            m_rgfCost = new float [iRefLen];

            // Reversed, m_rgfCost[j] covers the last j + 1 reference tokens, which
            // EditCountFromComplement pairs with a forward score's prefix.
            if (fReverse) m_rgiRefTokens.Reverse ();
           
            // Initialize everything to "insert everything"
            for (int i = 0; i < iRefLen; i++)
            {
                // With an empty hypothesis, reaching reference position j costs j + 1 edits; three
                // tokens give 1, 2, 3.
                m_rgfCost[i] = i + 1;
            }

            // Start off with empty hyp
            m_fOutLen = 0;
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="iwer">IncrementalWER to copy</param>
        public IncrementalWER(IncrementalWER iwer)
        {
            // The reference list is shared, not copied, so MixIn accepts the copy. It must not be
            // modified after construction.
            m_rgiRefTokens = iwer.m_rgiRefTokens;
            // The costs are cloned, so appending to the copy leaves this object unchanged.
            m_rgfCost = (float[]) iwer.m_rgfCost.Clone();
            m_fOutLen = iwer.m_fOutLen;
        }

        /// <summary>
        /// Copy constructor with weight
        /// </summary>
        /// <param name="iwer">IncrementalWER to copy</param>
        /// <param name="fWeight">Weight to weight by</param>
        public IncrementalWER(IncrementalWER iwer, float fWeight):
            this(iwer)
        {
            // Scaling the length and every cost prepares a weighted copy for MixIn.
            m_fOutLen *= fWeight;
            for (int i = 0; i < m_rgfCost.Length; i++)
            {
                m_rgfCost[i] *= fWeight;
            }
        }

        /// <summary>
        /// Scale a score.  Used to prepare a score to be mixed with another one.
        /// </summary>
        /// <param name="fWeight">Weight of this score</param>
        public void Scale(float fWeight)
        {
            m_fOutLen *= fWeight;
            for (int i = 0; i < m_rgfCost.Length; i++)
            {
                m_rgfCost[i] *= fWeight;
            }
        }

        /// <summary>
        /// Mix in another incremental WER.
        /// </summary>
        /// <param name="iwer">Score to mix in</param>
        /// <param name="fWeight">Weight of the other score</param>
        public void MixIn(IncrementalWER iwer, float fWeight)
        {
            // This compares reference identity, not contents, so both scores must descend from the
            // same constructor call.
            if (m_rgiRefTokens != iwer.m_rgiRefTokens)
            {
                throw new Exception("Can't mix WER stats from different references!");
            }

            // Adds a weighted sum per cell. Scale(w) on this score followed by MixIn(other, 1 - w)
            // gives a convex mix.
            m_fOutLen += iwer.m_fOutLen * fWeight;
            for (int i = 0; i < m_rgfCost.Length; i++)
            {
                m_rgfCost[i] += iwer.m_rgfCost[i] * fWeight;
            }
        }

        /// <summary>
        /// The first line is this score's row. The second prints the reverse score's row from its
        /// end, so each column sums to one candidate split used by EditCountFromComplement.
        /// </summary>
        public void PrintCompletionStats(IncrementalWER iwerReverse)
        {
            int iRefLen = m_rgfCost.Length;
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("    actual  {0,9:g6}", m_fOutLen);
            for (int i = 0; i < iRefLen; i++)
            {
                sb.AppendFormat("  {0,9:g6}", m_rgfCost[i]);
            }
            Logger.WriteLine(sb.ToString());

            sb = new StringBuilder();
            sb.AppendFormat("    expcomp {0,9:g6}", iwerReverse.m_rgfCost[iRefLen - 1]);
            for (int i = iRefLen - 2; i >= 0; i--)
            {
                sb.AppendFormat("  {0,9:g6}", iwerReverse.m_rgfCost[i]);
            }
            sb.AppendFormat("  {0,9:g6}", iwerReverse.m_fOutLen);
            Logger.WriteLine(sb.ToString());
        }

        /// <summary>
        /// Splits the reference at every point and takes the lowest sum of forward prefix cost plus
        /// reverse suffix cost; m_fOutLen stands for the empty side. For a reference of 3 tokens
        /// the candidates are OutLen + rev[2], fwd[0] + rev[1], fwd[1] + rev[0] and fwd[2] +
        /// rev.OutLen.
        /// </summary>
        public float EditCountFromComplement(IncrementalWER iwerReverse)
        {
            // iwerReverse must be built on the same reference, reversed; only this score's length
            // is read.
            int iRefLen = m_rgiRefTokens.Count;     // both have the same reference

            // Save the actual edit count in
            float EditCount = m_fOutLen + iwerReverse.m_rgfCost[iRefLen - 1];

            // Add the part present in both
            float TempEditCount = m_rgfCost[iRefLen - 1] + iwerReverse.m_fOutLen;
            if (TempEditCount < EditCount)
                EditCount = TempEditCount;

            // Compute the edit count
            for (int i = 0; i < iRefLen - 1; i++)
            {
                // fwd[i] covers the first i + 1 tokens, and rev[iRefLen - 2 - i] covers the
                // remaining iRefLen - i - 1.
                TempEditCount = m_rgfCost[i] + iwerReverse.m_rgfCost[iRefLen - 2 - i];
                if (TempEditCount < EditCount)
                    EditCount = TempEditCount;
            }

                return EditCount;
        }

        /// <summary>
        /// Support incremental WER computation by returning a new score object after
        /// appending a hypothesis token.
        /// </summary>
        /// <param name="iHypToken">Token to append</param>
        /// <returns>New incremental WER object after token appended</returns>
        public IncrementalWER Append(int iHypToken)
        {
            IncrementalWER iwerNew = new IncrementalWER(this);
            iwerNew.AppendInPlace(iHypToken);
            return iwerNew;
        }
        /// <summary>
        /// Support incremental WER computation by returning a new score object after
        /// appending a hypothesis token.
        /// </summary>
        /// <param name="iiHypTokens">Tokens to append</param>
        /// <returns>New incremental WER object after token appended</returns>
        public IncrementalWER Append(IEnumerable<int> iiHypTokens)
        {
            IncrementalWER iwerNew = new IncrementalWER(this);
            foreach (int i in iiHypTokens)
            {
                iwerNew.AppendInPlace(i);
            }
            return iwerNew;
        }


        /// <summary>
        /// Compute the WER, the shortest path to the vertex n_x, n_r
        /// </summary>
        public double WER
        {
            get
            {
                // Edits against the whole reference divided by its length; this can exceed 1 when
                // the hypothesis is long.
                return (double)m_rgfCost[m_rgiRefTokens.Count - 1] / (double) m_rgiRefTokens.Count;
            }
        }

        /// <summary>
        /// Edit count of the hypothesis against the complete reference.
        /// </summary>
        public float EditCount
        {
            get
            {
                return m_rgfCost[m_rgiRefTokens.Count - 1];
            }
        }


        /// <summary>
        /// Computes the lowest WER over the reference prefixes that are at least as long
        /// as the share of the reference matching the share of source words covered.
        /// </summary>
        /// <param name="iSourceWords">Number of words in source</param>
        /// <param name="iSourceWordsCovered">Number covered thus far</param>
        /// <returns>The lowest WER found</returns>
        public double IncompleteWER(int iSourceWords, int iSourceWordsCovered)
        {
            // iSourceWords must be positive, or the integer division throws. The shortest prefix
            // tried grows with coverage: 10 reference tokens with 3 of 8 source words covered give
            // 30 / 8 = 3.
            int iRefLen = m_rgiRefTokens.Count;

            // Don't run off the end of the reference
            int iSamplingLen = Math.Min(iRefLen * iSourceWordsCovered / iSourceWords, iRefLen);

            // Adjust for using a smaller-than-reference length
            if (iSamplingLen <= 0) iSamplingLen = 1;    // 0 means COULD use 1

            double CurWER = double.PositiveInfinity;
            // Takes the lowest cost over every prefix from iSamplingLen up to the full reference,
            // each divided by its own length.
            for (int iEnd = iSamplingLen; iEnd <= iRefLen; iEnd++)
            {
                double WER = (double)m_rgfCost[iEnd - 1] / (double)iEnd;
                if (WER < CurWER)
                    CurWER = WER;
            }
            return CurWER;
        }

        /// <summary>
        /// Same as the above, but returns the lowest edit count.
        /// </summary>
        /// <param name="iSourceWords">Number of words in source</param>
        /// <param name="iSourceWordsCovered">Number covered thus far</param>
        /// <returns>The lowest edit count found</returns>
        public float IncompleteEditCount(int iSourceWords, int iSourceWordsCovered)
        {
            // Same prefix bounds as IncompleteWER, but the costs are compared without dividing by
            // prefix length.
            int iRefLen = m_rgiRefTokens.Count;

            // Don't run off the end of the reference
            int iSamplingLen = Math.Min(iRefLen * iSourceWordsCovered / iSourceWords, iRefLen);

            // Adjust for using a smaller-than-reference length
            if (iSamplingLen <= 0) iSamplingLen = 1;    // 0 means COULD use 1

            float CurWER = float.PositiveInfinity;
            for (int iEnd = iSamplingLen; iEnd <= iRefLen; iEnd++)
            {
                if (m_rgfCost[iEnd - 1] < CurWER)
                    CurWER = m_rgfCost[iEnd - 1];
            }

            return CurWER;
        }


        /// <summary>
        /// Helper routine to append multiple tokens at once.
        /// </summary>
        /// <param name="iiHypTokens"></param>
        public void AppendInPlace(IEnumerable<int> iiHypTokens)
        {
            foreach (int i in iiHypTokens)
            {
                AppendInPlace(i);
            }
        }

        /// <summary>
        /// Support incremental WER computation by appending a hypothesis token
        /// to this score object, mutating it.
        /// </summary>
        /// <param name="iHypToken">Token to append to the hypothesis</param>
        public void AppendInPlace(int iHypToken)
        {
            // Update length
            m_fOutLen++;

            // GetBest(cur,i) = min {
            //      GetBest(cur-1,i-1) + c(t), // Last best + sub/match
            //      GetBest(cur-1,i) + 1,       // Last-word best + del penalty
            //      GetBest(cur,i-1) + 1        // Current-word best + ins penalty
            // }

            // Best path cost at the reference token to our left for this hypothesis token
            float CurrentBest = m_fOutLen;

            // Best path cost at the reference token to our left for the previous hypothesis token
            float PreviousBest = m_fOutLen - 1;

            // For each reference token / space in the cost matrix
            for (int j = 0, m = m_rgiRefTokens.Count; j < m; j++)
            {
                // Save the old best for this reference token
                float LastBest = m_rgfCost[j];

                // c(t) = 0 if matched
                float ct = iHypToken == m_rgiRefTokens[j] ? 0 : 1;

	            // One row step of the edit-distance table. Reference a b starts at [1, 2];
	            // appending a gives outLen 1, cell 0 = min(0 + 0, 1 + 1, 1 + 1) = 0, cell 1 =
	            // min(1 + 1, 0 + 1, 2 + 1) = 1, so [0, 1].
	            float Current = Math.Min(
			        PreviousBest + ct,
                    Math.Min(CurrentBest + 1, LastBest + 1)
                );

                // The current becomes the "last-word" best alignment when you move to the next reference word.
                CurrentBest = Current;
                // LastBest was read before this overwrite, because the old value of cell j is the
                // diagonal for cell j + 1.
                m_rgfCost[j] = Current;
                PreviousBest = LastBest;
            }
        }

        /// <summary>
        /// Same layout as the first PrintCompletionStats line, without the label.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sbRes = new StringBuilder();

            sbRes.AppendFormat("{0,9:g6}", m_fOutLen);
            for (int i = 0; i < m_rgfCost.Length; i++)
            {
                sbRes.AppendFormat("  {0,9:g6}", m_rgfCost[i]);
            }

            return sbRes.ToString();
        }

        /// <summary>
        /// Property that gets the current number of words in the hypothesis
        /// sequence.
        /// </summary>
        public float OutLen
        {
            get
            {
                return m_fOutLen;
            }
        }

        /// <summary>
        /// Property that gets the number of words in the reference sequence.
        /// </summary>
        public int RefLen
        {
            get
            {
                return m_rgiRefTokens.Count;
            }
        }

        ///////////////////////////////////////////////////////////////////////
        // Internal stuff, not for external use
        
        protected List<int> m_rgiRefTokens;

        // Number of tokens output so far
        protected float m_fOutLen;
        
        // Holds the DP matrix values for the path to each position corresponding to reference words.
        protected float[]         m_rgfCost;
    }
}
