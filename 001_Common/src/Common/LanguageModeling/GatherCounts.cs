/*
 * Counts every distinct n-gram of a fixed order in a whitespace-tokenized text file and writes the
 * counts in a compact binary format. The constructor does all the work in two passes over the
 * input. The first pass picks a vocabulary of <s>, </s> and up to the 100000 most frequent tokens.
 * The second turns each line into ids padded with boundary markers, all kept in m_liToks. Start
 * offsets are sorted by the n-gram beginning there so equal n-grams become adjacent. One scan then
 * counts each run and writes it prefix-compressed against the previous record.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.IO;
using Common.Utils;
using Common.Text;
using Common.Collections;

namespace Common.LanguageModeling
{
    public class GatherCounts
    {
        protected Common.Text.IVocab m_vocab;

        protected int m_iStartBoundary;
        protected int m_iEndBoundary;

        protected int m_iN;
        /// <summary>
        /// Every line's ids in one sequence. After loading, N extra &lt;s&gt; ids are appended so
        /// that an n-gram read from any real offset stays in range.
        /// </summary>
        protected List<int> m_liToks;
        /// <summary>
        /// One entry per real position in m_liToks, later sorted by the n-gram that starts there;
        /// its Count marks where the padding begins.
        /// </summary>
        protected List<int> m_liOffsets;

        public GatherCounts(string sInfile, string sOutfile, int iN)
        {
            using (Timer timerPick = new Timer("picking vocabulary"))
            {
                Counter<string> cntVoc = new Counter<string>();
                using (Timer timer1 = new Timer("gathering token counts"))
                {
                    XList<string> xlTokBuf = new XList<string>();
                    foreach (string sLine in Common.IO.FileEnum.GetLines(sInfile))
                    {
                        Common.Text.WhitespaceTokenize.Tokenize(sLine, xlTokBuf);
                        for (int i = 0; i < xlTokBuf.Count; i++)
                            cntVoc.Increment(xlTokBuf[i]);
                    }
                }
                List<Pair<string, int>> liStrCount;
                using (Timer timer1 = new Timer("building list"))
                {
                    liStrCount = new List<Pair<string, int>>(cntVoc.Count);
                    foreach (KeyValuePair<string, int> kv in cntVoc)
                    {
                        // Counts are stored negated so that an ascending sort on the second
                        // element puts the most frequent tokens first.
                        liStrCount.Add(new Pair<string, int>(kv.Key, -kv.Value));
                    }
                    cntVoc = null;
                }   
                using (Timer timer1 = new Timer("sorting list"))
                {
                    liStrCount.Sort(new SecondPairComparer<string, int>());
                }
                using (Timer timer1 = new Timer("building vocab"))
                {
                    m_vocab = new Common.Text.Vocab();
                    // The boundary markers get ids before any text token.
                    m_iStartBoundary = m_vocab["<s>"];
                    m_iEndBoundary = m_vocab["</s>"];

                    Logger.WriteLine("Total tokens: {0}", liStrCount.Count);
                    int iMax = Math.Min(100000, liStrCount.Count);
                    for (int i = 0; i < iMax; i++)
                    {
                        int iVocId = m_vocab[liStrCount[i].First];
                        if (i < 10)
                            Logger.WriteLine("tokid {0,10}: string {1,20}, freq {2}",
                                             iVocId,
                                             liStrCount[i].First,
                                             -liStrCount[i].Second);
                    }
                    m_vocab.Lock();
                }
            }
            using (Timer overall = new Timer("gathering counts"))
            {
                m_iN = iN;

                m_liToks = new List<int>();
                int iTokensRead = 0;
                using (Timer timer = new Timer("loading tokens"))
                {
                    XList<string> xlTokBuf = new XList<string>();
                    foreach (string sLine in Common.IO.FileEnum.GetLines(sInfile))
                    {
                        // Each line gets iN - 1 <s> ids before it and one </s> after it, so its
                        // first words have full contexts. Example with iN = 3 and the line a b:
                        // <s> <s> a b </s>.
                        for (int i = 1; i < iN; i++)
                            m_liToks.Add(m_iStartBoundary);
                        Common.Text.WhitespaceTokenize.Tokenize(sLine, xlTokBuf);
                        for (int i = 0; i < xlTokBuf.Count; i++)
                        {
                            m_liToks.Add(m_vocab[xlTokBuf[i]]);
                            iTokensRead++;
                        }
                        m_liToks.Add(m_iEndBoundary);
                    }
                }
                Logger.WriteLine("Read {0} tokens.", iTokensRead);

                m_liOffsets = new List<int>(m_liToks.Count);
                using (Timer timer = new Timer("build offset array"))
                {
                    for (int i = 0; i < m_liToks.Count; i++)
                    {
                        m_liOffsets.Add(i);
                    }
                    // The padding is added after the offsets are built, so no offset starts inside
                    // it.
                    for (int i = 0; i < m_iN; i++)
                        m_liToks.Add(m_iStartBoundary);
                }

                using (Timer timer = new Timer("sorting offsets"))
                {
                    m_liOffsets.Sort(new X(m_liToks, m_iN));
                }
                // Empty input returns before the output file is created.
                if (m_liOffsets.Count == 0)
                    return;
                int iNGrams = 0;
                using (Timer timer = new Timer("writing results"))
                using (Stream s = new FileStream(sOutfile, FileMode.Create, FileAccess.Write, FileShare.None, 1048576, FileOptions.SequentialScan))
                {
                    int iCount = 0;
                    int iNextLastOffset = -1;
                    int iLastOffset = -1;

                    // Equal n-grams are now adjacent. Each run is counted, and when a new n-gram
                    // starts, the finished run is written, compressed against the record written
                    // before it. iNextLastOffset trails iLastOffset by one record.
                    for (int i = 0; i < m_liOffsets.Count; i++)
                    {
                        int iOffset = m_liOffsets[i];
                        if (!ValidNGram(iOffset))
                            continue;
                        if (SameAsLastNGram(iLastOffset, iOffset))
                        {
                            iCount++;
                        }
                        else
                        {
                            if (iCount > 0)
                            {
                                AddNGram(s, iNextLastOffset, iLastOffset, iCount);
                                iNGrams++;
                            }
                            iNextLastOffset = iLastOffset;
                            iLastOffset = iOffset;
                            iCount = 1;
                        }
                    }

                    // Writes the final run.
                    if (iCount > 0)
                    {
                        AddNGram(s, iNextLastOffset, iLastOffset, iCount);
                        iNGrams++;
                    }
                }
                Logger.WriteLine("Found {0} distinct n-grams.", iNGrams);
            }
        }

        /// <summary>
        /// Writes one record. The first record is 0 followed by all iN ids. Later records give the
        /// length of the prefix shared with the previous record, the difference at the first
        /// differing position, the remaining ids, and then the count. Example: previous 5 7 9,
        /// current 5 8 2 and count 4 write 1, 1, 2, 4. Records are distinct, so a differing
        /// position always exists, and sorting makes the difference positive.
        /// </summary>
        protected void AddNGram(Stream fs, int iNextLastOffset, int iOffset, int iCount)
        {
            if (iNextLastOffset == -1)
            {
                WriteVarInt(fs, 0);
                for (int i = 0; i < m_iN; i++)
                    WriteVarInt(fs, m_liToks[iOffset + i]);
            }
            else
            {
                int i = 0;
                for (; i < m_iN; i++)
                {
                    if (m_liToks[iOffset + i] != m_liToks[iNextLastOffset + i])
                        break;
                }
                WriteVarInt(fs, i);
                WriteVarInt(fs, m_liToks[iOffset + i] - m_liToks[iNextLastOffset + i]);
                i++;
                for (; i < m_iN; i++)
                    WriteVarInt(fs, m_liToks[iOffset + i]);
            }
            WriteVarInt(fs, iCount);
        }

        /// <summary>
        /// Variable-length encoding whose first byte gives the length. Values 0 to 127 take one
        /// byte. Below 16384 takes two bytes with a first byte of 0x80 to 0xBF. Below 62 &lt;&lt;
        /// 16 takes three bytes with a first byte of 0xC0 to 0xFD. Otherwise it writes 255 and then
        /// BitConverter's four bytes in machine byte order. A negative value writes 254 before its
        /// magnitude. Example: 300 writes 0x81 0x2C.
        /// </summary>
        protected void WriteVarInt(Stream s, int i)
        {
            uint u;
            if (i >= 0)
            {
                u = (uint)i;
            }
            else
            {
                s.WriteByte(254);
                u = (uint)-i;
            }
            if (u < (1 << 7))
            {
                s.WriteByte((byte)u);
            }
            else if (u < (1 << 14))
            {
                s.WriteByte((byte)((1 << 7) | (u >> 8)));
                s.WriteByte((byte)((u) & 0xFF));
            }
            else if (u < (62 << 16))
            {
                s.WriteByte((byte)((1 << 7) | (1 << 6) | (u >> 16)));
                s.WriteByte((byte)((u >> 8) & 0xFF));
                s.WriteByte((byte)((u) & 0xFF));
            }
            else
            {
                s.WriteByte(255);
                s.Write(BitConverter.GetBytes(i), 0, 4);
            }
        }

        /// <summary>
        /// Compares all N ids at the two offsets; -1 means there is no previous n-gram.
        /// </summary>
        protected bool SameAsLastNGram(int iOldOffset, int iNewOffset)
        {
            if (iOldOffset == -1)
                return false;
            for (int i = m_iN - 1; i >= 0; i--)
            {
                if (m_liToks[iOldOffset + i] != m_liToks[iNewOffset + i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Skips n-grams that reach into the trailing padding or whose last id is &lt;s&gt;, since
        /// those exist only as context padding. Example with N = 3 and tokens &lt;s&gt; &lt;s&gt; a
        /// b &lt;/s&gt;: offsets 0, 1 and 2 are kept, and offsets 3 and 4 are dropped. Every offset
        /// is valid for unigrams.
        /// </summary>
        protected bool ValidNGram(int iOffset)
        {
            if (iOffset == -1)
                return false;
            if (m_iN == 1)
                return true;
            if (iOffset + m_iN - 1 >= m_liOffsets.Count)
                return false;
            return m_liToks[iOffset + m_iN - 1] != m_iStartBoundary;
        }

        /// <summary>
        /// Orders offsets by the N ids starting at each one, compared position by position.
        /// </summary>
        private class X : IComparer<int>
        {
            private List<int> m_li;
            private int m_iMax;
            private int m_iN;

            public X(List<int> li, int iN)
            {
                m_li = li;
                m_iMax = li.Count;
                m_iN = iN;
            }

            public int Compare(int x, int y)
            {
                for (int i = 0; i < m_iN; i++)
                {
                    int iCmp = m_li[x] - m_li[y];
                    if (iCmp != 0)
                        return iCmp;
                    x++;
                    y++;
                }
                return 0;
            }
        }
    }
}
