/*
 * Filters a phrase table group by group: consecutive lines sharing the same first field form a
 * group. Each group is optionally cut to its top NumKeepTop entries, then passed through the
 * merger and filters chosen for gv.TaskType. Its lines are written with PhraseSeperator replaced
 * by outputFormatSeparater. ToProcessTable calls Init itself. SeparateSrcWordsByUnderline is an
 * independent pass over a finished table.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace BelviNex
{
    class FilterController
    {
        private CutoffTransTable cutTab;
        private MophoMerger mpm;
        private FilterC2EStopwordsTrans filterTab;
        private FilterNoiseE2C filterEC;
        private FilterNoiseJ2E filterJE;
        private GV gv;

        public FilterController(GV _gv)
        {
            gv = _gv;
        }

        /// <summary>
        /// Helpers are created under exactly the conditions under which ToProcessTable uses them,
        /// so the two must be kept in step; the others stay null.
        /// </summary>
        private void Init()
        {
            cutTab = new CutoffTransTable(gv);
            if (gv.MophoMerge > 0 && gv.TaskType == TaskID.C2E)
                mpm = new MophoMerger(gv);
            if (gv.FilterByStopwords && gv.TaskType == TaskID.C2E)
                filterTab = new FilterC2EStopwordsTrans(gv);

            if (gv.FilterByStopwords && gv.TaskType == TaskID.E2C)
                filterEC = new FilterNoiseE2C(gv);
            if (gv.TaskType == TaskID.J2E)
                filterJE = new FilterNoiseJ2E(gv);
        }

        public void ToProcessTable(string inFile, string outFile)
        {
            Init();
            DateTime t = DateTime.Now;
            Console.Error.WriteLine("Filtering translation table ...");
            StreamReader reader = new StreamReader(inFile, FileEncoding.GetFileEncoding(inFile, gv.defaultEncoding));
            FileWriter writer = new FileWriter(outFile, false, Encoding.GetEncoding(gv.outputEncoding));
            // Grouping compares each line only with the previous one, so lines with the same
            // source side must be adjacent, as in a sorted table. A repeat after a different
            // source side forms a separate group.
            string preSourceSide = null;
            string curSourceSide = "";
            ulong Number = 0;
            List<string> smallGroup = new List<string>();
            Console.Error.WriteLine(" ");
            while (!reader.EndOfStream)
            {
                // Trailing whitespace is removed and blank lines are skipped.
                string entry = reader.ReadLine().TrimEnd();
                if (entry.Length == 0)
                    continue;
                string[] elements = entry.TrimEnd().Split(new string[] { gv.PhraseSeperator }, StringSplitOptions.None);
                if (elements.Length == 0)
                    continue;
                curSourceSide = elements[0];
                if (preSourceSide == null)
                    preSourceSide = curSourceSide;
                // On a change of source side, the finished group is processed and written, and a
                // new group starts with the current line.
                if (preSourceSide != null && !preSourceSide.Equals(curSourceSide))
                {
                    // cut-off the table
                    if (gv.NumKeepTop > 0)
                        smallGroup = cutTab.ToCutoff(smallGroup);

                    if (gv.TaskType == TaskID.C2E)
                    {
                        if (gv.MophoMerge > 0)
                            smallGroup = mpm.mergeEntries(smallGroup);

                        if (gv.FilterByStopwords)
                            smallGroup = filterTab.ToProcessBasedOnStopwords(smallGroup);
                    }
                    else if (gv.TaskType == TaskID.E2C)
                    {
                        if (gv.FilterByStopwords)
                            smallGroup = filterEC.PerformFilter(smallGroup);
                    }
                    else if (gv.TaskType == TaskID.J2E)
                    {
                        smallGroup = filterJE.PerformFilter(smallGroup);
                    }
                    for (int i = 0; i < smallGroup.Count; i++)
                    {
                        // Only the separator changes; each line is otherwise written as stored.
                        writer.WriteLine(smallGroup[i].Replace(gv.PhraseSeperator, gv.outputFormatSeparater));
                    }
                    smallGroup.Clear();
                    preSourceSide = curSourceSide;
                    smallGroup.Add(entry);
                    Number++;
                }
                else
                {
                    smallGroup.Add(entry);
                }
            }
            // The last group gets the same pipeline as the loop body; a change to one must be
            // repeated in the other.
            if (smallGroup.Count > 0)
            {
                if (gv.NumKeepTop > 0)
                    smallGroup = cutTab.ToCutoff(smallGroup);

                if (gv.TaskType == TaskID.C2E)
                {
                    if (gv.MophoMerge > 0)
                        smallGroup = mpm.mergeEntries(smallGroup);

                    if (gv.FilterByStopwords)
                        smallGroup = filterTab.ToProcessBasedOnStopwords(smallGroup);
                }
                else if (gv.TaskType == TaskID.E2C)
                {
                    if (gv.FilterByStopwords)
                        smallGroup = filterEC.PerformFilter(smallGroup);
                }
                else if (gv.TaskType == TaskID.J2E)
                {
                    smallGroup = filterJE.PerformFilter(smallGroup);
                }
                for (int i = 0; i < smallGroup.Count; i++)
                {
                    writer.WriteLine(smallGroup[i].Replace(gv.PhraseSeperator, gv.outputFormatSeparater));
                }
            }
            reader.Close(); writer.Close();
            DateTime t2 = DateTime.Now;
            Console.Error.WriteLine("\tFiltering time cost is {0}", (t2 - t).ToString());
        }

        /// <summary>
        /// Rewrites each non-empty line with the spaces in its first field turned into underscores,
        /// so a first field "new york" becomes "new_york". Output uses the encoding detected for
        /// the input.
        /// </summary>
        public void SeparateSrcWordsByUnderline(string inputFile, string outFile)
        {
            Console.Error.WriteLine("\tReplace the separators in source rules with underlines ...");
            Encoding encoding = FileEncoding.GetFileEncoding(inputFile, gv.defaultEncoding);

            StreamReader SR = new StreamReader(inputFile, encoding);
            FileWriter writer = new FileWriter(outFile, false, encoding);

            while (!SR.EndOfStream)
            {
                var str = SR.ReadLine();
                if (string.IsNullOrEmpty(str))
                {
                    continue;
                }
                // RemoveEmptyEntries drops empty fields, so a line with an empty field is written
                // back with fewer fields.
                string[] tl = str.Split(new string[] { gv.outputFormatSeparater }, StringSplitOptions.RemoveEmptyEntries);
                var s_src_new = tl[0].Replace(" ", "_");
                for (int i = 1; i < tl.Length; i++)
                {
                    s_src_new = s_src_new + gv.outputFormatSeparater + tl[i];
                }
                writer.WriteLine(s_src_new);
            }
            SR.Close();
            writer.Close();
        }
    }
}
