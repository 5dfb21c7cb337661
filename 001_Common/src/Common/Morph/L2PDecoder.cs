/*
 * Wraps a MonoDecoder for letter-to-phoneme use: alignment of tab-separated training pairs,
 * training, decoding, and save/load. Training reads aligned derivations into a pruned translation
 * table, then runs perceptron or Pegasos passes over randomly drawn examples. After each pass it
 * tests an averaged feature handler on a dev set and keeps the best one. Train or Load must set up
 * m_dec before Decode works. TrainJointNgram instead scores with a count-based joint n-gram
 * handler and only reports dev accuracy. m_voc, m_ttable and m_fh are shared state that these
 * methods overwrite in turn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Utils;
using Common.PerceptronUtil;
using Common.Text;
using Common.Collections;
using Common.IO;
using Common.MT.WordAlignment;
using System.IO;

namespace Common.Morph
{
    /// <summary>
    /// This is something of a wrapper class to facilitate the use of the
    /// MonoDecoder in writing L2P programs.
    /// Thus, if your L2P program is a wrapper to a MonoDecoder, that is,
    /// an oracle that translates source language sequences into target
    /// language sequences, it should be contained in something that looks
    /// like this code
    /// </summary>
    public class L2PDecoder
    {
        /// <summary>
        /// Fixed seed, so the order in which training examples are drawn repeats from run to run.
        /// </summary>
        System.Random m_rand = new Random(1);
        MonoDecoder m_dec;
        /// <summary>
        /// One vocabulary shared by the translation table, the feature handlers and all decoders,
        /// so symbol ids agree across them.
        /// </summary>
        Vocab m_voc = new Vocab();
        IFeatureHandler m_fh;
        TranslationTable m_ttable;
        int m_iSrcCon, m_iTgtCon, m_iBeam, m_iPhraseLen;

        public L2PDecoder(int iPhraseLen, int iSrcCon, int iTgtCon, int iBeam)
        {
            m_iPhraseLen = iPhraseLen;
            m_iSrcCon = iSrcCon;
            m_iTgtCon = iTgtCon;
            m_iBeam = iBeam;
        }

        /// <summary>
        /// Use the phrase aligner to get alignments of the sort this code
        /// needs to train a decoder.
        /// arguments:
        /// sInput: the input file (source then tab then target)
        /// sOutput: final output, after the given number of EM iterations
        /// iNumIterations: the number of iterations
        /// </summary>
        public void AlignTrainingFile(string sInput, string sOutput,
                                      int iNumIterations)
        {
            string sInSrcOnly = sInput + ".tmpsrc";
            string sInTgtOnly = sInput + ".tmptgt";
            // Splits each "source<TAB>target" line into parallel source-only and target-only
            // temporary files; a line without a tab throws when reading the second field.
            using (TextWriter twSrcOnly = new StreamWriter(sInSrcOnly))
            {
                using (TextWriter twTgtOnly = new StreamWriter(sInTgtOnly))
                {
                    foreach (string sLine in FileEnum.GetLines(sInput))
                    {
                        string[] rgsLine = sLine.Split('\t');
                        twSrcOnly.WriteLine(rgsLine[0]);
                        twTgtOnly.WriteLine(rgsLine[1]);
                    }
                }
            }
            PhraseAligner.Train(sInSrcOnly, sInTgtOnly, sOutput, 
                            iNumIterations, 1e-6,
                            "PredictSourceThenTarget", true,
                            1e-10, m_iPhraseLen,
                            m_iPhraseLen, 10, true,
                            null);
            if (File.Exists(sOutput)) { File.Delete(sOutput); }
            // The aligner's result for the final iteration is read from the file named after the
            // output path with ".joint_align_" and the iteration count appended, and copied over
            // sOutput.
            File.Copy(String.Format("{0}.joint_align_{1}",
                                        sOutput, iNumIterations), sOutput);
            if (File.Exists(sInSrcOnly)) { File.Delete(sInSrcOnly); }
            if (File.Exists(sInTgtOnly)) { File.Delete(sInTgtOnly); }
        }

        /// <summary>
        /// Build the ttable from the training set, which consists of
        /// alignments produced like this:
        ///  w ao rt ax v ey k ah s iy (2-1) ==> [w]|*| ao rt [ax v]|*| ey [k]|*| ah [s]|*| iy [*]|*|
        /// 1. Read all derivations from the file.
        /// 2. Load all training data into the ttable.
        /// 3. Prune the derivation list by the counts of the distinct
        /// source,target pairs and rebuild the ttable from what is left.
        /// </summary>
        List<Derivation> BuildTrainingSetAndTTable(string sTrainFile,
                                       int iMaxPhraseLen, IFeatureHandler fh)
        {
            List<Derivation> lvTrain = new List<Derivation>();
            IVocab v = m_voc;
            foreach (string sLine in FileEnum.GetLines(sTrainFile))
            {
                // Only lines that look like alignments, with "==>" and bracketed phrases, are
                // parsed; other lines are skipped.
                if (sLine.Contains("==>") && sLine.Contains("[") &&
                        sLine.Contains("]"))
                {
                    Derivation dNext = new Derivation();
                    dNext.ReadFromAlign(sLine.ToLower(), fh);
                    // Derivations whose longest source phrase exceeds the decoder's phrase limit
                    // are dropped, since the decoder could not reproduce them.
                    if (dNext.LongestSrcPhrase() <= iMaxPhraseLen)
                    {
                        lvTrain.Add(dNext);
                    }
                }
            }
            int iLtMin = 2;

            m_ttable = new TranslationTable(v);
            Dictionary<Pair<Phrase,Phrase>, int> DerivationCounts = m_ttable.LoadFromDerivations(lvTrain);
            int ciBeforeCnt = DerivationCounts.Count();
            int ciBeforeSz = lvTrain.Count;
            // Prunes using the distinct source/target pair counts with a threshold of 2; the table
            // is then rebuilt so it holds only pairs from the derivations that remain.
            lvTrain = TranslationTable.PruneDerivationList(DerivationCounts, lvTrain,
                                                   iLtMin);
            m_ttable = new TranslationTable(v);
            DerivationCounts = m_ttable.LoadFromDerivations(lvTrain);
            Logger.WriteLine("Pruning with Lt={0} results in {1} lost ops and {2} lost derivations",
                           iLtMin, ciBeforeCnt - DerivationCounts.Count(),
                           ciBeforeSz - lvTrain.Count);
            return lvTrain;
        }

        List<Pair<string, string>> BuildDevSet(string sDevFile)
        {
            List<Pair<string, string>> lpsDevSet = new List<Pair<string, string>>();
            foreach (string sLine in FileEnum.GetLines(sDevFile))
            {
                // Empty fields are removed, so repeated tabs still give source and target; a line
                // with fewer than two fields throws.
                string[] rgs = sLine.Split(new char[] { '\t' },
                                           StringSplitOptions.RemoveEmptyEntries);
                string sSrc = rgs[0];
                string sTarget = rgs[1];
                lpsDevSet.Add(new Pair<string, string>(sSrc, sTarget));
            }
            return lpsDevSet;
        }

        public double Train(string sTrainFile, string sDevFile,
                            int iMaxPercepIt, double dLambda, string sFeatSet)
        {
            IVocab v = m_voc;
            int iMaxPhraseLen = m_iPhraseLen;
            // Any positive lambda selects Pegasos-style updates; zero or negative selects plain
            // perceptron updates.
            bool bPegasos = dLambda > 0;
            Logger.LogFileName = String.Format("train_{0}_{1}_{2}_{3}.log",
                    iMaxPercepIt, m_iSrcCon, m_iTgtCon, dLambda);
            using (new Timer(String.Format("Training with cw={0},lm={1}",
                                m_iSrcCon, m_iTgtCon)))
            {
                // feature handler
                FeatureHandler fh;
                if (bPegasos)
                {
                    Logger.WriteLine("Pegasos updates with lambda = {0}",
                                    dLambda);
                    m_fh = fh = new FeatureHandler(m_iSrcCon, m_iTgtCon, false, dLambda, v);
                }
                else
                {
                    Logger.WriteLine("Perceptron updates");
                    m_fh = fh = new FeatureHandler(m_iSrcCon, m_iTgtCon, false,
                                                    "null", null, v);
                }
                fh.IncludeOpCounts = false;
                // A non-empty feature-set string restricts the handler to the given features.
                if (!String.IsNullOrEmpty(sFeatSet)){ fh.FixFeatures(sFeatSet); }
                
                // setup and load training
                List<Derivation> lvTrain = 
                    BuildTrainingSetAndTTable(sTrainFile, iMaxPhraseLen, 
                                              fh);
                
                TranslationTable ttable = m_ttable;
                
                // training/dev 
                List<Pair<string, string>> lpsDevSet = 
                                            BuildDevSet(sDevFile);
                
                Logger.WriteLine("Read in {0} training alignments, and {1} development",
                                lvTrain.Count, lpsDevSet.Count);
                
                MonoDecoder dec = new MonoDecoder(iMaxPhraseLen, ttable, fh, 
                                                    m_iBeam, v);
                FeatureHandler best = fh;
                int iBestDevHits = 0;
                int iBestDevItNum = 0;
                
                // Records every index drawn in any iteration, so the log shows how many distinct
                // examples have been seen so far.
                Dictionary<int, bool> visited = new Dictionary<int, bool>();

                // train
                for (int iIt = 0; iIt < iMaxPercepIt; iIt++)
                {
                    // perceptron pass    
                    using (new Timer("Perceptron iteration " + iIt.ToString()))
                    {
                        int iTrainHits = 0;
                        int iDecSz = 0;
                        for (int i = 0; i < lvTrain.Count; ++i)
                        {
                            // Draws with replacement, lvTrain.Count times per iteration, so some
                            // examples repeat and others are skipped within a pass.
                            int j = m_rand.Next(lvTrain.Count);
                            if (!visited.ContainsKey(j))
                            {
                                visited.Add(j, true);
                            }
                            Derivation dGold = lvTrain[j];
                            try
                            {
                                // Two-best decoding supplies the runner-up that the Pegasos margin
                                // check needs.
                                List<Derivation> lvNBest = dec.NBestDecode(
                                                dGold.SourceSent(), 2);
                                Derivation dHyp = lvNBest[0];
                                if (dHyp.Equals(dGold)) { 
                                    // Pegasos training style requirement: make
                                    // sure there's a mistake by requiring
                                    // a margin of at least 1
                                    if (bPegasos &&
                                        dHyp.Score() - lvNBest[1].Score() < 1)
                                    {
                                        // When gold wins by less than 1, the runner-up becomes the
                                        // hypothesis so the update still has a competitor; the
                                        // example still counts as a training hit.
                                        dHyp = lvNBest[1];
                                    }
                                    ++iTrainHits; 
                                }
                                IntFeatureVector vGold = fh.GetIntFeatures(dGold);
                                IntFeatureVector vHyp = fh.GetIntFeatures(dHyp);
                                fh.Update(vHyp, vGold);
                            }
                            catch(Exception e){
                                // Any failure while decoding or updating is rethrown with the gold
                                // output text attached.
                                throw new Exception("Problem with " + 
                                    dGold.Output(v), e);
                            }
                            if (iDecSz % 100 == 0)
                            {
                                Logger.Write("Trained on {0}\r", iDecSz);
                                Logger.Flush();
                            }
                            ++iDecSz;
                        }
                        Logger.WriteLine("Train set accuracy at {3} is {0} / {1} = {2:0.00}%",
                                            iTrainHits, iDecSz,
                                            100.0 * iTrainHits / iDecSz,
                                            iIt);
                        Logger.WriteLine("Non-zero feature count: {0} ",
                                            fh.NonzeroCount);
                        Logger.WriteLine("Total feature count: {0}", fh.Count);
                        Logger.WriteLine("Visited {0} examples", visited.Count);
                    }
                    // The feature vocabulary is locked before dev decoding in every iteration,
                    // including the first.
                    fh.FeatVoc.Lock();
                    using (new Timer("Development testing iteration " + iIt.ToString()))
                    {
                        // dev test
                        FeatureHandler fhAvg = fh.GetAverageFH();
                        MonoDecoder decAvg = new MonoDecoder(iMaxPhraseLen,
                                                            ttable, fhAvg, m_iBeam, v);
                        int iDevSetSz = 0;
                        int iDevHits = 0;
                        foreach (Pair<string, string> pair in lpsDevSet)
                        {
                            string sSrc = pair.First;
                            string sTgt = pair.Second;
                            string[] rgsSrc = sSrc.Split(' ');
                            int[] rgiSrc = sSrc.TokenizeToArray(v);
                            if (decAvg.Decode(new SourceSequence(rgiSrc))
                                      .Output(v) == sTgt) { ++iDevHits; }
                            ++iDevSetSz;
                        }
                        Logger.WriteLine("Dev set accuracy at {0} is {1} / {2} = {3:0.00}%",
                                         iIt, iDevHits, iDevSetSz,
                                         100.0 * iDevHits / iDevSetSz);
                        // Only a strict improvement replaces the best handler, so ties keep the
                        // earlier iteration. If every iteration scores zero, best stays the
                        // unaveraged fh it started as.
                        if (best == null || iDevHits > iBestDevHits)
                        {
                            best = new FeatureHandler(fhAvg);
                            iBestDevHits = iDevHits;
                            iBestDevItNum = iIt;
                        }
                    }
                }
                Logger.WriteLine("Best development accuracy: {0:0.00}% at iteration {1}",
                                 100.0 * iBestDevHits / lpsDevSet.Count,
                                 iBestDevItNum);
                Logger.WriteLine("Feature count: {0}", best.NonzeroCount);
                m_fh = best;
                m_dec = new MonoDecoder(iMaxPhraseLen, ttable, best, m_iBeam, v);
                // Fraction of dev items correct at the best iteration; an empty dev set divides
                // zero by zero and gives NaN.
                return (double)iBestDevHits / (double)lpsDevSet.Count;
            }
        }

        /// <summary>
        /// Train a joint ngram model. This is very similar to the perceptron
        /// but we don't train it at all, just for dev test
        /// </summary>
        public void TrainJointNgram(string sAlignFile, string sDevFile,
                                    int iNGramSize, int iMaxPhrase)
        {
            IVocab v = m_voc;
            JointNgramHandler jh = new JointNgramHandler(iNGramSize, v);
            m_fh = jh;
            // Passing jh lets derivations be read against the joint handler; this call also builds
            // m_ttable, which the decoder below uses.
            List<Derivation> lvTrain = BuildTrainingSetAndTTable(sAlignFile,
                                                        iMaxPhrase, jh);
            List<Pair<string, string>> lpsDevSet = BuildDevSet(sDevFile);
            // The model is built from the pruned derivation list, after BuildTrainingSetAndTTable
            // has dropped low-count pairs.
            jh.BuildModels(lvTrain);

            MonoDecoder decAvg = 
                    new MonoDecoder(iMaxPhrase, m_ttable, jh, m_iBeam, v);
            int iDevSetSz = 0;
            int iDevHits = 0;

            using (new Timer("Dev testing joint n-gram"))
            {
                foreach (Pair<string, string> pair in lpsDevSet)
                {
                    string sSrc = pair.First;
                    string sTgt = pair.Second;
                    string[] rgsSrc = sSrc.Split(' ');
                    int[] rgiSrc = sSrc.TokenizeToArray(v);
                    if (decAvg.Decode(new SourceSequence(rgiSrc))
                                .Output(v) == sTgt)
                    {
                        ++iDevHits;
                    }
                    ++iDevSetSz;
                    if (iDevSetSz % 100 == 0)
                    {
                        Console.Out.Write("{0}\r", iDevSetSz); Console.Out.Flush();
                    }
                }
            }

            // Logged as iteration 1 because this model has no training iterations. m_dec is not
            // set here, so Decode still requires Train or Load.
            Logger.WriteLine("Dev set accuracy at {0} is {1} / {2} = {3}",
                                1, iDevHits, iDevSetSz,
                                100.0 * iDevHits / iDevSetSz);
        }

        public List<Pair<string, double>> Decode(string sSource, int iNBest)
        {
            // m_dec is assigned only by Train and Load.
            if (m_dec == null) throw new Exception("Train or load first, please");
            List<Pair<string, double>> lpsRet = new List<Pair<string, double>>();
            string[] rgsPhrase = sSource.Split(' ');
            SourceSequence ss = new SourceSequence(sSource.TokenizeToArray(m_voc));
            List<Derivation> lvNBest = m_dec.NBestDecode(ss, iNBest);

            foreach (Derivation d in lvNBest)
            {
                // Each n-best derivation becomes its output string paired with its decoder score,
                // in the order the decoder returned them.
                lpsRet.Add(new Pair<string, double>(d.Output(m_voc), d.Score()));
            }
            return lpsRet;
        }

        public void Save(string sOut)
        {
            // Writes the feature model and the translation table side by side under one base name;
            // Load takes the two paths separately.
            m_fh.Save(sOut + ".model");
            m_ttable.WriteToFile(sOut + ".ttable");
        }

        public void Load(string sTTable, string sModel, int iBeamSize)
        {
            m_fh = new FeatureHandler(sModel, m_voc);
            m_ttable = new TranslationTable(m_voc);
            m_ttable.ReadFromFile(sTTable);
            // Here the decoder gets a maximum phrase length of 100 instead of a stored phrase
            // limit.
            m_dec = new MonoDecoder(100, m_ttable, m_fh, iBeamSize, m_voc);
        }
    }
}
