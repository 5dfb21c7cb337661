/*
 * Accumulates BLEU statistics (clipped n-gram matches, available hypothesis n-grams, reference
 * length and output length) for one sentence. Add, Subtract and UpdatePseudoCorpus combine these
 * statistics across sentences, and the scoring methods turn them into numbers. Text enters through
 * ComputeFeats, which lowercases and splits on spaces. It then calls the generic ComputeFeats<T>,
 * which fills the per-order arrays and picks the reference length by the ReferenceLength policy.
 * BleuScore combines the weighted log precisions with the log brevity penalty. Under the
 * MinWordErrors policy the arrays hold an edit distance instead, and the score is 1 minus the
 * error rate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common.Collections;
using System.Globalization;

namespace Common.MT.BLEU
{
    [Serializable]
    public class BleuFeatures
    {
        /// <summary>
        /// Policy for RefLen: Closest, Average and Shortest pick a length from the references;
        /// MinWordErrors switches both statistics and score to edit distance; None turns off the
        /// brevity penalty in BleuScore() and ToString, and ComputeFeats&lt;T&gt; throws for it.
        /// </summary>
        public enum ReferenceLength{None, Closest, Average, Shortest, MinWordErrors};
        /// <summary>
        /// Shared by every instance: when above zero, an order with no matches adds weight times
        /// log(floor) instead of forcing the score to 0, and Precision never reports less than it.
        /// </summary>
        public static double NGramPrecisionFloor=0.0;
        /// <summary>
        /// Culture used by MaybeLowercase; the constructors set en-us unless one is passed in.
        /// </summary>
        public CultureInfo m_cInfo = null;
        /// <summary>
        /// One weight per n-gram order, index 0 for unigrams; uniform 1/iLen by default and used as
        /// stored even when fewer orders are scored.
        /// </summary>
        public double[] m_weights;
        /// <summary>
        /// When false, ComputeBLEU lowercases text with m_cInfo before matching.
        /// </summary>
        public bool m_CS = false; // Case-sensitive
        public bool m_IgnorePunctuation = false;
        public ReferenceLength m_rl = ReferenceLength.Shortest; // Brevity policy
        public int m_Untranslated = 0; // # of untranslated sentences in corpus
        public int m_sent = 0; // # of sentences involved in brevity computation.

        /// <summary>
        /// MatchedNGrams[n-1] holds the clipped count of order-n hypothesis n-grams found in the
        /// references, NGrams[n-1] the number of order-n hypothesis n-grams; doubles so that
        /// weighted and decayed sums fit.
        /// </summary>
        public double[] MatchedNGrams;
        public double[] NGrams;
        /// <summary>
        /// RefLen and OutLen are the chosen reference length and the hypothesis length in tokens,
        /// summed when instances are added.
        /// </summary>
        public double RefLen;
        public double OutLen;
        /// <summary>
        /// Copies counts, weights and settings into new arrays, so a later Add or Clear on either
        /// instance leaves the other unchanged.
        /// </summary>
        public BleuFeatures(BleuFeatures bf)
        {
            int iLen = bf.N;
            m_CS = bf.m_CS;
            m_rl = bf.m_rl;
            MatchedNGrams = new double[iLen];
            NGrams = new double[iLen];
            for (int n = 0; n < iLen; ++n) {
                MatchedNGrams[n] = bf.MatchedNGrams[n];
                NGrams[n] = bf.NGrams[n];
            }
            RefLen = bf.RefLen;
            OutLen = bf.OutLen;
            m_weights = new double[iLen];
            for (int n = 0; n < iLen; ++n) {
                m_weights[n] = bf.m_weights[n];
            }
            m_cInfo = bf.m_cInfo;
        }

        /// <summary>
        /// Starts with zero counts, uniform weights (4 orders give 0.25 each) and en-us
        /// lowercasing; iLen is the highest n-gram order.
        /// </summary>
        public BleuFeatures(int iLen)
        {
            m_CS = false;
            MatchedNGrams = new double[iLen];
            NGrams = new double[iLen];
            for (int n = 0; n < iLen; ++n) {
                NGrams[n] = MatchedNGrams[n] = 0;
            }
            RefLen = 0;
            OutLen = 0;
            m_weights = new double[iLen];
            double dUniformWeight = 1.0 / (double)iLen;
            for (int n = 0; n < iLen; ++n) {
                m_weights[n] = dUniformWeight;
            }
            m_cInfo = CultureInfo.GetCultureInfo("en-us");
        }

        public BleuFeatures(int iLen, ReferenceLength rl)
            :this(iLen)
        {
            m_rl = rl;
        }

        public BleuFeatures(int iLen, bool cs, ReferenceLength rl, String weights, CultureInfo cul, bool ignorePunctuation=false)
            : this(iLen)
        {
            m_CS = cs;
            m_IgnorePunctuation = ignorePunctuation;
            m_rl = rl;

            // The string gives one space-separated weight per order, parsed with the invariant
            // culture, e.g. "0.1 0.2 0.3 0.4"; Split(' ') keeps empty items, so a doubled space
            // changes the count and throws.
            if (!String.IsNullOrEmpty(weights))
            {
                string[] rgSWeights = weights.Trim().Split(' ');
                if (rgSWeights.Length != iLen)
                    throw new Exception("#precision weights different from N-gram order");
                for (int i = 0; i < iLen; i++)
                {
                    m_weights[i] = Double.Parse(rgSWeights[i], CultureInfo.InvariantCulture);
                }
            }

            if (cul != null)//overwrite
                m_cInfo = cul;
        }

        /// <summary>
        /// Resets counts and lengths but keeps weights and settings, so the instance can be reused
        /// for another sentence.
        /// </summary>
        public void Clear()
        {
            for (int n = 0; n < NGrams.Length; ++n) {
                MatchedNGrams[n] = NGrams[n] = 0;
            }
            RefLen = 0;
            OutLen = 0;
        }

        /// <summary>
        /// These text-taking constructors compute the statistics at once and always lowercase,
        /// whatever m_CS holds.
        /// </summary>
        public BleuFeatures(int iLen, String sLine, String sRef, ReferenceLength rl)
            : this(iLen, rl)
        {
            ComputeFeats(sLine, new String[] {sRef}, rl, true);
        }

        public BleuFeatures(int iLen, String sLine, String[] rgsRefs, ReferenceLength rl)
            : this(iLen, rl)
        {
            ComputeFeats(sLine, rgsRefs, rl, true);
        }

        public BleuFeatures(int iLen, String sLine, String[] rgsRefs, ReferenceLength rl, bool fLowercase, bool fIgnorePunctuation=false)
            : this(iLen, rl)
        {
            ComputeFeats (sLine, rgsRefs, rl, fLowercase, fIgnorePunctuation);
        }

        /// <summary>
        /// Uses the stored settings and overwrites, rather than adds to, the current counts.
        /// </summary>
        public void ComputeBLEU(String sLine, String[] rgsRefs)
        {
            ComputeFeats(sLine, rgsRefs, m_rl, !m_CS, m_IgnorePunctuation);
        }

        public void ComputeFeats(String sLine, String[] rgsRefs, ReferenceLength rl, bool fLowercase, bool fIgnorePunctuation=false )
        {

            // Tokens are runs of characters between single spaces after trimming; tabs and other
            // whitespace stay inside tokens.
            List<String > lsCdtWords = MaybeRemovePunctuation(
                        new List<String>(MaybeLowercase(sLine, fLowercase).Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)), fIgnorePunctuation);

            List<List<String>> llsRefWords = new List<List<String>>();
            foreach (String sRef in rgsRefs)
            {
                llsRefWords.Add(MaybeRemovePunctuation(new List<String>(MaybeLowercase(sRef, fLowercase).Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)), fIgnorePunctuation));
            }

            ComputeFeats <String >(lsCdtWords, llsRefWords, rl);
        }

        private static List<String> RemovePunctuation(List<String> lsCdtWords)
        {
            // Drops only one-character punctuation tokens, so "," goes but "..." and "don't" stay.
            return (lsCdtWords.Where(s => (s.Length != 1 || !char.IsPunctuation(s[0])))).ToList();
        }

        private string MaybeLowercase(string s, bool fLowercase)
        {
            return fLowercase ? s.ToLower(m_cInfo) : s;
        }

        private List<string> MaybeRemovePunctuation(List<string> strList, bool fRemovePunctuation)
        {
            return fRemovePunctuation ? RemovePunctuation(strList) : strList;
        }

        /// <summary>
        /// Every order gets NGrams = RefLen and MatchedNGrams = errors so BleuScore can return 1 −
        /// errors/RefLen; the shortest reference is used (the first one among equal lengths), and
        /// at least one reference is needed or bestShortest stays null.
        /// </summary>
        public void MinWordErrorComputeFeats<T>(List<T> hypo, List<List<T>> references)
        {
            List<T> bestShortest = null;
            RefLen = Double.MaxValue;
            foreach (List<T> reference in references)
            {
                if (reference.Count < RefLen)
                {
                    RefLen = reference.Count;
                    bestShortest = reference;
                }
            }
            OutLen = RefLen;

            int nErrors = ComputeWordErrors(hypo, bestShortest);
            for (int n = 1; n <= N; n++)
            {
                NGrams[n - 1] = RefLen;
                MatchedNGrams[n - 1] = nErrors;
            }
        }
        /// <summary>
        /// Token-level Levenshtein distance with unit costs in two rows: v0 is the previous row, v1
        /// the current, swapped after each hypothesis token so v0 ends as the last row; hypothesis
        /// a b c against reference a c gives 1, an empty hypothesis gives the reference length.
        /// </summary>
        private int ComputeWordErrors<T>(List<T> Hypo, List<T> Reference)
        {
            int ni = Hypo.Count;
            int nj = Reference.Count;

            int[] v0 = new int[nj + 1];
            int[] v1 = new int[nj + 1];

            //init v0
            for (int j = 0; j <= nj; j++)
                v0[j] = j;

            int cost;
            for (int i = 1; i <= ni; i++)
            {
                v1[0] = i;
                for (int j = 1; j <= nj; j++)
                {
                    // Diagonal step is free when the tokens are Equal, otherwise a substitution
                    // costing 1; v0[j]+1 and v1[j-1]+1 are deletion and insertion.
                    cost = v0[j - 1];
                    if (!Hypo[i - 1].Equals(Reference[j - 1]))
                        cost++;

                    int best = cost;
                    if (v0[j] + 1 < best)
                        best = v0[j] + 1;
                    if (v1[j - 1] + 1 < best)
                        best = v1[j - 1] + 1;

                    v1[j] = best;
                }

                int[] tmp = v0;
                v0 = v1;
                v1 = tmp;
            }

            return v0[nj];

        }

        public void ComputeFeats<T>(List<T> lsCdtWords, List<List<T>> llsRefWords, ReferenceLength rl)
        {
            if (rl == ReferenceLength.MinWordErrors)
            {
                MinWordErrorComputeFeats(lsCdtWords, llsRefWords);
                return ;
            }
            // A hypothesis of k tokens has k−i+1 n-grams of order i, floored at 0: 5 tokens give
            // 5, 4, 3, 2 for orders 1 to 4, and 3 tokens give 0 fourgrams.
            for (int i = 1; i <= N; ++i)
            {
                //collect the available ngrams in the hypothesis
                NGrams[i - 1] = Math.Max(lsCdtWords.Count - i + 1, 0);

                //count the hypothesis ngrams matched in the references (clipped)
                MatchedNGrams[i - 1] = CountMatchedNGrams(lsCdtWords, llsRefWords, i);

            }
            OutLen = lsCdtWords.Count;
            switch (rl)
            {
                // Mean reference length, which can be fractional: references of 7 and 10 words
                // give 8.5.
                case ReferenceLength.Average:
                    RefLen = 0;
                    foreach (List<T> lsRef in llsRefWords)
                        RefLen += lsRef.Count;

                    RefLen /= (double)llsRefWords.Count;
                    break;
                // Picks the reference length nearest OutLen, ties going to the shorter: OutLen 10
                // with references of 12 and 8 words gives 8; like Shortest it starts from
                // llsRefWords[0], so at least one reference is needed.
                case ReferenceLength.Closest:
                    RefLen = llsRefWords[0].Count;
                    foreach (List<T> lsRef in llsRefWords)
                    {
                        if ((int)Math.Abs((double)(OutLen - lsRef.Count)) < (int)Math.Abs((double)(OutLen - RefLen))
                            || (((int)Math.Abs((double)(OutLen - lsRef.Count)) == (int)Math.Abs((double)(OutLen - RefLen)))
                                && (lsRef.Count < RefLen)))
                        {
                            RefLen = lsRef.Count;
                        }
                    }
                    break;
                // Minimum reference length: references of 7 and 10 words give 7.
                case ReferenceLength.Shortest:
                    RefLen = llsRefWords[0].Count;
                    foreach (List<T> lsRef in llsRefWords)
                        if (lsRef.Count < RefLen)
                            RefLen = lsRef.Count;
                    break;
                default:
                    throw new Exception("Unknown reference length computation " + rl);
            }//switch
        }

        /// <summary>
        /// Clipped matching: referenceCounts gathers each reference's n-gram counts through
        /// CombineMax, and each hypothesis n-gram counts at most as often as referenceCounts holds
        /// it; "the" three times in the hypothesis against a reference count of 2 adds 2. The
        /// variable hypCount holds the reference-side count.
        /// </summary>
        private static int CountMatchedNGrams<T>(List<T> lsCdtWords, List<List<T>> llsRefWords, int i)
        {
            NGramCounter<T> hypCounts = new NGramCounter<T>(lsCdtWords, i);
            NGramCounter<T> referenceCounts = new NGramCounter<T>();
            foreach (List<T> lsRef in llsRefWords)
            {
                referenceCounts.CombineMax(new NGramCounter<T>(lsRef, i));
            }

            int numMatches = 0;
            foreach (KeyValuePair<string, int> refEntry in hypCounts)
            {
                int hypCount;
                if (referenceCounts.TryGetValue(refEntry.Key, out hypCount))
                {
                    numMatches += Math.Min(hypCount, refEntry.Value);
                }
            }
            return numMatches;
        }

        /// <summary>
        /// Returns a new instance with default weights, culture and policy where orders 2 and up
        /// get smoothing added to both matched and available counts, unigrams left raw: 0 of 3
        /// bigrams with smoothing 1 becomes 1 of 4, so that order no longer zeroes BleuScore.
        /// </summary>
        public static BleuFeatures Smooth(BleuFeatures bf, double smoothing)
        {
            BleuFeatures bfRet = new BleuFeatures(bf.N);
            bfRet.RefLen = bf.RefLen;
            bfRet.OutLen = bf.OutLen;

            bfRet.MatchedNGrams[0] = bf.MatchedNGrams[0];
            bfRet.NGrams[0] = bf.NGrams[0];

            for (int n = 1; n < bf.N; n++)
            {
                bfRet.MatchedNGrams[n] = bf.MatchedNGrams[n] + smoothing;
                bfRet.NGrams[n] = bf.NGrams[n] + smoothing;
                bfRet.NGrams[n] = bf.NGrams[n] + smoothing;
            }

            return bfRet;
        }

        /// <summary>
        /// Element-wise sum of another instance's statistics; summing sentences and scoring the
        /// total gives corpus BLEU. Both must have the same number of orders, or it throws.
        /// </summary>
        public void Add(BleuFeatures b)
        {
            if (MatchedNGrams.Length != b.MatchedNGrams.Length
                    || NGrams.Length != b.NGrams.Length
                    || MatchedNGrams.Length != NGrams.Length)
            {
                throw new Exception("Mismatched ngram count!");
            }

            for (int n = 0; n < NGrams.Length; ++n)
            {
                MatchedNGrams[n] += b.MatchedNGrams[n];
                NGrams[n] += b.NGrams[n];
            }
            RefLen += b.RefLen;
            OutLen += b.OutLen;
        }
        /// <summary>
        /// Like Add but scales each of b's statistics first; weight 0.5 adds half its counts and
        /// lengths.
        /// </summary>
        public void Add(BleuFeatures b, double weight)
        {
            if (MatchedNGrams.Length != b.MatchedNGrams.Length
                    || NGrams.Length != b.NGrams.Length
                    || MatchedNGrams.Length != NGrams.Length)
            {
                throw new Exception("Mismatched ngram count!");
            }

            for (int n = 0; n < NGrams.Length; ++n)
            {
                MatchedNGrams[n] += b.MatchedNGrams[n] * weight;
                NGrams[n] += b.NGrams[n] * weight;
            }
            RefLen += b.RefLen * weight;
            OutLen += b.OutLen * weight;
        }

        /// <summary>
        /// Reverses an earlier Add, e.g. to take one sentence back out of a corpus total.
        /// </summary>
        public void Subtract(BleuFeatures b)
        {
            if (MatchedNGrams.Length != b.MatchedNGrams.Length
                || NGrams.Length != b.NGrams.Length
                || MatchedNGrams.Length != NGrams.Length)
            {
                throw new Exception("Mismatched ngram count!");
            }

            for (int n = 0; n < NGrams.Length; ++n)
            {
                MatchedNGrams[n] -= b.MatchedNGrams[n];
                NGrams[n] -= b.NGrams[n];
            }
            RefLen -= b.RefLen;
            OutLen -= b.OutLen;
        }

        /// <summary>
        /// Scores all orders, with the brevity penalty unless the policy is None.
        /// </summary>
        public double BleuScore()
        {
            return BleuScore(NGrams.Length, (m_rl == ReferenceLength.None) ? false : true);
        }

        // returns a non-positive number (or 0 if computation impossible/does not apply)
        public double LogBrevityPenalty
        {
            get
            {
                // OutLen 8 against RefLen 10 gives 1 − 1.25 = −0.25, a factor of about 0.78; an
                // output at least as long gives 0, and an empty output against a non-empty
                // reference gives −∞, making the score 0.
                if (OutLen == 0.0) return (RefLen > 0.0) ? Double.NegativeInfinity : 0.0;
                return Math.Min(1.0 - RefLen / (double)OutLen, 0.0);
            }
        }

        /// <summary>
        /// Index i is zero-based (0 for unigrams); an order with no hypothesis n-grams reports 0.
        /// </summary>
        public double Precision(int i)
        {
            return (NGrams[i] == 0) ? 0.0 : Math.Max(MatchedNGrams[i] / (double)NGrams[i], NGramPrecisionFloor);
        }

        public int N
        {
            get
            {
                return MatchedNGrams.Length;
            }
        }

        public double BleuScore(int n)
        {
            return BleuScore(n, true);
        }

        /// <summary>
        /// Weighted geometric mean of the first N precisions times the brevity penalty, exp(Σ
        /// w_i·log p_i + log BP); orders with no hypothesis n-grams are skipped, and a scored order
        /// with no matches returns 0 unless NGramPrecisionFloor is set. With 4 orders at 0.25, N =
        /// 2 adds 0.25·log p1 + 0.25·log p2.
        /// </summary>
        public double BleuScore(int N, bool useBrev)
        {
            if (N == 0) return 0.0;
            if (m_rl == ReferenceLength.MinWordErrors)
            {
                // Here MatchedNGrams[0] holds errors and NGrams[0] the reference length, so 1
                // error over 4 reference words gives 0.75, and more errors than reference words go
                // below 0.
                double precision = MatchedNGrams[0] / (double)NGrams[0];
                return 1 - precision;
            }
            //weights has some value for all N-grams in 1:N
            double dExpSum = 0.0;
            for (int i = 0; i < N; ++i)
            {
                if (NGrams[i] > 0)
                {
                    if (MatchedNGrams[i] == 0 && NGramPrecisionFloor == 0)
                        return 0.0;
                    else
                        dExpSum += m_weights[i] * Math.Log(Math.Max(MatchedNGrams[i] / (double)NGrams[i], NGramPrecisionFloor));
                }
            }
            if (useBrev)
                dExpSum += LogBrevityPenalty;

            return Math.Exp(dExpSum);
        }

        /// <summary>
        /// Exponentially decayed running total: with decay 0.9 each statistic becomes 0.9 × old +
        /// the sentence's value, so older sentences fade.
        /// </summary>
        public void UpdatePseudoCorpus(BleuFeatures sentHypo, double decay)
        {
            for (int n = 0; n < N; n++)
            {
                NGrams[n] = NGrams[n] * decay + sentHypo.NGrams[n];
                MatchedNGrams[n] = MatchedNGrams[n] * decay + sentHypo.MatchedNGrams[n];
            }
            RefLen = RefLen * decay + sentHypo.RefLen;
            OutLen = OutLen * decay + sentHypo.OutLen;
        }

        /// <summary>
        /// Scores sentHypo as if added to this pseudo-corpus without changing either instance; the
        /// brevity penalty always applies, and bScaleByRefLen multiplies the result by the combined
        /// reference length.
        /// </summary>
        public double PseudoCorpusSententialBleuScore(BleuFeatures sentHypo, bool bScaleByRefLen)
        {
            if (N == 0) return 0.0;
            if (m_rl == ReferenceLength.MinWordErrors)
            {
                double precision = (MatchedNGrams[0] + sentHypo.MatchedNGrams[0]) / (double)(NGrams[0] + sentHypo.NGrams[0]);
                return 1 - precision;
            }
            //weights has some value for all N-grams in 1:N
            double dExpSum = 0.0;
            for (int n = 0; n < N; ++n)
            {
                double ngrams = NGrams[n] + sentHypo.NGrams[n];
                double matchedNgrams = MatchedNGrams[n] + sentHypo.MatchedNGrams[n];
                if (ngrams > 0)
                {
                    if (matchedNgrams == 0 && NGramPrecisionFloor == 0)
                        return 0.0;
                    else
                        dExpSum += m_weights[n] * Math.Log(Math.Max(matchedNgrams / (double)ngrams, NGramPrecisionFloor));
                }
            }
            double logBrev = Math.Min(1.0 - (RefLen + sentHypo.RefLen) / (double)(OutLen + sentHypo.OutLen), 0.0);
            dExpSum += logBrev;
            if (bScaleByRefLen)
                return Math.Exp(dExpSum) * (RefLen + sentHypo.RefLen);
            else
                return Math.Exp(dExpSum);
        }

        /// <summary>
        /// Sums BLEU over orders 1..i for i = 1..n without brevity penalty, halving the weight per
        /// order dropped: for n = 4 BLEU-1 to BLEU-4 get 1/16, 1/8, 1/4 and 1/2.
        /// </summary>
        public double SmoothedBleuScore()
        {
            int n = MatchedNGrams.Length;
            double sum = 0.0;
            for (int i = 1; i <= n; ++i)
            {
                sum += BleuScore(i, false) / Math.Pow(2.0, n - i + 1);
            }
            return sum;
        }

        /// <summary>
        /// Plain mean of precisions up to the first order with no hypothesis n-grams: NGrams {5, 4,
        /// 0, 0} averages p1 and p2 only; no unigrams gives 0. Weights and the floor are not used.
        /// </summary>
        public double ArithBleu()
        {
            double sum = 0;
            int divisor = 0;
            for (int i = 0; i < NGrams.Length; ++i)
            {
                if (NGrams[i] == 0) break;
                divisor = i + 1;
                sum += MatchedNGrams[i] / NGrams[i];
            }

            if (divisor == 0) return 0.0;

            sum /= divisor;
            return sum;
        }

        // length of longest consecutive non-zero prefix
        public int HighestNonzeroPrefix()
        {
            // Matches {3, 1, 0, 2} return 2.
            for (int i = 0; i < MatchedNGrams.Length; ++i)
            {
                if (MatchedNGrams[i] == 0) return i;
            }
            return MatchedNGrams.Length;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // The BLEU line shows 0 unless m_sent is above 0, and the brevity factor is printed as
            // 1 under the None policy.
            sb.AppendFormat("{0}/{1} sentences of BLEU computed\r\n", m_sent - m_Untranslated, m_sent);
            double dBLEU = (m_sent > 0) ? BleuScore(NGrams.Length, (m_rl == ReferenceLength.None) ? false : true) : 0.0;
            sb.AppendFormat("BLEU score = {0:0.0000}\r\n", dBLEU);
            sb.AppendFormat("BLEU={0,-8:p} bp={1:0.00}", dBLEU, m_rl == ReferenceLength.None ? 1.0 : Math.Exp(LogBrevityPenalty));
            for (int i = 0; i < NGrams.Length; ++i)
            {
                sb.AppendFormat(" p_{0}={1,-8:p}", i + 1, Precision(i));

            }
            return sb.ToString();
        }

        public string AbbrevFeatures()
        {
            StringBuilder sb = new StringBuilder();

            // One-line summary: lengths, the matched count per order separated by " /", then BLEU
            // as a percentage and the brevity factor.
            sb.AppendFormat("Out={0,2} Ref={1,2} Match=[", OutLen, RefLen);
            for (int i = 0; i < NGrams.Length; ++i)
            {
                if (i > 0) sb.Append(" /");
                sb.AppendFormat(" {1}", i + 1, MatchedNGrams[i]);
            }
            sb.AppendFormat(" ] BLEU={0,6:0.00} bp={1:0.000}", BleuScore() * 100, Math.Exp(LogBrevityPenalty));
            return sb.ToString();
        }

        /// <summary>
        /// Returns a string of the form: "Matched[1] = 23\nAvail[1] = 32\n Matched[2] = 34..."
        /// </summary>
        public string DetailedOutput()
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < NGrams.Length; ++i)
            {
                sb.AppendFormat("Matched[{0}] = {1}\n", i + 1, MatchedNGrams[i]);
                sb.AppendFormat("Avail[{0}] = {1}\n", i + 1, NGrams[i]);
            }
            sb.AppendFormat("RefLen = {0}\n", RefLen);
            sb.AppendFormat("OutLen = {0}\n", OutLen);
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Returns scaled counts and lengths; weights, culture and policy come back as the plain
        /// constructor's defaults, not this instance's.
        /// </summary>
        public BleuFeatures Scale(double dValue)
        {
            BleuFeatures feats = new BleuFeatures(NGrams.Length);
            for (int i = 0; i < NGrams.Length; ++i)
            {
                feats.MatchedNGrams[i] = MatchedNGrams[i] * dValue;
                feats.NGrams[i] = NGrams[i] * dValue;
            }
            feats.RefLen = RefLen * dValue;
            feats.OutLen = OutLen * dValue;
            return feats;
        }
    }
}
