/*
 * Maps each token to the tags it may take, falling back to the list stored under "[UNK]" for
 * tokens not in the map. Train builds it from files of space-separated "token|tag" items: tokens
 * seen at least iOpenClassCutoff times keep exactly the tags seen with them, while rarer tokens
 * only add to per-tag counts that decide which tags enter the [UNK] list. Save and the TextReader
 * constructor write and read the same block layout of a count line followed by tab-separated entry
 * lines.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Common.Text;
using Common.IO;
using Common.Utils;
using Common.Collections;

namespace Common.Tagging
{
    public class TagDictionary
    {
        protected Dictionary<string, List<string>> m_dict;

        public void Save(string sFile)
        {
            // Overwrites the file and writes it as UTF-16 text.
            using (StreamWriter sw = new StreamWriter(sFile, false, Encoding.Unicode))
            {
                Save(sw);
            }
        }
        /// <summary>
        /// Each entry line starts with a tab, then the token, then its tags, all tab-separated; the
        /// reader rejects a line whose first field is not empty.
        /// </summary>
        public void Save(TextWriter tw)
        {
            tw.WriteLine("BEGIN_TAGDICT");
            tw.WriteLine(m_dict.Count);
            foreach (KeyValuePair<string, List<string>> pair in m_dict)
            {
                tw.Write("\t{0}", pair.Key);
                foreach (string s in pair.Value)
                    tw.Write("\t{0}", s);
                tw.WriteLine();
            }
            tw.WriteLine("END_TAGDICT");
        }
        /// <summary>
        /// The count line decides how many entry lines are read, so the END_TAGDICT check fails if
        /// it disagrees with the lines that follow.
        /// </summary>
        public TagDictionary(TextReader tr)
        {
            m_dict = new Dictionary<string, List<string>>();
            if ("BEGIN_TAGDICT" != tr.ReadLine())
                throw new Exception("Expecting line BEGIN_TAGDICT");
            int iLineCount = int.Parse(tr.ReadLine());
            for (int i = 0; i < iLineCount; i++)
            {
                string strLine = tr.ReadLine();
                string[] strParts = strLine.Split('\t');
                if(strParts[0].Length > 0)
                    throw new Exception("malformed line.");
                // Assignment by indexer means a repeated token keeps only its last line's tags.
                List<string> ls = m_dict[strParts[1]] = new List<string>();
                for (int j = 2; j < strParts.Length; j++)
                    ls.Add(strParts[j]);                
            }
            if ("END_TAGDICT" != tr.ReadLine())
                throw new Exception("Expecting line END_TAGDICT");
        }
        public static TagDictionary Train(string sFilespec)
        {
            return Train(sFilespec, 3, 100);
        }
        /// <summary>
        /// Defaults are 3 for iOpenClassCutoff and 100 for iMinTagCountCutoff.
        /// </summary>
        public static TagDictionary Train(string sFilespec, int iOpenClassCutoff, int iMinTagCountCutoff)
        {
            Counter<string> ctrMyVocab = new Counter<string>();
            Dictionary<string, Counter<string>> m_dictMyTags = new Dictionary<string, Counter<string>>();
            Counter<string> ctrMyTags = new Counter<string>();
            int iSentenceCount = 0;
            int iTokenCount = 0;
            foreach (string strFile in FileEnum.GetFilesMatchingPattern(sFilespec))
            {
                foreach (string strLine in FileEnum.GetLines(strFile))
                {
                    iSentenceCount++;
                    foreach (string strWord in strLine.Split(' '))
                    {
                        if (strWord.Length == 0)
                            continue;
                        iTokenCount++;
                        // An item without '|' makes strParts[1] throw.
                        string[] strParts = strWord.Split('|');
                        string sTok = strParts[0], sTag = strParts[1];
                        ctrMyVocab.Increment(sTok);
                        if (!m_dictMyTags.ContainsKey(sTok))
                            m_dictMyTags[sTok] = new Counter<string>();
                        if (1 == m_dictMyTags[sTok].Increment(sTag))
                            ctrMyTags.Increment(sTag);
                    }
                }
            }
            TagDictionary td = new TagDictionary();
            Counter<string> ctrOpenClassTags = new Counter<string>();
            td.m_dict = new Dictionary<string, List<string>>();
            foreach (string sTok in ctrMyVocab.Keys)
            {
                // With a cutoff of 3, a token seen twice is open-class and adds to counts only,
                // while one seen three times keeps its own tag list.
                bool bWordClosed = ctrMyVocab[sTok] < iOpenClassCutoff ? false : true;
                foreach (string sTag in m_dictMyTags[sTok].Keys)
                {
                    if (bWordClosed)
                    {
                        if (!td.m_dict.ContainsKey(sTok))
                            td.m_dict[sTok] = new List<string>();
                        td.m_dict[sTok].Add(sTag);
                    }
                    else
                        ctrOpenClassTags.Increment(sTag);
                }
            }
            List<string> lstmp;
            td.m_dict["[UNK]"] = lstmp = new List<string>();
            foreach (KeyValuePair<string, int> pair in ctrOpenClassTags)
            {
                // Strictly greater: with the default 100, a tag needs at least 101 rare token
                // types to enter [UNK].
                if (pair.Value > iMinTagCountCutoff)
                    lstmp.Add(pair.Key);
            }
            // Set after the training loop, so these replace any entry a training token of the same
            // spelling produced.
            td.m_dict["[PRE]"] = new List<string>(new string[] { "[PRE]" });
            td.m_dict["[POST]"] = new List<string>(new string[] { "[POST]" });
            return td;
        }
        /// <summary>
        /// Returns the stored list itself, so changes a caller makes to it change the dictionary.
        /// </summary>
        public IEnumerable<string> TagPossibilities(string s)
        {
            if (m_dict.ContainsKey(s))
                return m_dict[s];
            else
                return m_dict["[UNK]"];
        }
        /// <summary>
        /// Leaves m_dict null; Train assigns it before returning.
        /// </summary>
        protected TagDictionary()
        {
        }
    }
}
