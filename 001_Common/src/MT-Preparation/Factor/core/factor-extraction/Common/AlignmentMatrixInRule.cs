/*
 * Holds a boolean word-alignment grid whose rows are source positions and whose columns are target
 * positions. The grid is filled from one of two text formats, then queried or written back out as
 * space-separated "row-col" links. The PhrasePair overloads of GetAlignStr_Src collapse one or two
 * inner phrase pairs to a single position each, and shift later source and target indices left to
 * match. A malformed group or token is reported on the console and skipped. All methods share the
 * one matrix, so a fill call has to come before any query.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;

namespace ElnoRo
{
    class AlignmentMatrixInRule
    {
        /// <summary>
        /// Row count, which is the number of source positions; IsTarAligned and PrintMatrix scan
        /// rows up to this bound.
        /// </summary>
        public int rowNum;
        /// <summary>
        /// Column count, which is the number of target positions; row scans and every
        /// GetAlignStr_Src overload loop up to this bound.
        /// </summary>
        public int colNum;
        /// <summary>
        /// matrix[i, j] is true when source position i links to target position j.
        /// </summary>
        public bool[,] matrix;

        /// <summary>
        /// Every cell starts false. Both sizes must be non-negative, or the array allocation
        /// throws.
        /// </summary>
        public AlignmentMatrixInRule(int r, int c)
        {
            rowNum = r;
            colNum = c;
            matrix = new bool[r, c];
        }

        /// <summary>
        /// Reads semicolon-separated groups such as "(1,2:3)" with 1-based indices and marks the
        /// full cross product of the row list and the column list. For example, "(1,2:3)" sets
        /// [0,2] and [1,2].
        /// </summary>
        public void FillMatrix(string alignmentString)
        {
            string[] content = alignmentString.Split(new char[]{';'},StringSplitOptions.RemoveEmptyEntries);
            foreach (var s in content)
            {
                string temp = s.Trim();
                // A group is skipped unless it has a leading "(", a trailing ")" and a ":" between
                // the row list and the column list.
                if (temp.StartsWith("("))
                {
                    temp = temp.Remove(0, 1);
                }
                else
                {
                    Console.WriteLine("Format error!");continue;
                }
                if (temp.EndsWith(")"))
                {
                    temp = temp.Remove(temp.Length - 1, 1);
                }
                else
                {
                    Console.WriteLine("Format error!"); continue;
                }
                int colon = temp.IndexOf(":");
                if (colon == -1) { Console.WriteLine("Format error!"); continue; }
                string[] rs=temp.Substring(0,colon).Split(new char[]{','},StringSplitOptions.RemoveEmptyEntries);
                string[] cs = temp.Substring(colon + 1).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                int[] rindex=new int[rs.Length];
                int[] cindex=new int[cs.Length];
                for (int i = 0; i < rindex.Length; ++i)
                {
                    try
                    {
                        // If parsing fails, the empty catch leaves this slot at its default of 0.
                        rindex[i] = int.Parse(rs[i],CultureInfo.InvariantCulture);
                    }
                    catch
                    {}
                }
                for (int i = 0; i < cindex.Length; ++i)
                {
                    try
                    {
                        cindex[i] = int.Parse(cs[i],CultureInfo.InvariantCulture);
                    }
                    catch
                    {}
                }
                for (int i = 0; i < rindex.Length; ++i)
                {
                    for (int j = 0; j < cindex.Length; ++j)
                    {
                        // Indices are 1-based, so each one is reduced by one. Any value outside
                        // 1..rowNum or 1..colNum makes this write throw.
                        matrix[rindex[i]-1, cindex[j]-1] = true;
                    }
                }
            }
        }
        /// <summary>
        /// Reads space-separated "src-tar" tokens with 0-based indices. For example, "0-1 2-2" sets
        /// [0,1] and [2,2]. A token with no dash, or with a side that is not an integer, is printed
        /// with its text and skipped.
        /// </summary>
        public void FillMatrix_Aligntable(string alignmentString)
        {
            int src, tar;src = tar =-1;
            string srcstr, tarstr;srcstr=tarstr="";
            string[] content = alignmentString.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var s in content)
            {
                string temp = s.Trim();
                // The split happens at the first dash, so everything before it is the source index
                // and everything after it is the target index.
                int dash = temp.IndexOf("-");
                if (dash == -1) { Console.WriteLine("Format error in \"" + s + "\"!"); continue; }
                srcstr = temp.Substring(0, dash);
                tarstr = temp.Substring(dash + 1);
                try
                {
                    src=int.Parse(srcstr,CultureInfo.InvariantCulture);
                }
                catch
                {
                    Console.WriteLine("Format error in \"" + s + "\"!");continue;
                }
                try
                {
                    tar = int.Parse(tarstr,CultureInfo.InvariantCulture);
                }
                catch
                {
                    Console.WriteLine("Format error in \"" + s + "\"!"); continue;
                }
                matrix[src, tar] = true;
            }
        }
        /// <summary>
        /// Returns true when the given row has any set cell. The index must lie in 0..rowNum-1.
        /// </summary>
        public bool IsSrcAligned(int index)
        {
            for (int i = 0; i < colNum; ++i)
                if (matrix[index, i])
                    return true;
            return false;
        }
        /// <summary>
        /// Returns true when the given column has any set cell. The index must lie in 0..colNum-1.
        /// </summary>
        public bool IsTarAligned(int index)
        {
            for (int i = 0; i < rowNum; ++i)
                if (matrix[i, index])
                    return true;
            return false;
        }
        /// <summary>
        /// Prints one line per source row, with 1 for a link and 0 otherwise.
        /// </summary>
        public void PrintMatrix()
        {
            for (int i = 0; i < rowNum; ++i)
            {
                for (int j = 0; j < colNum; ++j)
                {
                    if (matrix[i, j])
                        Console.Write("1 ");
                    else
                        Console.Write("0 ");
                }
                Console.WriteLine();
            }
        }
        /// <summary>
        /// Lists every link whose row lies in the inclusive range srcStartIndex..srcEndIndex, using
        /// absolute indices, row by row and then column by column. Columns are not limited to any
        /// target span.
        /// </summary>
        public string GetAlignStr_Src(int srcStartIndex, int srcEndIndex)
        {
            StringBuilder res = new StringBuilder();
            for (int i = srcStartIndex; i <= srcEndIndex; ++i)
            {
                for (int j = 0; j < colNum;++j )
                {
                    if (matrix[i, j])
                    {
                        res.Append(' ');
                        res.Append(i.ToString());
                        res.Append('-');
                        res.Append(j.ToString());
                    }
                }
            }
            // Each link is appended with a space in front, so removing the first character drops
            // only the leading separator. No links gives an empty string.
            if (res.Length > 0)
                res.Remove(0, 1);
            return res.ToString();
        }

        /// <summary>
        /// Same scan as above, but the row is made relative to srcStartIndex and the column
        /// relative to tarStartIndex. For example, with starts 2 and 3, cell [3,5] gives "1-2". A
        /// column before tarStartIndex comes out negative.
        /// </summary>
        public string GetAlignStr_Src(int srcStartIndex, int srcEndIndex, int tarStartIndex)
        {
            StringBuilder res = new StringBuilder();
            for (int i = srcStartIndex; i <= srcEndIndex; ++i)
            {
                for (int j = 0; j < colNum; ++j)
                {
                    if (matrix[i, j])
                    {
                        res.Append(" ");
                        res.Append((i-srcStartIndex).ToString());
                        res.Append("-");
                        res.Append((j-tarStartIndex).ToString());
                    }
                }
            }
            if (res.Length > 0)
                res.Remove(0, 1);
            return res.ToString();
        }
        /// <summary>
        /// pp1 is the outer pair and pp2 an inner pair inside it. Rows inside pp2's source span are
        /// not scanned. Instead that span becomes one position with one link. le2 and le3 are pp2's
        /// source and target lengths.
        /// </summary>
        public string GetAlignStr_Src(PhrasePair pp1, PhrasePair pp2)
        {
            StringBuilder res = new StringBuilder();
            int si, sj; si = sj = 0;
            int le2 = pp2.sei - pp2.ssi + 1;
            int le3 = pp2.tei - pp2.tsi + 1;
            for (int i = pp1.ssi; i < pp2.ssi; ++i)
            {
                for (int j = 0; j < colNum; ++j)
                {
                    if (matrix[i, j])
                    {
                        sj = j-pp1.tsi;
                        si = i-pp1.ssi;
                        // pp2's target span counts as a single position, so later columns shift
                        // left by le3-1. For example, with pp1.tsi 0 and pp2 target 2..4, column 6
                        // becomes 4.
                        if (j > pp2.tei)
                        {
                            sj -= le3-1;
                        }
                        
                        res.Append(" ");
                        res.Append(si.ToString());
                        res.Append("-");
                        res.Append(sj.ToString());
                    }
                }
            }
            // The collapsed link for pp2 is added even when no other link was found, so the result
            // is never empty.
            res.Append(" ");
            res.Append((pp2.ssi - pp1.ssi).ToString());
            res.Append("-");
            res.Append((pp2.tsi -pp1.tsi).ToString());
            for (int i = pp2.sei + 1; i <= pp1.sei; ++i)
            {
                for (int j = 0; j < colNum; ++j)
                {
                    if (matrix[i, j])
                    {
                        sj = j - pp1.tsi;
                        // Rows after pp2 shift left by le2-1. For example, with pp1.ssi 0 and pp2
                        // source 1..3, row 5 becomes 3.
                        si = i - pp1.ssi - le2 + 1;
                        if (j > pp2.tei)
                        {
                            sj -= le3 - 1;
                        }

                        res.Append(" ");
                        res.Append(si.ToString());
                        res.Append("-");
                        res.Append(sj.ToString());
                    }
                }
            }
            if (res.Length>0)
                res.Remove(0,1);
            return res.ToString();
        }

        /// <summary>
        /// Two inner pairs are collapsed. The loop ranges assume pp2 comes before pp3 on the source
        /// side, while their target spans may be in either order. le4 and le5 are pp3's source and
        /// target lengths.
        /// </summary>
        public string GetAlignStr_Src(PhrasePair pp1, PhrasePair pp2, PhrasePair pp3)
        {
            StringBuilder res = new StringBuilder();
            int si, sj; si = sj = 0;
            int le2 = pp2.sei - pp2.ssi + 1;
            int le3 = pp2.tei - pp2.tsi + 1;
            int le4 = pp3.sei - pp3.ssi + 1;
            int le5 = pp3.tei - pp3.tsi + 1;
            for (int i = pp1.ssi; i < pp2.ssi; ++i)
            {
                for (int j = 0; j < colNum; ++j)
                {
                    if (matrix[i, j])
                    {
                        sj = j - pp1.tsi;
                        si = i - pp1.ssi;
                        // A column past either inner target span loses that span's length minus
                        // one. A column past both loses both amounts.
                        if (j > pp2.tei)
                        {
                            sj -= le3 - 1;
                        }
                        if (j > pp3.tei)
                        {
                            sj -= le5 - 1;
                        }

                        res.Append(" ");
                        res.Append(si.ToString());
                        res.Append("-");
                        res.Append(sj.ToString());
                    }
                }
            }
            // pp2's collapsed target moves left by le5-1 only when pp3's target span lies before
            // it.
            sj = pp2.tsi - pp1.tsi;
            si = pp2.ssi - pp1.ssi;
            if (pp2.tsi > pp3.tei)
            {
                sj -= le5 - 1;
            }
            res.Append(" ");
            res.Append(si.ToString());
            res.Append("-");
            res.Append(sj.ToString());
            // Rows between the two inner pairs follow pp2 on the source side, so they shift by
            // le2-1 only.
            for (int i = pp2.sei + 1; i < pp3.ssi; ++i)
            {
                for (int j = 0; j < colNum; ++j)
                {
                    if (matrix[i, j])
                    {
                        sj = j - pp1.tsi;
                        si = i - pp1.ssi - le2 + 1;
                        if (j > pp2.tei)
                        {
                            sj -= le3 - 1;
                        }
                        if (j > pp3.tei)
                        {
                            sj -= le5 - 1;
                        }
                        res.Append(" ");
                        res.Append(si.ToString());
                        res.Append("-");
                        res.Append(sj.ToString());
                    }
                }
            }
            // pp3 follows pp2 on the source side, so its source position always drops le2-1. Its
            // target drops le3-1 only when pp2's target span lies before it.
            sj = pp3.tsi-pp1.tsi;
            si = pp3.ssi - pp1.ssi-le2+1;
            if (pp3.tsi > pp2.tei)
            {
                sj -= le3 - 1;
            }
            res.Append(" ");
            res.Append(si.ToString());
            res.Append("-");
            res.Append(sj.ToString());
            for (int i = pp3.sei + 1; i <= pp1.sei; ++i)
            {
                for (int j = 0; j < colNum; ++j)
                {
                    if (matrix[i, j])
                    {
                        sj = j - pp1.tsi;
                        // Rows after pp3 shift past both collapsed spans: (le2-1)+(le4-1), which
                        // equals le2+le4-2.
                        si = i - pp1.ssi - le2 - le4 + 2;
                        if (j > pp2.tei)
                        {
                            sj -= le3 - 1;
                        }
                        if (j > pp3.tei)
                        {
                            sj -= le5 - 1;
                        }

                        res.Append(" ");
                        res.Append(si.ToString());
                        res.Append("-");
                        res.Append(sj.ToString());
                    }
                }
            }
            if (res.Length > 0)
                res.Remove(0, 1);
            return res.ToString();
        }
    }
}
