/*
 * Reads line-based tables of treelet pairs (pipe-separated structures, optional words, optional
 * counts, a source reference and optional contiguity flags), merges them into counted pairs and
 * groups, prunes them and writes them back out. Data flows GetTreeletLines → GetTreeletPairs →
 * GetTreeletGroups. Repeated consecutive lines are skipped, consecutive identical pairs are merged
 * by summing JointCount, and consecutive pairs that share a first side form a group whose Count1
 * totals their counts. Only neighbours are compared, so equal pairs and equal first sides must be
 * adjacent in the input. Pass1 counts raw lines and writes each group with its sides swapped.
 * Pass2 reads that count-bearing format, prunes it and writes both marginal counts.
 * PruneMismatchedSlots separately filters lines whose two sides disagree in slot markers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Common.IO;
using Common.MachineTranslation.ITGAlign;
using System.Text.RegularExpressions;
using Common.Numeric;
using Common.Utils;

namespace Common.MT.TreeletExtraction
{
    public class ALNparser
    {
        /// <summary>
        /// Each letter names one pipe-separated field, in order: W words, S structure, C counts, F
        /// source reference, as Write and NumToks lay them out; for example W_S_W_S_F is "words |
        /// structure | words | structure | from".
        /// </summary>
        public enum FileFormat { S_S_F, W_S_W_S_F, S_S_C_F, W_S_W_S_C_F, C_S_S_C_F };

        public class Treelet
        {
            public string Words;
            public string Structure;
            /// <summary>
            /// Stays true unless an input line carries the optional trailing two-digit contiguity
            /// field.
            /// </summary>
            public bool Contig = true;

            public Treelet(string w, string s)
            {
                Words = w;
                Structure = s;
            }
            /// <summary>
            /// Structures must match ordinally, and words must both be null or ordinally equal.
            /// CompareOrdinal orders null before any string, so a null word never matches a
            /// non-null one.
            /// </summary>
            public bool Identical(Treelet t2)
            {
                return string.CompareOrdinal(Structure, t2.Structure) == 0
                    && ((Words == null && t2.Words == null) || (string.CompareOrdinal(Words, t2.Words) == 0));
            }
            public bool Identical(string w, string s)
            {
                return string.CompareOrdinal(Structure, s) == 0
                    && ((Words == null && w == null) || (string.CompareOrdinal(Words, w) == 0));
            }
            public void Write(StreamWriter sw, bool fHasWords)
            {
                if (fHasWords) 
                    sw.Write("{0} | {1}", Words, Structure);
                else 
                    sw.Write("{0}", Structure);
            }
        }
        public class TreeletPair
        {
            /// <summary>
            /// Once FromList holds this many entries, Merge still adds counts but stops adding
            /// sources.
            /// </summary>
            public const int MAX_FROMLIST = 4;

            public Treelet treelet1;
            public Treelet treelet2;
            /// <summary>
            /// Each raw line counts 1 until identical pairs are merged, or the value is read from a
            /// count field.
            /// </summary>
            public int JointCount;			// nAB_T	// c(s,t)
            /// <summary>
            /// Stays 0 when the input format carries no counts.
            /// </summary>
            public int Count2;              // nB_T // c(t)

            public int DryadIdx = 0;
            public bool fDebug = false;

            public List<string> FromList;

            public bool Identical(TreeletPair t2)
            {
                return treelet1.Identical(t2.treelet1) && treelet2.Identical(t2.treelet2);
            }
            /// <summary>
            /// Adds t2's count, then appends each of t2's sources unless SameFromFile matches it
            /// with the current last entry. For example, ["corpus.3"] merged with ["corpus.7"]
            /// stays unchanged, while merging ["other.2"] appends it.
            /// </summary>
            public void Merge(TreeletPair t2)
            {
                // Assumes pairs are identical

                JointCount += t2.JointCount;

                if (FromList.Count >= MAX_FROMLIST) return;

                foreach (string s2 in t2.FromList)
                {
                    if (!SameFromFile(s2, FromList[FromList.Count - 1]))
                        FromList.Add(s2);
                }
            }
            static void Write_Internal(StreamWriter sw, Treelet t1, Treelet t2, bool fHasWords)
            {
                if (fHasWords) 
                    sw.Write("{0} | {1} | {2} | {3}", t1.Words, t1.Structure, t2.Words, t2.Structure);
                else
                    sw.Write("{0} | {1}", t1.Structure, t2.Structure);
            }
            /// <summary>
            /// Count1 is the group total supplied by TreeletGroup.Write. With fReverse, treelet2 is
            /// written in the first column while the counts keep their positions. C_S_S_C_F gives
            /// "Count1 | s1 | s2 | Count2 JointCount | from...".
            /// </summary>
            public void Write(StreamWriter sw, bool fReverse, FileFormat format, int Count1)
            {
                if (format == FileFormat.C_S_S_C_F)
                {
                    sw.Write("{0} | ", Count1);
                }
                if (fReverse)
                {
                    Write_Internal(sw, treelet2, treelet1, HasWords(format));
                }
                else
                {
                    Write_Internal(sw, treelet1, treelet2, HasWords(format));
                }

                if (format == FileFormat.C_S_S_C_F)
                {
                    sw.Write(" | {0} {1}", Count2, JointCount);
                }
                else if (format == FileFormat.S_S_C_F || format == FileFormat.W_S_W_S_C_F)
                {
                    // Count1 goes in the slot that GetCounts later reads back as Count2. After
                    // Pass1's reversed write, the grouped side sits in the second column, so its
                    // total becomes that side's marginal when Pass2 reads the file.
                    sw.Write(" | {0} {1}", Count1, JointCount);
                }
                sw.Write(" |");
                foreach (string s in FromList)
                {
                    sw.Write(" {0}", s);
                }
            }
        }

        [Serializable]
        public class TreeletPruner
        {
            /// <summary>
            /// FullPruning drops a pair whose count times this value is still below the group's
            /// best count, or whose share of Count1 is below PROB_ABS_THRESHOLD.
            /// </summary>
            public static readonly int PROB_MULT_THRESHOLD = 20;
            public static readonly double PROB_ABS_THRESHOLD = (double)1 / 100;

            /// <summary>
            /// Orders pairs by JointCount scaled by the sign, so -1 gives descending order.
            /// List.Sort is not stable, so pairs with equal counts may swap places.
            /// </summary>
            class TreeletPairComparer : IComparer<TreeletPair>
            {
                int m_iSign = 1;

                public TreeletPairComparer(int sign)
                {
                    m_iSign = sign;
                }

                #region IComparer<TreeletPair> Members

                int IComparer<TreeletPair>.Compare(TreeletPair x, TreeletPair y)
                {
                    return m_iSign * (x.JointCount - y.JointCount);
                }

                #endregion
            }

            bool m_fTrace = false;
            SingletonPruningType m_SingletonPruningType;
            int m_SingletonPruningSize = 0;         // Only used if m_SingletonPruningType is SIZE_BOTH or SIZE_EITHER
            bool m_fFullPruning;

            public TreeletPruner(SingletonPruningType t, int n, bool fullpruning, bool trace)
            {
                m_SingletonPruningType = t;
                m_SingletonPruningSize = n;
                m_fFullPruning = fullpruning;
                m_fTrace = trace;
            }

            private static bool IsSingleNodeStructure(string s)
            {
                return s.IndexOf('{', 1) < 0;	// Next open brace is beyond last char? Ignores first char
            }
            /// <summary>
            /// Counts the root plus every '{' found from index 1 on, so a leading brace is not
            /// counted twice. For example, "{1 1 a{2 2 b}}" gives 2.
            /// </summary>
            private static int CountStructureNodes(string s)
            {
                int count = 1;	// count root node;
                int start = 1;
                while ((start = s.IndexOf('{', start)) >= 0)
                {
                    ++count; ++start;
                }
                return count;
            }
            /// <summary>
            /// Only pairs with JointCount of 1 or less are tested. NONE keeps them all. SIZE_BOTH
            /// keeps a pair only if both sides have at most m_SingletonPruningSize nodes,
            /// SIZE_EITHER if either side does, and CONTIG_BOTH if both sides are contiguous. Any
            /// other mode drops the pair. With size 2 and sides of 2 and 3 nodes, SIZE_BOTH drops
            /// the pair and SIZE_EITHER keeps it.
            /// </summary>
            public bool SingletonCheckKeep(TreeletPair t)
            {
                if (t.JointCount > 1)
                    return true;
                // JointCount == 1

                switch (m_SingletonPruningType)
                {
                    case SingletonPruningType.NONE: 
                        return true;
                    case SingletonPruningType.SIZE_BOTH:
                        if (CountStructureNodes(t.treelet1.Structure) <= m_SingletonPruningSize && CountStructureNodes(t.treelet2.Structure) <= m_SingletonPruningSize) return true;
                        break;
                    case SingletonPruningType.SIZE_EITHER:
                        if (CountStructureNodes(t.treelet1.Structure) <= m_SingletonPruningSize || CountStructureNodes(t.treelet2.Structure) <= m_SingletonPruningSize) return true;
                        break;
                    case SingletonPruningType.CONTIG_BOTH:
                        if (t.treelet1.Contig && t.treelet2.Contig) return true;
                        break;
                }
                if (m_fTrace)
                    Console.WriteLine("Dropping singleton: {0} | {1} | {2} {3} | {4}{5}",
                        t.treelet1.Structure, t.treelet2.Structure, CountStructureNodes(t.treelet1.Structure), CountStructureNodes(t.treelet2.Structure), t.treelet1.Contig ? 1 : 0, t.treelet2.Contig ? 1 : 0);
                return false;
            }

            /// <summary>
            /// After sorting by descending count, the first pair that fails any test is removed
            /// together with every pair after it, because the later pairs have equal or lower
            /// counts. Example with Count1=200 and counts [100,10,4,1]: 100 (share 0.5) and 10
            /// (10×20=200, not below 100) survive; 4 fails 4×20=80&lt;100, so 4 and 1 are cut.
            /// </summary>
            public void FullPruning(TreeletGroup g)
            {
                if (g.listTreeletPairs.Count == 0)
                    return;

                if (!m_fFullPruning)
                    return;

                //// Sort in decreasing order 
                g.listTreeletPairs.Sort(
                    new TreeletPairComparer(-1)
                );

                // After the sort, the first pair holds the largest count.
                int MaxCount = g.listTreeletPairs[0].JointCount;	// c(s,t)
                if (ALNparser.ELL_fDebug)
                    foreach (TreeletPair t in g.listTreeletPairs)
                        if (t.fDebug)
                        {
                            TreeletPair tBest = g.listTreeletPairs[0];
                            string debug = string.Format("max c(s,*)={0}, c(s)={1}, c(t)={2}", tBest.JointCount, g.Count1, tBest.Count2);
                            string sPair = string.Format("{0} | {1}", tBest.treelet1.Structure, tBest.treelet2.Structure);
                            Utils.Logger.WriteLine(debug);
                            Utils.Logger.WriteLine(sPair);
                            break;
                        }

                for (int i = 0; i < g.listTreeletPairs.Count; ++i)
                {
                    TreeletPair t = g.listTreeletPairs[i];

                    // Count1 also includes counts of pairs that SingletonCheckKeep discarded, so
                    // the share is measured against every occurrence of the first side.
                    double prob = (double)t.JointCount / (double)(g.Count1);
                    if (prob < PROB_ABS_THRESHOLD) // absolute probability limit of 100
                    {
                        if (m_fTrace || t.fDebug)
                            Console.WriteLine("Dropping: mapping prob {0} is lower than threshold {1}: {2} | {3}",
                                prob, PROB_ABS_THRESHOLD, t.treelet1.Structure, t.treelet2.Structure);
                        g.listTreeletPairs.RemoveRange(i, g.listTreeletPairs.Count - i);
                        return;
                    }

                    if (t.JointCount * PROB_MULT_THRESHOLD < MaxCount)
                    {
                        if (m_fTrace || t.fDebug)
                            Console.WriteLine("Dropping: mapping count {0} is {1} times lower than current best {2}: {3} | {4}",
                                t.JointCount, PROB_MULT_THRESHOLD, MaxCount, t.treelet1.Structure, t.treelet2.Structure);
                        g.listTreeletPairs.RemoveRange(i, g.listTreeletPairs.Count - i);
                        return;
                    }

                    // Once the best count exceeds 1, a singleton is cut even if it passes both
                    // ratio tests. For example, with best 2 and a 1 in a group of total 3, the 1
                    // is cut.
                    if (MaxCount > 1 && t.JointCount == 1)
                    {
                        if (m_fTrace || t.fDebug)
                            Console.WriteLine("Dropping: Singleton mapping after non-singleton: {0} | {1}", 
                                t.treelet1.Structure, t.treelet2.Structure);
                        g.listTreeletPairs.RemoveRange(i, g.listTreeletPairs.Count - i);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Collects consecutive pairs that share a first side. Count1 is that side's total
        /// occurrence count, c(s).
        /// </summary>
        public class TreeletGroup
        {
            Treelet treelet1;
            public List<TreeletPair> listTreeletPairs;
            public int Count1;

            public TreeletGroup(Treelet t)
            {
                listTreeletPairs = new List<TreeletPair>();
                treelet1 = t;
                Count1 = 0;
            }
            public static TreeletGroup NewTreeletGroup(TreeletPair pair, TreeletPruner pruner)
            {
                TreeletGroup g = new TreeletGroup(pair.treelet1);
                g.AddToGroup(pair, pruner);
                return g;
            }
            /// <summary>
            /// With words, only the first side's words are compared, so first sides that differ
            /// only in structure fall into the same group. Without words, the structure is
            /// compared.
            /// </summary>
            public bool SameGroup(TreeletPair t, bool fHasWords)
            {
                if (fHasWords)
                    return string.CompareOrdinal(treelet1.Words, t.treelet1.Words) == 0;
                else
                    return string.CompareOrdinal(treelet1.Structure, t.treelet1.Structure) == 0;
            }
            public void AddToGroup(TreeletPair t, TreeletPruner pruner)
            {
                // Zero-count pairs are never stored, and singleton-pruned pairs are not stored
                // either. The count is still added to Count1 in every case, so the group total
                // covers everything read.
                if (t.JointCount != 0 && pruner.SingletonCheckKeep(t))
                    listTreeletPairs.Add(t);

                Count1 += t.JointCount;
            }
            public void Write(StreamWriter sw, bool fReverse, FileFormat format)
            {
                foreach (TreeletPair t in listTreeletPairs)
                {
                    t.Write(sw, fReverse, format, Count1);
                    sw.WriteLine();
                }
            }
        }

        FileFormat m_InputFormat = FileFormat.W_S_W_S_F;
        bool m_fCompressed = true;
        TreeletPruner m_treeletpruner = null;

        /// <summary>
        /// The S_S_F format is parsed by a character scanner, and every other format by the
        /// split-based parser.
        /// </summary>
        public ALNparser(FileFormat inputformat, bool compressed, TreeletPruner pruner)
        {
            m_treeletpruner = pruner;
            m_InputFormat = inputformat;
            m_fCompressed = compressed;
            if (m_InputFormat == FileFormat.S_S_F)
            {
                m_ParseTreeletLine = ParseTreeletLine_S_S_F;
            }
            else
            {
                m_ParseTreeletLine = ParseTreeletLine;
            }
        }
        public static bool HasWords(FileFormat f)
        {
            return (f == FileFormat.W_S_W_S_F || f == FileFormat.W_S_W_S_C_F);
        }
        public bool HasWords()
        {
            return HasWords(m_InputFormat);
        }
        /// <summary>
        /// Gives the expected number of pipe-separated fields. ParseTreeletLine also accepts one
        /// more field for the contiguity flags, and an unknown format yields 0.
        /// </summary>
        public static int NumToks(FileFormat f)
        {
            switch (f)
            {
                case FileFormat.S_S_F:
                    return 3;
                case FileFormat.W_S_W_S_F:
                case FileFormat.C_S_S_C_F:
                    return 5;
                case FileFormat.S_S_C_F:
                    return 4;
                case FileFormat.W_S_W_S_C_F:
                    return 6;
                default:
                    return 0;
            }
        }
        public int NumToks()
        {
            return NumToks(m_InputFormat);
        }

        /// <summary>
        /// The count field is index 2 for S_S_C_F or index 4 for W_S_W_S_C_F and holds "Count2
        /// JointCount"; for example, "12 3" gives Count2=12 and JointCount=3. Formats without
        /// counts make each line count once.
        /// </summary>
        public void GetCounts(string[] rgstr, ref int Count2, ref int JointCount)
        {
            if (m_InputFormat == FileFormat.S_S_C_F || m_InputFormat == FileFormat.W_S_W_S_C_F)
            {
                string[] s = rgstr[m_InputFormat == FileFormat.S_S_C_F ? 2 : 4].Split(rgDelim, StringSplitOptions.RemoveEmptyEntries);
                Count2 = int.Parse(s[0]);
                JointCount = int.Parse(s[1]);
            }
            else
            {
                Count2 = 0;		// Not in input file
                JointCount = 1;
            }
        }

        private delegate TreeletPair ParseTreeletLineDelegate(string sLine);
        ParseTreeletLineDelegate m_ParseTreeletLine;

        /// <summary>
        /// Strips trailing digits from both names, then requires the same stripped length, a '.' at
        /// that position and identical text before it. For example, "doc.12" and "doc.7" both strip
        /// to position 3 with prefix "doc", giving true. "doc" has no dot, and "12" strips to -1,
        /// so both give false.
        /// </summary>
        public static bool SameFromFile(string f1, string f2)
        {
            int c1Num = f1.Length - 1;
            for (; c1Num >= 0 && Char.IsDigit(f1[c1Num]); --c1Num) ;
            int c2Num = f2.Length - 1;
            for (; c2Num >= 0 && Char.IsDigit(f2[c2Num]); --c2Num) ;

            if (c1Num != c2Num || c1Num < 0)
                return false;

            if (f1[c1Num] != '.' || f2[c2Num] != '.')
                return false;

            if (string.CompareOrdinal(f1, 0, f2, 0, c1Num) == 0)
                return true;

            return false;
        }

        /// <summary>
        /// Tracks the first and last non-space character of the current field. Each '|' closes a
        /// field: the first becomes treelet1 and any later one replaces treelet2, while the text
        /// after the final '|' is the source. For example, "{a b} | {c} | f.3" gives "{a b}", "{c}"
        /// and "f.3", with inner spaces kept.
        /// </summary>
        private TreeletPair ParseTreeletLine_S_S_F(string sLine)
        {
            TreeletPair t = new TreeletPair();
            t.FromList = new List<string>();

            t.Count2 = 0;
            t.JointCount = 1;
            int iBeg = -1;
            int iEnd = -1;
            for (int i = 0; i < sLine.Length; ++i)
            {
                if (sLine[i] == '|')
                {
                    if (t.treelet1 == null)
                        t.treelet1 = new Treelet(null, sLine.Substring(iBeg, iEnd - iBeg + 1));
                    else
                        t.treelet2 = new Treelet(null, sLine.Substring(iBeg, iEnd - iBeg + 1));

                    iBeg = iEnd = -1;
                }
                else if (sLine[i] != ' ')
                {
                    if (iBeg == -1) iBeg = i;
                    iEnd = i;
                }
            }

            t.FromList.Add(sLine.Substring(iBeg, iEnd - iBeg + 1));
            return t;
        }

        private TreeletPair ParseTreeletLine(string sLine)
        {
            // Empty fields are kept so that field positions stay fixed.
            string[] sToks = sLine.Split(new char[] { '|' });

            int nToks = NumToks();
            // Lines with exactly nToks fields, or nToks+1 when contiguity flags are present, are
            // accepted; other lines are logged and return null, which GetTreeletLines skips.
            if (sToks.Length < nToks || sToks.Length > nToks + 1)
            {
                Logger.WriteLine("Bad line1: {0}", sLine);
                return null;
            }

            TreeletPair t = new TreeletPair();
            t.FromList = new List<string>();
            if (HasWords())
            {
                t.treelet1 = new Treelet(sToks[0].Trim(), sToks[1].Trim());
                t.treelet2 = new Treelet(sToks[2].Trim(), sToks[3].Trim());
            }
            else
            {
                t.treelet1 = new Treelet(null, sToks[0].Trim());
                t.treelet2 = new Treelet(null, sToks[1].Trim());
            }
            GetCounts(sToks, ref t.Count2, ref t.JointCount);				// JointCount for reverse is same as JointCount for forward!!!

            // pick up index to file path containing source sentence

            t.FromList.Add(sToks[nToks - 1].Trim());

            // pick up contig information: array of two digits of the form "01" or "10"

            if (sToks.Length > nToks)
            {
                // The first character covers treelet1 and the second treelet2; for example, "10"
                // marks only treelet1 as contiguous.
                string sContigInfo = sToks[nToks].Trim();
                t.treelet1.Contig = sContigInfo[0] == '1';
                t.treelet2.Contig = sContigInfo[1] == '1';
            }

            return t;
        }

        /// <summary>
        /// Reads UTF-16 lines from a gzipped or plain file. A line equal to the one directly before
        /// it is skipped, so only adjacent repeats are removed, and lines that fail to parse are
        /// dropped.
        /// </summary>
        public IEnumerable<TreeletPair> GetTreeletLines(string sFilename)
        {
            Encoding ec = Encoding.Unicode;

            string sPrevLine = null;

            IEnumerable<string> allLines = m_fCompressed ? FileEnum.GetLinesGZ(sFilename, ec) : FileEnum.GetLines(sFilename, ec);
            foreach (string sLine in allLines)
            {
                if (sPrevLine == null || string.CompareOrdinal(sPrevLine, sLine) != 0)
                {
                    sPrevLine = sLine;
                    TreeletPair t = m_ParseTreeletLine(sLine);
                    if (t != null) yield return t;
                }
            }
        }

        /// <summary>
        /// Holds one pending pair and folds identical followers into it with Merge. It yields that
        /// pair when a different one arrives, and yields the last pending pair at the end.
        /// </summary>
        public IEnumerable<TreeletPair> GetTreeletPairs(string sFilename)
        {
            TreeletPair tPrev = null;

            IEnumerator<TreeletPair> tenum = GetTreeletLines(sFilename).GetEnumerator();
            while (tenum.MoveNext())
            {
                TreeletPair tCurr = tenum.Current;
                if (tPrev == null)
                    tPrev = tCurr;
                else if (tPrev.Identical(tCurr))
                {
                    tPrev.Merge(tCurr);
                }
                else
                {
                    yield return tPrev;
                    tPrev = tCurr;
                }
            }
            if (tPrev != null) yield return tPrev;
        }

        /// <summary>
        /// Groups form over consecutive pairs, and FullPruning runs on each group just before it is
        /// yielded, including the final group.
        /// </summary>
        public IEnumerable<TreeletGroup> GetTreeletGroups(string sFilename)
        {
            TreeletGroup tgroupPrev = null;	// nullable reference type

            IEnumerator<TreeletPair> enumPairs = GetTreeletPairs(sFilename).GetEnumerator();
            while (enumPairs.MoveNext())
            {
                TreeletPair pairCurr = enumPairs.Current;

                if (ALNparser.ELL_fDebug && pairCurr.treelet1.Structure == debug_s1)
                    pairCurr.fDebug = true;

                if (tgroupPrev == null)
                    tgroupPrev = TreeletGroup.NewTreeletGroup(pairCurr, m_treeletpruner);
                else if (tgroupPrev.SameGroup(pairCurr, HasWords()))
                    tgroupPrev.AddToGroup(pairCurr, m_treeletpruner);
                else
                {
                    m_treeletpruner.FullPruning(tgroupPrev);
                    yield return tgroupPrev;
                    tgroupPrev = TreeletGroup.NewTreeletGroup(pairCurr, m_treeletpruner);
                }
            }

            if (tgroupPrev != null)
            {
                m_treeletpruner.FullPruning(tgroupPrev);
                yield return tgroupPrev;
            }
        }

        /// <summary>
        /// When set, pairs whose first structure equals debug_s1 get fDebug, which turns on their
        /// logging in FullPruning.
        /// </summary>
        public static bool ELL_fDebug = false;
        public static string debug_s1 = @"{1 1 % N R{2 2 between P}}";
        public static string debug_t1 = @"{1 1 % ? R{2 2 από ? R{3 3 το ?}}}";
        public static string debug_tBest = @"{1 1 % ? R{2 2 μεταξύ ?}}";


        /// <summary>
        /// No pruning is done here. Raw lines are counted and grouped by their first side, then
        /// each group is written reversed in S_S_C_F or W_S_W_S_C_F format, carrying the group
        /// total in the count field.
        /// </summary>
        public static void CollateTreeletTable_Pass1(string sInFile, string sOutFile,
            bool fWords, bool fCompressed, bool fPrune)
        {

            using (Common.Utils.Timer timer = new Common.Utils.Timer("Pass1"))
            {
                using (StreamWriter sw = GZHelper.OpenWriter(sOutFile, Encoding.UTF8, fCompressed))
                {
                    TreeletPruner pruner = new TreeletPruner(SingletonPruningType.NONE, 0, false, false);
                    ALNparser a = new ALNparser(fWords ? FileFormat.W_S_W_S_F : FileFormat.S_S_F, fCompressed, pruner);

                    IEnumerator<TreeletGroup> grpenum = a.GetTreeletGroups(sInFile).GetEnumerator();
                    while (grpenum.MoveNext())
                    {
                        TreeletGroup g = grpenum.Current;
                        g.Write(sw, true, fWords ? FileFormat.W_S_W_S_C_F : FileFormat.S_S_C_F);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the count-bearing format with the configured singleton and full pruning, and
        /// writes C_S_S_C_F unreversed: group total, both sides, Count2 and JointCount, then
        /// sources.
        /// </summary>
        public static void CollateTreeletTable_Pass2(string sInFile, string sOutfile,
            bool fWords, bool fCompressed, SingletonPruningType prunetype, int nPruneSize, bool FullPrune, bool trace)
        {
            using (Common.Utils.Timer timer = new Common.Utils.Timer("Pass2"))
            {
                using (StreamWriter sw = GZHelper.OpenWriter(sOutfile, Encoding.UTF8, fCompressed))
                {
                    TreeletPruner pruner = new TreeletPruner(prunetype, nPruneSize, FullPrune, trace);
                    ALNparser a = new ALNparser(fWords ? FileFormat.W_S_W_S_C_F : FileFormat.S_S_C_F, fCompressed, pruner);

                    IEnumerator<TreeletGroup> grpenum = a.GetTreeletGroups(sInFile).GetEnumerator();
                    while (grpenum.MoveNext())
                    {
                        TreeletGroup tgrp = grpenum.Current;
                        tgrp.Write(sw, false, FileFormat.C_S_S_C_F);
                    }
                }
            }
        }

        static char[] rgDelim = new char[] {' '};
        /// <summary>
        /// Matches whole words of the form xxx…x and captures the text between them; for example,
        /// "xxxNP1x" captures "NP1".
        /// </summary>
        static Regex slotpattern = new Regex(@"\bxxx(\S+?)x\b", RegexOptions.Compiled);

        /// <summary>
        /// Maps each captured slot name to the number of times it occurs.
        /// </summary>
        static Dictionary<string, int> FindSlots(string tree)
        {
            Dictionary<string, int> slots = new Dictionary<string, int>();
            foreach (Match m in slotpattern.Matches(tree.Trim()))
            {
                string s = m.Groups[1].Value;
                int count;
                if (slots.TryGetValue(s, out count))
                    ++slots[s];
                else
                    slots.Add(s, 1);
            }
            return slots;
        }

        /// <summary>
        /// Yields only lines with exactly four non-empty pipe fields whose first two fields contain
        /// the same slot names with the same counts. All other lines are dropped silently.
        /// </summary>
        public static IEnumerable<string> PruneMismatchedSlots(string input, Encoding ec, bool isZippedInput)
        {
            foreach (string line in FileEnum.GetLinesMaybeGZ(input, ec, isZippedInput))
            {
                string[] toks = line.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                if (toks.Length == 4)
                {
                    Dictionary<string, int> slots1 = FindSlots(toks[0]);
                    Dictionary<string, int> slots2 = FindSlots(toks[1]);
                    bool keeptreelet = slots1.Count == slots2.Count;
                    if (keeptreelet)
                        foreach (string s in slots1.Keys)
                            if ((!slots2.ContainsKey(s) || slots2[s] != slots1[s]))
                            {
                                keeptreelet = false;
                                break;
                            }
                    if (keeptreelet)
                        foreach (string s in slots2.Keys)
                            if (!slots1.ContainsKey(s))
                            {
                                keeptreelet = false;
                                break;
                            }

                    if (keeptreelet)
                        yield return line;
                }
            }
        }
    }
}
