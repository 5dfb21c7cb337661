/*
 * Trains and runs a character-level transliterator from derivations, a translation table, an MLE
 * feature handler and a beam decoder. Train reads alignment lines, prunes rare operations, holds
 * back a tuning split, builds the table and features, force-aligns the tuning set, then runs
 * averaged-perceptron passes and keeps the averaged parameters that score best on a dev file. Save
 * writes four settings, the vocabulary and the feature handler. Load reads them back in the same
 * order and rebuilds the table and decoder from the features. Decode needs Train or Load to have
 * run first, since only they create the decoder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common.Text;
using Common.Collections;
using Common.IO;
using Common.Utils;

namespace Common.Morph
{
    public class MLETransliterator
    {
        Vocab m_vocab;
        TranslationTable m_ttable;
        MLE_Handler m_features;
        MonoDecoder m_decoder;

        /// <summary>
        /// Vocabulary code for "BothLM", used as the tag on every source sequence in training, dev
        /// testing and decoding; it must be re-encoded whenever the vocabulary is replaced, as Load
        /// does.
        /// </summary>
        int m_iBothCode;

        int m_iBeamSize = 10;
        int m_iMaxNumOpsInComp = 3;
        int m_iDiscardOpsLeq = 5;
        int m_iMinTargetLexFreq = 10;
        int m_iNgramLength = 7;

        /// <summary>
        /// Training derivations whose longest source phrase exceeds this are skipped, and every
        /// decoder is built with it.
        /// </summary>
        const int m_iMaxPhraseLen = 100;

        public MLETransliterator(int iBeamSize, int iMaxComp, int iDiscardOpsLeq, int iMinTargFreq, int iTargNgram)
        {
            m_vocab = new Vocab();
            m_iBothCode = m_vocab.Encode("BothLM");

            m_iBeamSize = iBeamSize;
            m_iMaxNumOpsInComp = iMaxComp;
            m_iDiscardOpsLeq = iDiscardOpsLeq;
            m_iMinTargetLexFreq = iMinTargFreq;
            m_iNgramLength = iTargNgram;

        }

        /// <summary>
        /// Leaves all tuning settings at their field defaults: beam 10, 3 ops per composition,
        /// discard threshold 5, minimum lexicon frequency 10, n-gram order 7.
        /// </summary>
        public MLETransliterator()
        {
            m_vocab = new Vocab();
            m_iBothCode = m_vocab.Encode("BothLM");
        }

        /// <summary>
        /// Returns the best dev accuracy as a percentage and leaves the decoder set up with the
        /// parameters that reached it.
        /// </summary>
        public double Train(string sTrainAlignFile, string sDevFile, string sWordList, int iMaxPercepIt)
        {
            m_features = new MLE_Handler(m_iNgramLength, m_vocab);
            m_features.MTFeats = true;

            // load word list first
            using (Timer t = new Timer(string.Format("Building target lexicon with min frquency {0}", m_iMinTargetLexFreq)))
                m_features.LoadWordList(sWordList, m_iMinTargetLexFreq);

            // first, build up the initial translation table
            List<Derivation> ldTrain = new List<Derivation>();
            List<Derivation> ldTune = new List<Derivation>();
            using (Timer t = new Timer("Building training set, collecting MLE statistics"))
            {
                foreach (string sLine in FileEnum.GetLines(sTrainAlignFile))
                {
                    // Only lines containing "==>" are alignments; every other line is ignored, and
                    // kept lines are lowercased before parsing.
                    if (sLine.Contains("==>"))
                    {
                        Derivation pp = new Derivation();
                        pp.ReadFromAlign(sLine.ToLower(), m_features);
                        pp.Invert(m_features);
                        // to avoid overload, skip super-long sentences
                        if (pp.LongestSrcPhrase() <= m_iMaxPhraseLen)
                            ldTrain.Add(pp);
                    }
                }

                TranslationTable ttTmp = new TranslationTable(m_vocab);
                // A throwaway table built from all derivations lets PruneDerivationList apply the
                // m_iDiscardOpsLeq threshold.
                List<Derivation> ldPruned = TranslationTable.PruneDerivationList(ttTmp.LoadFromDerivations(ldTrain), ldTrain, m_iDiscardOpsLeq);
                // Emptied so it can be refilled below: indexes 0, 40, 80 and so on of ldPruned go
                // to tuning and the rest to training, so 100 pruned derivations give 3 tuning and
                // 97 training.
                ldTrain.Clear();

                // make sure the tagging hasn't broken
                ldPruned.ForEach(p => p.SourceSent().Tag = m_iBothCode);

                // pull out every 40th sentence as tuning
                for (int i = 0; i < ldPruned.Count; ++i)
                    if (i % 40 == 0)
                        ldTune.Add(ldPruned[i]);
                    else
                        ldTrain.Add(ldPruned[i]);

                // now build the actual translation table
                m_ttable = ttTmp = new TranslationTable(m_vocab);
                // The real table and the features see only the training part, expanded into
                // compositions of up to m_iMaxNumOpsInComp operations; the stream is generated
                // once for each consumer.
                m_ttable.LoadFromOpStream(Derivation.ExpandedTU_Stream(ldTrain, m_iMaxNumOpsInComp));
                m_features.Init(ldTrain, Derivation.ExpandedTU_Stream(ldTrain, m_iMaxNumOpsInComp));
                // Built only after the table and features are ready; the perceptron loop decodes
                // with this decoder and the live m_features.
                m_decoder = new MonoDecoder(m_iMaxPhraseLen, m_ttable, m_features, m_iBeamSize, m_vocab);

                // Only tuning derivations the table can reproduce exactly survive; the rest are
                // logged and dropped.
                using (Timer t2 = new Timer("Force aligning the tuning set"))
                    ldTune = ForceAlign(ldTune);
                // The file name joins the training path, discard threshold and max ops, e.g.
                // "train.txt_5_3.tune".
                using (System.IO.TextWriter tw = new System.IO.StreamWriter(string.Format("{0}_{1}_{2}.tune",
                                                                    sTrainAlignFile,
                                                                    m_iDiscardOpsLeq,
                                                                    m_iMaxNumOpsInComp)))
                    foreach (Derivation d in ldTune)
                        tw.WriteLine(d.PrettyPrint(m_vocab));
                Logger.WriteLine("Training using {0} for stats, tuning on {1}, with {2} ops", ldTrain.Count, ldTune.Count, m_ttable.Count);

            }

            List<Pair<string, string>> lssDevList = new List<Pair<string, string>>();
            foreach (string sLine in FileEnum.GetLines(sDevFile))
            {
                // Dev lines are tab-separated input and reference; extra fields are ignored and
                // fewer than two throw.
                string[] toks = sLine.Split('\t');
                if (toks.Length < 2)
                    throw new Exception("Error in dev line: " + sLine);

                // Both sides are split the same way as decoder input so DevTest can compare the
                // decoder output against the reference directly.
                string sInput = CharacterSplit(toks[0]);
                string sRef = CharacterSplit(toks[1]);

                lssDevList.Add(new Pair<string, string>(sInput, sRef));
            }

            double dBestAcc = 0.0;
            MLE_Handler fhBestParams = null;
            for (int i = 0; i < iMaxPercepIt; ++i)
            {
                using (Timer t = new Timer("Perceptron iteration " + i))
                {
                    using (Timer t2 = new Timer("Perceptron loop"))
                    {
                        foreach (Derivation d in ldTune)
                        {
                            // start by fetching the features for the reference
                            PerceptronUtil.IntFeatureVector fvRef = m_features.GetIntFeatures(d);
                            // now run the decodder
                            Derivation predictedDerivation = m_decoder.Decode(d.SourceSent());
                            // When the prediction's output matches the reference, the reference
                            // vector is passed as both arguments to Update.
                            PerceptronUtil.IntFeatureVector fvBest = fvRef;
                            if (predictedDerivation.Output(m_vocab) != d.Output(m_vocab))
                                fvBest = m_features.GetIntFeatures(predictedDerivation);
                            m_features.Update(fvBest, fvRef);
                        }
                    }

                    // The averaged parameters get their own decoder for dev testing, while the
                    // loop above keeps updating m_features.
                    MLE_Handler fh = m_features.GetAverageFH();
                    MonoDecoder mdTest = new MonoDecoder(m_iMaxPhraseLen, m_ttable, fh, m_iBeamSize, m_vocab);
                    Logger.WriteLine("Avg params are:");
                    Logger.WriteLine(fh.PrintParams());

                    int iCorrect = 0;
                    using (Timer t2 = new Timer("Testing on dev set"))
                    {
                        iCorrect = DevTest(lssDevList, mdTest);
                    }
                    // For example, 45 correct out of 60 dev pairs gives 75.0.
                    double dAcc = 100.0 * iCorrect / lssDevList.Count;
                    Logger.WriteLine("Accuracy at iteration {0} is {1}", i, dAcc);
                    // Strict comparison keeps the earliest iteration on ties; the null check makes
                    // the first iteration count even at 0% accuracy.
                    if (dAcc > dBestAcc || fhBestParams == null)
                    {
                        dBestAcc = dAcc;
                        fhBestParams = fh;
                    }
                }
            }

            // The best averaged handler replaces the live one, and the decoder is rebuilt so
            // Decode uses it.
            m_features = fhBestParams;
            m_decoder = new MonoDecoder(m_iMaxPhraseLen, m_ttable, m_features, m_iBeamSize, m_vocab);
            Logger.WriteLine("1-best accuracy: {0}", dBestAcc);
            return dBestAcc;
        }

        /// <summary>
        /// Each result pairs an unspaced output string with its derivation score, in the order
        /// NBestDecode returns them.
        /// </summary>
        public List<Pair<string, double>> Decode(string sIn, int iNBest)
        {
            if (m_decoder == null)
                throw new Exception("Train or load first, please");

            List<Pair<string, double>> lRet = new List<Pair<string, double>>();
            int[] array = VocabUtils.TokenizeToArray(CharacterSplit(sIn), m_vocab);
            SourceSequence ss = new SourceSequence(array, m_iBothCode);
            List<Derivation> ldRet = m_decoder.NBestDecode(ss, iNBest);
            foreach (Derivation d in ldRet)
                lRet.Add(new Pair<string, double>(RecoverStringFromCharacterDerivation(d, m_vocab), d.Score()));
            return lRet;
        }

        public void Save(string sFileName)
        {
            // The write order must match the read order in Load; the n-gram order is not written
            // because Load takes it from the feature handler.
            SerializationBuffer w = new SerializationBuffer(sFileName, System.IO.FileAccess.Write);
            w.WriteInt(m_iBeamSize);
            w.WriteInt(m_iMaxNumOpsInComp);
            w.WriteInt(m_iDiscardOpsLeq);
            w.WriteInt(m_iMinTargetLexFreq);

            m_vocab.SaveBinary(w);
            m_features.Save(w);

            w.Close();
        }

        public void Load(string sFileName)
        {
            SerializationBuffer w = new SerializationBuffer(sFileName, System.IO.FileAccess.Read);

            m_iBeamSize = w.ReadInt();
            m_iMaxNumOpsInComp = w.ReadInt();
            m_iDiscardOpsLeq = w.ReadInt();
            m_iMinTargetLexFreq = w.ReadInt();
            Logger.WriteLine("Loaded training params:");
            Logger.WriteLine("\tB={0}\tBeamSize", m_iBeamSize);
            Logger.WriteLine("\tC={0}\tMax#Ops", m_iMaxNumOpsInComp);
            Logger.WriteLine("\tO={0}\tMinFreqForOps", m_iDiscardOpsLeq);
            Logger.WriteLine("\tL={0}\tMinFreqForEnuWords", m_iMinTargetLexFreq);
            Logger.WriteLine();

            m_vocab = new Vocab();
            m_vocab.LoadBinary(w);
            m_iBothCode = m_vocab.Encode("BothLM");
            // The feature handler is read from the same buffer right after the vocabulary, so the
            // two reads cannot be swapped.
            m_features = new MLE_Handler(w, m_vocab);
            m_features.MTFeats = true;
            m_iNgramLength = m_features.TgtGramSize;
            Logger.WriteLine("\tN={0}\tCharNGramOrder",m_iNgramLength);

            // The translation table is not stored; it is regenerated from the loaded features.
            m_ttable = m_features.GenerateTTable();
            m_decoder = new MonoDecoder(m_iMaxPhraseLen, m_ttable, m_features, m_iBeamSize, m_vocab);

            w.Close();
        }

        /// <summary>
        /// Lowercases each character and joins them with single spaces, e.g. "Ab" becomes "a b"; an
        /// empty string stays empty.
        /// </summary>
        private string CharacterSplit(string s)
        {
            StringBuilder sb = new StringBuilder();
            bool bStart = true;
            foreach (char c in s.ToCharArray())
            {
                if (bStart)
                    bStart = false;
                else
                    sb.Append(" ");
                sb.Append(c.ToString().ToLower());
            }
            return sb.ToString();
        }

        private List<Derivation> ForceAlign(List<Derivation> ldTune)
        {
            // A copy with flat parameters leaves learned weights out of force alignment and keeps
            // m_features unchanged; each decode is constrained to the reference output.
            MLE_Handler f = new MLE_Handler(m_features);
            f.SetFlatParams();

            MonoDecoder md = new MonoDecoder(m_iMaxPhraseLen,
                                            m_ttable,
                                            f,
                                            m_iBeamSize,
                                            m_vocab);

            List<Derivation> ldRet = new List<Derivation>();
            foreach (Derivation ref_d in ldTune)
            {
                Derivation d = md.Decode(ref_d.SourceSent(), ref_d.Output());
                if (d.Output(m_vocab) == ref_d.Output(m_vocab))
                    ldRet.Add(d);
                else
                    Logger.WriteLine("Discarding '{0}', '{1}'", d.Output(m_vocab), ref_d.Output(m_vocab));
            }
            return ldRet;
        }

        private int DevTest(List<Pair<string, string>> lssTest, MonoDecoder dec)
        {
            int iTot = 0;
            int iCorrect = 0;
            // Tokenizes with the decoder's own symbol vocabulary so input codes match what its
            // table and features use.
            IVocab v = dec.FeatHandler.SymbolVoc;
            foreach (Pair<string, string> kvp in lssTest)
            {
                string sIn = kvp.First;
                string sRef = kvp.Second;
                int[] input = VocabUtils.TokenizeToArray(sIn, v);
                if (dec.Decode(new SourceSequence(input, m_iBothCode)).Output(v) == sRef)
                    iCorrect++;
                iTot++;
            }
            return iCorrect;
        }

        /// <summary>
        /// Joins the target symbols of every non-no-op operation with no separator, undoing
        /// CharacterSplit's spacing; ops yielding "a" and "b" give "ab".
        /// </summary>
        private string RecoverStringFromCharacterDerivation(Derivation d, IVocab v)
        {
            StringBuilder sb = new StringBuilder();
            foreach (TransOp to in d.Ops())
            {
                if (to.IsNoOp())
                    continue;
                foreach (int i in to.TargetPhrase)
                    sb.Append(v[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Gets a joint source-target probability estimate
        /// </summary>
        public double ScorePhrase(Pair<Phrase, Phrase> kvp)
        {
            // Relies on m_features, so Train or Load must have run.
            return m_features.PhraseProbST(kvp);
        }

        public TranslationTable TTable
        {
            get { return m_ttable; }
        }

        public Vocab Voc
        {
            get { return m_vocab; }
        }

        public MLE_Handler MLEHandler
        {
            get { return m_features; }
        }
    }
}
