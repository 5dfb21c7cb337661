/*
 * Extracts and scores features for the transliteration operations (TransOp) of a derivation, and
 * holds the weights those features are scored with. GetIntFeatures builds symbolic features from
 * the source phrase and its context, alternative source sequences, target n-grams and an optional
 * character trie loaded from a count dictionary. Those features then pass through the FeatVoc,
 * which maps them to integer indices, and on to the weight vector. Score, Update, Save and Load
 * all work on that shared pair of feature vocabulary and weights. Every constructor ends with
 * Init, which resolves the special symbol codes and builds the trie, and then locks the feature
 * vocabulary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

using Common.Collections;
using Common.IO;
using Common.Utils;
using Common.PerceptronUtil;
using Common.Text;

namespace Common.Morph {
  /// <summary>
  /// Init fills the integer fields below from m_vocab; the rest of the class assumes Init has run
  /// before any feature is built.
  /// </summary>
  public class FeatureHandler : IFeatureHandler {
    /// <summary>
    /// Stays null until CountContexts runs. After that, GetIntFeatures skips source contexts seen
    /// at most once in training.
    /// </summary>
    Counter<Feature> m_ContextCounter = null;

    /// <summary>
    /// The 60 is only an upper bound. Init lowers it to 2 * m_iSrcContextWindow, which is the
    /// longest n-gram that fits in the context window.
    /// </summary>
    private int m_iSrcGramSize = 60, m_iTgtGramSize, m_iSrcContextWindow;

    private int m_iNumUpdates = 0;
    /// <summary>
    /// Update ignores differences in feature value no larger than this, so near-zero entries do not
    /// reach the weights.
    /// </summary>
    private const double m_tolerance = 1e-6;
    private bool m_bUseStandardNgram = true, m_bBackOff, m_bUseK2RFeats = false;
    private bool m_bBackOffFromWordTag = false, m_bFixFeatures = false, m_bIncludeOpCounts = true;
    /// <summary>
    /// When set, Mask replaces every source symbol outside this set with m_vocab.Unk before any
    /// source feature is built.
    /// </summary>
    private HashSet<int> m_SetiLexMask = null;

    private readonly IVocab m_vocab;
    private FeatVoc m_featVoc;
    private IWeightVector m_weights;
    
    private List<string> m_lsDicts;
    private string m_sDict;
    private HashTrie m_ht_dict2;
    /// <summary>
    /// The first entry is the minimum dictionary count a phrase needs to enter the trie. Each entry
    /// i &gt;= 1 is a count level whose crossing emits a [TrieFall_n] feature.
    /// </summary>
    private int[] m_aiTrieThreshs = new int[] { 2, 20, 200, 2000 };
    /// <summary>
    /// Sum of the counts of all phrases loaded into the trie. It stands in for the count of the
    /// trie root (index -1) when ratios are computed.
    /// </summary>
    private double m_iMaxCnt;
    /// <summary>
    /// Indexed by trie node. Holds the largest count of any loaded phrase that passes through that
    /// node.
    /// </summary>
    private List<short> m_liCountAtIndex;

    int m_siCopyOp;
    int m_siOpCnt;
    int m_siTgtWdCnt;
    int m_si0g;
    int m_siArrow;
    int m_siSep;
    /// <summary>
    /// Symbol codes for the "[ng@k]" labels, indexed by [n-gram length - 1, start position in the
    /// extended context window]. SrcContextPrefs uses the same indexing for its n-grams.
    /// </summary>
    int[,] m_aasiSrcCon;
    /// <summary>
    /// Labels "[T1]".."[Tn+1]" for target n-grams of each order, where n is TgtGramSize. The "p"
    /// array holds the phrase variants.
    /// </summary>
    int[] m_asiTgtGram;
    int[] m_asiTgtGramPhrase;
    int[] m_asiTrieThreshCodes;
    int m_siBOS;
    int m_siEOS;
    int m_siEOW;
    int m_siBlank;
    int m_siBlankFeat;
    int m_siLengthener, m_siLengthenerBigram;
    int m_siWordUni;

    /// <summary>
    /// Sets up a trainable handler with a growing DynamicWeightVector. If sDict is not "null", Init
    /// loads it into the trie.
    /// </summary>
    public FeatureHandler(int iSrcContext, int iTargetGramSize, bool bBackOff, string sDict, int[] riTrieThreshs, IVocab voc) {
      m_iSrcContextWindow = iSrcContext;
      m_iTgtGramSize = iTargetGramSize;
      m_bBackOff = bBackOff;
      m_vocab = voc;
      m_sDict = sDict;
      if (riTrieThreshs != null) { m_aiTrieThreshs = riTrieThreshs; }
      m_featVoc = new FeatVoc();
      m_weights = new DynamicWeightVector();

      Init();
      m_featVoc.Lock();
    }

    /// <summary>
    /// Variant for Pegasos training with regularisation dLambda. m_sDict is set to "null", so Init
    /// builds no trie.
    /// </summary>
    public FeatureHandler(int iSrcContext, int iTargetGramSize, bool bBackOff, double dLambda, IVocab voc) {
      m_iSrcContextWindow = iSrcContext;
      m_iTgtGramSize = iTargetGramSize;
      m_bBackOff = bBackOff;
      m_vocab = voc;
      m_sDict = "null";
      m_featVoc = new FeatVoc();
      m_weights = new PegasosWeightVector(dLambda, m_featVoc);

      Init();
      m_featVoc.Lock();
    }

    /// <summary>
    /// Uses the default trie thresholds.
    /// </summary>
    public FeatureHandler(int iSrcContext, int iTargetGramSize, bool bBackOff, string sDict, IVocab voc)
      : this(iSrcContext, iTargetGramSize, bBackOff, sDict, null, voc) { }

    /// <summary>
    /// Builds a frozen copy whose weights are a StaticWeightVector over the source's weights. The
    /// vocab must be a concrete Vocab, or the cast fails. The trie, its counts and the dictionary
    /// list are shared by reference, not rebuilt. m_ContextCounter and m_iSrcGramSize are not
    /// carried over.
    /// </summary>
    public FeatureHandler(FeatureHandler fh) {

      m_iSrcContextWindow = fh.m_iSrcContextWindow;
      m_iTgtGramSize = fh.m_iTgtGramSize;
      m_bBackOff = fh.m_bBackOff;

      m_lsDicts = fh.m_lsDicts;

      m_vocab = new Vocab((Vocab)fh.m_vocab);
      // Because m_ht_dict2 is set here, Init skips reading the dictionary file again.
      m_ht_dict2 = fh.m_ht_dict2;
      m_sDict = fh.m_sDict;
      m_iMaxCnt = fh.m_iMaxCnt;

      m_liCountAtIndex = fh.m_liCountAtIndex;

      m_featVoc = new FeatVoc(fh.m_featVoc);
      m_weights = new StaticWeightVector(fh.m_weights);

      m_aiTrieThreshs = fh.m_aiTrieThreshs;

      m_bUseStandardNgram = fh.m_bUseStandardNgram;
      m_bUseK2RFeats = fh.m_bUseK2RFeats;
      m_bBackOffFromWordTag = fh.m_bBackOffFromWordTag;
      m_bIncludeOpCounts = fh.m_bIncludeOpCounts;
      m_SetiLexMask = fh.m_SetiLexMask;
      m_bBackOff = fh.m_bBackOff;

      m_bFixFeatures = fh.m_bFixFeatures;

      Init();
      m_featVoc.Lock();
    }

    /// <summary>
    /// Reads a saved model. A binary file at sLoadFile + ".dat" takes priority; otherwise the text
    /// format written by Save is parsed.
    /// </summary>
    public FeatureHandler(string sLoadFile, IVocab v) {
      m_vocab = v;

      if (File.Exists(sLoadFile + ".dat")) {
        LoadBinary(sLoadFile + ".dat");
      }
      else {
        Load(sLoadFile);
      }

      Init();
      m_featVoc.Lock();
    }

    /// <summary>
    /// Text format: a space-separated header "window gramSize backOff [dict [t1,t2,...]]", then one
    /// "feature&lt;TAB&gt;weight" line per feature.
    /// </summary>
    private void Load(string file) {
      // get all data
      List<string> lsFile = new List<string>();
      foreach (string s in FileEnum.GetLines(file)) {
        lsFile.Add(s);
      }

      // The first three header fields are required; the dictionary path and the threshold list are
      // optional.
      string[] rsStart = lsFile[0].Split(' ');
      if (rsStart.Length < 3) {
        throw new Exception("Error reading fhandler file");
      }
      m_iSrcContextWindow = int.Parse(rsStart[0]);
      m_iTgtGramSize = int.Parse(rsStart[1]);
      m_bBackOff = bool.Parse(rsStart[2]);
      if (rsStart.Length >= 4) {
        m_sDict = rsStart[3];
      }
      if (rsStart.Length >= 5) {
        List<int> l = new List<int>();
        foreach (string s in rsStart[4].Split(',')) {
          l.Add(int.Parse(s));
        }
        m_aiTrieThreshs = l.ToArray();
      }
      // get the total number of features we need to create
      int iNumFeats = lsFile.Count;
      m_featVoc = new FeatVoc();
      m_weights = new StaticWeightVector(iNumFeats);
      // read in the data to the appropriate spaces
      for (int i = 1; i < lsFile.Count; i++) {
        string[] rs = lsFile[i].Split('\t');

        // Each feature string is parsed against m_vocab and given the next index in a fresh
        // FeatVoc, in file order.
        Feature f = new Feature(rs[0], m_vocab);
        int iFeat = m_featVoc.Encode(f);
        m_weights.AddWeightedFeat(iFeat, double.Parse(rs[1]));
      }
    }

    /// <summary>
    /// Binary layout: window, gram size, back-off flag, dictionary path, threshold count and
    /// thresholds, feature count, then (feature string, weight) pairs.
    /// </summary>
    private void LoadBinary(string file) {
      using (FileStream fs = File.OpenRead(file))
      using (BinaryReader br = new BinaryReader(fs)) {
        // get all data
        m_iSrcContextWindow = br.ReadInt32();
        m_iTgtGramSize = br.ReadInt32();
        m_bBackOff = br.ReadBoolean();
        m_sDict = br.ReadString();
        int iNumThresh = br.ReadInt32();
        List<int> l = new List<int>();
        for (int i = 0; i < iNumThresh; i++) {
          l.Add(br.ReadInt32());
        }
        m_aiTrieThreshs = l.ToArray();
        int iNumFeats = br.ReadInt32();
        m_featVoc = new FeatVoc();
        m_weights = new StaticWeightVector(iNumFeats + 1);
        for (int i = 0; i < iNumFeats; i++) {
          Feature f = new Feature(br.ReadString(), m_vocab);
          int iFeat = m_featVoc.Encode(f);
          m_weights.AddWeightedFeat(iFeat, br.ReadDouble());
        }
      }
    }

    /// <summary>
    /// Must run after the window, gram size, thresholds and dictionary are known, because every
    /// table built here depends on them.
    /// </summary>
    private void Init() {
      // For example, a window of 2 gives a source gram size of min(60, 4) = 4.
      m_iSrcGramSize = Math.Min(m_iSrcGramSize, 2 * m_iSrcContextWindow);
      m_siCopyOp = m_vocab["CopyOp"];
      m_siOpCnt = m_vocab["[OpCnt]"];
      m_siTgtWdCnt = m_vocab["[TgtWdCnt]"];
      m_si0g = m_vocab["[0g]"];
      m_siArrow = m_vocab["==>"];
      m_siSep = m_vocab["|||"];
      m_siBOS = m_vocab["%BOS%"];
      m_siEOS = m_vocab["%EOS%"];
      m_siEOW = m_vocab["%EOW%"];
      m_siBlank = m_vocab["_"];
      m_siBlankFeat = m_vocab["[_]"];
      m_siWordUni = m_vocab["[WordUni]"];
      m_siLengthener = m_vocab["ー"];
      m_siLengthenerBigram = m_vocab["[L]"];

      // For source context we need a minimum of two context words (total context 5):
      // [1g@-2], [1g@-1], [1g@+1], [1g@+2]

      // Single-word history phrase:
      // [2g@-2--1] [2g@-1-+1] [2g@+1-+2]

      // Three word history phrase
      // [3g@-2--1-+1]
      m_aasiSrcCon = new int[m_iSrcGramSize, 2 * m_iSrcContextWindow];
      // Only n-grams that fit in the 2W-wide window get a label: length i+1 can start at positions
      // 0 to 2W-1-i.
      for (int i = 0; i < m_iSrcGramSize; i++) {
        for (int j = 0; j < 2 * m_iSrcContextWindow - i; j++) {
          StringBuilder sb = new StringBuilder();
          int ii = j - m_iSrcContextWindow;
          // Position 0 is skipped so offsets read -W..-1 and 1..W. With W=2, j=0..3 become -2, -1,
          // 1, 2, giving labels such as "[1g@-2]" and "[2g@1]".
          if (ii >= 0) { ii++; }
          sb.Append("[");
          sb.Append(i + 1);
          sb.Append("g@");
          sb.Append(ii);
          sb.Append("]");
          m_aasiSrcCon[i, j] = m_vocab[sb.ToString()];
        }
      }

      // Order TgtGramSize+1 is included because the standard n-gram window holds TgtGramSize
      // context words plus the current word.
      m_asiTgtGram = new int[TgtGramSize + 1];
      m_asiTgtGramPhrase = new int[TgtGramSize + 1];

      for (int i = 0; i < TgtGramSize + 1; i++) {
        m_asiTgtGramPhrase[i] = m_vocab[string.Format("[T{0}p]", i + 1)];
        m_asiTgtGram[i] = m_vocab[string.Format("[T{0}]", i + 1)];
      }

      m_asiTrieThreshCodes = new int[m_aiTrieThreshs.Length];
      for (int i = 0; i < m_aiTrieThreshs.Length; i++) {
        m_asiTrieThreshCodes[i] = m_vocab[string.Format("[TrieFall_{0}]", m_aiTrieThreshs[i])];
      }

      // "null" is the sentinel for no dictionary. An already shared trie from the copy constructor
      // is kept as is.
      if (m_ht_dict2 == null && m_sDict != "null") {
        m_ht_dict2 = new HashTrie();

        m_liCountAtIndex = new List<short>();

        int iPhrases = 0;
        using (Timer timer = new Timer("Loading trie")) {


          // Each dictionary line is "phrase count". The phrase becomes one symbol per character,
          // followed by %EOW%.
          foreach (string s in FileEnum.GetLines(m_sDict)) {
            string[] rs = s.Split(' ');
            string sPhrase = rs[0];
            int iCount = int.Parse(rs[1]);
            // Phrases below the first threshold are left out of the trie and also out of
            // m_iMaxCnt.
            if (iCount < m_aiTrieThreshs[0]) { continue; }
            int[] phr = new int[sPhrase.Length + 1];
            int t = 0;
            foreach (char ch in sPhrase.ToCharArray()) {
              phr[t++] = m_vocab.Encode(ch.ToString());
            }
            phr[t++] = m_siEOW;

            // -1 is the root. Each Add returns the child node index, which becomes the parent for
            // the next symbol.
            int siIndex = -1;
            m_iMaxCnt += iCount;
            foreach (int si in phr) {
              siIndex = m_ht_dict2.Add(siIndex, si);
              while (m_liCountAtIndex.Count <= siIndex) { m_liCountAtIndex.Add(0); }
              // Each node keeps the maximum count of phrases through it, capped to fit a short.
              // For example, "ab 5" and "ac 3" give node a=5, ab=5 and ac=3, with m_iMaxCnt=8.
              m_liCountAtIndex[siIndex] = (short)Math.Min(Math.Max(m_liCountAtIndex[siIndex], iCount), Int16.MaxValue-1);
            }
            iPhrases++;
          }
          Logger.WriteLine("Loaded {0} shorts", m_liCountAtIndex.Count);
        }
      }
    }

    #region I/O functions
    public void InitFromFile(string sStart) {
      throw new NotImplementedException("Init from file not currently being maintained");
    }

    #endregion

    /// <summary>
    /// Maps each symbolic feature to its FeatVoc index. Values are passed through unchanged.
    /// </summary>
    public IEnumerable<Pair<int, double>> GetFeatures(TransOp tOp) {
      IntFeatureList lfFeats = GetIntFeatures(tOp);

      foreach (Pair<Feature, double> p in lfFeats.FeatVals())
        yield return new Pair<int, double>(m_featVoc[p.First], p.Second);
    }

    /// <summary>
    /// Builds every feature of one operation. Operations that are EOS or skip the source get only
    /// the target-side features.
    /// </summary>
    private IntFeatureList GetIntFeatures(TransOp tOp) {
      IntFeatureList liResp = new IntFeatureList();
      #region Operation Features (Count and skip source)
      // Source-side features: operation counts, phrase pairs, phrase pairs conjoined with source
      // contexts, and their alternative-sequence versions.
      if (!tOp.IsEOS() && !tOp.SkipSource) {
        if (IncludeOpCounts) {
          liResp.Add(new Feature(m_siOpCnt));
          // The value is the number of target symbols, so this feature scores phrase length rather
          // than presence.
          liResp.Add(new Feature(m_siTgtWdCnt), tOp.TargetPhrase.Count);
        }

        #region Backed-off 0-grams
        List<Feature> lSrcTgt = new List<Feature>();
        //conjoin with basic features
        lSrcTgt.Add(SrcToTgt(tOp));

        //conjoin with back-off action features
        if (IsBackOff() && tOp.IsCopy()) {
          // With back-off on, a copy operation also yields a generic CopyOp feature. Each context
          // feature below is then conjoined with it as well as with the literal pair.
          lSrcTgt.Add(new Feature(m_siCopyOp));
        }

        foreach (Feature f in lSrcTgt) {
          //append the "starting" feature
          Feature f0g = new Feature(m_si0g);
          //add in the actual feature
          f0g.Append(f);
          //add in the feature
          liResp.Add(f0g);
        }
        #endregion
        #region SrcContext Arrow Tgt Features              
        //get source context features
        foreach (Feature fSrcContext in SrcContextPrefs(tOp)) {
          // iCount stays 0 for contexts the counter never saw, so unseen contexts are dropped too
          // once counting has run.
          int iCount = 0;
          if (m_ContextCounter != null) {
            m_ContextCounter.TryGetValue(fSrcContext, out iCount);
          }
          if (m_ContextCounter != null && iCount <= 1) { continue; }

          //create features that back off
          foreach (Feature f in lSrcTgt) {
            //start with source context
            Feature cur = new Feature();
            cur.Append(fSrcContext);
            //add separator
            cur.Append(m_siSep);
            //add src->targ
            cur.Append(f);

            //add the feature
            liResp.Add(cur);
          }
        }
        #endregion
        // As many alt seqs as we have
        int iAlt = 0;
        // Each alternative sequence k gets its own "_Ak" tag. Its phrase pair is read from that
        // sequence over Left..Right, without masking or the CopyOp back-off.
        foreach (IList<int> li in tOp.SourceSent.AltSeqs) {
          // The context features for these alternatives do not pass through the m_ContextCounter
          // filter.
          Feature fAlt = new Feature(String.Format("_A{0}", iAlt), m_vocab);

          Feature fPhrasePair = new Feature();
          for (int i = tOp.Left; i <= tOp.Right; i++) { fPhrasePair.Append(li[i]); }
          fPhrasePair.Append(m_siArrow);
          fPhrasePair.Append(tOp.TargetPhrase);

          #region Backed-off 0-grams (Alt)
          Feature f0g = new Feature(m_si0g);
          f0g.Append(fAlt);
          f0g.Append(fPhrasePair);
          liResp.Add(f0g);
          #endregion
          #region SrcContext Arrow Tgt Features (Alt)
          //get source context features
          foreach (Feature fSrcContext in SrcContextPrefs(tOp, li)) {

            //create features that back off
            Feature cur = new Feature();
            cur.Append(fSrcContext);
            //add in the first backed off feature
            cur.Append(fAlt);
            //add separator
            cur.Append(m_siSep);
            //add src->targ
            cur.Append(fPhrasePair);

            //add the feature
            liResp.Add(cur);
          }
          #endregion

          iAlt++;
        }
        #endregion
      }
      int iGramSize = TgtGramSize;

      #region Standard N-gram Features
      #region KenLM-style features
      // Target features need a non-empty target phrase and a context.
      if (tOp.TargetPhrase.Count > 0 && tOp.Context != null) {
        if (m_bUseStandardNgram) {
          int iC = tOp.Context.Count;
          int iP = tOp.TargetPhrase.Count;
          // The window holds TgtGramSize context symbols plus the current word, so the context
          // must have at least iN-1 symbols.
          int iN = m_iTgtGramSize + 1;
          if (iN > 0) {
            int[] t = new int[iN];
            //prime with context
            int[] ri = tOp.Context.ToArray();
            // Fills the window with the last iN-1 context symbols.
            for (int i = 0; i < iN - 1; i++) {
              t[i] = ri[(iC - (iN - 1)) + i];
            }

            int[] r = tOp.TargetPhrase.ToArray();
            foreach (int w in r) {

              // Feature i is the suffix of length i+1 ending at w. With gram size 2, context [a,b]
              // and first word c, this gives [T1] c, [T2] b c and [T3] a b c.
              t[iN - 1] = w;
              for (int i = 0; i < iN; i++) {
                Feature cur = new Feature(m_asiTgtGram[i]);
                for (int j = t.Length - (i + 1); j < t.Length; j++) {
                  cur.Append(t[j]);
                }

                liResp.Add(cur);

                // When the source phrase is the single lengthener symbol, each target n-gram is
                // also emitted with [L] appended.
                if (m_bUseK2RFeats && tOp.SourcePhrase.Count == 1 && tOp.SourcePhrase[0] == m_siLengthener) {
                  Feature curLength = new Feature(cur);
                  curLength.Append(m_siLengthenerBigram);
                  liResp.Add(curLength);
                }
              }

              Statics.ShiftLeft(t);
            }
          }
        }
          #endregion
        else {
          // Phrase mode adds one feature per order: the [T{i+1}p] label, the context from index
          // TgtGramSize-(i+1) onward, and the whole target phrase. If the context holds exactly
          // TgtGramSize symbols, that is its last i+1 symbols.
          for (int i = 0; i < iGramSize; i++) {
            Feature f = new Feature();
            f.Append(m_asiTgtGramPhrase[i]);

            for (int j = m_iTgtGramSize - (i + 1); j < tOp.Context.Count; j++) {
              f.Append(tOp.Context[j]);
            }
            f.Append(tOp.TargetPhrase);

            liResp.Add(f);
          }
        }
        #region Trie string score
        // Walks the trie from the context's node through each target symbol. It emits [TrieFall_n]
        // features where the supporting dictionary count drops below a threshold.
        if (m_ht_dict2 != null) {
          // The walk resumes from the node the context already reached; -1 is the root.
          int iStartIndex2 = tOp.Context.HashIndex_2;
          double dRatio = 0;
          foreach (int iSym in tOp.TargetPhrase) {
            int iEndChar = iSym;
            // Blank and end-of-sentence both close a word, so both map to %EOW%, the way
            // dictionary entries end.
            if (iSym == m_siBlank || iSym == m_siEOS) { iEndChar = m_siEOW; }

            if (iStartIndex2 != -2) { // if this is -2, we've already seen this, and we know that we didn't find the original
              // From the root, the starting count is the total m_iMaxCnt.
              double dStartCount2 = m_iMaxCnt;
              if (iStartIndex2 >= 0) {
                dStartCount2 = m_liCountAtIndex[iStartIndex2];
              }

              iStartIndex2 = m_ht_dict2.Walk(iStartIndex2, iEndChar);
              // When the walk reaches no node, the end count becomes tiny, so any threshold below
              // it counts as crossed.
              double dEndCount2 = 1e-8;
              if (iStartIndex2 >= 0) {
                dEndCount2 = m_liCountAtIndex[iStartIndex2];
              }

              // Reaching -2 on this step emits the lowest-threshold fall feature. Later symbols
              // skip the walk because the index stays -2.
              if (iStartIndex2 == -2) {
                // if we didn't find the last phrase, but we did find the one before that
                liResp.Add(new Feature(m_asiTrieThreshCodes[0]));
              }

              // With thresholds {2,20,200,2000}, a start count of 150 and an end count of 10 emit
              // only [TrieFall_20]: 150 >= 20 > 10, while 150 < 200.
              for (int i = 1; i < m_aiTrieThreshs.Length; i++) {
                if (dStartCount2 >= m_aiTrieThreshs[i] && dEndCount2 < m_aiTrieThreshs[i]) {
                  liResp.Add(new Feature(m_asiTrieThreshCodes[i]));
                }
              }

              dRatio += Math.Log(dEndCount2) - Math.Log(dStartCount2);
            }
            // If we would go from the boundary case to a blank string case, this is definitely a new phrase
            if (iSym == m_siBlank) {
              // After a blank, the next symbol starts a new word, so the walk restarts from the
              // root.
              iStartIndex2 = -1;
            }
          }
        }                    
        #endregion        
      }
      #endregion

      // A non-zero sentence tag is appended to every feature. With back-off on, the untagged
      // feature is kept as well, doubling the list.
      if (tOp.SourceSent.Tag != 0) {
        IntFeatureList liRem = new IntFeatureList();
        foreach (Pair<Feature, double> fval in liResp.FeatVals()) {
          Feature tagged = new Feature(fval.First);
          tagged.Append(tOp.SourceSent.Tag);
          liRem.Add(tagged, fval.Second);
          if (m_bBackOff) {
            liRem.Add(fval.First, fval.Second);
          }
        }
        liResp = liRem;
      }

      return liResp;
    }

    /// <summary>
    /// Follows a phrase through the trie using the same symbol mapping as the trie features.
    /// Returns the final node, -2 once the walk fails, or -1 when there is no trie or the phrase
    /// ends in a blank.
    /// </summary>
    public int Walk(int iIndex, Phrase phr) {
      if (m_ht_dict2 == null) { return -1; }
      int iStartIndex2 = iIndex;
      foreach (int iSym in phr) {
        int iEndChar = iSym;
        if (iSym == m_siBlank || iSym == m_siEOS) { iEndChar = m_siEOW; }
        // -2 means we've failed before, so we don't really need to do this...
        if (iStartIndex2 != -2) {
          iStartIndex2 = m_ht_dict2.Walk(iStartIndex2, iEndChar);
        }

        // If we would go from the boundary case to a blank string case, this is definitely a new phrase;
        // we reset here for the next iteration
        if (iSym == m_siBlank) {
          // A blank resets to the root, even after a failure, so the next word gets a fresh walk.
          iStartIndex2 = -1;
        }
      }

      return iStartIndex2;
    }

    /// <summary>
    /// Returns a masked copy when LexMask is set, leaving the caller's list untouched. Otherwise it
    /// returns the same list instance.
    /// </summary>
    private IList<int> Mask(IList<int> p) {
      if (m_SetiLexMask != null) {
        List<int> liRet = new List<int>(p);

        for (int i = 0; i < p.Count; i++) {
          if (!m_SetiLexMask.Contains(p[i])) {
            liRet[i] = m_vocab.Unk;
          }
          else {
            liRet[i] = p[i];
          }
        }
        return liRet;
      }
      else {
        return p;
      }
    }

    #region Source Encoding
    /// <summary>
    /// The basic phrase-pair feature: masked source symbols, "==&gt;", then the target symbols.
    /// </summary>
    private Feature SrcToTgt(TransOp tOp) {
      Feature fResp = new Feature();
      fResp.Append(Mask(tOp.SourcePhrase));
      fResp.Append(m_siArrow);
      fResp.Append(tOp.TargetPhrase);

      return fResp;
    }

    #endregion

    #region Source Vector Encodings
    /// <summary>
    /// Per-sentence cache of context features, indexed by [Left, Right]. It is only used for the
    /// main source sequence, not for alternative sequences.
    /// </summary>
    List<Feature>[,] m_srcContextCache;
    /// <summary>
    /// Must be called for each new sentence before scoring it. The cache is keyed only by span, so
    /// stale entries from another sentence of the same length would be reused.
    /// </summary>
    public void PrepForSentence(IList<int> liSource) {
      m_srcContextCache = new List<Feature>[liSource.Count, liSource.Count];
    }
    public void Clear() {
      m_srcContextCache = null;
    }

    private IList<Feature> SrcContextPrefs(TransOp tOp) {
      return SrcContextPrefs(tOp, null);
    }

    /// <summary>
    /// Returns labelled source n-grams taken from W symbols on each side of the phrase span, padded
    /// with %BOS% and %EOS% beyond the sentence ends.
    /// </summary>
    private IList<Feature> SrcContextPrefs(TransOp tOp, IList<int> altSeq) {
      int iLeft = tOp.Left;
      int iRight = tOp.Right;

      IList<int> li = Mask(tOp.SourceSent);
      if (altSeq != null) { li = altSeq; }
      List<Feature> liResp;
      // Cached lists are returned as is. Callers only read them.
      if (m_srcContextCache != null && altSeq == null) {
        // A length mismatch means PrepForSentence was called for a different sentence.
        if (li.Count != m_srcContextCache.GetLength(0)) { throw new Exception("Cache and provided source don't match"); }
        if (m_srcContextCache[iLeft, iRight] != null) {
          return m_srcContextCache[iLeft, iRight];
        }
        m_srcContextCache[iLeft, iRight] = liResp = new List<Feature>();
      }
      else {
        liResp = new List<Feature>();
      }


      List<int> liExtWindow = new List<int>();
      for (int i = tOp.Left - m_iSrcContextWindow; i < tOp.Left; i++) {
        if (i < 0) { liExtWindow.Add(BeginOfSentence); }
        else { liExtWindow.Add(li[i]); }
      }
      for (int i = tOp.Right + 1; i <= tOp.Right + m_iSrcContextWindow; i++) {
        if (i >= tOp.SourceSent.Count) { liExtWindow.Add(EndOfSentence); }
        else { liExtWindow.Add(li[i]); }
      }

      // The window always has 2W entries: left context at positions 0..W-1, right context at
      // W..2W-1.
      Feature[,] fVal = new Feature[Math.Min(m_iSrcGramSize, liExtWindow.Count), liExtWindow.Count];

      for (int i = 0; i < m_iSrcGramSize; i++) {
        for (int j = 0; j < liExtWindow.Count - i; j++) {
          Feature c = new Feature();
          c.Append(m_aasiSrcCon[i, j]);
          // Longer n-grams are built from the unigram at j plus the n-gram one shorter starting at
          // j+1.
          if (i == 0) { fVal[i, j] = new Feature(liExtWindow[j]); }
          else {
            Feature cur = new Feature();
            cur.Append(fVal[0, j]);
            cur.Append(fVal[i - 1, j + 1]);
            fVal[i, j] = cur;
          }

          // Keeps n-grams that start right after the phrase (j == W), end right before it (W-j ==
          // i+1), or span evenly across it (2(W-j) == i+1). With W=2 these are [1g@-1], [1g@1],
          // [2g@-2], [2g@-1], [2g@1] and [4g@-2].
          if (j == m_iSrcContextWindow || j < m_iSrcContextWindow && (m_iSrcContextWindow - j == i + 1 ||
                                                                   2 * (m_iSrcContextWindow - j) == i + 1)) {
            c.Append(fVal[i, j]);
            liResp.Add(c);
          }
        }
      }

      return liResp;
    }
    #endregion
    #region Backoff Declarations
    public bool IsBackOff() {
      return m_bBackOff;
    }
    #endregion

    #region Hypothesis Scoring

    /// <summary>
    /// Dot product of the operation's feature values with the current weights.
    /// </summary>
    public double Score(TransOp tOp) {
      double dResp = 0;
      foreach (Pair<int, double> p in GetFeatures(tOp)) {
        dResp += p.Second * FWeight(p.First);
      }
      return dResp;
    }

    /// <summary>
    /// Collects the indexed features of every operation in the derivation into one vector.
    /// </summary>
    public FeatureVector GetFeatures(Derivation d) {
      FeatureVector fvDeriv = new FeatureVector();
      foreach (TransOp tOp in d.Ops()) {
        foreach (Pair<int, double> fval in GetFeatures(tOp)) {
          fvDeriv.Add(fval.First, fval.Second);
        }
      }
      return fvDeriv;
    }

    /// <summary>
    /// Symbolic counterpart of the indexed version. Update uses it so that features not yet in
    /// FeatVoc can still be added.
    /// </summary>
    public IntFeatureVector GetIntFeatures(Derivation d) {
      IntFeatureVector fvDeriv = new IntFeatureVector();
      foreach (TransOp tOp in d.Ops()) {
        foreach (Pair<Feature, double> fval in GetIntFeatures(tOp).FeatVals()) {
          fvDeriv.Add(fval.First, fval.Second);
        }
      }
      return fvDeriv;
    }

    /// <summary>
    /// Registers every feature named in a saved model (header skipped) without loading weights.
    /// NoNewFeatures then stops Update from growing the vocabulary.
    /// </summary>
    public void FixFeatures(string sModel) {
      bool bFirst = true;
      m_featVoc.Unlock();
      foreach (string s in FileEnum.GetLines(sModel)) {
        if (bFirst) { bFirst = false; continue; }

        Feature f = new Feature(s.Split('\t')[0], m_vocab);
        m_featVoc.Encode(f);
      }
      m_featVoc.Lock();
      m_bFixFeatures = true;
    }

    public double Score(Derivation d) {
      double iResp = 0;
      foreach (Pair<int, double> p in GetFeatures(d).FeatVals()) {
        iResp += FWeight(p.First) * p.Second;
      }
      return iResp;
    }
    #endregion

    #region Weights
    public double FWeight(int f) {
      return m_weights.FWeight(f);
    }

    public void UpdateWeight(int f, double d) {
      m_weights.UpdateWeight(f, d);
    }

    public void AddWeightedFeat(Feature f, double w) {
      AddWeightedFeat(m_featVoc.Encode(f), w);
    }

    private void AddWeightedFeat(int f, double w) {
      m_weights.AddWeightedFeat(f, w);
    }

    /// <summary>
    /// Perceptron-style update along gold minus predicted features. Features that cancel to within
    /// m_tolerance are left out.
    /// </summary>
    public void Update(IntFeatureVector fResp, IntFeatureVector fGold) {
      IntFeatureVector fUpdate = new IntFeatureVector(fGold);
      fUpdate.Subtract(fResp);

      // Get BOW representation for update efficiency
      FeatureVector bow = new FeatureVector();

      // The previous lock state is restored afterwards, so a caller's unlocked vocabulary stays
      // unlocked.
      bool bLocked = m_featVoc.IsLocked;
      // Unlocking lets the lookup below add unseen features, unless the feature set was fixed.
      if (!m_bFixFeatures) { m_featVoc.Unlock(); }
      foreach (Pair<Feature, Double> p in fUpdate.FeatVals()) {
        if (Math.Abs(p.Second) > m_tolerance) {
          int iIndex = m_featVoc[p.First];
          // A missing feature, returned as -1, is dropped from the update.
          if (iIndex != -1) {
            bow.Add(iIndex, p.Second);
          }
        }
      }
      if (bLocked) { m_featVoc.Lock(); }

      m_weights.Update(bow, true);
    }

    /// <summary>
    /// Copies this handler with averaged weights. The initializer runs after the copy constructor,
    /// so the copy shares this FeatVoc instead of its own copy.
    /// </summary>
    public FeatureHandler GetAverageFH() {
      return new FeatureHandler(this) {
        m_featVoc = m_featVoc,
        m_iSrcGramSize = m_iSrcGramSize,
        m_iNumUpdates = m_iNumUpdates,
        m_weights = m_weights.GetAverageWV()
      };
    }

    /// <summary>
    /// Applies a zero update at the highest feature index, then freezes the weights into a
    /// StaticWeightVector.
    /// </summary>
    public void Lock() {
      UpdateWeight(m_featVoc.VocabSize - 1, 0);
      m_weights = new StaticWeightVector(m_weights);
    }

    /// <summary>
    /// Counts features whose weight is exactly non-zero, over indices 0..Count-1.
    /// </summary>
    public int NonzeroCount {
      get {
        int iResp = 0;
        for (int i = 0; i < m_featVoc.VocabSize; i++) {
          if (m_weights.FWeight(i) != 0) {
            iResp++;
          }
        }

        return iResp;
      }
    }

    public double L1Norm {
      get {
        double iResp = 0;
        for (int i = 0; i < m_featVoc.VocabSize; i++) {
          iResp += Math.Abs(m_weights.FWeight(i));
        }

        return iResp;
      }
    }

    /// <summary>
    /// Writes the text format read by Load. Only features with a non-zero weight are saved, so a
    /// reload gives them new indices in file order.
    /// </summary>
    public void Save(string sFile) {
      using (TextWriter tw = new StreamWriter(sFile)) {
        tw.Write("{0} {1} {2}", m_iSrcContextWindow, m_iTgtGramSize, m_bBackOff);
        tw.Write(" {0} ", m_sDict);
        bool bFirst = true;
        foreach (int i in m_aiTrieThreshs) {
          if (bFirst) { bFirst = false; } else { tw.Write(","); }
          tw.Write(i);
        }

        tw.WriteLine();
        for (int i = 0; i < m_featVoc.VocabSize; i++) {
          if (m_weights.FWeight(i) != 0) {
            tw.WriteLine("{0}\t{1}", m_featVoc[i].PrettyPrint(m_vocab), m_weights.FWeight(i));
          }
        }
      }
    }

    /// <summary>
    /// Count the source contexts seen in the training derivations, keeping those seen more than once
    /// </summary>
    public void CountContexts(List<Derivation> ldTrain) {
      // Uses SrcContextPrefs on the masked main sequence, so Clear should be called first to keep
      // the per-sentence cache out of the way.
      using (Timer t = new Timer("Counting contexts")) {
        m_ContextCounter = new Counter<Feature>();
        foreach (Derivation d in ldTrain) {
          foreach (TransOp tOp in d.Ops()) {
            foreach (Feature fSrc in SrcContextPrefs(tOp)) {
              m_ContextCounter.Increment(fSrc);
            }            
          }
        }

        int iBefMin = m_ContextCounter.Count;
        int iRem = 0;
        // Iterates over a copy of the keys because entries are removed during the loop.
        foreach (Feature fCur in new List<Feature>(m_ContextCounter.Keys)) {
          if (m_ContextCounter[fCur] <= 1) {
            m_ContextCounter.Remove(fCur);
            iRem++;
          }
        }
        if (m_ContextCounter.Count + iRem != iBefMin) { throw new Exception("Huh?"); }
        Logger.WriteLine("Found {0} valid contexts + {1} unique", m_ContextCounter.Count, iRem);
      }

    }
    #endregion

    #region Debugging methods
    /// <summary>
    /// Clears each weight index from 0 up to the current feature vocabulary size.
    /// </summary>
    public void ClearWeights() {
      for (int i = 0; i < m_featVoc.VocabSize; i++) {
        m_weights.Clear(i);
      }
    }
    #endregion

    public int SrcContextSize { get { return m_iSrcContextWindow; } }
    public int TgtGramSize { get { return m_iTgtGramSize; } }
    public FeatVoc FeatVoc { get { return m_featVoc; } }
    public IVocab SymbolVoc { get { return m_vocab; } }
    public int Count { get { return m_featVoc.VocabSize; } }

    #region Special Symbols
    public int BeginOfSentence { get { return m_siBOS; } }
    public int EndOfSentence { get { return m_siEOS; } }
    #endregion

    #region Configurations
    public bool UseStandardNGram { get { return m_bUseStandardNgram; } set { m_bUseStandardNgram = value; } }
    public bool UseK2RFeats { get { return m_bUseK2RFeats; } set { m_bUseK2RFeats = value; } }
    public bool BackOffFromWordTag { get { return m_bBackOffFromWordTag; } set { m_bBackOffFromWordTag = value; } }
    public bool IncludeOpCounts { get { return m_bIncludeOpCounts; } set { m_bIncludeOpCounts = value; } }
    /// <summary>
    /// Setting this directly has the same effect on Update as FixFeatures, without registering any
    /// features.
    /// </summary>
    public bool NoNewFeatures { get { return m_bFixFeatures; } set { m_bFixFeatures = value; } }
    public HashSet<int> LexMask { get { return m_SetiLexMask; } set { m_SetiLexMask = value; } }
    #endregion
  }
}
