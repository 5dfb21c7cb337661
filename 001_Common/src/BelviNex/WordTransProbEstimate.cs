/*
 * Counts the aligned word pairs over the source, target and alignment files, read in step, and
 * turns the counts into two relative-frequency tables, one for each direction. ComputeWordProb
 * fills two nested count dictionaries sentence by sentence and adds NULL pairs for unaligned
 * words. Write then normalizes each row and writes it out, sorted by both words in ordinal order.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BelviNex
{
    /// <summary>
    /// Word translation tables from the word-aligned corpus, for the lexical weights of phrases and rules.
    /// </summary>
    class WordTransProbEstimate
    {
        private GV gv;

        public WordTransProbEstimate(GV _gv)
        {
            gv = _gv;
        }

        /// <summary>
        /// Writes SysPath + wordTransTableC2E as "c e p(e|c)" lines and SysPath + wordTransTableE2C as "e c p(c|e)"
        /// lines, relative frequencies of the aligned word pairs; an unaligned word counts as aligned to SYMBOL_NULL,
        /// and "SYMBOL_SRCTOKEN NULL p" ("SYMBOL_TARTOKEN NULL p") gives the share of unaligned source (target) words.
        /// </summary>
        public void ComputeWordProb()
        {
            Console.Error.WriteLine("Word translation probability estimating ...");
            Dictionary<string, Dictionary<string, int>> c2e = new Dictionary<string, Dictionary<string, int>>();
            Dictionary<string, Dictionary<string, int>> e2c = new Dictionary<string, Dictionary<string, int>>();
            // Totals over all kept pairs, used for the share of unaligned words written as the
            // last line of each table.
            int srcWords = 0, srcNull = 0, tarWords = 0, tarNull = 0;

            StreamReader srcR = new StreamReader(gv.SrcText, FileEncoding.GetFileEncoding(gv.SrcText, gv.defaultEncoding));
            StreamReader tarR = new StreamReader(gv.TarText, FileEncoding.GetFileEncoding(gv.TarText, gv.defaultEncoding));
            StreamReader aliR = new StreamReader(gv.AlignTableFile, FileEncoding.GetFileEncoding(gv.AlignTableFile, gv.defaultEncoding));
            string src, tar, ali;
            // Reading stops at the end of the shortest of the three files, so extra lines in a
            // longer file are ignored.
            while ((src = srcR.ReadLine()) != null && (tar = tarR.ReadLine()) != null && (ali = aliR.ReadLine()) != null)
            {
                string[] sw = src.Split(gv.spaceSeparator, StringSplitOptions.RemoveEmptyEntries);
                string[] tw = tar.Split(gv.spaceSeparator, StringSplitOptions.RemoveEmptyEntries);
                List<int[]> links = new List<int[]>();
                try
                {
                    // "word/POS" target words, as ExtractingPhrase reads them
                    for (int t = 0; gv.WithPOS && t < tw.Length; t++)
                        tw[t] = tw[t].Substring(0, tw[t].LastIndexOf(gv.POSSep));
                    foreach (string pos in ali.Split(gv.spaceSeparator, StringSplitOptions.RemoveEmptyEntries))
                    {
                        // Each link is "s-t", source index first. A link without a dash or with a
                        // non-number throws, and the whole pair is skipped; with WithPOS, a target
                        // word lacking POSSep is skipped the same way.
                        string[] x = pos.Split('-');
                        int[] link = new int[] { int.Parse(x[0]), int.Parse(x[1]) };
                        // An index past the end of its sentence is turned into the same skip.
                        if (link[0] >= sw.Length || link[1] >= tw.Length)
                            throw new FormatException(pos);
                        links.Add(link);
                    }
                }
                catch (Exception)
                {
                    Console.Error.WriteLine("Note: a sentence pair with a bad word or link is skipped: {0}", ali);
                    continue;
                }
                bool[] sAligned = new bool[sw.Length];
                bool[] tAligned = new bool[tw.Length];
                foreach (int[] link in links)
                {
                    Add(c2e, sw[link[0]], tw[link[1]]);
                    Add(e2c, tw[link[1]], sw[link[0]]);
                    sAligned[link[0]] = tAligned[link[1]] = true;
                }
                // An unaligned source word is counted as translating to NULL in c2e and as NULL's
                // translation in e2c; unaligned target words mirror this below.
                for (int s = 0; s < sw.Length; s++)
                {
                    if (!sAligned[s])
                    {
                        Add(c2e, sw[s], gv.SYMBOL_NULL);
                        Add(e2c, gv.SYMBOL_NULL, sw[s]);
                        srcNull++;
                    }
                }
                for (int t = 0; t < tw.Length; t++)
                {
                    if (!tAligned[t])
                    {
                        Add(c2e, gv.SYMBOL_NULL, tw[t]);
                        Add(e2c, tw[t], gv.SYMBOL_NULL);
                        tarNull++;
                    }
                }
                srcWords += sw.Length;
                tarWords += tw.Length;
            }
            srcR.Close();
            tarR.Close();
            aliR.Close();

            // Example: source "a b", target "x", alignment "0-0" gives c2e rows a: {x:1} and b:
            // {NULL:1}, so the lines "a x 1" and "b NULL 1". With 1 of 2 source words unaligned,
            // the last line is SYMBOL_SRCTOKEN, NULL, 0.5. An empty corpus writes a share of 0
            // instead of dividing by zero.
            Write(c2e, gv.SysPath + gv.wordTransTableC2E, gv.SYMBOL_SRCTOKEN, srcWords == 0 ? 0 : (float)srcNull / srcWords);
            Write(e2c, gv.SysPath + gv.wordTransTableE2C, gv.SYMBOL_TARTOKEN, tarWords == 0 ? 0 : (float)tarNull / tarWords);
        }

        /// <summary>
        /// Increments the count of the pair (w1, w2) and creates the row when w1 is first seen;
        /// TryGetValue leaves n at 0 for a new w2.
        /// </summary>
        private static void Add(Dictionary<string, Dictionary<string, int>> table, string w1, string w2)
        {
            Dictionary<string, int> row;
            if (!table.TryGetValue(w1, out row))
                table[w1] = row = new Dictionary<string, int>();
            int n;
            row.TryGetValue(w2, out n);
            row[w2] = n + 1;
        }

        private void Write(Dictionary<string, Dictionary<string, int>> table, string file, string anyToken, float nullShare)
        {
            FileWriter w = new FileWriter(file, false, gv.defaultEncoding);
            List<string> w1s = new List<string>(table.Keys);
            // Ordinal sorting makes the output order independent of culture and of dictionary
            // order.
            w1s.Sort(StringComparer.Ordinal);
            foreach (string w1 in w1s)
            {
                Dictionary<string, int> row = table[w1];
                // The row total is a float so that each count divided by it gives a fraction, and
                // each row's probabilities sum to about 1.
                float total = 0;
                foreach (int n in row.Values)
                    total += n;
                List<string> w2s = new List<string>(row.Keys);
                w2s.Sort(StringComparer.Ordinal);
                foreach (string w2 in w2s)
                    w.WriteLine("{0} {1} {2}", w1, w2, row[w2] / total);
            }
            w.WriteLine("{0} {1} {2}", anyToken, gv.SYMBOL_NULL, nullShare);
            w.Close();
        }
    }
}
