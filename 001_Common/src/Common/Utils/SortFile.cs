using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Common.IO;

namespace Common.Utils
{
    /// <summary>
    /// Sorts the lines of a text file (UTF-8, gzipped when asked) in memory, in ordinal order unless asked for a
    /// numeric one, and merges files that are already sorted.
    /// </summary>
    public static class SortFile
    {
        static readonly Encoding s_encoding = new UTF8Encoding(false);

        /// <summary>Compares strings by their UTF-16 code units (sign 1: ascending, -1: descending).</summary>
        public class OrdinalComparer : IComparer<string>
        {
            int m_sign;

            public OrdinalComparer(int sign)
            {
                m_sign = sign;
            }

            public int Compare(string x, string y)
            {
                return m_sign * string.CompareOrdinal(x, y);
            }
        }

        /// <summary>Compares lines by the number that starts them, then ordinally.</summary>
        class NumericComparer : IComparer<string>
        {
            static readonly char[] s_blanks = { ' ', '\t' };
            int m_sign;

            public NumericComparer(int sign)
            {
                m_sign = sign;
            }

            public int Compare(string x, string y)
            {
                int c = LeadingNumber(x).CompareTo(LeadingNumber(y));
                return m_sign * (c != 0 ? c : string.CompareOrdinal(x, y));
            }

            static long LeadingNumber(string s)
            {
                int end = s.IndexOfAny(s_blanks);
                return long.Parse(end < 0 ? s : s.Substring(0, end), CultureInfo.InvariantCulture);
            }
        }

        public static void InternalSort(string sIn, string sOut, bool fCompressed = false)
        {
            Sort(sIn, sOut, fCompressed, false, false);
        }

        /// <summary>
        /// Sorts the lines of sIn into sOut. fNumeric sorts by the integer that starts each line (lines with the same
        /// number in ordinal order); fReverse sorts descending.
        /// </summary>
        public static void Sort(string sIn, string sOut, bool fCompressed, bool fNumeric, bool fReverse)
        {
            List<string> lines = FileEnum.GetLines(sIn, s_encoding, fCompressed).ToList();
            int sign = fReverse ? -1 : 1;
            lines.Sort(fNumeric ? (IComparer<string>)new NumericComparer(sign) : new OrdinalComparer(sign));
            using (StreamWriter sw = GZHelper.OpenWriter(sOut, s_encoding, fCompressed))
                FileEnum.WriteLines(lines, sw);
        }

        /// <summary>Merges the files matching sPattern (a folder and a file-name wildcard), each sorted ordinally, into sOut.</summary>
        public static void MergeFiles(string sPattern, string sOut, bool fCompressed)
        {
            var readers = new List<TextReader>();
            try
            {
                foreach (string file in FileEnum.GetFilesMatchingPattern(sPattern))
                    readers.Add(GZHelper.OpenReader(file, s_encoding, fCompressed));
                using (StreamWriter sw = GZHelper.OpenWriter(sOut, s_encoding, fCompressed))
                    FileEnum.WriteLines(FileEnum.GetLinesMerge(readers), sw);
            }
            finally
            {
                foreach (TextReader r in readers)
                    r.Dispose();
            }
        }
    }
}
