/*
 * Keeps the lines of a phrase or rule table whose source side can be found in a dev set.
 * SelectCoreItemSet first gathers every word n-gram of every dev sentence into a set. It then
 * reads the table once, tests each line's source side against that set, and copies matching lines
 * unchanged to the output in the table's own encoding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BelviNex
{
    /// <summary>
    /// Screens a phrase table or a hierarchical rule table against the sentences it is to translate (a dev set).
    /// </summary>
    class ScreenCoreEntries
    {
        private GV gv;

        public ScreenCoreEntries(GV _gv)
        {
            gv = _gv;
        }

        /// <summary>
        /// Writes to outFile the entries of tableFile whose source side occurs in a sentence of devFile; for a rule
        /// (isHiero) each run of terminals between its "#" place holders must occur.
        /// </summary>
        public void SelectCoreItemSet(string tableFile, string devFile, bool isHiero, string outFile)
        {
            Console.Error.WriteLine("Screening {0} by {1} ...", tableFile, devFile);
            // N-grams are collected up to the larger of the two length limits; a source chunk
            // longer than that is never in the set, so its entry is dropped.
            int maxLen = Math.Max(gv.MaxLenSrcPhr, gv.MaximumPhraseLen);
            HashSet<string> devPhrases = new HashSet<string>();
            StreamReader dev = new StreamReader(devFile, FileEncoding.GetFileEncoding(devFile, gv.defaultEncoding));
            string line;
            while ((line = dev.ReadLine()) != null)
            {
                string[] words = line.Split(gv.spaceSeparator, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < words.Length; i++)
                    for (int len = 1; len <= maxLen && i + len <= words.Length; len++)
                        devPhrases.Add(string.Join(" ", words, i, len));
            }
            dev.Close();

            Encoding enc = FileEncoding.GetFileEncoding(tableFile, gv.defaultEncoding);
            StreamReader table = new StreamReader(tableFile, enc);
            FileWriter writer = new FileWriter(outFile, false, enc);
            int kept = 0, all = 0;
            string[] separators = new string[] { gv.PhraseSeperator, gv.outputFormatSeparater };
            while ((line = table.ReadLine()) != null)
            {
                all++;
                // The source side is the text before the first phrase or output separator, split
                // on spaces.
                string[] words = line.Split(separators, StringSplitOptions.None)[0].Split(gv.spaceSeparator, StringSplitOptions.RemoveEmptyEntries);
                bool occurs = words.Length > 0;
                List<string> chunk = new List<string>();
                // The loop runs one step past the last word so that the final chunk is tested too,
                // and it stops at the first chunk not found. For a rule "a # b c", both "a" and "b
                // c" must be dev n-grams. A line with no source words is never kept.
                for (int i = 0; i <= words.Length && occurs; i++)
                {
                    if (i < words.Length && !(isHiero && words[i] == "#"))
                        chunk.Add(words[i]);
                    else if (chunk.Count > 0)
                    {
                        occurs = devPhrases.Contains(string.Join(" ", chunk));
                        chunk.Clear();
                    }
                }
                if (occurs)
                {
                    writer.WriteLine(line);
                    kept++;
                }
            }
            table.Close();
            writer.Close();
            Console.Error.WriteLine("\t{0} of {1} entries kept", kept, all);
        }
    }
}
