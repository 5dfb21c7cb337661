/*
 * Tags token sequences with a hidden Markov model whose transition and emission tables the
 * constructor loads from two text files. Every decoder first calls CreateHMM, which builds a
 * per-sentence SimpleHMM whose visible symbols are the positions 0..n-1, with the emission column
 * for each position holding that token's tag probabilities. Decoding then takes the exact Viterbi
 * path, the per-position posterior mode, or the state after Gibbs sweeps started from the Viterbi
 * path. Tagger is a console driver: it reads "word|tag" lines from standard input, decodes each
 * with the mode in s_tt, and prints probabilities, a Hamming-loss distribution and accuracy.
 * Initial and final state probabilities are uniform.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common.Collections;
using Common.Text;
using Common.IO;
using Common.Numeric;
using Common.MachineLearning;
using System.IO;
using Common.LinearAlgebra;


namespace Common.Tagging
{
    public class HMMTagger
    {
        /// <summary>
        /// ExactViterbi and ExactMPM decode exactly; GibbsMPM takes the most frequent sampled tag
        /// per position; GibbsFinal returns the last Gibbs state.
        /// </summary>
        enum TagType { ExactViterbi, ExactMPM, GibbsMPM, GibbsFinal }
        /// <summary>
        /// Tagger reads this static setting to pick the decoder for every line.
        /// </summary>
        static TagType s_tt = TagType.ExactViterbi;
        /// <summary>
        /// Converts between tag strings and the integer ids used as hidden-state indices: tags are
        /// looked up by string, and ids are turned back into tags by integer.
        /// </summary>
        Vocab m_vTags = new Vocab();
        Vocab m_vToks = new Vocab();
        /// <summary>
        /// Maps a token id to its (tag id, probability) pairs; a token repeated in the emission
        /// file adds to the same list.
        /// </summary>
        Dictionary<int, List<Pair<int, double>>> m_dictEmission = new Dictionary<int, List<Pair<int, double>>>();
        List<double> m_ldInitial = new List<double>();
        List<double> m_ldFinal = new List<double>();
        /// <summary>
        /// Indexed [from tag, to tag] by tag id, so its row and column count equals the tag count
        /// once loading ends.
        /// </summary>
        Common.LinearAlgebra.Matrix<double> m_mdTransition;

        public static void Tagger()
        {
            HMMTagger tagger = new HMMTagger(@"C:\work\proj\tools\cdntag\enu\data\trans.matrix", @"C:\work\proj\tools\cdntag\enu\data\emis.matrix");
            string strLine;
            // With a fixed seed, repeated runs draw the same Gibbs samples.
            IRandom rand = new MersenneTwister(1);
            int iTokCnt = 0, iTagCorrect = 0;
            bool bShowLineACC = false;
            bool bPrintFinalACC = true;
            bool bPrintMPMDIST = true;
            while (null != (strLine = Console.ReadLine()))
            {
                List<string> lsTok, lsTagTrue;
                double dLogprob, dDataLP, dPostLP;
                SplitLine(strLine, out lsTok, out lsTagTrue);
                List<string> lsTagPred;
                HMMTagger.TagType tagtype = s_tt;
                switch (tagtype)
                {
                    case TagType.ExactViterbi:
                        lsTagPred = tagger.ViterbiTags(lsTok, out dLogprob, out dDataLP);
                        Console.WriteLine("P(x,y)          = {0:0.000000}, log = {1:0.000000}", Math.Exp(dLogprob), dLogprob);
                        Console.WriteLine("P(x)            = {0:0.000000}, log = {1:0.000000}", Math.Exp(dDataLP), dDataLP);
                        // Dividing the joint probability by the data probability gives the
                        // posterior of the decoded path given the tokens.
                        Console.WriteLine("P(x,y) / P(x)   = {0:0.000000}", Math.Exp(dLogprob - dDataLP));
                        break;
                    case TagType.ExactMPM:
                        lsTagPred = tagger.MPMTags(lsTok, out dLogprob, out dDataLP, out dPostLP);
                        Console.WriteLine("Posterior prod  = {0:0.000000}, log = {1:0.000000}", Math.Exp(dPostLP), dPostLP);
                        Console.WriteLine("P(x,y)          = {0:0.000000}, log = {1:0.000000}", Math.Exp(dLogprob), dLogprob);
                        Console.WriteLine("P(x)            = {0:0.000000}, log = {1:0.000000}", Math.Exp(dDataLP), dDataLP);
                        Console.WriteLine("P(x,y) / P(x)   = {0:0.000000}", Math.Exp(dLogprob - dDataLP));
                        break;
                    case TagType.GibbsFinal:
                        lsTagPred = tagger.LastGibbs(lsTok, rand, 100);
                        break;
                    case TagType.GibbsMPM:
                        lsTagPred = tagger.GibbsMPM(lsTok, rand, 100, 100);
                        break;
                    default:
                        throw new Exception("Unknown tagger type!");
                }
                if (bPrintMPMDIST)
                {
                    // The distribution is taken against the tags just predicted: 10000 burn-in
                    // sweeps, then 10000 samples taken 20 sweeps apart, so each line costs over
                    // 200,000 sweeps.
                    List<double> lddist = tagger.GibbsMPMProbb(lsTok, lsTagPred, rand, 10000, 10000, 20);
                    Console.WriteLine("Hamming loss distrib: ");
                    // The last bucket collects every loss of that size or more, so it prints as
                    // P(l>=...).
                    for (int i = 0; i < lddist.Count - 1; i++)
                        Console.Write("  P(l={0})={1}", i, lddist[i]);
                    Console.WriteLine("  P(l>={0})={1}", lddist.Count - 1, lddist[lddist.Count - 1]);
                }
                Console.WriteLine("input     : {0}", ListToString(lsTok));
                Console.WriteLine("true tags : {0}", ListToString(lsTagTrue));
                Console.WriteLine("predicted : {0}", ListToString(lsTagPred));
                iTokCnt += lsTagPred.Count;
                // Compares by position, so lsTagTrue must be at least as long as the prediction;
                // SplitLine keeps both lists the same length.
                for (int i = 0; i < lsTagPred.Count; i++)
                    if (lsTagPred[i] == lsTagTrue[i])
                        iTagCorrect++;
                if (bShowLineACC)
                    Console.WriteLine("Accuracy = {0:00.00} = {1} / {2}", 100.0 * iTagCorrect / iTokCnt, iTagCorrect, iTokCnt);
            }
            if (bPrintFinalACC)
                Console.WriteLine("Final accuracy = {0:00.00} = {1} / {2}", 100.0 * iTagCorrect / iTokCnt, iTagCorrect, iTokCnt);
        }

        /// <summary>
        /// Each space-separated item is split on '|'; part 0 is the word and part 1 the tag, and
        /// any later parts are dropped. An item with no '|', such as the empty item a double space
        /// produces, makes rgParts[1] throw.
        /// </summary>
        static void SplitLine(string s, out List<string> lsWords, out List<string> lsTags)
        {
            lsWords = new List<string>();
            lsTags = new List<string>();
            foreach (string str in s.Split(' '))
            {
                string[] rgParts = str.Split('|');
                lsWords.Add(rgParts[0]);
                lsTags.Add(rgParts[1]);
            }
        }
        /// <summary>
        /// Writes the items space-separated in brackets, e.g. a list of 1 and 2 becomes "[ 1 2 ]".
        /// </summary>
        public static string ListToString<T>(List<T> lt)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append('[');
            foreach (T t in lt)
                sb.AppendFormat(" {0}", t);
            sb.Append(" ]");
            return sb.ToString();
        }
        /// <summary>
        /// The emission file is read first, so m_vTags already holds its tags when the transition
        /// header is resolved and the matrix is sized from m_vTags.Count.
        /// </summary>
        public HMMTagger(string sTransitionMatrix, string sEmissionMatrix)
        {
            foreach (string sLine in FileEnum.GetLines(sEmissionMatrix))
            {
                string[] rgsParts = sLine.Split('\t');
                int iTok = m_vToks[rgsParts[0]];
                for (int i = 1; i < rgsParts.Length; i++)
                {
                    string[] rgsPair = rgsParts[i].Split('|');
                    int iTag = m_vTags[rgsPair[0]];
                    // Probabilities in the emission file are natural logs; Math.Exp turns them
                    // back into plain probabilities, e.g. -0.693 becomes about 0.5.
                    double prob = Math.Exp(double.Parse(rgsPair[1]));
                    List<Pair<int, double>> ld;
                    if (!m_dictEmission.TryGetValue(iTok, out ld))
                        m_dictEmission[iTok] = ld = new List<Pair<int, double>>();
                    ld.Add(new Pair<int, double>(iTag, prob));
                }
            }
            string[] rgsLines = File.ReadAllLines(sTransitionMatrix);
            // The first line is a header of tag names whose field 0 is skipped; each later line
            // starts with the "from" tag followed by one value per header column.
            string[] rgsTags = rgsLines[0].Split('\t');
            // the rgi2ivTags mapping is needed because HMMViterbi.exe
            // swaps some of the columns in the transition matrix.
            int[] rgi2ivTags = new int[rgsTags.Length];
            // Maps each header column to its tag id, so the columns may come in any order;
            // rgi2ivTags[0] stays 0 because column 0 holds row labels.
            for (int i = 1; i < rgsTags.Length; i++)
                rgi2ivTags[i] = m_vTags[rgsTags[i]];
            m_mdTransition = new Common.LinearAlgebra.Matrix<double>(m_vTags.Count, m_vTags.Count);
            for (int i = 1; i < rgsLines.Length; i++)
            {
                string[] rgsParts = rgsLines[i].Split('\t');
                int iTagFrom = m_vTags[rgsParts[0]];
                // Transition values are plain probabilities, not logs; adding 1e-20 / tag count
                // keeps every entry above zero, so no transition is ruled out entirely.
                for (int j = 1; j < rgsParts.Length; j++)
                    m_mdTransition[iTagFrom, rgi2ivTags[j]] = double.Parse(rgsParts[j]) * 1 + 1e-20 / m_vTags.Count;
            }
            // Initial and final probabilities are uniform: with 40 tags each entry is 0.025.
            for (int i = 0; i < m_mdTransition.Rows; i++)
            {
                m_ldFinal.Add(1.0 / m_mdTransition.Rows);
                m_ldInitial.Add(1.0 / m_mdTransition.Rows);
            }
        }
        /// <summary>
        /// mdPost has one row per position; each row is normalised to sum to 1, and the log of the
        /// chosen tag's share is summed, so dPostLogprob is the log of the product of per-position
        /// posteriors (e.g. 0.9 and 0.5 give log 0.45).
        /// </summary>
        public List<string> MPMTags(List<string> lsToks, out double dSeqLogprob, out double dDataLogprob, out double dPostLogprob)
        {
            List<int> liData;
            SimpleHMM hmm = CreateHMM(lsToks, out liData);
            Common.LinearAlgebra.Matrix<double> mdPost;
            List<int> liData_MPM = hmm.MaxPosteriorModeDecoder(liData, out mdPost);
            dPostLogprob = 0;
            dDataLogprob = hmm.DataLogprob(liData);
            dSeqLogprob = hmm.JointDataSeqLogprob(liData, liData_MPM);
            for (int i = 0; i < mdPost.Rows; i++)
            {
                double rowsum = 0.0;
                for (int j = 0; j < mdPost.Cols; j++)
                    rowsum += mdPost[i, j];
                for (int j = 0; j < mdPost.Cols; j++)
                    mdPost[i, j] /= rowsum;
                dPostLogprob += Math.Log(mdPost[i, liData_MPM[i]]);
            }
            List<string> lsLabels = new List<string>(liData_MPM.Count);
            foreach (int iLbl in liData_MPM)
                lsLabels.Add(m_vTags[iLbl]);
            return lsLabels;
        }
        public List<string> ViterbiTags(List<string> lsToks, out double dViterbiLogprob, out double dDataLikelihood)
        {
            List<int> liData;
            SimpleHMM hmm = CreateHMM(lsToks, out liData);
            // DataLogprob sums over all tag paths, while the log probability from ViterbiHidden is
            // that of the best path alone.
            dDataLikelihood = hmm.DataLogprob(liData);
            List<int> liData_Viterbi = hmm.ViterbiHidden(liData, out dViterbiLogprob);
            List<string> lsLabels = new List<string>(liData_Viterbi.Count);
            foreach (int iLbl in liData_Viterbi)
                lsLabels.Add(m_vTags[iLbl]);
            return lsLabels;
        }
        /// <summary>
        /// Estimates how far sampled tag paths fall from lsMpm: the Gibbs chain starts at the
        /// Viterbi path, runs iBurnIn sweeps, then records the Hamming loss of one state every
        /// iSampleFreq sweeps, iSamples times.
        /// </summary>
        [CLSCompliant(false)]
        public List<double> GibbsMPMProbb(List<string> lsToks, List<string> lsMpm, IRandom r, int iBurnIn, int iSamples, int iSampleFreq)
        {
            List<double> lddist = new List<double>();
            // Five buckets, for a loss of 0, 1, 2, 3, and 4 or more.
            for (int i = 0; i < 5; i++)
                lddist.Add(0);
            List<int> liMPMTags = new List<int>(lsMpm.Count);
            foreach (string s in lsMpm)
                liMPMTags.Add(m_vTags[s]);
            List<int> liVisibles;
            SimpleHMM hmm = CreateHMM(lsToks, out liVisibles);
            double dLogprob;
            List<int> liHiddens = hmm.ViterbiHidden(liVisibles, out dLogprob);
            Matrix<int> mxCounts = new Matrix<int>(lsToks.Count, hmm.HiddenStates);
            for (int i = 0; i < iBurnIn; i++)
                hmm.GibbsSampleHiddenValues(liVisibles, liHiddens, r);
            for (int i = 0; i < iSamples; i++)
            {
                for (int j = 0; j < iSampleFreq; j++)
                    hmm.GibbsSampleHiddenValues(liVisibles, liHiddens, r);
                int iLoss = 0;
                for (int j = 0; j < liMPMTags.Count; j++)
                    if (liMPMTags[j] != liHiddens[j])
                        iLoss++;
                // A loss too large for the buckets is clamped to the last one, e.g. losses 4 and 9
                // both land in bucket 4; losses 2 out of [A,B,C] against [A,D,E] land in bucket 2.
                if (iLoss >= lddist.Count)
                    iLoss = lddist.Count - 1;
                lddist[iLoss]++;
            }
            double total = 0;
            for (int i = 0; i < lddist.Count; i++)
                total += lddist[i];
            // total equals iSamples, so each bucket becomes the fraction of samples with that
            // loss.
            for (int i = 0; i < lddist.Count; i++)
                lddist[i] /= total;
            return lddist;
        }
        /// <summary>
        /// Returns a single Gibbs state after iIterations sweeps from the Viterbi path, not a count
        /// over samples.
        /// </summary>
        [CLSCompliant(false)]
        public List<string> LastGibbs(List<string> lsToks, IRandom r, int iIterations)
        {
            List<int> liVisibles;
            SimpleHMM hmm = CreateHMM(lsToks, out liVisibles);
            double dLogprob;
            List<int> liHiddens = hmm.ViterbiHidden(liVisibles, out dLogprob);

            for (int i = 0; i < iIterations; i++)
                hmm.GibbsSampleHiddenValues(liVisibles, liHiddens, r);
            List<string> lsLabels = new List<string>(liHiddens.Count);
            foreach (int iLbl in liHiddens)
                lsLabels.Add(m_vTags[iLbl]);
            return lsLabels;
        }
        /// <summary>
        /// Counts each position's tag over iSamples consecutive post-burn-in sweeps and returns the
        /// most frequent tag per position.
        /// </summary>
        [CLSCompliant(false)]
        public List<string> GibbsMPM(List<string> lsToks, IRandom r, int iBurnIn, int iSamples)
        {
            List<int> liVisibles;
            SimpleHMM hmm = CreateHMM(lsToks, out liVisibles);
            double dLogprob;
            List<int> liHiddens = hmm.ViterbiHidden(liVisibles, out dLogprob);
            Matrix<int> mxCounts = new Matrix<int>(lsToks.Count, hmm.HiddenStates);

            for (int i = 0; i < iBurnIn; i++)
                hmm.GibbsSampleHiddenValues(liVisibles, liHiddens, r);
            for (int i = 0; i < iSamples; i++)
            {
                hmm.GibbsSampleHiddenValues(liVisibles, liHiddens, r);
                for (int j = 0; j < liHiddens.Count; j++)
                    mxCounts[j, liHiddens[j]]++;
            }
            List<string> lsLabels = new List<string>(liHiddens.Count);
            for (int i = 0; i < liHiddens.Count; i++)
            {
                int iMpmLabel = -1;
                int iMpmCount = 0;
                // The strict > keeps the lowest tag id on ties, e.g. counts [3,5,5] give tag 1;
                // iSamples must be positive, otherwise every count is zero and iMpmLabel stays -1.
                for (int j = 0; j < hmm.HiddenStates; j++)
                {
                    int iCount = mxCounts[i, j];
                    if (iCount > iMpmCount)
                    {
                        iMpmLabel = j;
                        iMpmCount = iCount;
                    }
                }
                lsLabels.Add(m_vTags[iMpmLabel]);
            }
            return lsLabels;
        }
        public SimpleHMM CreateHMM(List<string> lsToks, out List<int> liVisible)
        {
            // Rows are hidden states and columns are sentence positions, so column i holds P(token
            // i | tag) for every tag.
            Matrix<double> mdObservationProbs = new Matrix<double>(m_mdTransition.Rows, lsToks.Count);
            liVisible = new List<int>(lsToks.Count);
            for (int i = 0; i < lsToks.Count; i++)
            {
                // The visible symbol at position i is i itself, selecting column i of the
                // observation matrix.
                liVisible.Add(i); // To be consistent with "Generate" routines :)
                List<Pair<int, double>> ldEmissions;
                // Tokens are lowercased before lookup; those without emissions use the "<UNK>"
                // entry, which must be present in the emission file or the fallback lookup throws.
                if (!m_dictEmission.TryGetValue(m_vToks[lsToks[i].ToLower()], out ldEmissions))
                    ldEmissions = m_dictEmission[m_vToks["<UNK>"]];
                foreach (Pair<int, double> pid in ldEmissions)
                    mdObservationProbs[pid.First, i] = pid.Second;
            }
            SimpleHMM hmmMown = new SimpleHMM();
            hmmMown.EmissionProbs = mdObservationProbs;
            hmmMown.FinalProbs = m_ldFinal;
            hmmMown.InitialProbs = m_ldInitial;
            hmmMown.VisibleStates = liVisible.Count;
            hmmMown.HiddenStates = m_mdTransition.Rows;
            hmmMown.TransitionProbs = m_mdTransition;
            return hmmMown;
        }
    }
}
