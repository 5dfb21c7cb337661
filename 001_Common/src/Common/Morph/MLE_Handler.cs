/*
 * Scores transliteration operations as a weighted sum of dense features. The features are looked
 * up in phrase-pair counts and two character n-gram models. The counts come from Init(ldTrain,
 * ops) or from a saved buffer, and CountMarginals derives the source and target totals from them.
 * LoadWordList and Init train the two n-gram models. Update moves the perceptron weights by the
 * difference between reference and predicted feature vectors. GetAverageFH and the copy
 * constructor give a handler that shares the counts and models but holds its own weight vector.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Common.Collections;
using Common.IO;
using Common.LanguageModeling;
using Common.PerceptronUtil;
using Common.Text;

namespace Common.Morph
{
    /// <summary>
    /// Feature handler of the MLETransliterator: a few dense features per operation, weighted by a perceptron.
    /// They are the operation count, the target length, with MTFeats the maximum-likelihood log P(tgt|src) and
    /// log P(src|tgt) of the phrase pair (counted in the training operations), and the log probability of the target
    /// symbols under two character n-gram models: one of the target word list and one of the training targets.
    /// Save/Load keep the weights, the phrase-pair counts and both n-gram models.
    /// </summary>
    public class MLE_Handler : IFeatureHandler
    {
        /// <summary>
        /// log(1e-8) is about -18.42, the value of P(t|s) or P(s|t) for an unseen pair.
        /// </summary>
        const double Floor = 1e-8;

        int m_iNgram;
        Vocab m_vocab;
        FeatVoc m_featVoc;
        IWeightVector m_weights;
        bool m_bMTFeats;

        LanguageModel m_lmWordList;
        LanguageModel m_lmTrain;
        /// <summary>
        /// Keyed by (source phrase, target phrase). Phrase equality is by its symbol ids, so equal
        /// sequences share one count.
        /// </summary>
        Dictionary<Pair<Phrase, Phrase>, int> m_pairCounts;
        Dictionary<Phrase, int> m_srcCounts;
        Dictionary<Phrase, int> m_tgtCounts;
        int m_iTotalCount;

        Feature[] m_features;
        Feature m_fOpCnt, m_fTgtLen, m_fTgtGivenSrc, m_fSrcGivenTgt, m_fWordListLM, m_fTrainLM;

        /// <summary>
        /// The marginal count tables stay null until Init(ldTrain, ops) runs, so GetIntFeatures
        /// with MTFeats on needs Init first.
        /// </summary>
        public MLE_Handler(int iNgram, Vocab v)
        {
            m_iNgram = iNgram;
            m_vocab = v;
            m_lmWordList = new LanguageModel(v, iNgram);
            m_lmTrain = new LanguageModel(v, iNgram);
            m_pairCounts = new Dictionary<Pair<Phrase, Phrase>, int>();
            m_weights = new DynamicWeightVector();
            Init();
        }

        /// <summary>
        /// Reads in the same order Save writes: n-gram size, weights, pair count, each pair's
        /// source ids, target ids and count, then the word-list and training models. MTFeats is not
        /// stored and starts false.
        /// </summary>
        public MLE_Handler(SerializationBuffer sb, Vocab v)
        {
            m_vocab = v;
            m_iNgram = sb.ReadInt();
            m_weights = new DynamicWeightVector();
            Init();
            double[] rgd = sb.ReadDoubleArray();
            for (int i = 0; i < rgd.Length; i++)
                m_weights.AddWeightedFeat(i, rgd[i]);
            m_pairCounts = new Dictionary<Pair<Phrase, Phrase>, int>();
            int iPairs = sb.ReadInt();
            for (int i = 0; i < iPairs; i++)
            {
                Phrase pSrc = new Phrase();
                pSrc.AddRange(sb.ReadIntArray());
                Phrase pTgt = new Phrase();
                pTgt.AddRange(sb.ReadIntArray());
                m_pairCounts.Add(new Pair<Phrase, Phrase>(pSrc, pTgt), sb.ReadInt());
            }
            CountMarginals();
            m_lmWordList = new LanguageModel(sb, v);
            m_lmTrain = new LanguageModel(sb, v);
        }

        /// <summary>
        /// The models and count tables are shared by reference; only the weights are wrapped in a
        /// new StaticWeightVector.
        /// </summary>
        public MLE_Handler(MLE_Handler fh)
        {
            m_iNgram = fh.m_iNgram;
            m_vocab = fh.m_vocab;
            m_bMTFeats = fh.m_bMTFeats;
            m_lmWordList = fh.m_lmWordList;
            m_lmTrain = fh.m_lmTrain;
            m_pairCounts = fh.m_pairCounts;
            m_srcCounts = fh.m_srcCounts;
            m_tgtCounts = fh.m_tgtCounts;
            m_iTotalCount = fh.m_iTotalCount;
            m_weights = new StaticWeightVector(fh.m_weights);
            Init();
        }

        /// <summary>
        /// Each feature name is also encoded into the symbol vocabulary. Save and the loading
        /// constructor address the weights by position 0 to 5, so this array order fixes which
        /// weight goes with which feature.
        /// </summary>
        void Init()
        {
            m_featVoc = new FeatVoc();
            m_features = new Feature[] {
                m_fOpCnt = new Feature(m_vocab.Encode("[MLE_OpCnt]")),
                m_fTgtLen = new Feature(m_vocab.Encode("[MLE_TgtLen]")),
                m_fTgtGivenSrc = new Feature(m_vocab.Encode("[MLE_P(t|s)]")),
                m_fSrcGivenTgt = new Feature(m_vocab.Encode("[MLE_P(s|t)]")),
                m_fWordListLM = new Feature(m_vocab.Encode("[MLE_WordListLM]")),
                m_fTrainLM = new Feature(m_vocab.Encode("[MLE_TrainLM]")) };
            foreach (Feature f in m_features)
            {
                int i = m_featVoc.Encode(f);
                // A zero weight is added only for an index the vector lacks, so weights already
                // present are kept.
                if (i >= m_weights.Count())
                    m_weights.AddWeightedFeat(i, 0);
            }
            // Locked so that later lookups cannot add features.
            m_featVoc.Lock();
        }

        public bool MTFeats
        {
            set { m_bMTFeats = value; }
        }

        /// <summary>
        /// Trains the word-list n-gram model on the characters of each "word count" line whose count is at least
        /// iMinFreq (a line without a count counts once).
        /// </summary>
        public void LoadWordList(string sFile, int iMinFreq)
        {
            int iWords = 0;
            foreach (string sLine in FileEnum.GetLines(sFile))
            {
                string[] rgs = sLine.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // For example, "house 3" is skipped when iMinFreq is 5, and a bare "house" counts
                // as 1. A second column that is not an integer makes int.Parse throw.
                if (rgs.Length == 0 || (rgs.Length > 1 ? int.Parse(rgs[1]) : 1) < iMinFreq)
                    continue;
                m_lmWordList.AddSentence(Characters(rgs[0].ToLower()));
                iWords++;
            }
            Common.Utils.Logger.WriteLine("Loaded {0} target words", iWords);
        }

        static IEnumerable<string> Characters(string s)
        {
            foreach (char c in s)
                yield return c.ToString();
        }

        /// <summary>
        /// Counts the phrase pairs of the operations, and trains the training n-gram model on the derivations' outputs.
        /// </summary>
        public void Init(List<Derivation> ldTrain, IEnumerable<TransOp> ops)
        {
            m_pairCounts = new Dictionary<Pair<Phrase, Phrase>, int>();
            foreach (TransOp op in ops)
            {
                // IsNoOp is true only for the end-of-sentence operation, so it adds no pair.
                if (op.IsNoOp())
                    continue;
                Pair<Phrase, Phrase> pair = new Pair<Phrase, Phrase>(op.SourcePhrase, op.TargetPhrase);
                int c;
                // TryGetValue leaves c at 0 for a pair not yet seen.
                m_pairCounts.TryGetValue(pair, out c);
                m_pairCounts[pair] = c + 1;
            }
            CountMarginals();
            foreach (Derivation d in ldTrain)
            {
                List<string> ls = new List<string>();
                // The language model takes string tokens, so output ids are mapped back to
                // symbols.
                foreach (int i in d.Output())
                    ls.Add(m_vocab[i]);
                m_lmTrain.AddSentence(ls);
            }
        }

        void CountMarginals()
        {
            m_srcCounts = new Dictionary<Phrase, int>();
            m_tgtCounts = new Dictionary<Phrase, int>();
            m_iTotalCount = 0;
            // Each source phrase's total is the sum over every target it pairs with, and likewise
            // for targets.
            foreach (KeyValuePair<Pair<Phrase, Phrase>, int> kv in m_pairCounts)
            {
                Add(m_srcCounts, kv.Key.First, kv.Value);
                Add(m_tgtCounts, kv.Key.Second, kv.Value);
                m_iTotalCount += kv.Value;
            }
        }

        static void Add(Dictionary<Phrase, int> d, Phrase p, int c)
        {
            int old;
            d.TryGetValue(p, out old);
            d[p] = old + c;
        }

        static double LogRatio(int iNum, int iDenom)
        {
            // For example, a pair counted 3 times whose source occurs 12 times gives log(0.25),
            // about -1.386. A zero count gives the floor instead of log 0.
            return iNum > 0 ? Math.Log((double)iNum / iDenom) : Math.Log(Floor);
        }

        /// <summary>
        /// The translation table of every counted phrase pair.
        /// </summary>
        public TranslationTable GenerateTTable()
        {
            TranslationTable tt = new TranslationTable(m_vocab);
            foreach (Pair<Phrase, Phrase> pair in m_pairCounts.Keys)
                tt.Add(pair.First.PrettyPrint(m_vocab), pair.Second.PrettyPrint(m_vocab));
            return tt;
        }

        /// <summary>
        /// The joint relative frequency of the phrase pair among the training operations.
        /// </summary>
        public double PhraseProbST(Pair<Phrase, Phrase> kvp)
        {
            int c;
            m_pairCounts.TryGetValue(kvp, out c);
            return m_iTotalCount > 0 ? (double)c / m_iTotalCount : 0;
        }

        /// <summary>
        /// The end-of-sentence operation gets only the language-model features. Each model adds its
        /// feature only once it has been trained.
        /// </summary>
        IntFeatureList GetIntFeatures(TransOp tOp)
        {
            IntFeatureList l = new IntFeatureList();
            if (!tOp.IsEOS())
            {
                l.Add(m_fOpCnt);
                l.Add(m_fTgtLen, tOp.TargetPhrase.Count);
                if (m_bMTFeats)
                {
                    int c, cSrc, cTgt;
                    m_pairCounts.TryGetValue(new Pair<Phrase, Phrase>(tOp.SourcePhrase, tOp.TargetPhrase), out c);
                    m_srcCounts.TryGetValue(tOp.SourcePhrase, out cSrc);
                    m_tgtCounts.TryGetValue(tOp.TargetPhrase, out cTgt);
                    l.Add(m_fTgtGivenSrc, LogRatio(c, cSrc));
                    l.Add(m_fSrcGivenTgt, LogRatio(c, cTgt));
                }
            }
            if (!m_lmWordList.IsEmptyTrie())
                l.Add(m_fWordListLM, LMLogprob(m_lmWordList, tOp));
            if (!m_lmTrain.IsEmptyTrie())
                l.Add(m_fTrainLM, LMLogprob(m_lmTrain, tOp));
            return l;
        }

        /// <summary>
        /// The log probability of the operation's target symbols after its context.
        /// </summary>
        double LMLogprob(LanguageModel lm, TransOp tOp)
        {
            // rgi is the last n-1 context symbols followed by the target symbols. For n = 3,
            // context [a, b, c] and target [x, y], it is [b, c, x, y]. The sum covers the windows
            // [b, c, x] and [c, x, y]. The context must hold at least n-1 symbols.
            int iHist = m_iNgram - 1;
            Context ctx = tOp.Context;
            int[] rgi = new int[iHist + tOp.TargetPhrase.Count];
            for (int i = 0; i < iHist; i++)
                rgi[i] = ctx[ctx.Count - iHist + i];
            tOp.TargetPhrase.CopyTo(rgi, iHist);
            double d = 0;
            for (int i = iHist; i < rgi.Length; i++)
                d += lm.NGramLogprob(rgi, i - iHist, iHist + 1);
            return d;
        }

        public IEnumerable<Pair<int, double>> GetFeatures(TransOp tOp)
        {
            // Maps each Feature to its weight index through the locked feature vocabulary.
            foreach (Pair<Feature, double> p in GetIntFeatures(tOp).FeatVals())
                yield return new Pair<int, double>(m_featVoc[p.First], p.Second);
        }

        public IntFeatureVector GetIntFeatures(Derivation d)
        {
            IntFeatureVector fv = new IntFeatureVector();
            foreach (TransOp tOp in d.Ops())
                foreach (Pair<Feature, double> p in GetIntFeatures(tOp).FeatVals())
                    fv.Add(p.First, p.Second);
            return fv;
        }

        /// <summary>
        /// A dot product of the operation's feature values with the current weights.
        /// </summary>
        public double Score(TransOp tOp)
        {
            double d = 0;
            foreach (Pair<int, double> p in GetFeatures(tOp))
                d += p.Second * m_weights.FWeight(p.First);
            return d;
        }

        public double Score(Derivation d)
        {
            double dRet = 0;
            // The derivation score is the sum over its operations, the end operation included.
            foreach (TransOp tOp in d.Ops())
                dRet += Score(tOp);
            return dRet;
        }

        /// <summary>
        /// Perceptron update towards the reference's features and away from the prediction's.
        /// </summary>
        public void Update(IntFeatureVector fvBest, IntFeatureVector fvRef)
        {
            IntFeatureVector fvUpdate = new IntFeatureVector(fvRef);
            // For example, if both derivations have 4 operations, the OpCnt difference is 0 and is
            // dropped below.
            fvUpdate.Subtract(fvBest);
            FeatureVector bow = new FeatureVector();
            foreach (Pair<Feature, double> p in fvUpdate.FeatVals())
                if (p.Second != 0)
                    bow.Add(m_featVoc[p.First], p.Second);
            m_weights.Update(bow, true);
        }

        /// <summary>
        /// A handler with the averaged perceptron weights.
        /// </summary>
        public MLE_Handler GetAverageFH()
        {
            // Shares the counts and models with this handler, so later training on either affects
            // both.
            return new MLE_Handler(this) { m_weights = m_weights.GetAverageWV() };
        }

        /// <summary>
        /// Weight 1 on the log probabilities and 0 on the counts: the plain maximum-likelihood score.
        /// </summary>
        public void SetFlatParams()
        {
            foreach (Feature f in m_features)
                m_weights.AddWeightedFeat(m_featVoc[f], f == m_fOpCnt || f == m_fTgtLen ? 0 : 1);
        }

        public string PrintParams()
        {
            StringBuilder sb = new StringBuilder();
            foreach (Feature f in m_features)
                sb.AppendFormat("{0}\t{1}\n", f.PrettyPrint(m_vocab), m_weights.FWeight(m_featVoc[f]));
            return sb.ToString();
        }

        public void Save(SerializationBuffer sb)
        {
            // This order must match the loading constructor.
            sb.WriteInt(m_iNgram);
            double[] rgd = new double[m_features.Length];
            // Only the six feature weights are written, read by position.
            for (int i = 0; i < rgd.Length; i++)
                rgd[i] = m_weights.FWeight(i);
            sb.WriteDoubleArray(rgd);
            sb.WriteInt(m_pairCounts.Count);
            foreach (KeyValuePair<Pair<Phrase, Phrase>, int> kv in m_pairCounts)
            {
                sb.WriteIntArray(kv.Key.First.ToArray());
                sb.WriteIntArray(kv.Key.Second.ToArray());
                sb.WriteInt(kv.Value);
            }
            m_lmWordList.SaveBinary(sb);
            m_lmTrain.SaveBinary(sb);
        }

        public void Save(string sSaveFile)
        {
            using (SerializationBuffer sb = new SerializationBuffer(sSaveFile, FileAccess.Write))
                Save(sb);
        }

        public int TgtGramSize { get { return m_iNgram; } }
        /// <summary>
        /// Both boundary ids come from the training-target model.
        /// </summary>
        public int BeginOfSentence { get { return m_lmTrain.BeginBoundaryMarkerID; } }
        public int EndOfSentence { get { return m_lmTrain.EndBoundaryMarkerID; } }
        public FeatVoc FeatVoc { get { return m_featVoc; } }
        public IVocab SymbolVoc { get { return m_vocab; } }

        /// <summary>
        /// The handler keeps no per-sentence state, so this method and Clear do nothing, and Walk
        /// returns -1.
        /// </summary>
        public void PrepForSentence(IList<int> liSource)
        {
        }

        public void Clear()
        {
        }

        public int Walk(int iIndex, Phrase phr)
        {
            return -1;
        }
    }
}
