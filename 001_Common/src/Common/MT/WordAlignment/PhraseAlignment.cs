/*
 * Holds a phrase alignment for one sentence pair: the tokens on each side and a sorted list of
 * brackets, each linking a half-open source span to a half-open target span. An alignment can be
 * built from token lists, derived from a WordAlignedPair by clustering linked words, or read from
 * a tab-separated text record that Write produces. Compare scores a candidate against a gold
 * alignment in both directions into Eval counts, from which precision, recall and F-measure
 * follow. The bracket list is re-sorted after each constructor that fills it and after AddBracket,
 * and the walk in CompareOneDir depends on that order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Common.IO;
using System.IO;
using Common.Utils;
using System.Globalization;
using Common.Text;
using Common.Collections;
using Common.LinearAlgebra;

namespace Common.MT.WordAlignment
{
    public class PhraseAlignment
    {
        public PhraseAlignment(
                    IEnumerable<string> source,
                    IEnumerable<string> target)
        {
            m_lsSource = new List<string>(source);
            m_lsTarget = new List<string>(target);
            m_lb = new List<Bracket>();
        }

        /// <summary>
        /// Source token i is forest node i and target token j is node cSrc + j, so one forest holds
        /// both sides.
        /// </summary>
        public PhraseAlignment(WordAlignedPair wap)
        {
            int cSrc = wap.SourceTokens;
            int cTgt = wap.TargetTokens;
            m_lsSource = new List<string>(cSrc);
            for (int i = 0; i < cSrc; i++) {
                m_lsSource.Add(wap.Source(i));
            }

            m_lsTarget = new List<string>(cTgt);
            for (int i = 0; i < cTgt; i++) {
                m_lsTarget.Add(wap.Target(i));
            }

            // use a union-find data structure to compute a phrasal clustering of the tokens.
            DisjointSetForest dsf = new DisjointSetForest(cSrc + cTgt);
            foreach (WordAlignedPair.Association assoc in wap.Associations) {
                // Only Bidi associations with both ends set join clusters; a word with no such
                // link stays in a cluster of its own.
                if (assoc.Type == WordAlignedPair.AssociationType.Bidi &&
                    assoc.Source != -1 && assoc.Target != -1) {
                    dsf.Union(assoc.Source, assoc.Target + cSrc);
                }
            }

            // loop and make sure that every pair of aligned source and target words appears in
            // the same cluster.  associations coming from tokens between two words in one cluster
            // are added to that cluster.
            bool fChanged;
            // A cluster must be contiguous on each side, so any token lying between two members
            // joins it. Filling one gap can merge clusters and open new gaps, so the sweep repeats
            // until a pass makes no merge (a true result from Union counts as a change). Example:
            // source words 0 and 2 both linked to target 1 pull source word 1 into their cluster.
            do {
                fChanged = false;
                for (int i = 0; i < cSrc; i++) {
                    for (int j = i + 2; j < cSrc; j++) {
                        if (dsf.Find(i) == dsf.Find(j)) {
                            for (int k = i + 1; k < j; k++) {
                                if (dsf.Union(i, k)) {
                                    fChanged = true;
                                }
                            }
                        }
                    }
                }

                for (int i = 0; i < cTgt; i++) {
                    for (int j = i + 2; j < cTgt; j++) {
                        if (dsf.Find(cSrc + i) == dsf.Find(cSrc + j)) {
                            for (int k = i + 1; k < j; k++) {
                                if (dsf.Union(cSrc + i, cSrc + k)) {
                                    fChanged = true;
                                }
                            }
                        }
                    }
                }
            }
            while (fChanged);

            // transcribe the disjoint set forest back into the brackets of the word phrase alignment.
            List<Pair<Range<int>, Range<int>>> lpBrackets = new List<Pair<Range<int>, Range<int>>>(cSrc + cTgt);
            // Slots are indexed by the cluster's root node, and each slot collects the positions
            // of its members on both sides.
            for (int i = 0; i < cSrc + cTgt; i++) {
                lpBrackets.Add(new Pair<Range<int>, Range<int>>(new Range<int>(), new Range<int>()));
            }
            for (int i = 0; i < cSrc; i++) {
                lpBrackets[dsf.Find(i)].First.Add(i);
            }
            for (int j = 0; j < cTgt; j++) {
                lpBrackets[dsf.Find(cSrc + j)].Second.Add(j);
            }

            m_lb = new List<Bracket>();
            for (int i = 0; i < cSrc + cTgt; i++) {
                // A side with no members is written as the empty span 0,0, which happens for
                // clusters of unaligned words.
                if (false == lpBrackets[i].First.Empty ||
                    false == lpBrackets[i].Second.Empty) {
                    m_lb.Add(new Bracket(
                        lpBrackets[i].First.Empty ? 0 : lpBrackets[i].First.Min,
                        lpBrackets[i].First.Empty ? 0 : lpBrackets[i].First.Max + 1,
                        lpBrackets[i].Second.Empty ? 0 : lpBrackets[i].Second.Min,
                        lpBrackets[i].Second.Empty ? 0 : lpBrackets[i].Second.Max + 1));
                }
            }
            m_lb.Sort();
        }

        /// <summary>
        /// Reads records lazily until the end of the stream; the file stays open until enumeration
        /// finishes or the enumerator is disposed.
        /// </summary>
        public static IEnumerable<PhraseAlignment> Enum( string sFilename )
        {
            using (StreamReader sr = new StreamReader(sFilename)) {
                while (false == sr.EndOfStream) {
                    yield return new PhraseAlignment(sr);
                }
            }
        }

        /// <summary>
        /// Expected record: "SRC:" and tab-separated tokens, "TGT:" and tokens, "Phrases:" and a
        /// count N, N lines of four tab-separated numbers, then "===". Each bracket line starts
        /// with a tab, so field 0 is empty and the numbers sit in fields 1 to 4; a header that
        /// doesn't match throws.
        /// </summary>
        public PhraseAlignment( TextReader sr )
        {
            string[] rgs = sr.ReadLine().Split('\t');
            EnsureEquals(rgs[0], "SRC:");
            m_lsSource = new List<string>(rgs.Length - 1);
            for (int i = 1; i < rgs.Length; i++) {
                m_lsSource.Add(rgs[i]);
            }

            rgs = sr.ReadLine().Split('\t');
            EnsureEquals(rgs[0], "TGT:");
            m_lsTarget = new List<string>(rgs.Length - 1);
            for (int i = 1; i < rgs.Length; i++) {
                m_lsTarget.Add(rgs[i]);
            }

            rgs = sr.ReadLine().Split('\t');
            EnsureEquals(rgs[0], "Phrases:");
            int cPhrases = int.Parse(rgs[1], CultureInfo.InvariantCulture);
            m_lb = new List<Bracket>(cPhrases);
            for (int i = 0; i < cPhrases; i++) {
                rgs = sr.ReadLine().Split('\t');
                m_lb.Add(new Bracket(
                    int.Parse(rgs[1]),
                    int.Parse(rgs[2]),
                    int.Parse(rgs[3]),
                    int.Parse(rgs[4])));
            }
            m_lb.Sort();

            EnsureEquals(sr.ReadLine(), "===");
        }

        /// <summary>
        /// Throws if the first argument (the text read) differs from the second (the expected
        /// text).
        /// </summary>
        void EnsureEquals(string p, string p_2)
        {
            if (p != p_2) {
                throw new Exception(string.Format("Expecting string {0}; got {1}", p_2, p));
            }
        }

        /// <summary>
        /// Writes the record format the TextReader constructor parses, including the leading tab on
        /// each bracket line.
        /// </summary>
        public void Write(TextWriter sw)
        {
            sw.Write("SRC:");
            foreach (string sTok in m_lsSource) {
                sw.Write("\t{0}", sTok);
            }
            sw.WriteLine();

            sw.Write("TGT:");
            foreach (string sTok in m_lsTarget) {
                sw.Write("\t{0}", sTok);
            }
            sw.WriteLine();

            sw.WriteLine("Phrases:\t{0}", m_lb.Count);
            foreach (Bracket b in m_lb) {
                sw.WriteLine("\t{0}\t{1}\t{2}\t{3}", b.SourceBegin, b.SourceEnd, b.TargetBegin, b.TargetEnd);
            }
            sw.WriteLine("===");
        }

        /// <summary>
        /// CandidateNumbers scores this alignment's brackets against the gold ones and
        /// ReferenceNumbers scores gold against this, so each side's Total is its own bracket
        /// count.
        /// </summary>
        public Eval Compare( PhraseAlignment paGold )
        {
            Eval e = new Eval();
            e.CandidateNumbers.Add(CompareOneDir(paGold));
            e.ReferenceNumbers.Add(paGold.CompareOneDir(this));
            return e;
        }

        /// <summary>
        /// Compute agree / subsumed / disagree for this alignment where other is gold standard
        /// </summary>
        private EvalOneDir CompareOneDir( PhraseAlignment paOther )
        {
            // Relies on both bracket lists being sorted: the cursor into the other list only moves
            // forward. For each bracket, it skips other brackets that end at or before this
            // bracket's source start, then compares every other bracket up to this bracket's
            // source end and combines the verdicts. Example: this [0,2)->[0,2) against
            // [0,1)->[0,1) and [1,2)->[1,2) gives Overlap twice, so Overlapped; the reverse
            // direction scores each small bracket as Subsumed.
            EvalOneDir e = new EvalOneDir();

            // the brackets are kept in lexical order, so this just works its way down the
            // two lists and reports.

            e.Total = m_lb.Count;
            int bCmp = 0;
            for (int b0 = 0; b0 < m_lb.Count; b0++) {
                Bracket a0 = m_lb[b0];
                Bracket bx = paOther.m_lb[bCmp];
                while (bx.SourceEnd <= a0.SourceBegin && bx.CompareTo(a0) < 0) {
                    bx = paOther.m_lb[++bCmp];
                }

                BracketCompare fResult = CompareBrackets(a0, bx);
                while (bx.SourceEnd < a0.SourceEnd) {
                    fResult = CombineCompares(fResult, CompareBrackets(a0, bx = paOther.m_lb[++bCmp]));
                }
                switch (fResult) {
                    case BracketCompare.Equal:
                        e.Agree++;
                        break;

                    case BracketCompare.Subsumed:
                        e.Subsumed++;
                        break;

                    case BracketCompare.Overlap:
                        e.Overlapped++;
                        break;

                    case BracketCompare.Disagree:
                        e.Disagreed++;
                        break;
                }
            }

            return e;
        }

        enum BracketCompare { Equal, Subsumed, Overlap, Disagree };

        private BracketCompare CombineCompares( BracketCompare bc1, BracketCompare bc2 )
        {
            // Matching verdicts are kept; any mix becomes Overlap, so Subsumed with Disagree gives
            // Overlap.
            return bc1 == bc2 ? bc1 : BracketCompare.Overlap;
        }

        /// <summary>
        /// Checks run in order: identical spans, then this bracket contained in the other on both
        /// sides, then overlap on both sides. An empty span such as 0,0 overlaps nothing, so such a
        /// bracket can only be Equal, Subsumed or Disagree.
        /// </summary>
        private BracketCompare CompareBrackets( Bracket bThis, Bracket bOther )
        {
            if (bThis.SourceBegin == bOther.SourceBegin && bThis.SourceEnd == bOther.SourceEnd &&
                bThis.TargetBegin == bOther.TargetBegin && bThis.TargetEnd == bOther.TargetEnd) {
                return BracketCompare.Equal;
            }
            if ((bThis.SourceBegin >= bOther.SourceBegin && bThis.SourceEnd <= bOther.SourceEnd &&
                    bThis.TargetBegin >= bOther.TargetBegin && bThis.TargetEnd <= bOther.TargetEnd)) {
                return BracketCompare.Subsumed;
            }
            if (RangesOverlap(bThis.SourceBegin, bThis.SourceEnd, bOther.SourceBegin, bOther.SourceEnd) &&
                RangesOverlap(bThis.TargetBegin, bThis.TargetEnd, bOther.TargetBegin, bOther.TargetEnd)) {
                return BracketCompare.Overlap;
            }
            return BracketCompare.Disagree;
        }

        /// <summary>
        /// Half-open test: [0,2) and [2,4) give max 2 and min 2, so touching spans don't overlap.
        /// </summary>
        private bool RangesOverlap( int iLow1, int iHigh1, int iLow2, int iHigh2 )
        {
            int iMax = Math.Max(iLow1, iLow2);
            int iMin = Math.Min(iHigh1, iHigh2);
            return iMax < iMin;
        }

        /// <summary>
        /// True when every bracket has non-empty, in-range spans on both sides and each token on
        /// each side is covered by exactly one bracket. A bracket with an empty side, such as those
        /// built for unaligned words, makes the alignment not well formed.
        /// </summary>
        public bool IsWellFormed
        {
            get {
                byte[] rgfSourceWordsCovered = new byte[m_lsSource.Count];
                byte[] rgfTargetWordsCovered = new byte[m_lsTarget.Count];
                foreach (Bracket b in m_lb) {
                    if (false == ValidRange(b.SourceBegin, b.SourceEnd, 0, m_lsSource.Count) ||
                        false == ValidRange(b.TargetBegin, b.TargetEnd, 0, m_lsTarget.Count)) {
                        return false;
                    }
                    for (int i = b.SourceBegin; i < b.SourceEnd; i++) {
                        rgfSourceWordsCovered[i]++;
                    }
                    for (int i = b.TargetBegin; i < b.TargetEnd; i++) {
                        rgfTargetWordsCovered[i]++;
                    }
                }
                // make sure each word is in exactly one bracket.
                for (int i = 0; i < m_lsSource.Count; i++) {
                    if (rgfSourceWordsCovered[i] != 1) {
                        return false;
                    }
                }
                for (int i = 0; i < m_lsTarget.Count; i++) {
                    if (rgfTargetWordsCovered[i] != 1) {
                        return false;
                    }
                }
                return true;
            }
        }

        private bool ValidRange( int iLow, int iHigh, int iMin, int iMax )
        {
            return iLow < iHigh && iMin <= iLow && iHigh <= iMax;
        }

        /// <summary>
        /// Spans are half-open, begin inclusive and end exclusive. CompareTo orders by SourceBegin,
        /// then SourceEnd, then TargetBegin, then TargetEnd; this is the order CompareOneDir walks.
        /// </summary>
        public struct Bracket : IComparable<Bracket>
        {
            public int SourceBegin;
            public int SourceEnd;
            public int TargetBegin;
            public int TargetEnd;

            public Bracket( int sourceBegin, int sourceEnd, int targetBegin, int targetEnd )
            {
                SourceBegin = sourceBegin;
                SourceEnd = sourceEnd;
                TargetBegin = targetBegin;
                TargetEnd = targetEnd;
            }

            public int CompareTo( Bracket other )
            {
                int i = SourceBegin - other.SourceBegin;
                if (i != 0) {
                    return i;
                }
                i = SourceEnd - other.SourceEnd;
                if (i != 0) {
                    return i;
                }
                i = TargetBegin - other.TargetBegin;
                if (i != 0) {
                    return i;
                }
                i = TargetEnd - other.TargetEnd;
                if (i != 0) {
                    return i;
                }
                return 0;
            }
        }

        /// <summary>
        /// Returns the list itself, not a copy; adding through it skips the re-sort that AddBracket
        /// performs.
        /// </summary>
        public ICollection<Bracket> Brackets
        {
            get {
                return m_lb;
            }
        }

        public void AddBracket( Bracket b )
        {
            // Re-sorts the whole list after each add to keep the order the comparison walk needs.
            m_lb.Add(b);
            m_lb.Sort();
        }

        protected List<string> m_lsSource;
        protected List<string> m_lsTarget;
        protected List<Bracket> m_lb;

        ICollection<string> SourceTokens
        {
            get { return m_lsSource; }
        }
        ICollection<string> TargetTokens
        {
            get { return m_lsTarget; }
        }

        /// <summary>
        /// Builds a grid with the source tokens as row headers and the target tokens as column
        /// headers, marking "XXX" in every cell that a bracket covers on both axes; a bracket with
        /// an empty side marks nothing.
        /// </summary>
        public override string ToString()
        {
            Matrix<string> m = new Matrix<string>(m_lsSource.Count + 1, m_lsTarget.Count + 1);
            m[0, 0] = "";
            for (int i = 0; i < m_lsSource.Count; i++) {
                m[i + 1, 0] = m_lsSource[i];
            }
            for (int i = 0; i < m_lsTarget.Count; i++) {
                m[0, i + 1] = m_lsTarget[i];
            }
            for (int i = 1; i <= m_lsSource.Count; i++) {
                for (int j = 1; j <= m_lsTarget.Count; j++) {
                    m[i, j] = "";
                }
            }
            foreach (Bracket b in m_lb) {
                for (int i = b.SourceBegin; i < b.SourceEnd; i++) {
                    for (int j = b.TargetBegin; j < b.TargetEnd; j++) {
                        m[i + 1, j + 1] = "XXX";
                    }
                }
            }
            return m.PrettyPrint();
        }

        /// <summary>
        /// Precision is candidate agreements over candidate brackets, Recall is candidate
        /// agreements over reference brackets, and FMeasure is their harmonic mean. Example: P =
        /// 0.5 and R = 1 give 1 / (0.5 * (2 + 1)) = 0.667. These are double divisions, so zero
        /// totals yield NaN or infinity, not an exception.
        /// </summary>
        public class Eval
        {
            public double Precision
            {
                get {
                    return (double)CandidateNumbers.Agree / (double)CandidateNumbers.Total;
                }
            }

            public double Recall
            {
                get {
                    return (double)CandidateNumbers.Agree / (double)ReferenceNumbers.Total;
                }
            }

            public double FMeasure
            {
                get {
                    return 1 / (.5 * (1 / Precision + 1 / Recall));
                }
            }

            public EvalOneDir CandidateNumbers = new EvalOneDir();
            public EvalOneDir ReferenceNumbers = new EvalOneDir();

            /// <summary>
            /// Adding sums the raw counts, so scores over many sentences are pooled over all
            /// brackets, not averaged per sentence.
            /// </summary>
            public void Add( Eval e )
            {
                CandidateNumbers.Add(e.CandidateNumbers);
                ReferenceNumbers.Add(e.ReferenceNumbers);
            }

            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("Precision = {0,6:0.00}", Precision * 100);
                sb.AppendLine();
                sb.AppendFormat("Recall    = {0,6:0.00}", Recall * 100);
                sb.AppendLine();
                sb.AppendFormat("FMeasure  = {0,6:0.00}", FMeasure * 100);
                sb.AppendLine();
                sb.AppendFormat("CDT : {0}", CandidateNumbers);
                sb.AppendLine();
                sb.AppendFormat("REF : {0}", ReferenceNumbers);
                sb.AppendLine();
                sb.AppendFormat("^^ {0:0.00} {1:0.00} {2:0.00} {3} {4}", Precision * 100, Recall * 100, FMeasure * 100, CandidateNumbers.ShortString(), ReferenceNumbers.ShortString());
                return sb.ToString();
            }
        }

        /// <summary>
        /// Each bracket in CompareOneDir lands in exactly one of the four outcome counters and is
        /// also added to Total, so the four counters sum to Total.
        /// </summary>
        public class EvalOneDir
        {
            public int Agree;
            public int Subsumed;
            public int Overlapped;
            public int Disagreed;
            public int Total;

            public void Add( EvalOneDir e )
            {
                Agree += e.Agree;
                Subsumed += e.Subsumed;
                Overlapped += e.Overlapped;
                Disagreed += e.Disagreed;
                Total += e.Total;
            }

            public override string ToString()
            {
                // Dividing by Total / 100 prints percentages: 3 agreements out of 4 brackets print
                // as 75.00.
                double dTotal = Total / 100.0;
                return string.Format("agree={0,6:0.00} subsumed={1,6:0.00} overlapped={2,6:0.00} disagreed={3,6:0.00}",
                                Agree / dTotal, Subsumed / dTotal, Overlapped / dTotal, Disagreed / dTotal);
            }

            public object ShortString()
            {
                double dTotal = Total / 100.0;
                return string.Format("{0:0.00} {1:0.00} {2:0.00} {3:0.00}", Agree
                        / dTotal, Subsumed / dTotal, Overlapped / dTotal, Disagreed / dTotal);
            }
        }
    }
}
