/*
 * Counts how often each source word is aligned to each target word across weighted word-aligned
 * sentence pairs, and turns those counts into a lookup of lexical translation probabilities.
 * WordTranslationCounts reads alignments in one of three input shapes and tallies weighted joint
 * counts, pairing unaligned words with a caller-given null token. It streams the counts out as
 * DryadWordPair records in batches. WordTranslationLexicon feeds that stream through Triples,
 * which maps words to vocabulary ids and sums per-word marginal counts while the joint counts go
 * into a binary search table. Once built, the vocabularies are locked, and each probability is a
 * joint count divided by a marginal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Common.Collections;
using Common.IO;

namespace Common.MT.PhraseExtraction {
  [Serializable]
  public class DryadWordPair : IEquatable<DryadWordPair>, IReadWriteBinary, IComparable<DryadWordPair>, IDryadSort {
    /// <summary>
    /// Selects the ordering CompareTo uses: pair is source then target, ipair is target then
    /// source, source is source only, and target (the default branch) is target only.
    /// </summary>
    public enum WPSortKey { pair, target, ipair, source };

    // Data:
    public string source, target;
    /// <summary>
    /// Joint count of this word pair; WordTranslationCounts sets it to the summed sentence weights,
    /// and AggregateMe adds other records into it.
    /// </summary>
    public int iJoint;
    public double ForwLexProb, BackwLexProb;

    /// <summary>
    /// Read by CompareTo and stored as a single byte by WriteBinary.
    /// </summary>
    public WPSortKey sKey;

    // Constructors:
    public DryadWordPair() { }
    public DryadWordPair(string s, string t) {
      source = s;
      target = t;
      iJoint = 0;
      ForwLexProb = BackwLexProb = 0.0;
    }

    // Accessors:
    public string WordPair { get { return source + OnePhrasePair.Div + target; } }

    // Printing
    public override string ToString() {
      // The two probabilities are written with up to eight significant digits ('g8'), and the
      // joint count comes last.
      return String.Format("{0} {1} {2:g8} {3:g8} {4}",
                  source, target, ForwLexProb, BackwLexProb, iJoint);
    }
    public int CompareTo(DryadWordPair other) {
      switch (sKey) {
        case WPSortKey.pair:
          // Ordinal comparison orders by UTF-16 code units, independent of culture.
          int c = String.CompareOrdinal(source, other.source);
          return (c != 0) ? c : String.CompareOrdinal(target, other.target);
        case WPSortKey.ipair:
          int d = String.CompareOrdinal(target, other.target);
          return (d != 0) ? d : String.CompareOrdinal(source, other.source);
        case WPSortKey.source:
          return String.CompareOrdinal(source, other.source);
        default:
          return String.CompareOrdinal(target, other.target);
      }
    }
    /// <summary>
    /// Equality ignores counts, probabilities and sort key, matching GetHashCode, which hashes only
    /// the joined source and target.
    /// </summary>
    public bool Equals(DryadWordPair other) { return source == other.source && target == other.target; }
    public override int GetHashCode() { return WordPair.GetHashCode(); }

    // I/O
    public object ReadBinary(SerializationBuffer sb) {
      // Returns a fresh object rather than filling this one, so callers must use the return value.
      DryadWordPair wp = new DryadWordPair();
      // An EndOfStreamException on the first string marks the end of the buffer and yields null;
      // an exception on a later field propagates to the caller.
      try {
        wp.source = sb.ReadString(); // may be empty
      } catch (EndOfStreamException) { // at end of buffer; normal
        return null;
      }
      // Fields are read in the same order WriteBinary writes them: source, target, forward and
      // backward probability, then the sort key byte.
      wp.target = sb.ReadString();
      wp.ForwLexProb = sb.ReadDouble();
      wp.BackwLexProb = sb.ReadDouble();
      WPSortKey skTemp = (WPSortKey)sb.ReadByte();
      wp.sKey = skTemp;
      return wp;
    }

    public void WriteBinary(SerializationBuffer sb) {
      sb.WriteString(source);
      sb.WriteString(target);
      sb.WriteDouble(ForwLexProb);
      sb.WriteDouble(BackwLexProb);
      byte skTemp = (byte)sKey;
      sb.WriteByte(skTemp);
    }

    // IDryadSort members
    public void SetSortingKey(object k) { sKey = (WPSortKey)k; }

    /// <summary>
    /// Merges another record for the same pair into this one by summing the count and both
    /// probabilities; other must be a DryadWordPair or the cast throws.
    /// </summary>
    public void AggregateMe(object other) {
      DryadWordPair temp = (DryadWordPair)other;
      iJoint += temp.iJoint;
      ForwLexProb += temp.ForwLexProb;
      BackwLexProb += temp.BackwLexProb;
    }
  }

  public class WordTranslationLexicon : IWordTranslationLexicon {
    /// <summary>
    /// The type of sInput depends on itype: a sequence of WordAlignedPair for alignments (weight
    /// 1), a Tuple of an alignment string and its weight for bidi1, or a file path for bidiList.
    /// The method is an iterator, so nothing runs until the result is enumerated.
    /// </summary>
    public static IEnumerable<DryadWordPair> WordTranslationCounts(object sInput, BidiInputType itype, string sNull, int nMax, PhraseTableBuilder ptb) {
      List<Tuple<IEnumerable<WordAlignment.WordAlignedPair>, int>> wAlignments = new List<Tuple<IEnumerable<WordAlignment.WordAlignedPair>, int>>();
      if (itype == BidiInputType.alignments) {
        Tuple<IEnumerable<WordAlignment.WordAlignedPair>, int> sentAlignments = new Tuple<IEnumerable<WordAlignment.WordAlignedPair>, int>((IEnumerable<WordAlignment.WordAlignedPair>)sInput, 1);
        wAlignments.Add(sentAlignments);
      }

      else if (itype == BidiInputType.bidi1) {
        Tuple<string, int> s = (Tuple<string, int>)sInput;
        Tuple<IEnumerable<WordAlignment.WordAlignedPair>, int> sentAlignments = new Tuple<IEnumerable<WordAlignment.WordAlignedPair>, int>(
          WordAlignment.WordAlignedPair.Alignments(s.Item1, null, ptb != null ? ptb.FactoidDict : null), s.Item2);
        wAlignments.Add(sentAlignments);
      }

      else { // bidiList
        // Each line holds an alignment sequence and an optional integer weight, e.g. 'seq 3'
        // counts every pair in that sentence three times; a missing weight means 1, and an empty
        // line leaves the sequence null.
        foreach (string line in File.ReadAllLines((string)sInput)) {
          string sequence = null;
          int weight = 1;
          string[] fields = Text.WhitespaceTokenize.TokenizeToArray(line);
          if (fields.Length >= 1)
            sequence = fields[0];
          if (fields.Length >= 2)
            weight = int.Parse(fields[1], System.Globalization.CultureInfo.InvariantCulture);
          Tuple<IEnumerable<WordAlignment.WordAlignedPair>, int> sentAlignments = new Tuple<IEnumerable<WordAlignment.WordAlignedPair>, int>(
            WordAlignment.WordAlignedPair.Alignments(sequence, null, ptb != null ? ptb.FactoidDict : null), weight);
          wAlignments.Add(sentAlignments);
        }
      }

      // Keyed by (source word, target word); a word with no alignment point is keyed against sNull
      // on the other side.
      Dictionary<Pair<string, string>, int> counts = new Dictionary<Pair<string, string>, int>();
      foreach (Tuple<IEnumerable<WordAlignment.WordAlignedPair>, int> tupAlignments in wAlignments) {
        IEnumerable<WordAlignment.WordAlignedPair> alignments = tupAlignments.Item1;
        int weight = tupAlignments.Item2;
        foreach (WordAlignment.WordAlignedPair wap in alignments) {
          // Marks which token positions took part in an alignment point, so the loops below can
          // find the words to pair with sNull.
          bool[] fSourceAligned = new bool[wap.SourceTokens];
          bool[] fTargetAligned = new bool[wap.TargetTokens];
          foreach (WordAlignment.WordAlignedPair.Association a in wap.Associations) {
            // Only point-type associations with both ends present are counted; e.g. with weight 3,
            // the point a-x adds 3 to (a, x).
            if (a.Source != -1 && a.Target != -1 && a.Type == WordAlignment.WordAlignedPair.PointType.point) {
              fSourceAligned[a.Source] = true;
              fTargetAligned[a.Target] = true;
              Pair<string, string> p = new Pair<string, string>(wap.Source(a.Source), wap.Target(a.Target));
              int tAgg = 0;
              // When the key is missing, tAgg stays 0, so the next line stores the weight itself.
              if (!counts.TryGetValue(p, out tAgg))
                counts[p] = 0;
              counts[p] = tAgg + weight;
            }
          }
          // Unaligned source words count as translating to sNull; e.g. source 'a b', target 'x'
          // and point a-x with weight 3 add 3 to (b, sNull).
          for (int iSource = 0; iSource < wap.SourceTokens; iSource++) {
            if (!fSourceAligned[iSource]) {
              Pair<string, string> p = new Pair<string, string>(wap.Source(iSource), sNull);
              int tAgg = 0;
              if (!counts.TryGetValue(p, out tAgg))
                counts[p] = 0;
              counts[p] = tAgg + weight;
            }
          }
          // Unaligned target words count against sNull on the source side.
          for (int iTarget = 0; iTarget < wap.TargetTokens; iTarget++) {
            if (!fTargetAligned[iTarget]) {
              Pair<string, string> p = new Pair<string, string>(sNull, wap.Target(iTarget));
              int tAgg = 0;
              if (!counts.TryGetValue(p, out tAgg))
                counts[p] = 0;
              counts[p] = tAgg + weight;
            }
          }

          // Checked once per sentence pair, so the dictionary can exceed nMax by that sentence's
          // new entries. After a flush the same pair can be yielded again in a later batch, so
          // consumers must sum repeated pairs.
          if (counts.Count >= nMax) {
            foreach (KeyValuePair<Pair<string, string>, int> kvp in counts) {
              Pair<string, string> p = kvp.Key;
              DryadWordPair dp = new DryadWordPair(p.First, p.Second);
              dp.iJoint = kvp.Value;
              yield return dp;
            }
            counts.Clear();
          }
        }
      }

      // return any remaining
      foreach (KeyValuePair<Pair<string,string>,int> kvp in counts) {
        // Yields whatever the last partial batch holds; with nMax at Int32.MaxValue this is the
        // only output.
        Pair<string, string> p = kvp.Key;
        DryadWordPair dp = new DryadWordPair(p.First, p.Second);
        dp.iJoint = kvp.Value;
        yield return dp;
      }
    }

    // class members
    protected Text.IVocab m_vocabSrc, m_vocabTgt;
    /// <summary>
    /// Marginal counts indexed by vocabulary id: the sum of joint counts of every pair with that
    /// source (or target) word, including pairs with the null token.
    /// </summary>
    protected List<int> m_liSrc, m_liTgt;
    /// <summary>
    /// Joint counts keyed by (source id, target id).
    /// </summary>
    protected Collections.BinarySearchTable<int> m_bst;
    /// <summary>
    /// Id of the null token, which is the same in both vocabularies because InitVariables checks
    /// it.
    /// </summary>
    protected int m_iNULL;
    public int NULL { get { return m_iNULL; } }

    public enum BidiInputType { bidi1, bidiList, alignments };

    /// <summary>
    /// InitVariables must run first because Triples writes to the vocabularies and marginal lists.
    /// Triples is lazy, so those writes happen while the sequence is enumerated in building m_bst,
    /// before the vocabularies are locked.
    /// </summary>
    public WordTranslationLexicon(object sInput, BidiInputType itype, string sNull, int nMax, PhraseTableBuilder ptb) {
      InitVariables(sNull);
      IEnumerable<Collections.Triple<int, int, int>> triples = Triples(WordTranslationCounts(sInput, itype, sNull, nMax, ptb));
      m_bst = new Collections.BinarySearchTable<int>(triples);
      
      // extending vocabularies no longer allowed:
      m_vocabSrc.Lock();
      m_vocabTgt.Lock();
    }
    /// <summary>
    /// Passing Int32.MaxValue as nMax keeps all counts in one batch, emitted at the end.
    /// </summary>
    public WordTranslationLexicon(IEnumerable<WordAlignment.WordAlignedPair> alignments, string sNull) : this(alignments, BidiInputType.alignments, sNull, Int32.MaxValue, null) { }

    /// <summary>
    /// Maps each record to ids and adds its count to both marginals as it passes through, so a pair
    /// seen in several batches adds to the marginals each time.
    /// </summary>
    private IEnumerable<Collections.Triple<int, int, int>> Triples(IEnumerable<DryadWordPair> dryadPair) {
      foreach (DryadWordPair dp in dryadPair) {
        // aggregate source/target words:
        int iSrc = m_vocabSrc[dp.source], iTgt = m_vocabTgt[dp.target];
        // Pads the list with zeros up to the id; e.g. id 5 with Count 3 adds three zeros so that
        // index 5 exists.
        while (m_liSrc.Count <= iSrc)
          m_liSrc.Add(0);
        while (m_liTgt.Count <= iTgt)
          m_liTgt.Add(0);
        m_liSrc[iSrc] += dp.iJoint;
        m_liTgt[iTgt] += dp.iJoint;
        yield return new Collections.Triple<int,int,int>(iSrc,iTgt,dp.iJoint);
      }
    }

    private void InitVariables(string sNull) {
      m_vocabSrc = new Text.Vocab();
      m_vocabTgt = new Text.Vocab();
      // Encoding sNull first in two fresh vocabularies is expected to give the same id in both; a
      // mismatch throws.
      m_iNULL = m_vocabSrc.Encode(sNull);
      if (m_iNULL != m_vocabTgt.Encode(sNull))
        throw new Exception("Inconsistent NULL representation!");
      m_liSrc = new List<int>();
      m_liTgt = new List<int>();
    }

    // Accessors
    public double ProbTargetGivenSource(string sSrc, string sTgt) {
      int iSrc = m_vocabSrc[sSrc], iTgt = m_vocabTgt[sTgt];
      // Divides the joint count by the source marginal; if the marginal is 0, the double division
      // yields NaN or infinity rather than throwing.
      return (double)JointCount(iSrc, iTgt) / (double)SourceCount(iSrc);
    }

    public double ProbSourceGivenTarget(string sSrc, string sTgt) {
      int iSrc = m_vocabSrc[sSrc], iTgt = m_vocabTgt[sTgt];
      return (double)JointCount(iSrc, iTgt) / (double)TargetCount(iTgt);
    }

    public int JointCount(string sSrc, string sTgt) { return JointCount(m_vocabSrc[sSrc], m_vocabTgt[sTgt]); }
    /// <summary>
    /// Pairs that were never counted give 0.
    /// </summary>
    protected int JointCount(int iSrc, int iTgt) {
      int count = 0;
      if (!m_bst.TryGetValue(iSrc, iTgt, ref count))
        count = 0;
      return count;
    }

    public int SourceCount(string sSrc) { return SourceCount(m_vocabSrc[sSrc]); }
    public int TargetCount(string sTgt) { return TargetCount(m_vocabTgt[sTgt]); }
    /// <summary>
    /// Ids outside the list, including negatives and ids past the last counted word, give 0.
    /// </summary>
    protected int SourceCount(int iSrc) { return (iSrc < 0 || iSrc >= m_liSrc.Count) ? 0 : m_liSrc[iSrc]; }
    protected int TargetCount(int iTgt) { return (iTgt < 0 || iTgt >= m_liTgt.Count) ? 0 : m_liTgt[iTgt]; }

    /// <summary>
    /// Only words with a positive marginal are listed, so ids that were only padded, or that had
    /// zero weight, are skipped.
    /// </summary>
    public IEnumerable<string> SourceWords() {
      for (int i = 0; i < m_liSrc.Count; i++) {
        if (m_liSrc[i] > 0)
          yield return m_vocabSrc[i];
      }
    }
    public IEnumerable<Pair<string, double>> Pairs(string sSource) {
      int iSrc = m_vocabSrc[sSource];
      // MatchedRange gives a half-open index range [First, Second) of the table entries whose
      // source id is iSrc; each entry holds a target id and a joint count.
      Pair<int,int> p = m_bst.MatchedRange(iSrc);
      double dDenom = SourceCount(iSrc);
      // Each count is divided by the source marginal to give p(target|source); e.g. counts (a,x)=3
      // and (a,y)=1 yield 0.75 and 0.25.
      for (int iPair = p.First; iPair < p.Second; iPair++)
        yield return new Pair<string, double>(m_vocabTgt[m_bst.GetItem(iPair).First], m_bst.GetItem(iPair).Second / dDenom);
    }
  }
}
