using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using Common.IO;
using Common.Text;
using Common.Utils;
using Common.Collections;

namespace Common.MT.WordAlignment
{
    /// <summary>
    /// I suppose later this can help create a corpus object...
    /// </summary>
    public class ModelOneCorpus
    {
        string m_strFile; // store this for file deletion
        public Vocab SourceVocab = new Vocab(); // the source vocab...
        public Vocab TargetVocab = new Vocab(); // the target vocab...
        #region Constructors
        /// <summary>
        /// The cache is used whenever all three files exist, without checking them against sSrc or
        /// sTgt. If any one is missing, all three are rebuilt.
        /// </summary>
        public ModelOneCorpus(string sSrc, string sTgt, string sFile)
        {
            m_strFile = sFile;
            // This stays 0 when the cache is used, so the final log then reports 0 lines.
            int iLines = 0;
            if (File.Exists(m_strFile) && File.Exists(m_strFile + ".srcvocab") && File.Exists(m_strFile + ".tgtvocab"))
            {
                Logger.WriteLine("Using stored vocab / corpus file.");
                SourceVocab.Read(m_strFile + ".srcvocab");
                TargetVocab.Read(m_strFile + ".tgtvocab");
            }
            else
            {
                // time the corpus creation
                using (new Timer("creating corpus"))
                {

                    using (StreamWriter sw = new StreamWriter(sFile))
                    {
                        foreach (Pair<string, string> p in PairEnum<string, string>.E(FileEnum.GetLines(sSrc), FileEnum.GetLines(sTgt)))
                        {
                            iLines++;
                            if (iLines % 10000 == 0)
                            {
                                Logger.WriteLine("{0} lines read / {1} src vocab items / {2} tgt vocab items", iLines, SourceVocab.Count,
                                    TargetVocab.Count);
                                Logger.Flush();
                            }

                            // Whitespace is collapsed first because splitting on every whitespace
                            // character would turn runs into empty tokens. An empty line still
                            // yields one empty-string token.
                            List<int> lSrc = GetToks(NormalizeWhitespace(p.First), SourceVocab);
                            List<int> lTgt = GetToks(NormalizeWhitespace(p.Second), TargetVocab);

                            // write out the source and target as lines of ints
                            WriteCountLine(sw, lSrc);
                            WriteCountLine(sw, lTgt);
                        }
                    }

                }
                // The vocab files are written only after the corpus is complete, so an interrupted
                // build leaves no cache that would be reused.
                SourceVocab.Write(m_strFile + ".srcvocab");
                TargetVocab.Write(m_strFile + ".tgtvocab");
            }
            Logger.WriteLine("{0} lines read / {1} src vocab items / {2} tgt vocab items", iLines, SourceVocab.Count,
                TargetVocab.Count);

        }
        #endregion
        public void Delete()
        {
            Action<string> DeleteFile = delegate(string str)
            {
                if (File.Exists(str))
                    File.Delete(str);
            };
            DeleteFile(m_strFile);
            DeleteFile(m_strFile + ".srcvocab");
            DeleteFile(m_strFile + ".tgtvocab");
        }

        public int NullToken
        {
            get
            {
                return TargetVocab["[NULL]"];
            }
        }
        enum NormState
        {
            INIT,
            PREVSPACE,
            PREVCHAR
        }
        /// <summary>
        /// Drops leading and trailing whitespace and turns inner runs into a single space. For
        /// example, "  a \t b " becomes "a b".
        /// </summary>
        private static string NormalizeWhitespace(string p)
        {
            StringBuilder sb = new StringBuilder();
            NormState state = NormState.INIT;
            foreach (char ch in p)
            {
                if (Char.IsWhiteSpace(ch))
                {
                    // replace with single occurance of ' '.
                    if (state == NormState.PREVCHAR)
                        state = NormState.PREVSPACE;
                }
                else // not a whitespace...
                {
                    if (state == NormState.PREVSPACE) // count tokens... only one token per previous stretch of whitespace please
                        sb.Append(' ');
                    state = NormState.PREVCHAR;
                    sb.Append(ch);
                }
            }

            return sb.ToString();
        }

        private List<int> GetToks(string s, Vocab v)
        {
            List<int> result = new List<int>();
            foreach (string tok in s.Split(new char[0]))
            {
                result.Add(v[tok]);
            }
            return result;
        }

        /// <summary>
        /// Line format is the number of distinct ids, then "id count" pairs in ascending id order.
        /// For example, ids [5,3,5] give "2 3 1 5 2". The list is sorted in place.
        /// </summary>
        private void WriteCountLine(TextWriter tw, List<int> l)
        {
            // counts up the tokens and writes them out as a line in the source...
            l.Sort();
            List<Pair<int, int>> lp = new List<Pair<int, int>>(CountEnum<int>.E(l));
            tw.Write(lp.Count);
            foreach (Pair<int, int> p in lp)
            {
                tw.Write(" {0} {1}", p.First, p.Second);
            }
            tw.WriteLine();
        }

        /// <summary>
        /// Resizes lp to the stored count and fills every slot from the line.
        /// </summary>
        private void ReadCountLine(string s, XList<Pair<int, int>> lp)
        {
            string[] rgs = s.Split(new char[0]);
            int iCnt = int.Parse(rgs[0]);
            Pair<int, int> p = new Pair<int, int>();
            lp.Resize(iCnt);
            for (int i = 0; i < iCnt; i++)
            {
                p.First = int.Parse(rgs[i * 2 + 1]);
                p.Second = int.Parse(rgs[i * 2 + 2]);
                lp[i] = p;
            }
        }

        // what I am hoping to gain by this: allows all the sentences to be collected into memory at once...
        // making all sentences one big line the way that I do it saves memory overhead much better than by having each sentence as its own seaparte object.
        private class SentencePair : IModelOneSentencePair
        {
            public XList<Pair<int, int>> lpSource = new XList<Pair<int, int>>();
            public XList<Pair<int, int>> lpTarget = new XList<Pair<int, int>>();
            public IEnumerable<Pair<int, int>> Source()
            {
                return lpSource.Items();
            }
            public IEnumerable<Pair<int, int>> Target()
            {
                return lpTarget.Items();
            }
        }

        /// <summary>
        /// Every item yielded is the same SentencePair, overwritten on the next step, so callers
        /// must finish with it before advancing. Each enumeration opens its own reader, and
        /// FileShare.Read lets several run at once.
        /// </summary>
        public IEnumerable<IModelOneSentencePair> Pairs()
        {
            using (StreamReader sr = new StreamReader(
                    new FileStream(m_strFile, FileMode.Open, FileAccess.Read, FileShare.Read, 8192 * 32, FileOptions.SequentialScan)))
            { 
            SentencePair sp = new SentencePair();
            string sLine;
            while ((sLine = sr.ReadLine()) != null)
            {
                ReadCountLine(sLine, sp.lpSource); // fill it and repeat...
                // The file must hold an even number of lines.
                ReadCountLine(sr.ReadLine(), sp.lpTarget); // this one should never be null, I hope...

                // return a pair of the foreign and english...
                yield return sp;
            }
            }
        }

        public Vocab ObsrvVocab
        { get { return SourceVocab; } }
        public Vocab StateVocab
        { get { return TargetVocab; } }
    }
}
