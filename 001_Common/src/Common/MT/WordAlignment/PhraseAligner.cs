/*
 * Trains a joint phrase-to-phrase alignment model by expectation-maximization over two
 * line-aligned text files, where line n of the source file pairs with line n of the target file.
 * Train configures a PhraseAlignmentModel and seeds it through UniformInit. It then re-estimates
 * the model and, on each iteration, first writes Viterbi alignments with JointAlign, then gathers
 * expected counts and re-estimates with JointIteration. JointIteration takes one of two
 * expectation paths. The monotone path runs forward-backward over a one-layer chart (ParseFwdBwd);
 * the other runs ITG inside-outside over a chart with Emit, Inside and Outside layers
 * (ParseInsideOutside, then GatherFractionalCounts). Every pass that adds counts wraps each
 * sentence's increments in model.BeginSentence and model.EndSentence.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Common.Collections;
using Common.Utils;
using Common.MT.ITG;
using Common.IO;
using Common.Numeric;
using Common.LinearAlgebra;
using System.IO;
using Common.Text;

namespace Common.MT.WordAlignment
{
    public class PhraseAligner
    {
        /// <summary>
        /// Writes OutputFile + ".initial_joint_probs" once, then for each iteration k writes
        /// ".joint_align_k" and ".joint_probs_k"; with Iterations of 0 only the initial table is
        /// written. Because alignment runs before that iteration's re-estimation, ".joint_align_k"
        /// reflects the model as it stood on entering iteration k.
        /// </summary>
        public static void Train(
                  string SourceFile,
                  string TargetFile,
                  string OutputFile,
                  int Iterations,
                  double ProbThreshold,
                  string ModelType,
                  bool VB,
                  double Prior,
                  int SourcePhraseLimit,
                  int TargetPhraseLimit,
                  double SegDiscount,
                  bool Monotone,
                  string GoldAlignments )
        {
            List<PhraseAlignment> lpaGold;
            // A null, empty or whitespace-only path gives an empty gold list, so JointAlign writes
            // alignments but scores none; gold records are matched to sentence pairs by position.
            if (GoldAlignments != null && GoldAlignments.Trim().Length > 0) {
                lpaGold = new List<PhraseAlignment>( PhraseAlignment.Enum(GoldAlignments) );
            }
            else {
                lpaGold = new List<PhraseAlignment>();
            }
            Logger.WriteLine("Read {0} gold standard alignments.", lpaGold.Count);

            using (new Timer("Paired alignment")) {
                PhraseAlignmentModel msm = new PhraseAlignmentModel(new Vocab(), new Vocab());
                // Enum.Parse with ignoreCase true accepts the model type name in any letter case
                // and throws if the name matches no member.
                msm.Type = (PhraseAlignmentModel.ModelType)Enum.Parse(typeof(PhraseAlignmentModel.ModelType), ModelType, true);
                msm.VariationalBayes = VB;
                msm.VBPrior = Prior;
                msm.SourcePhraseLimit = SourcePhraseLimit;
                msm.TargetPhraseLimit = TargetPhraseLimit;
                msm.SegDiscount = SegDiscount;
                msm.SetThreshold(ProbThreshold);

                // Create a uniform distribution as a starting point.
                using (new Timer("Uniform initializer"))
                    UniformInit(SourceFile, TargetFile, SourcePhraseLimit, TargetPhraseLimit, msm);
                // Turns the uniform counts into the starting table before the first alignment pass
                // reads it.
                using (new Timer("Re-estimating table"))
                    msm.Reestimate();
                using (new Timer("Writing initial table"))
                    msm.WriteModel(OutputFile + ".initial_joint_probs", 1e-10f);

                // Now iteratively improve the table.
                for (int iIter = 1; iIter <= Iterations; iIter++) {
                    string sAlign = OutputFile + ".joint_align_" + iIter;
                    using (new Timer("Aligning..."))
                        JointAlign(SourceFile, TargetFile, msm, Monotone, sAlign, lpaGold);
                    using (new Timer("Joint iteration " + iIter))
                        Logger.WriteLine("Logprob = {0}", JointIteration(SourceFile, TargetFile, ProbThreshold, msm, Monotone));
                    using (new Timer("Writing table"))
                        msm.WriteModel(OutputFile + ".joint_probs_" + iIter, 1e-10f);
                }
            }
        }

        /// <summary>
        /// Adds a count of 1 for every pair of contiguous source and target spans no longer than
        /// the given limits. Example: 3 source words with limit 2 give the spans [0,0] [0,1] [1,1]
        /// [1,2] [2,2], 2 target words with limit 2 give 3 spans, so that sentence adds 15
        /// increments; a limit of 0 or less adds none.
        /// </summary>
        static private void UniformInit(
                    string sSrcFile,
                    string sTgtFile,
                    int iSourcePhraseLimit,
                    int iTargetPhraseLimit,
                    PhraseAlignmentModel model )
        {
            int i = 0;
            foreach (Pair<string, string> p in PairEnum<string, string>.E(FileEnum.GetLines(sSrcFile), FileEnum.GetLines(sTgtFile))) {
                // Progress is logged and flushed every 100 pairs; the same counter numbers the
                // pairs from 1.
                if (++i % 100 == 0) {
                    Logger.WriteLine("Pair {0}", i);
                    Logger.Flush();
                }
                List<int> liSource = new List<int>(VocabUtils.Tokenize(p.First, model.SourceVocab));
                List<int> liTarget = new List<int>(VocabUtils.Tokenize(p.Second, model.TargetVocab));
                // Increments for one sentence pair are bracketed by BeginSentence and EndSentence,
                // the same protocol ParseFwdBwd and GatherFractionalCounts follow.
                model.BeginSentence(liSource, liTarget);
                for (int iSrcStart = 0; iSrcStart < liSource.Count; iSrcStart++) {
                    // Span ends here are inclusive, and Math.Min keeps each span inside the
                    // sentence even when the limit exceeds its length.
                    for (int iSrcEnd = iSrcStart; iSrcEnd < Math.Min(liSource.Count, iSrcStart + iSourcePhraseLimit); iSrcEnd++) {
                        for (int iTgtStart = 0; iTgtStart < liTarget.Count; iTgtStart++) {
                            for (int iTgtEnd = iTgtStart; iTgtEnd < Math.Min(liTarget.Count, iTgtStart + iTargetPhraseLimit); iTgtEnd++) {
                                model.IncrementPhraseCounts(
                                    liSource,
                                    liTarget,
                                    new Pair<int, int>(iSrcStart, iSrcEnd),
                                    new Pair<int, int>(iTgtStart, iTgtEnd),
                                    1);
                            }
                        }
                    }
                }
                model.EndSentence();
            }
        }

        public static void JointAlign(
                          string sSourceFile,
                          string sTargetFile,
                          PhraseAlignmentModel jpm,
                          bool fMonotone,
                          string sOutfile,
                          List<PhraseAlignment> lpa )
        {
            int i = 0;
            PhraseAlignment.Eval cResult = new PhraseAlignment.Eval();
            using (StreamWriter sw = new StreamWriter(sOutfile, false, Encoding.Unicode)) {
                foreach (Pair<string, string> p in PairEnum<string, string>.E(FileEnum.GetLines(sSourceFile), FileEnum.GetLines(sTargetFile))) {
                    if (++i % 100 == 0) {
                        Logger.WriteLine("Pair {0}", i);
                        Logger.Flush();
                    }
                    List<int> liSource = new List<int>(VocabUtils.Tokenize(p.First, jpm.SourceVocab));
                    List<int> liTarget = new List<int>(VocabUtils.Tokenize(p.Second, jpm.TargetVocab));
                    ItgChart<double> c = new ItgChart<double>(liSource.Count, liTarget.Count, (int)InsideOutsideTypes.Count, 0.0);
                    jpm.Match(i, liSource, liTarget, c);
                    double dSeqLogProb;
                    ItgTree tree = fMonotone ? ItgTree.ViterbiParseMonotone(c, 1.0, 1.0, out dSeqLogProb) : ItgTree.ViterbiParse(c, 0.3f, 0.3f, 0.3f, out dSeqLogProb);
                    sw.WriteLine("@@VC={0}", dSeqLogProb);
                    sw.WriteLine(tree.GetString(liSource, liTarget, jpm.SourceVocab, jpm.TargetVocab));
                    PhraseAlignment pa = tree.Alignment(liSource, liTarget, jpm.SourceVocab, jpm.TargetVocab);
                    // The pair counter starts at 1, so the third pair is scored against lpa[2];
                    // pairs beyond the end of the gold list are written but not scored.
                    if (i <= lpa.Count) {
                        cResult.Add(pa.Compare(lpa[i - 1]));
                    }
                    sw.WriteLine(pa.ToString());
                }
            }
            Logger.WriteLine(cResult.ToString());
        }

        /// <summary>
        /// Runs the expectation step over every pair, then Reestimate, and returns the summed log
        /// sentence probability of the pairs that produced counts. Only the first three pairs (i
        /// &lt; 4) log their counts verbosely.
        /// </summary>
        public static double JointIteration(
                    string sSourceFile,
                    string sTargetFile,
                    double fThreshold,
                    PhraseAlignmentModel jpm,
                    bool fMonotone)
        {
            int i = 0;
            double fLogProb = 0;
            foreach (Pair<string, string> p in PairEnum<string, string>.E(FileEnum.GetLines(sSourceFile), FileEnum.GetLines(sTargetFile))) {
                if (++i % 100 == 0) {
                    Logger.WriteLine("Pair {0}", i);
                    Logger.Flush();
                }
                List<int> liSource = new List<int>(VocabUtils.Tokenize(p.First, jpm.SourceVocab));
                List<int> liTarget = new List<int>(VocabUtils.Tokenize(p.Second, jpm.TargetVocab));
                if (fMonotone) {
                    ItgChart<double> c = new ItgChart<double>(liSource.Count, liTarget.Count, 1, 0.0);
                    jpm.Match(i, liSource, liTarget, c);
                    // ParseFwdBwd adds its own counts and returns 0 for a pair it can't parse,
                    // which is then left out of the log probability sum.
                    double dProb = ParseFwdBwd(liSource, liTarget, c, jpm);
                    if (0 != dProb) {
                        fLogProb += Math.Log(dProb);
                    }
                }
                else {
                    ItgChart<double> c = new ItgChart<double>(liSource.Count, liTarget.Count, (int)InsideOutsideTypes.Count, 0.0);
                    jpm.Match(i, liSource, liTarget, c);
                    // The same weight 0.333 is passed on as dEmit below, so the emission weight in
                    // the counts matches the one used in the inside pass.
                    double p_e = ParseInsideOutside(c, 0.333f, 0.333f, 0.333f);
                    double dLogProb = Math.Log(p_e);
                    // A total probability of 0 gives a log of negative infinity; such a pair is
                    // logged and skips counting, which also keeps the division by p_e out of
                    // GatherFractionalCounts.
                    if (false == MathExt.IsFinite(dLogProb)) {
                        Logger.WriteLine("Bad logprob on sentence " + i);
                    }
                    else {
                        bool fVerbose = (i < 4);
                        GatherFractionalCounts(liSource, liTarget, c, jpm, 0.333f, p_e, fThreshold, fVerbose);
                        fLogProb += dLogProb;
                    }
                }
            }
            jpm.Reestimate();
            return fLogProb;
        }

        /// <summary>
        /// Index c[s,t,u,v,layer] addresses the half-open source span [s,t) and target span [u,v).
        /// Inside is fEmit times the Emit layer, plus, for every split point i in (s,t) and j in
        /// (u,v), a straight combination (left source with left target) and an inverted one (left
        /// source with right target). Returns the inside value of the whole sentence pair, that is,
        /// the sentence probability.
        /// </summary>
        public static double ParseInsideOutside(
            ItgChart<double> c,
            double fConcat,
            double fInvert,
            double fEmit )
        {
            // upward sweep (inside)
            for (int l = 1; l <= c.SourceLen; l++) {
                // Spans are visited by increasing source length; every split makes both halves
                // strictly shorter in source length, so their Inside values are final before they
                // are read.
                for (int m = 1; m <= c.TargetLen; m++) {
                    for (int s = 0; s <= c.SourceLen - l; s++) {
                        int t = s + l;
                        for (int u = 0; u <= c.TargetLen - m; u++) {
                            int v = u + m;
                            double p = fEmit * c[s, t, u, v, (int)InsideOutsideTypes.Emit];
                            for (int i = s + 1; i < t; i++) {
                                for (int j = u + 1; j < v; j++) {
                                    p += fConcat * c[s, i, u, j, (int)InsideOutsideTypes.Inside] * c[i, t, j, v, (int)InsideOutsideTypes.Inside];
                                    p += fInvert * c[s, i, j, v, (int)InsideOutsideTypes.Inside] * c[i, t, u, j, (int)InsideOutsideTypes.Inside];
                                }
                            }
                            c[s, t, u, v, (int)InsideOutsideTypes.Inside] = p;
                        }
                    }
                }
            }
            double p_e = c[0, c.SourceLen, 0, c.TargetLen, (int)InsideOutsideTypes.Inside];
            // downward sweep (outside)
            c[0, c.SourceLen, 0, c.TargetLen, (int)InsideOutsideTypes.Outside] = 1;
            for (int l = c.SourceLen; l >= 1; l--) {
                for (int m = c.TargetLen; m >= 1; m--) {
                    for (int s = 0; s <= c.SourceLen - l; s++) {
                        int t = s + l;
                        for (int u = 0; u <= c.TargetLen - m; u++) {
                            int v = u + m;
                            double p = c[s, t, u, v, (int)InsideOutsideTypes.Outside];
                            for (int i = s + 1; i < t; i++) {
                                for (int j = u + 1; j < v; j++) {
                                    c[s, i, u, j, (int)InsideOutsideTypes.Outside] += p * fConcat * c[i, t, j, v, (int)InsideOutsideTypes.Inside];
                                    c[i, t, j, v, (int)InsideOutsideTypes.Outside] += p * fConcat * c[s, i, u, j, (int)InsideOutsideTypes.Inside];
                                    // Inverted case: source [s,i) pairs with target [j,v) and
                                    // source [i,t) with target [u,j), mirroring the second term of
                                    // the inside sum.
                                    c[s, i, j, v, (int)InsideOutsideTypes.Outside] += p * fInvert * c[i, t, u, j, (int)InsideOutsideTypes.Inside];
                                    c[i, t, u, j, (int)InsideOutsideTypes.Outside] += p * fInvert * c[s, i, j, v, (int)InsideOutsideTypes.Inside];
                                }
                            }
                        }
                    }
                }
            }

            return p_e;
        }

        /// <summary>
        /// Monotone segmentation into an ordered sequence of phrase pairs: mFwd[n,m] sums over
        /// every segmentation of the first n source and m target words, using c[k,n,l,m,0] as the
        /// score of phrase pair [k,n) to [l,m). Because predecessors need k &lt; n and l &lt; m,
        /// every phrase has at least one word on each side. Example: with one word on each side,
        /// mFwd[1,1] = mFwd[0,0] * c[0,1,0,1,0].
        /// </summary>
        private static double ParseFwdBwd(
                        List<int> liSource,
                        List<int> liTarget,
                        ItgChart<double> c,
                        PhraseAlignmentModel jpm )
        {
            // forward
            Matrix<double> mFwd = new Matrix<double>(c.SourceLen + 1, c.TargetLen + 1);
            mFwd[0, 0] = 1;
            for (int n = 1; n <= c.SourceLen; n++) {
                for (int m = 0; m <= c.TargetLen; m++) {
                    if (n != 0 || m != 0) {
                        double fSum = 0;
                        for (int k = 0; k < n; k++) {
                            for (int l = 0; l < m; l++) {
                                if (k != n || l != m) {
                                    fSum += mFwd[k, l] * c[k, n, l, m, 0];
                                }
                            }
                        }
                        mFwd[n, m] = fSum;
                    }
                }
            }

            double p = mFwd[c.SourceLen, c.TargetLen];
            // A zero or non-finite total returns 0 before the backward pass, so no counts are
            // added for this pair.
            if (false == MathExt.IsFinite(p) || p == 0) {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("WARNING: can't parse");
                sb.AppendLine(VocabUtils.Untokenize(liSource, jpm.SourceVocab));
                sb.AppendLine(VocabUtils.Untokenize(liTarget, jpm.TargetVocab));
                return 0;
            }

            // backward
            Matrix<double> mBwd = new Matrix<double>(c.SourceLen + 1, c.TargetLen + 1);
            mBwd[c.SourceLen, c.TargetLen] = 1;
            // The backward pass mirrors the forward one from the end of both sentences; mBwd[0,0]
            // must reproduce the forward total.
            for (int n = c.SourceLen; n >= 0; n--) {
                for (int m = c.TargetLen; m >= 0; m--) {
                    if (n != c.SourceLen || m != c.TargetLen) {
                        double fSum = 0;
                        for (int k = n + 1; k <= c.SourceLen; k++) {
                            for (int l = m + 1; l <= c.TargetLen; l++) {
                                if (k != n || l != m) {
                                    fSum += c[n, k, m, l, 0] * mBwd[k, l];
                                }
                            }
                        }
                        mBwd[n, m] = fSum;
                    }
                }
            }
            double p_ = mBwd[0, 0];
            // The relative difference may be at most 1%; p is nonzero here because of the check
            // above.
            if (Math.Abs((p - p_) / p) > .01) {
                throw new Exception("probs don't add up!");
            }

            jpm.BeginSentence(liSource, liTarget);
            for (int i = 0; i <= c.SourceLen; i++) {
                for (int j = i + 1; j <= c.SourceLen; j++) {
                    for (int k = 0; k <= c.TargetLen; k++) {
                        for (int l = k + 1; l <= c.TargetLen; l++) {
                            if (i != j || k != l) {
                                // The posterior of phrase pair [i,j) to [k,l) is forward * phrase
                                // * backward / p, with ends made inclusive by j - 1 and l - 1. In
                                // the one-word example the count is 1 * c * 1 / c = 1.
                                jpm.IncrementPhraseCounts(
                                    liSource,
                                    liTarget,
                                    new Pair<int, int>(i, j - 1),
                                    new Pair<int, int>(k, l - 1),
                                    mFwd[i, k] * c[i, j, k, l, 0] * mBwd[j, l] / p);
                            }
                        }
                    }
                }
            }
            jpm.EndSentence();

            return p;
        }

        /// <summary>
        /// Adds, for every source and target span pair, the posterior that it was emitted as one
        /// phrase: Emit * Outside * dEmit / fProb. fProb must be the nonzero inside total from
        /// ParseInsideOutside on the same chart. The model's threshold is set before any
        /// increments, and zero counts are passed on as well.
        /// </summary>
        public static void GatherFractionalCounts(
            List<int> liSrc,
            List<int> liTgt,
            ItgChart<double> c,
            PhraseAlignmentModel jpm,
            double dEmit,
            double fProb,
            double fThreshold,
            bool fVerbose )
        {
            jpm.BeginSentence(liSrc, liTgt);
            jpm.SetThreshold(fThreshold);
            for (int cSrcPhraseLen = 1; cSrcPhraseLen <= c.SourceLen; cSrcPhraseLen++) {
                for (int cTgtPhraseLen = 1; cTgtPhraseLen <= c.TargetLen; cTgtPhraseLen++) {
                    for (int iSrcStart = 0; iSrcStart <= c.SourceLen - cSrcPhraseLen; iSrcStart++) {
                        int iSrcEnd = iSrcStart + cSrcPhraseLen;
                        for (int iTgtStart = 0; iTgtStart <= c.TargetLen - cTgtPhraseLen; iTgtStart++) {
                            int iTgtEnd = iTgtStart + cTgtPhraseLen;
                            double p = c[iSrcStart, iSrcEnd, iTgtStart, iTgtEnd, (int)InsideOutsideTypes.Emit]
                                     * c[iSrcStart, iSrcEnd, iTgtStart, iTgtEnd, (int)InsideOutsideTypes.Outside]
                                     * dEmit / fProb;
                            // Half-open chart ends become inclusive phrase ends, as in
                            // UniformInit.
                            jpm.IncrementPhraseCounts(liSrc, liTgt,
                                                new Pair<int, int>(iSrcStart, iSrcEnd - 1),
                                                new Pair<int, int>(iTgtStart, iTgtEnd - 1),
                                                p);
                            // Verbose output lists each nonzero span pair as position:word tokens
                            // on both sides, followed by the chart values and the resulting count.
                            if (fVerbose && p > 0) {
                                StringBuilder sb = new StringBuilder();
                                for (int i = iSrcStart; i < iSrcEnd; i++) {
                                    sb.AppendFormat("{0}:{1} ", i, jpm.SourceVocab[liSrc[i]]);
                                }
                                sb.Append("-->");
                                for (int i = iTgtStart; i < iTgtEnd; i++) {
                                    sb.AppendFormat(" {0}:{1}", i, jpm.TargetVocab[liTgt[i]]);
                                }
                                sb.AppendFormat(" = {0:0.000000000} * {1:0.000000000} / {2:0.000000000} = {3:0.000000000}",
                                        c[iSrcStart, iSrcEnd, iTgtStart, iTgtEnd, (int)InsideOutsideTypes.Inside],
                                        c[iSrcStart, iSrcEnd, iTgtStart, iTgtEnd, (int)InsideOutsideTypes.Outside],
                                        fProb,
                                        p);
                                Logger.WriteLine(sb.ToString());
                            }
                        }
                    }
                }
            }
            jpm.EndSentence();
        }

    }
}
