/*
 * Extracts phrase pairs from one word-aligned sentence pair. It first takes the contiguous pairs
 * found by an OptimizedPhraseExtractor, then, for sentences shorter than a limit, discontinuous
 * pairs whose gaps are printed as X. Candidate source index sets are subsets of sentence
 * positions, filtered by size, span and gap limits and cached per sentence length. A candidate is
 * kept only if its first and last words are aligned and its alignment links stay within its source
 * span; its target side is the sorted set of aligned target positions. Both kinds become
 * RawPhrasePair strings with alignments relative to the phrase.
 */
namespace Common.MT.DiscPhrases
{
  using System;
  using System.Collections.Generic;
  using System.Linq;

  using Common.Collections;
  using Common.LinearAlgebra;
  using Common.MT;
  using Common.MT.WordAlignment;
  using System.Text;
  using Common.MT.PhraseExtraction;
  using Common.Utils;

  /// <summary>
  /// Extracts all discontinous phrases from a given WordAlignedPair
  /// </summary>
  public class DiscPhraseExtractor
  {
    /// <summary>
    /// Longest contiguous pair the word size checker admits, and also the column count of the
    /// matrix in GetInitialPhrasePairs.
    /// </summary>
    private const int MAX_INITIAL_PAIR_LEN = 10;

    private int m_PhraseLength;
    private int m_MaxSpan;
    private int m_MaxGaps;
    private int m_MaxSentLength;

    // should we expand the configurations to unaligned src boundary words?
    // for example, in the configuration [1,2]x[0,2] we would not include the configuration [0,2]x[0,2]
    // when this variable is true.
    private bool fIncludeBoundaryUnaligned;

    private readonly WordSizeChecker m_wsc = new WordSizeChecker(MAX_INITIAL_PAIR_LEN);
    private readonly IPhraseExtractor m_ipe = new OptimizedPhraseExtractor();

    /// <summary>
    /// Candidate index lists from EnumerateCandidates, keyed by length; reuse is valid because the
    /// limits they depend on are set only in the constructor.
    /// </summary>
    private Dictionary<int, List<List<int>>> PhrasesCash;

    /// <param name="Length">Length of discontinuous phrases</param>
    /// <param name="Span">Maximal span allowed</param>
    /// <param name="Gaps">Maximal number of gaps, for Length=4, Gaps = 1 there are the following allowed configurations: [XxxX], [x X x x] and [x x X x]</param>
    public DiscPhraseExtractor(int Length, int Span, int Gaps, int MaxSent)
    {
      m_PhraseLength = Length;
      m_MaxSpan = Span;
      m_MaxGaps = Gaps;
      // Not changed anywhere else in this class, so an unaligned boundary word always rejects a
      // candidate in CheckAlignConstrians.
      fIncludeBoundaryUnaligned = false;
      m_MaxSentLength = MaxSent;
      PhrasesCash = new Dictionary<int, List<List<int>>>();
    }

    public IEnumerable<RawPhrasePair> Phrases(WordAlignedPair wap) {
      // The checker is given this alignment before m_ipe uses it.
      m_wsc.NewAlignment(wap);
      XList<RawPhrasePair> xs = new XList<RawPhrasePair>();
      List<int>[] llAlignments = AlignmentsBySrc(wap);

      // xs is cleared after each pair, so it holds one pair when counted, and every Denominator
      // set here is 1.
      foreach (PhraseBound pb in m_ipe.Phrases(wap, m_wsc, false)) {
        xs.Add(GetPhrasePair(wap, llAlignments, pb));
        int iPhrases = xs.Count;
        for (int ix = 0; ix < xs.Count; ix++) {
          RawPhrasePair rpp = xs[ix];
          rpp.Denominator = iPhrases;
          yield return rpp;
        }
        xs.Clear();
      }

      // Discontinuous extraction walks 2^n subsets of the n source positions, so it runs only
      // below m_MaxSentLength.
      if (wap.SourceTokens < m_MaxSentLength) {
        foreach (PhraseStructure ps in GetDiscPhrasePairs(wap)) {
          xs.Add(GetPhrasePair(wap, llAlignments, ps));
          int iPhrases = xs.Count;
          for (int ix = 0; ix < xs.Count; ix++) {
            RawPhrasePair rpp = xs[ix];
            rpp.Denominator = iPhrases;
            yield return rpp;
          }
          xs.Clear();
        }
      }
    }

    /// <summary>
    /// Extracts all alignments only connected to source side
    /// </summary>
    /// <returns>Array of ints out of wap.SourceTokens length, source word i aligned to only to target words</returns>
    private List<int>[] AlignmentsBySrc(WordAlignedPair wap) {
      // An entry stays null for a source word with no association; GetPhrasePair and
      // CheckAlignConstrians treat null as unaligned.
      List<int>[] items = new List<int>[wap.SourceTokens];

      foreach (WordAlignedPair.Association a in wap.BidiNonNullAssociations) {
        if (items[a.Source] == null)
          items[a.Source] = new List<int>();

        items[a.Source].Add(a.Target);
      }
      // Sorting puts targets in ascending order, which the alignment strings and the collected
      // target lists then follow.
      foreach (List<int> li in items) {
        if (li != null)
          li.Sort();
      }
      return items;
    }

    /// <param name="wap">Fully word-aligned pair</param>
    /// <returns>Source x Denominator x Target matrix of favored phrase pairs</returns>
    public Matrix<PhraseBound?> GetInitialPhrasePairs(WordAlignedPair wap)
    {
      // Row is the start of the source span and column is its length minus one; e.g. span [2,5)
      // goes to cell [2,2]. Uses m_wsc as last set by Phrases.
      Matrix<PhraseBound?> PhraseList = new Matrix<PhraseBound?>(wap.SourceTokens, MAX_INITIAL_PAIR_LEN);

      foreach (PhraseBound pb in m_ipe.Phrases(wap, m_wsc, false))
      {
        PhraseBound temp = pb;

        int start = temp.Source.First;
        int end = temp.Source.Second - start - 1;
        // Two pairs with the same source span would need the same cell, so this throws and prints
        // both pairs.
        if (PhraseList[start, end] != null)
        {
          throw new Exception(string.Format("multiple phrase pairs cover the same src span: [{0},{1}]\n{2}\n{3}\n{4}",
            start, start + end, PhraseList[start, end].Value.PrettyPrint(wap), temp.PrettyPrint(wap), wap.PrettyPrint()));
        }

        PhraseList[start, end] = temp;
      }

      return PhraseList;
    }

    private static RawPhrasePair GetPhrasePair(WordAlignedPair wap, List<int>[] llAlignments, PhraseBound pb) {
      RawPhrasePair opp = new RawPhrasePair();

      StringBuilder src = new StringBuilder();
      StringBuilder tgt = new StringBuilder();
      StringBuilder sbAlignments = new StringBuilder();

      // Maps sentence positions to 1-based positions inside the phrase; 0 means the position is
      // outside it.
      int[] inner_s_idx = new int[wap.SourceTokens];
      int[] inner_t_idx = new int[wap.TargetTokens];

      int iNextSrc = 0;
      for (int iSrc = pb.Source.First; iSrc < pb.Source.Second; iSrc++) {
        src.Append(wap.Source(iSrc) + " ");
        
        inner_s_idx[iSrc] = ++iNextSrc;
      }
      opp.Source = src.ToString();

      // tgt
      iNextSrc = 0;
      for (int iSrc = pb.Target.First; iSrc < pb.Target.Second; iSrc++) {
        tgt.Append(wap.Target(iSrc) + " ");
        inner_t_idx[iSrc] = ++iNextSrc;
      }
      opp.Target = tgt.ToString();

      // alignments
      bool fFirst = true;
      for (int iSrc = pb.Source.First; iSrc < pb.Source.Second; iSrc++) {
        if (llAlignments[iSrc] != null) {
          int iInternalSrc = inner_s_idx[iSrc];
          foreach (int iTgt in llAlignments[iSrc]) {
            if (fFirst)
              fFirst = false;
            else
              sbAlignments.Append(',');
            // Subtracting 1 makes indices 0-based within the phrase; e.g. source [3,5), target
            // [7,9) and link 4-7 give '1-0'.
            sbAlignments.AppendFormat("{0}-{1}", iInternalSrc-1, inner_t_idx[iTgt]-1);
          }
        }
      }
      opp.Alignment = sbAlignments.ToString();

      opp.Denominator = 0; // caller will resolve denominator

      return opp;
    }

    /// <summary>
    /// Enumerate those discontinous phrase pairs extractable from a given wap
    /// </summary>
    /// <returns>PhraseStructure</returns>
    public IEnumerable<PhraseStructure> GetDiscPhrasePairs(WordAlignedPair wap)
    {
      // Prepare alignments and source/target ranges;
      List<int>[] SrcAlignments = AlignmentsBySrc(wap);
      // For each word, the range of positions aligned to it on the other side;
      // CheckAlignConstrians reads their Min and Max.
      Range<int>[] SourceRanges = new Range<int>[wap.SourceTokens];
      Range<int>[] TargetRanges = new Range<int>[wap.TargetTokens];

      for (int i = 0; i < wap.SourceTokens; i++)
        SourceRanges[i] = new Range<int>();

      for (int i = 0; i < wap.TargetTokens; i++)
        TargetRanges[i] = new Range<int>();

      foreach (WordAlignedPair.Association a in wap.BidiNonNullAssociations)
      {
        SourceRanges[a.Source].Add(a.Target); 
        TargetRanges[a.Target].Add(a.Source);
      }

      // Index sets cover the whole sentence, so every candidate is an ascending subset of
      // positions 0 to n-1.
      List<List<int>> fs = EnumerateCandidates(wap.SourceTokens);

      // Phrase selection and alignment
      foreach (List<int> SrcIndex in fs)
      {
        // Copied so that ps never shares a list stored in PhrasesCash.
        List<int> ClonnedIndex = new List<int>(SrcIndex);
        PhraseStructure ps = new PhraseStructure();
        if (ClonnedIndex.Count >= 2)
        {
          ps.Src = new List<int>(ClonnedIndex);
          ps.Tgt = new List<int>();
          if (CheckAlignConstrians(ps, SrcAlignments, SourceRanges, TargetRanges))
            yield return ps;
        }

      }
    }

    private List<List<int>> EnumerateCandidates(int PhraseLength)
    {
      if (PhrasesCash.ContainsKey(PhraseLength))
        return PhrasesCash[PhraseLength];

      List<int> aaa = new List<int>(PhraseLength);
      for (int j = 0; j < PhraseLength; j++)
        aaa.Add(j);

      List<List<int>> Indexes = new List<List<int>>();

      // Each bitmask i picks the positions of its set bits; e.g. i=0b1101 selects 0, 2 and 3.
      for (int i = 0; i < (1 << (aaa.Count)); i++)
      {
        if (CheckGeneralConstrains(i))
        {
          List<int> Candidate = new List<int>();
          int BreakCounter = 0;
          int LastNull = -1;

          int FirstOne = -1;
          //Collect all indexes
          for (int k = 0; k < aaa.Count; k++)
          {
            if ((i & (1 << k)) != 0)
            {
              Candidate.Add(aaa[k]);
              // A set bit more than m_MaxSpan past the first set bit empties the candidate, which
              // IsGoodPhrase then rejects.
              if (FirstOne == -1)
                FirstOne = k;
              else if (k - FirstOne > m_MaxSpan)
              {
                Candidate.Clear();
                break;
              }
            }
            else
            {
              // BreakCounter counts runs of unset bits after the first set bit, including the
              // trailing run; e.g. over five positions with bits 0 and 2 set, position 1 and
              // positions 3-4 form two runs.
              if (FirstOne != -1)
              {
                if (LastNull == -1)
                  BreakCounter = 1;
                else
                {
                  if (k - LastNull > 1)
                    BreakCounter++;
                }
                LastNull = k;
              }
            }
            // The +1 allows for the trailing run, which is not a gap; IsGoodPhrase then counts the
            // real gaps.
            if (BreakCounter > m_MaxGaps + 1)
            {
              Candidate.Clear();
              break;
            }
          }
          if (IsGoodPhrase(Candidate, false))
            Indexes.Add(Candidate);
        }
      }
      if (!PhrasesCash.ContainsKey(PhraseLength))
        PhrasesCash.Add(PhraseLength, Indexes);

      return Indexes;
    }

    /// <summary>
    /// Accepts a candidate when its first and last source words are aligned and, for each word, the
    /// targets at its lowest and highest aligned positions link back to no source outside the
    /// candidate's min and max. On success it fills Phrase.Tgt.
    /// </summary>
    private bool CheckAlignConstrians(PhraseStructure Phrase, List<int>[] Aligns, Range<int>[] SrcRanges, Range<int>[] TgtRanges)
    {
      //IF no boundaries go out
      if (!fIncludeBoundaryUnaligned)
        if (Aligns[Phrase.Src.Min()] == null)
          return false;
      if (!fIncludeBoundaryUnaligned)
        if (Aligns[Phrase.Src.Max()] == null)
          return false;

      List<int> Targets = new List<int>();

      //Check all alignments and get boundaries
      foreach (int s in Phrase.Src)
      {
        // E.g. with Src [1,3], a word aligned to target 0 that is also aligned to source 4 gives
        // TgtRanges[0].Max 4 > 3, so the candidate is rejected.
        if (TgtRanges[SrcRanges[s].Max].Max > Phrase.Src.Max() ||
          TgtRanges[SrcRanges[s].Min].Min < Phrase.Src.Min())
        {
          return false;
        }

        if (Aligns[s] != null)
        {
          foreach (int t in Aligns[s])
            Targets.Add(t);
        }
      }
      Targets.Sort();
      // Sorted and deduplicated, since several source words can share a target.
      Phrase.Tgt = Targets.Distinct().ToList();
      return true;
    }

    private bool CheckSubAlignConstrians(PhraseStructure Phrase, List<int>[] Aligns, Range<int>[] SrcRanges, Range<int>[] TgtRanges)
    {
      //IF no boundaries go out
      if (!fIncludeBoundaryUnaligned)
        if (Aligns[Phrase.Src.Min()] == null)
          return false;
      if (!fIncludeBoundaryUnaligned)
        if (Aligns[Phrase.Src.Max()] == null)
          return false;

      List<int> Targets = new List<int>();

      //Check all alignments and get boundaries
      foreach (int s in Phrase.Src) 
      {
        if (TgtRanges[SrcRanges[s].Min].Min < Phrase.Src.Min())
        {
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Unlike the contiguous overload, alignment indices here are offsets from the smallest source
    /// and target positions, not positions in the printed string with its X markers.
    /// </summary>
    private static RawPhrasePair GetPhrasePair(WordAlignedPair wap, List<int>[] llAlignments, PhraseStructure ps)
    {
      RawPhrasePair opp = new RawPhrasePair();

      StringBuilder src = new StringBuilder();
      StringBuilder tgt = new StringBuilder();
      StringBuilder sbAlignments = new StringBuilder();

      int cur = -1;
      foreach (int src_w in ps.Src)
      {
        // A jump of more than one position marks a gap; e.g. Src [2,3,6] prints words 2 and 3,
        // then X, then word 6.
        if (cur != -1)
          if (src_w - cur > 1)
            src.Append("X ");
        cur = src_w;

        src.Append(wap.Source(src_w) + " ");
      }

      // tgt
      cur = -1;
      foreach (int tgt_w in ps.Tgt)
      {
        if (cur != -1)
          if (tgt_w - cur > 1)
            tgt.Append("X ");
        cur = tgt_w;
        tgt.Append(wap.Target(tgt_w) + " ");
      }

      // alignments
      List<Pair<int, int>> plAlignments = new List<Pair<int, int>>();
      foreach (WordAlignedPair.Association a in wap.Associations)
      {
        // Takes each point link inside the box from the min to the max of Src and Tgt; e.g. Src
        // min 2, Tgt min 5 and link 6-7 give '4-2'.
        if (a.Type == WordAlignedPair.PointType.point &&
          a.Source >= ps.Src.Min() && a.Target >= ps.Tgt.Min() &&
          a.Source <= ps.Src.Max() && a.Target <= ps.Tgt.Max())
        {
          plAlignments.Add(new Pair<int, int>(a.Source - ps.Src.Min(),
            a.Target - ps.Tgt.Min()));
        }
      }
      plAlignments.Sort(new PairCompare<int, int>());
      sbAlignments.Append(string.Join(",", plAlignments.Select(x => String.Format("{0}-{1}", x.First, x.Second)).ToArray()));

      opp.Source = src.ToString();
      opp.Target = tgt.ToString();
      opp.Alignment = sbAlignments.ToString();

      opp.Denominator = 0;

      return opp;
    }

    /// <summary>
    /// Expects phrase in ascending order. Accepts 2 to m_PhraseLength indices spanning at most
    /// m_MaxSpan, with at most m_MaxGaps gaps and, unless sub is true, at least one; e.g. [0,1,4,5]
    /// has one gap and span 5.
    /// </summary>
    public bool IsGoodPhrase(List<int> phrase, bool sub)
    {
      if (phrase.Count > m_PhraseLength || phrase.Count < 2)
        return false;
      if (phrase.Max() - phrase.Min() > m_MaxSpan)
        return false;

      int LastSrc = -1;
      int BreakCounter = 0;
      foreach (int SrcIndex in phrase)
      {
        if (SrcIndex > LastSrc + 1 && LastSrc != -1)
          BreakCounter++;
        LastSrc = SrcIndex;
      }

      //False check if there is no gaps (only for subphrases)
      if (((BreakCounter == 0) && !sub) || BreakCounter > m_MaxGaps)
        return false;

      return true;
    }

    /// <summary>
    /// Counts set bits by clearing the lowest one on each pass (i &amp;= i - 1); e.g. 0b1011 takes
    /// three passes. Allows from 2 up to m_PhraseLength - 1 set bits.
    /// </summary>
    private bool CheckGeneralConstrains(int i)
    {
      int ones = 0;

      while (i != 0)
      {
        ones++;
        i &= i - 1;
      }
      return (ones >= 2 && ones < m_PhraseLength);
    }
  }

 
}
