/*
 * Scores a phrase translation table in both directions and merges the two scores for each phrase
 * pair. ComputePhraseProb drives the run: it loads one word-translation table and streams a sorted
 * phrase-pair file grouped by its first phrase. Each group's counts become a discounted relative
 * frequency plus a lexical weight from the word table; then the table is cleared and the same is
 * done for the opposite direction, whose output is re-sorted into Chinese-first order.
 * Combine_file walks the two sorted files together and writes a line for each pair found in both.
 * The null-translation counters filled by the two passes are read during the merge, so both passes
 * must finish first, and gv.out_format_of_phrasetrans is set just before each pass because the
 * writers read it.
 */
using System;
using System.Text.RegularExpressions;
using System.IO;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using PRILAREL;

namespace BelviNex
{
    /// <summary>
    /// An instance keeps its counters for its whole life; they are zeroed only in the constructor,
    /// so a second ComputePhraseProb call on one instance adds the second run's counts to the
    /// first.
    /// </summary>
    class PhrRuleProbEstimate
    {
        //For word-to-word translation
        DoubleHash<string, string, float> wTHashC2E;
        /// <summary>
        /// Same shape with the keys swapped, [English word, Chinese word], used only by the E2C
        /// pass.
        /// </summary>
        DoubleHash<string, string, float> wTHashE2C;

        //filtering out bad translation
        SortedList puncList;

        //normalize existing probability
        double dbPhraseCountCtoE;
        /// <summary>
        /// Sum of counts of C2E lines whose English side is gv.SYMBOL_NULL, added as each line is
        /// read and before the cutoff prunes anything, while the phrase total above receives only
        /// counts that survive the cutoff. Combine_file divides the two, e.g. 50 over 1000 gives a
        /// null rule probability of 0.05.
        /// </summary>
        double dbToNullCountCtoE;

        //normalize existing probability
        double dbPhraseCountEtoC;
        /// <summary>
        /// E2C counterpart: counts lines whose English phrase, the grouping key in that pass, is
        /// gv.SYMBOL_NULL; its ratio to dbPhraseCountEtoC becomes the E2C null rule probability.
        /// </summary>
        double dbToNullCountEtoC;

        /// <summary>
        /// Settings object read throughout and written by ComputePhraseProb to pick the column
        /// order of each pass's output.
        /// </summary>
        GV gv;

        /// <summary>
        /// Builds empty word tables and the punctuation set used by IsBadTranslation; the tables
        /// stay empty until ComputePhraseProb loads them.
        /// </summary>
        public PhrRuleProbEstimate(GV _gv)
        {
            gv = _gv;
            wTHashC2E = new DoubleHash<string, string, float>();
            wTHashE2C = new DoubleHash<string, string, float>();

            //Filtering out punctuation information
            puncList = new SortedList();
            // Only the keys matter; IsBadTranslation uses this list as a set of whole-token
            // punctuation marks. Adding a key already present would make SortedList.Add throw.
            puncList.Add(",", null);
            puncList.Add("(", null);
            puncList.Add(")", null);
            puncList.Add(":", null);
            puncList.Add(";", null);
            puncList.Add(".", null);
            puncList.Add("?", null);
            puncList.Add("!", null);
            puncList.Add("<", null);
            puncList.Add(">", null);
            puncList.Add("/", null);
            puncList.Add("\\", null);
            puncList.Add("[", null);
            puncList.Add("]", null);

            // These four counters accumulate over whole passes and feed the null-translation
            // ratios in Combine_file.
            this.dbPhraseCountCtoE = 0;
            this.dbToNullCountCtoE = 0;
            this.dbPhraseCountEtoC = 0;
            this.dbToNullCountEtoC = 0;
        }

        /*
         * For Chinese to English translation
         */
        private void LoadCtoEWordTranslation(string _ceWordTrans)
        {
            //For Chinese to English translation
            StreamReader sr = new StreamReader(_ceWordTrans, gv.defaultEncoding);
            // Each line must be exactly three fields split on single spaces: first word, second
            // word, probability. Any other count, including a blank line or two spaces in a row,
            // is reported and the line skipped.
            while (!sr.EndOfStream)
            {
                string line = sr.ReadLine().Trim();
                string[] items = line.Split(' ');
                if (items.Length != 3)
                {
                    Console.Error.WriteLine("Format Error in WordTransTable of C2E!");
                    continue;
                }
                // Keys go in as [Chinese, English], the order Compute_Phr_Lex_C2E_By_Map looks
                // them up in. A probability that float.Parse rejects throws out of this method.
                wTHashC2E.AddExplictCheck(items[0], items[1], float.Parse(items[2]));
            }
            sr.Close();
        }

        /// <summary>
        /// Same format and checks as LoadCtoEWordTranslation, filling wTHashE2C keyed [English,
        /// Chinese].
        /// </summary>
        private void LoadEtoCWordTranslation(string _ecWordTrans)
        {
            //For English to Chinese translation
            StreamReader sr = new StreamReader(_ecWordTrans, gv.defaultEncoding);
            while (!sr.EndOfStream)
            {
                string line = sr.ReadLine().Trim();
                string[] items = line.Split(' ');
                if (items.Length != 3)
                {
                    Console.Error.WriteLine("Format Error in WordTransTable of E2C!");
                    continue;
                }
                wTHashE2C.AddExplictCheck(items[0], items[1], float.Parse(items[2]));
            }
            sr.Close();
        }

        /// <summary>
        /// Runs the steps in a fixed order: C2E scoring, E2C scoring with a re-sort, then the
        /// merge. The counters, the word tables and out_format_of_phrasetrans carry state from one
        /// step to the next, so reordering the steps changes the output.
        /// </summary>
        public void ComputePhraseProb()
        {

            Console.Error.WriteLine("Phrase translation probability scoring ...");
            DateTime t_start = DateTime.Now;

            Sort cmd_sort = new Sort(gv);

            /*
             * Scoring from source-to-target
             */

            Console.Error.WriteLine("Step-1.2: Loading the CtoE word translation table ...");
            LoadCtoEWordTranslation(gv.SysPath + gv.wordTransTableC2E);

            Console.Error.WriteLine("Step-1.3: Compute_Phr_Lex_C2E ...");
            // Format 0 makes the C2E writer put the Chinese phrase first, so the .normal file it
            // writes, the second argument, is already in the order the merge reads.
            gv.out_format_of_phrasetrans = 0;
            EstPhrLexProbC2E(Path.Combine(gv.SysPath, gv.PhraseC2EFile) + ".sorted", Path.Combine(gv.SysPath, gv.PhraseC2EFile) + ".normal");

            // The C2E table is not read after this pass; clearing it before the E2C table loads
            // means the two tables are never held at the same time.
            wTHashC2E.Clear();

            // The raw and sorted C2E inputs are removed only after scoring has finished reading
            // them.
            if (!gv.isKeepTmpFiles)
            {
                File.Delete(Path.Combine(gv.SysPath, gv.PhraseC2EFile));
                File.Delete(Path.Combine(gv.SysPath, gv.PhraseC2EFile) + ".sorted");
            }

            /*
             * Scoring from target-to-source in an inverse manner
             */

            Console.Error.WriteLine("Step-2.2: Loading the EtoC word translation table ...");
            LoadEtoCWordTranslation(gv.SysPath + gv.wordTransTableE2C);

            Console.Error.WriteLine("Step-2.3: Compute_Phr_Lex_E2C ...");
            // Format 1 makes the E2C writer put the Chinese phrase first; since the groups still
            // follow the English phrase, the lines are re-sorted below.
            gv.out_format_of_phrasetrans = 1;
            EstPhrLexProbE2C(Path.Combine(gv.SysPath, gv.PhraseE2CFile) + ".sorted", Path.Combine(gv.SysPath, gv.PhraseE2CFile) + ".inverse");

            wTHashE2C.Clear();

            Console.Error.WriteLine("Step-2.4: Sorting the inversed phrases E2C ...");
            // Combine_file needs both inputs ordered by ordinal comparison of the first and then
            // the second field; this is the step that reorders the inverse file before the merge.
            cmd_sort.sort(Path.Combine(gv.SysPath, gv.PhraseE2CFile) + ".inverse", Path.Combine(gv.SysPath, gv.PhraseE2CFile) + ".inverse.sorted");

            
            if (!gv.isKeepTmpFiles)
            {
                File.Delete(Path.Combine(gv.SysPath, gv.PhraseE2CFile));
                File.Delete(Path.Combine(gv.SysPath, gv.PhraseE2CFile) + ".sorted");
                File.Delete(Path.Combine(gv.SysPath, gv.PhraseE2CFile) + ".inverse");
            }


            /*
             * Merge the results
             */

            Console.Error.WriteLine("Step-3.1: Combining phrase translation table of C2E and E2C ...");
            // The C2E .normal file is the first reader and the sorted inverse file the second;
            // matched pairs go to PhraseC2EFile.Score and PhraseE2CFile.tmp, the latter deleted
            // below unless temporary files are kept.
            Combine_file(Path.Combine(gv.SysPath, gv.PhraseC2EFile) + ".normal",
                         Path.Combine(gv.SysPath, gv.PhraseE2CFile) + ".inverse.sorted",
                         Path.Combine(gv.SysPath, gv.PhraseC2EFile) + ".Score",
                         Path.Combine(gv.SysPath, gv.PhraseE2CFile) + ".tmp");

            if (!gv.isKeepTmpFiles)
            {
                File.Delete(Path.Combine(gv.SysPath, gv.PhraseC2EFile) + ".normal");
                File.Delete(Path.Combine(gv.SysPath, gv.PhraseE2CFile) + ".inverse.sorted");
                File.Delete(Path.Combine(gv.SysPath, gv.PhraseE2CFile) + ".tmp");
            }
 
            DateTime t_end = DateTime.Now;
            // Elapsed wall-clock time for all three steps, printed as a TimeSpan.
            Console.Error.WriteLine("\tTime cost for scoring is : {0}", (t_end - t_start).ToString());
         
        }

        /// <summary>
        /// Runs a command line through cmd.exe with no window and blocks until the process exits;
        /// the argument is the literal /c followed directly by the command with no separator added,
        /// and the exit code is not read.
        /// </summary>
        public static void RunCMD(string command)
        {
            Process p = new Process();
            p.StartInfo.FileName = "cmd.exe";
            p.StartInfo.Arguments = "/c" + command;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.CreateNoWindow = true;
            p.Start();
            p.WaitForExit();
        }

        /// <summary>
        /// Streams Chinese, English, alignment and optional count or POS lines and groups them by
        /// Chinese phrase. Each line is compared only with the previous one, so all lines of a
        /// Chinese phrase, and within it all lines of one English phrase, must be adjacent; a pair
        /// split across the file is scored as separate entries. Each finished group goes to
        /// Compute_Phr_Lex_C2E_By_Map and its kept total is added to dbPhraseCountCtoE.
        /// </summary>
        private void EstPhrLexProbC2E(string inFile, string outInvserse)
        {

            StreamReader sr = new StreamReader(inFile, gv.defaultEncoding);
            FileWriter ninvW = new FileWriter(outInvserse, false, gv.defaultEncoding);

            // The last* values hold the previous accepted line; allignframq is the length of the
            // current run of identical alignments for the current pair, and bestallignframq with
            // bestalignInfo hold the longest run seen for that pair.
            string lastPhrC = "";
            string lastPhrE = "";
            string lastalignInfo = "";
            int allignframq = 0;
            int bestallignframq = -1;
            string bestalignInfo = "";

            ulong _linecounter = 0;
            bool isStart = true;

            // Parallel lists for the current Chinese phrase: candidates, their summed counts, and
            // the chosen alignment of each candidate already closed and kept. bestAliList lags one
            // entry behind, because a candidate's alignment is appended only when it closes;
            // total_count is the sum of transCountList.
            IList<string> transList = new List<string>();
            IList<string> bestAliList = new List<string>();
            IList<float> transCountList = new List<float>();
            float total_count = 0;

            // POS is tracked like alignments, only when gv.WithPOS is set; bestPosList stays
            // parallel to bestAliList.
            string bestPOS = "", lastPOS = "";
            int posFrameq = 0, bestposFrameq = -1;
            IList<string> bestPosList = new List<string>();

            while (!sr.EndOfStream)
            {
                _linecounter ++;
                // Fields split on gv.PhraseSeperator and on tabs with empty pieces dropped; lines
                // with fewer than three fields are skipped silently.
                string[] items = sr.ReadLine().Trim().Split(new string[] { gv.PhraseSeperator, "\t" }, StringSplitOptions.RemoveEmptyEntries);
                if (items.Length >= 3)
                {
                    string phrC = items[0].Trim();
                    string phrE = items[1].Trim();
                    string alignInfo = items[2].Trim();
                    // A line with an empty phrase or alignment is skipped before it can touch any
                    // count or counter.
                    if (string.IsNullOrEmpty(phrC) || string.IsNullOrEmpty(phrE) || string.IsNullOrEmpty(alignInfo)) continue;
                    float fractCount = 1;

                    string posInfo = null;
                    if (gv.WithPOS)
                    {
                        // With POS enabled the fourth field is the tag, so no count is read and
                        // each line counts 1; a three-field line gets the placeholder <NULL-POS>.
                        if (items.Length == 3) posInfo = "<NULL-POS>";
                        else posInfo = items[3].Trim();
                    }


                    // Without POS, a fourth field is a fractional count; if it does not parse, the
                    // whole line is dropped rather than counted as 1.
                    if (items.Length >= 4 && !gv.WithPOS) { try { fractCount = float.Parse(items[3]); } catch { continue; } }

                    // Filtered lines are dropped before any counting, so they never reach the null
                    // counter.
                    if (gv.To_Filter_By_Punc > 0 && IsBadTranslation(phrC, phrE)) continue;
                    // The first accepted line opens the first group with one candidate; the lists
                    // are still empty at this point.
                    if (isStart)
                    {
                        isStart = false;
                        transList.Clear();
                        bestAliList.Clear();
                        transCountList.Clear();

                        transList.Add(phrE);
                        transCountList.Add(fractCount);

                        allignframq = 1;
                        bestallignframq = 1;
                        bestalignInfo = alignInfo;
                        total_count = fractCount;
                        if (gv.WithPOS)
                        {
                            bestPosList.Clear();

                            posFrameq = 1;
                            bestposFrameq = 1;
                            bestPOS = posInfo;
                            lastPOS = posInfo;
                        }

                        if (phrE.Equals(gv.SYMBOL_NULL)) dbToNullCountCtoE += fractCount;

                        lastPhrC = phrC;
                        lastPhrE = phrE;
                        lastalignInfo = alignInfo;
                        continue;

                    }

                    // Same Chinese phrase as the previous line: either the same candidate
                    // continues or a new candidate starts.
                    if (phrC.Equals(lastPhrC))
                    {
                        if (phrE.Equals(lastPhrE))
                        {
                            // Same pair again: its count grows and the alignment run is extended
                            // or restarted. The kept alignment is the one with the longest
                            // unbroken run, and ties keep the earlier run because the test is
                            // strictly greater. Example: A, A, B, B, B gives runs of 2 and 3, so B
                            // wins; A, B, A gives three runs of 1 and A stays.
                            transCountList[transCountList.Count - 1] += fractCount;
                            if (alignInfo.Equals(lastalignInfo))
                            {
                                allignframq += 1;
                                if (allignframq > bestallignframq)
                                {
                                    bestallignframq = allignframq;
                                    bestalignInfo = alignInfo;
                                }
                            }
                            else
                            {
                                allignframq = 1;
                                lastalignInfo = alignInfo;
                            }

                            if (gv.WithPOS)
                            {
                                // POS runs follow the same longest-run rule as alignments.
                                if (posInfo.Equals(lastPOS))
                                {
                                    posFrameq++;
                                    if(posFrameq > bestposFrameq)
                                    {
                                        bestposFrameq = posFrameq;
                                        bestPOS = posInfo;
                                    }
                                }
                                else
                                {
                                    posFrameq = 1;
                                    lastPOS = posInfo;
                                }
                            }

                        }
                        else
                        {
                            // A new English phrase closes the previous candidate. If its count is
                            // at or below gv.Cutoff_Phrase it is removed and its count taken back
                            // out of total_count; otherwise its best alignment is appended so
                            // bestAliList again matches the closed candidates. Example with cutoff
                            // 1: a candidate seen twice is kept, one seen once is removed and
                            // total_count drops by 1.
                            if (transCountList[transCountList.Count - 1] <= gv.Cutoff_Phrase)
                            {
                                total_count -= transCountList[transCountList.Count - 1];
                                transCountList.RemoveAt(transCountList.Count - 1);
                                transList.RemoveAt(transList.Count - 1);
                            }
                            else
                            {
                                bestAliList.Add(bestalignInfo);
                                if (gv.WithPOS) bestPosList.Add(bestPOS);
                            }
                            // The new candidate starts with its own alignment as best, with a run
                            // length of 1.
                            transList.Add(phrE);
                            transCountList.Add(fractCount);
                            allignframq = 1;
                            bestallignframq = 1;
                            bestalignInfo = alignInfo;

                            if (gv.WithPOS)
                            {
                                posFrameq = 1;
                                bestposFrameq = 1;
                                bestPOS = posInfo;
                            }
                        }
                        // Runs for both a repeated pair and a new candidate; the pruning above
                        // only subtracts the candidate just closed.
                        total_count += fractCount;
                        if (phrE.Equals(gv.SYMBOL_NULL)) dbToNullCountCtoE += fractCount;
                        lastPhrC = phrC;
                        lastPhrE = phrE;
                        lastalignInfo = alignInfo;

                        if (gv.WithPOS)
                        {
                            lastPOS = posInfo;
                        }
                    }
                    else
                    {
                        // A new Chinese phrase closes the last candidate with the same cutoff rule
                        // and then sends the whole group to be scored.
                        if (transCountList[transCountList.Count - 1] <= gv.Cutoff_Phrase)
                        {
                            total_count -= transCountList[transCountList.Count - 1];
                            transCountList.RemoveAt(transCountList.Count - 1);
                            transList.RemoveAt(transList.Count - 1);
                        }
                        else
                        {
                            bestAliList.Add(bestalignInfo);
                            if (gv.WithPOS) bestPosList.Add(bestPOS);
                        }
                        // lastPhrC still names the group being closed; the current line starts the
                        // next group below.
                        Compute_Phr_Lex_C2E_By_Map(lastPhrC, transList, bestAliList, bestPosList, transCountList, total_count, ninvW);

                        // Only counts that survived the cutoff reach the C2E phrase total.
                        dbPhraseCountCtoE += total_count;

                        // The lists are reused for the new group, so they are emptied only after
                        // the scorer has written them.
                        transList.Clear();
                        bestAliList.Clear();
                        transCountList.Clear();

                        if (gv.WithPOS) bestPosList.Clear();

                        transList.Add(phrE);
                        transCountList.Add(fractCount);
                        
                        allignframq = 1;
                        bestallignframq = 1;
                        bestalignInfo = alignInfo;
                        total_count = fractCount;

                        if(gv.WithPOS)
                        {
                            posFrameq = 1;
                            bestposFrameq = 1;
                            bestPOS = posInfo;
                        }

                        if (phrE.Equals(gv.SYMBOL_NULL)) dbToNullCountCtoE += fractCount;

                        lastPhrC = phrC;
                        lastPhrE = phrE;
                        lastalignInfo = alignInfo;

                        if(gv.WithPOS)
                        {
                            lastPOS = posInfo;
                        }
                    }
                }
            }

            
            // The open group is closed the same way after the loop. If no line was accepted,
            // transCountList is empty, the else branch adds an empty alignment, and the scorer
            // returns at once because total_count is 0.
            if (transCountList.Count > 0 && transCountList[transCountList.Count - 1] <= gv.Cutoff_Phrase)
            {
                total_count -= transCountList[transCountList.Count - 1];
                transCountList.RemoveAt(transCountList.Count - 1);
                transList.RemoveAt(transList.Count - 1);
            }
            else
            {
                bestAliList.Add(bestalignInfo);
                if (gv.WithPOS) bestPosList.Add(bestPOS);
            }
            Compute_Phr_Lex_C2E_By_Map(lastPhrC, transList, bestAliList, bestPosList, transCountList, total_count, ninvW);
            dbPhraseCountCtoE += total_count;


            total_count = 0;
            ninvW.Close();
            sr.Close();
        }

        /// <summary>
        /// Writes one scored line for each kept English candidate of a Chinese phrase. A group
        /// whose kept total is below 1 writes nothing, which covers a group emptied by the cutoff.
        /// </summary>
        private void Compute_Phr_Lex_C2E_By_Map(string cPhr, IList<string> eList, IList<string> bestAliList, IList<string> bestPosList, IList<float> transCountList, float total_foreign, FileWriter wW)
        {
            if (total_foreign < 1.0) return;
            for (int i = 0; i < eList.Count; i++)
            {
                string ePhr = eList[i];
                // Discounted relative frequency, e.g. count 3, AbsoluteProbDiscount 0.5 and group
                // total 10 give 0.25; it is positive only when the count exceeds the discount.
                float ndist = (transCountList[i] - gv.AbsoluteProbDiscount) / total_foreign;
                string alignInfo = bestAliList[i];

                // Words are split on single spaces; alignment indices refer to positions in these
                // arrays.
                string[] cWord = cPhr.Split(' ');
                string[] eWord = ePhr.Split(' ');

                // edge[e, c] marks which Chinese words each English word is aligned to.
                bool[,] edge = new bool[eWord.Length, cWord.Length];
                for (int ie = 0; ie < eWord.Length; ie++)
                {
                    for (int jc = 0; jc < cWord.Length; jc++)
                    {
                        edge[ie, jc] = false;
                    }
                }
                // Each token is read as c-e, Chinese index first. A token that does not give two
                // integers, or whose indices fall outside the phrase, throws and is skipped,
                // leaving that link out.
                foreach (string eItem in alignInfo.Split(' '))
                {
                    string[] items = eItem.Trim().Split(new char[] { '-' });
                    try
                    {
                        edge[int.Parse(items[1]), int.Parse(items[0])] = true;
                    }
                    catch
                    {
                    }
                }

                // Compute lexical translation score from target to source
                float score_t2s = 1;
                int insertDel = 0;
                // For each English word, averages the table probability over its aligned Chinese
                // words and multiplies the averages; aligned pairs whose lookup throws are left
                // out of both sum and count. Example: a word aligned to two Chinese words with 0.4
                // and 0.2 contributes 0.3, and a second word aligned to one word with 0.5 brings
                // the score to 0.15.
                for (int t = 0; t < eWord.Length; t++)
                {
                    int alignCount = 0;
                    float lexprob_OneE = 0.0f;
                    for (int s = 0; s < cWord.Length; s++)
                    {
                        if (edge[t, s])
                        {
                            try
                            {
                                lexprob_OneE += wTHashC2E[cWord[s], eWord[t]];
                                alignCount++;
                            }
                            catch
                            {
                            }
                        }
                    }
                    if (alignCount != 0)
                    {
                        lexprob_OneE /= alignCount;
                        score_t2s *= lexprob_OneE;
                    }
                    else
                    {
                        // An English word with no usable link raises insertDel. It lowers the
                        // score only when null translations are enabled, by its probability given
                        // gv.SYMBOL_NULL or else gv.Prob_Align_Null_Default; otherwise the score
                        // is unchanged.
                        insertDel++;
                        if (gv.To_Consider_LEX_NULL_Translation > 0)
                        {
                            if (wTHashC2E.ContainsKey(gv.SYMBOL_NULL, eWord[t]))
                            {
                                score_t2s *= wTHashC2E[gv.SYMBOL_NULL, eWord[t]];
                            }
                            else
                            {
                                score_t2s *= gv.Prob_Align_Null_Default;
                            }
                        }
                    }
                }

                // A single Chinese word translated to the null phrase takes its lexical score from
                // the [SYMBOL_SRCTOKEN, SYMBOL_NULL] entry, replacing the product from the loop.
                if (gv.UniformToNULLTransProb > 0)
                {
                    if (ePhr.Equals(gv.SYMBOL_NULL) && cWord.Length == 1)
                    {
                        score_t2s = wTHashC2E[gv.SYMBOL_SRCTOKEN, gv.SYMBOL_NULL];
                    }
                }

                // When enabled, natural logarithms replace both values, so every later reader of
                // this output sees log values.
                if (gv.Logarithm_Format > 0)
                {
                    ndist = (float)Math.Log(ndist);
                    score_t2s = (float)Math.Log(score_t2s);
                }

                // Format 0 writes, joined by gv.PhraseSeperator: Chinese, English, optional
                // alignment, ndist, lexical score, optional POS, then optional count. Combine_file
                // picks POS and count by fixed position from this layout, so a field added or
                // moved here must be matched there.
                if (gv.out_format_of_phrasetrans == 0)
                {
                    if(gv.To_Append_AlignInfo)
                    {
                        if (gv.WithPOS) wW.Write("{0}{1}{2}{3}{4}{5}{6}{7}{8}{9}{10}", cPhr, gv.PhraseSeperator, ePhr, gv.PhraseSeperator, bestAliList[i], gv.PhraseSeperator, ndist, gv.PhraseSeperator, score_t2s, gv.PhraseSeperator, bestPosList[i]);
                        else wW.Write("{0}{1}{2}{3}{4}{5}{6}{7}{8}", cPhr, gv.PhraseSeperator, ePhr, gv.PhraseSeperator, bestAliList[i], gv.PhraseSeperator, ndist, gv.PhraseSeperator, score_t2s);
                    }
                    else
                    {
                        if (gv.WithPOS) wW.Write("{0}{1}{2}{3}{4}{5}{6}{7}{8}", cPhr, gv.PhraseSeperator, ePhr, gv.PhraseSeperator, ndist, gv.PhraseSeperator, score_t2s, gv.PhraseSeperator, bestPosList[i]);
                        else wW.Write("{0}{1}{2}{3}{4}{5}{6}", cPhr, gv.PhraseSeperator, ePhr, gv.PhraseSeperator, ndist, gv.PhraseSeperator, score_t2s);
                    }
                    if (gv.WithFreq) wW.Write("{0}{1}", gv.PhraseSeperator, transCountList[i]);
                }
                else
                {
                    // Format 1 puts the English phrase first and writes no POS or count columns.
                    if (gv.To_Append_AlignInfo) wW.Write("{0}{1}{2}{3}{4}{5}{6}{7}{8}", ePhr, gv.PhraseSeperator, cPhr, gv.PhraseSeperator, alignInfo, gv.PhraseSeperator, ndist, gv.PhraseSeperator, score_t2s);
                    else wW.Write("{0}{1}{2}{3}{4}{5}{6}", ePhr, gv.PhraseSeperator, cPhr, gv.PhraseSeperator, ndist, gv.PhraseSeperator, score_t2s);
                
                }

                // The insert/delete count goes last; Combine_file reads it back and writes its
                // exponential.
                if (gv.To_Append_InsertDel > 0) wW.Write(gv.PhraseSeperator + insertDel);
 
                wW.WriteLine();
               
            }
        }

        /// <summary>
        /// Mirror of EstPhrLexProbC2E for a file whose first field is the English phrase: lines are
        /// grouped by English phrase and the Chinese phrases are the candidates. It has no POS
        /// handling, so a fourth field is always taken as a count.
        /// </summary>
        private void EstPhrLexProbE2C(string inFile, string outNormal)
        {
            StreamReader sr = new StreamReader(inFile, gv.defaultEncoding);
            FileWriter nW = new FileWriter(outNormal, false, gv.defaultEncoding);

            string lastPhrC = "";
            string lastPhrE = "";
            string lastalignInfo = "";
            int allignframq = 0;
            int bestallignframq = -1;
            string bestalignInfo = "";

            ulong _linecounter = 0;
            bool isStart = true;

            IList<string> transList = new List<string>();
            IList<string> bestAliList = new List<string>();
            IList<float> transCountList = new List<float>();
            float total_count = 0;
            while (!sr.EndOfStream)
            {
                _linecounter ++;
                string[] items = sr.ReadLine().Trim().Split(new string[] {gv.PhraseSeperator, "\t"}, StringSplitOptions.RemoveEmptyEntries);
                if (items.Length >= 3)
                {
                    // Column order is English then Chinese here; phrC and phrE keep their language
                    // meaning, not their position.
                    string phrC = items[1].Trim();
                    string phrE = items[0].Trim();
                    string alignInfo = items[2].Trim();
                    if (string.IsNullOrEmpty(phrC) || string.IsNullOrEmpty(phrE) || string.IsNullOrEmpty(alignInfo)) continue;
                    float fractCount = 1;
                    // A fourth field that does not parse drops the line.
                    if (items.Length >= 4) { try { fractCount = float.Parse(items[3]); } catch { continue; } }

                    if (gv.To_Filter_By_Punc > 0 && IsBadTranslation(phrC, phrE)) continue; 
                    if (isStart)
                    {
                        isStart = false;
                        transList.Clear();
                        bestAliList.Clear();
                        transCountList.Clear();
                        
                        transList.Add(phrC);
                        transCountList.Add(fractCount);

                        allignframq = 1;
                        bestallignframq = 1;
                        bestalignInfo = alignInfo;
                        total_count = fractCount;


                        // In this pass the null counter tracks lines whose English phrase, the
                        // group key, is gv.SYMBOL_NULL.
                        if (phrE.Equals(gv.SYMBOL_NULL)) dbToNullCountEtoC += fractCount;

                        lastPhrC = phrC;
                        lastPhrE = phrE;
                        lastalignInfo = alignInfo;
                        continue;

                    }

                    // Any exception while updating a group is reported as X! and the loop moves on
                    // to the next line.
                    try
                    {
                        // Same grouping, cutoff and longest-run alignment rules as the C2E pass,
                        // with the roles of the two phrases swapped.
                        if (phrE.Equals(lastPhrE))
                        {
                            if (phrC.Equals(lastPhrC))
                            {
                                transCountList[transCountList.Count - 1] += fractCount;
                                if (alignInfo.Equals(lastalignInfo))
                                {
                                    allignframq += 1;
                                    if (allignframq > bestallignframq)
                                    {
                                        bestallignframq = allignframq;
                                        bestalignInfo = alignInfo;
                                    }
                                }
                                else
                                {
                                    allignframq = 1;
                                    lastalignInfo = alignInfo;
                                }
                            }
                            else
                            {
                                if (transCountList[transCountList.Count-1] <= gv.Cutoff_Phrase)
                                {
                                    total_count -= transCountList[transCountList.Count - 1];
                                    transCountList.RemoveAt(transCountList.Count - 1);
                                    transList.RemoveAt(transList.Count - 1);
                                }
                                else
                                {
                                    bestAliList.Add(bestalignInfo);
                                }
                                transList.Add(phrC);
                                transCountList.Add(fractCount);
                                allignframq = 1;
                                bestallignframq = 1;
                                bestalignInfo = alignInfo;
                            }
                            total_count += fractCount;
                            if (phrE.Equals(gv.SYMBOL_NULL)) dbToNullCountEtoC += fractCount;
                            lastPhrC = phrC;
                            lastPhrE = phrE;
                            lastalignInfo = alignInfo;
                        }
                        else
                        {
                            if (transCountList[transCountList.Count-1] <= gv.Cutoff_Phrase)
                            {
                                total_count -= transCountList[transCountList.Count - 1];
                                transCountList.RemoveAt(transCountList.Count - 1);
                                transList.RemoveAt(transList.Count - 1);
                            }
                            else
                            {
                                bestAliList.Add(bestalignInfo);
                            }
                            // lastPhrE names the English group being closed.
                            Compute_Phr_Lex_E2C_By_Map(lastPhrE, transList, bestAliList, transCountList, total_count, nW);
                            dbPhraseCountEtoC += total_count;

                            transList.Clear();
                            bestAliList.Clear();
                            transCountList.Clear();
                            
                            transList.Add(phrC);
                            transCountList.Add(fractCount);

                            allignframq = 1;
                            bestallignframq = 1;
                            bestalignInfo = alignInfo;
                            total_count = fractCount;


                            if (phrE.Equals(gv.SYMBOL_NULL)) dbToNullCountEtoC += fractCount;

                            lastPhrC = phrC;
                            lastPhrE = phrE;
                            lastalignInfo = alignInfo;
                        }
                    }
                    catch
                    {
                        Console.Error.Write("X!");
                    }
                }
            }

            // Final flush; an empty input reaches the scorer with a zero total, which writes
            // nothing.
            if (transCountList.Count > 0 && transCountList[transCountList.Count - 1] <= gv.Cutoff_Phrase)
            {
                total_count -= transCountList[transCountList.Count - 1];
                transCountList.RemoveAt(transCountList.Count - 1);
                transList.RemoveAt(transList.Count - 1);
            }
            else
            {
                bestAliList.Add(bestalignInfo);
            }
            Compute_Phr_Lex_E2C_By_Map(lastPhrE, transList, bestAliList, transCountList, total_count, nW);
            dbPhraseCountEtoC += total_count;


            total_count = 0;
            nW.Close();
            sr.Close();
        }

        /// <summary>
        /// Scores each Chinese candidate of one English phrase with the same discount, lexical
        /// averaging and null handling as Compute_Phr_Lex_C2E_By_Map, but using the E2C table and
        /// taking the product over Chinese words.
        /// </summary>
        private void Compute_Phr_Lex_E2C_By_Map(string ePhr, IList<string> cList, IList<string> bestAliList, IList<float> transCountList, float total_english, FileWriter wW)
        {
            if (total_english < 1.0) return;
            for (int i = 0; i < cList.Count; i++)
            {
                string cPhr = cList[i];
                float ndist = (transCountList[i] - gv.AbsoluteProbDiscount) / total_english;
                string alignInfo = bestAliList[i];

                string[] cWord = cPhr.Split(' ');
                string[] eWord = ePhr.Split(' ');

                // edge[c, e] here, the transpose of the C2E layout.
                bool[,] edge = new bool[cWord.Length, eWord.Length];
                for (int ic = 0; ic < cWord.Length; ic++)
                {
                    for (int je = 0; je < eWord.Length; je++)
                    {
                        edge[ic, je] = false;
                    }
                }
                // Tokens are read with the first number as the English index and the second as the
                // Chinese index, the reverse of the C2E reader; out-of-range or malformed tokens
                // are skipped.
                foreach (string eItem in alignInfo.Split(' '))
                {
                    string[] items = eItem.Trim().Split(new char[] { '-' });
                    try
                    {
                        edge[int.Parse(items[1]), int.Parse(items[0])] = true;
                    }
                    catch
                    {
                    }
                }

                // Compute lexical translation score from target to source
                float score_t2s = 1;
                int insertDel = 0;
                // Each Chinese word contributes the average of wTHashE2C[e, c] over its aligned
                // English words whose lookup succeeds.
                for (int t = 0; t < cWord.Length; t++)
                {
                    int alignCount = 0;
                    float lexprob_OneE = 0.0f;
                    for (int s = 0; s < eWord.Length; s++)
                    {
                        if (edge[t, s])
                        {
                            try
                            {
                                lexprob_OneE += wTHashE2C[eWord[s], cWord[t]];
                                alignCount++;
                            }
                            catch
                            {
                            }
                        }
                    }
                    if (alignCount != 0)
                    {
                        lexprob_OneE /= alignCount;
                        score_t2s *= lexprob_OneE;
                    }
                    else
                    {
                        // Unaligned Chinese words raise insertDel and, when enabled, multiply in
                        // their null probability or the default.
                        insertDel++;
                        if (gv.To_Consider_LEX_NULL_Translation > 0)
                        {
                            if (wTHashE2C.ContainsKey(gv.SYMBOL_NULL, cWord[t]))
                            {
                                score_t2s *= wTHashE2C[gv.SYMBOL_NULL, cWord[t]];
                            }
                            else
                            {
                                score_t2s *= gv.Prob_Align_Null_Default;
                            }
                        }
                    }
                }

                // A single English word paired with the null Chinese phrase takes its score from
                // [SYMBOL_TARTOKEN, SYMBOL_NULL].
                if (gv.UniformToNULLTransProb > 0)
                {
                    if (cPhr.Equals(gv.SYMBOL_NULL) && eWord.Length == 1)
                    {
                        score_t2s = wTHashE2C[gv.SYMBOL_TARTOKEN, gv.SYMBOL_NULL];
                    }
                }

                if (gv.Logarithm_Format > 0)
                {
                    ndist = (float)Math.Log(ndist);
                    score_t2s = (float)Math.Log(score_t2s);
                }

                // E ||| C
                if (gv.out_format_of_phrasetrans == 0)
                {
                    wW.Write("{0}{1}{2}{3}{4}{5}{6}", ePhr, gv.PhraseSeperator, cPhr, gv.PhraseSeperator, ndist, gv.PhraseSeperator, score_t2s);
                }
                else
                {
                    // Format 1, set by ComputePhraseProb, writes Chinese first so the inverse file
                    // can be sorted into the same order as the C2E file; neither format writes
                    // alignment, POS or count.
                    wW.Write("{0}{1}{2}{3}{4}{5}{6}", cPhr, gv.PhraseSeperator, ePhr, gv.PhraseSeperator, ndist, gv.PhraseSeperator, score_t2s);
                }
                if (gv.To_Append_InsertDel > 0) wW.Write(gv.PhraseSeperator + insertDel);
                wW.WriteLine();
            }
        }

        /// <summary>
        /// Merge-joins two files sorted in ordinal order on their first and then second field. The
        /// first reader supplies C2E lines with optional alignment, POS and count, the second E2C
        /// lines already in the same phrase order. A pair in both files yields one line in each
        /// output, and a line with no partner is skipped and counted as a mismatch. The loop stops
        /// as soon as a reader that must advance is at its end, so the other file's trailing lines
        /// are neither read nor counted.
        /// </summary>
        private void Combine_file(string ceInverseSortedFile, string ecNormalSortedFile, string ceOutFile, string ecOutFile)
        {
            StreamReader ceReader = new StreamReader(ceInverseSortedFile, gv.defaultEncoding);
            StreamReader ecReader = new StreamReader(ecNormalSortedFile, gv.defaultEncoding);
            FileWriter ceW = new FileWriter(ceOutFile, false, gv.defaultEncoding);
            FileWriter ecW = new FileWriter(ecOutFile, false, gv.defaultEncoding);

            // Both readers start by advancing, so the first pass reads a line from each without
            // counting a mismatch.
            bool ceMove = true, ecMove = true;
            ulong ce_counter = 0, ec_counter = 0;
            ulong ceMisMatchCount = 0, ecMisMatchCount = 0;
            ulong matchCount = 0;
            string cePhr = "", ceTopick = "";
            string ecPhrE = "", ecPhrEtopick = "";

            //Penalty of no translation
            float ce_rule_probability = (float)1e-8, ce_lex_probability = (float)1e-8, ecRuleProb = (float)1e-8, ecLexProb = (float)1e-8;
            // Insert/delete counts keep their previous value when a line's field fails to parse.
            float ins_del_count_ce2ec = 0, ins_del_count_ec2ce = 0;
            string ce_bestAlign = "";

            string ce_bestPOS = "";
            string ce_bestFreq = "";

            //Read in C ||| E ||| C2E ||| E2C
            while (true)
            {
                if (ceMove)
                {
                    if (ceReader.EndOfStream) break;
                    ce_counter++;
                    // Only gv.PhraseSeperator splits here, while the estimation passes also split
                    // on tabs.
                    string[] items = ceReader.ReadLine().Trim().Split(new string[] { gv.PhraseSeperator }, StringSplitOptions.RemoveEmptyEntries);
                    int item_index = 0;
                    // ceTopick is the first field, the Chinese phrase, and cePhr the second, the
                    // English phrase.
                    ceTopick = items[item_index++].Trim();
                    cePhr = items[item_index++].Trim();

                    if (gv.WithPOS)
                    {
                        // POS and count are taken by fixed index from the C2E layout: with
                        // alignment the columns run Chinese, English, alignment, ndist, lexical,
                        // POS, count, so POS is at 5 and count at 6; without alignment each moves
                        // down one.
                        ce_bestPOS = items[gv.To_Append_AlignInfo ? 5 : 4];

                        if (gv.WithFreq) ce_bestFreq = items[gv.To_Append_AlignInfo ? 6 : 5];
                    }
                    else
                    {
                        if (gv.WithFreq) ce_bestFreq = items[gv.To_Append_AlignInfo ? 5 : 4];
                    }

                    if (gv.To_Append_AlignInfo)
                    {
                        ce_bestAlign = items[item_index++].Trim();
                    }

                    // An unparsable score blanks both phrases; such a line is never written, since
                    // output is skipped for empty phrases.
                    try
                    {
                        ce_rule_probability = float.Parse(items[item_index++].Trim());
                        ce_lex_probability = float.Parse(items[item_index++].Trim());
                    }
                    catch
                    {
                        ce_rule_probability = (float)1e-8; ce_lex_probability = (float)1e-8;
                        ceTopick = string.Empty; cePhr = string.Empty;
                    }

                    // The insert/delete field is read at the position just after the two scores.
                    if (gv.To_Append_InsertDel > 0)
                    {
                        try
                        {
                            ins_del_count_ce2ec = float.Parse(items[item_index++].Trim());
                        }
                        catch { ; }
                    }
                    // Advancing this reader alone means the line it just left had no partner in
                    // the other file.
                    if (!ecMove) ceMisMatchCount++;
                }
                if (ecMove)
                {
                    if (ecReader.EndOfStream) break;
                    ec_counter ++;
                    string[] items = ecReader.ReadLine().Trim().Split(new string[] { gv.PhraseSeperator }, StringSplitOptions.RemoveEmptyEntries);
                    int item_index = 0;
                    // ecPhrE is the first field and ecPhrEtopick the second; the E2C writer put
                    // the Chinese phrase first, so they line up with ceTopick and cePhr.
                    ecPhrE = items[item_index++].Trim();
                    ecPhrEtopick = items[item_index++].Trim();
                    try
                    {
                        ecRuleProb = float.Parse(items[item_index++].Trim());
                        ecLexProb = float.Parse(items[item_index++].Trim());

                    }
                    catch
                    {
                        ecRuleProb = (float)1e-8; ecLexProb = (float)1e-8;
                        ecPhrE = string.Empty; ecPhrEtopick = string.Empty;
                    }
                   
                    if (gv.To_Append_InsertDel > 0)
                    {
                        try
                        {
                            ins_del_count_ec2ce = float.Parse(items[item_index++].Trim());
                        }
                        catch { ; }
                    }

                    if (!ceMove) ecMisMatchCount++;
                }

                //Move on the two file pointers
                if (!ecPhrE.Equals(ceTopick) || !cePhr.Equals(ecPhrEtopick))
                {
                    if (StringComparer.Ordinal.Compare(ceTopick, ecPhrE) > 0)
                    {
                        ceMove = false; ecMove = true;
                    }
                    else if (StringComparer.Ordinal.Compare(ceTopick, ecPhrE) < 0)
                    {
                        ceMove = true; ecMove = false;
                    }
                    else if (StringComparer.Ordinal.Compare(cePhr, ecPhrEtopick) > 0)
                    {
                        ceMove = false; ecMove = true;
                    }
                    else if (StringComparer.Ordinal.Compare(cePhr, ecPhrEtopick) < 0)
                    {
                        ceMove = true; ecMove = false;
                    }
                    else
                    {
                        ceMove = true; ecMove = true;
                    }
                }
                else
                {
                    // A match: both readers move on after the lines are written.
                    matchCount++;
                    ceMove = true; ecMove = true;
                    //Deal with untranslated rules for twice time
                    if (gv.UniformToNULLTransProb > 0)
                    {
                        // If either phrase is gv.SYMBOL_NULL, each rule probability becomes its
                        // pass's share of null counts, e.g. 50 null lines in a total of 1000 give
                        // 0.05, and the E2C lexical score is set to the C2E one.
                        if (cePhr.Equals(gv.SYMBOL_NULL) || ecPhrE.Equals(gv.SYMBOL_NULL))
                        {
                            ce_rule_probability = (float)(dbToNullCountCtoE / dbPhraseCountCtoE);
                            ecRuleProb = (float)(dbToNullCountEtoC / dbPhraseCountEtoC);
                            ecLexProb = ce_lex_probability;
                        }
                    }
                    // Each of the four values is floored at 1e-8; a NaN fails the comparison and
                    // becomes 1e-8 too.
                    ce_rule_probability = ce_rule_probability > 1e-8f ? ce_rule_probability : 1e-8f;
                    ecRuleProb = ecRuleProb > 1e-8f ? ecRuleProb : 1e-8f;
                    ce_lex_probability = ce_lex_probability > 1e-8f ? ce_lex_probability : 1e-8f;
                    ecLexProb = ecLexProb > 1e-8f ? ecLexProb : 1e-8f;

                    // Lines whose scores failed to parse have blank phrases and are dropped here.
                    if (!string.IsNullOrEmpty(ceTopick) && !string.IsNullOrEmpty(cePhr))
                    {
                        if (gv.To_Append_AlignInfo)
                        {
                            if (!gv.WithPOS)
                            {
                                // C2E output: first field, then the second field joined to the
                                // alignment by gv.wordAlignInfoSeparater, then four scores to
                                // eight decimals in the order C2E rule, C2E lexical, E2C rule, E2C
                                // lexical.
                                ceW.Write("{0}{1}{2}{3}{4}{5}{6:F8} {7:F8} {8:F8} {9:F8}", ceTopick, gv.PhraseSeperator, cePhr, gv.wordAlignInfoSeparater, ce_bestAlign, gv.PhraseSeperator, ce_rule_probability, ce_lex_probability, ecRuleProb, ecLexProb);

                            }
                            else
                            {
                                ceW.Write("{0}{1}{2}{3}{4}{5}{6:F8} {7:F8} {8:F8} {9:F8}{10}{11}", ceTopick, gv.PhraseSeperator, cePhr, gv.wordAlignInfoSeparater, ce_bestAlign, gv.PhraseSeperator, ce_rule_probability, ce_lex_probability, ecRuleProb, ecLexProb, gv.PhraseSeperator, ce_bestPOS);
                            }
                            if (gv.WithFreq) ceW.Write("{0}{1}", gv.PhraseSeperator, ce_bestFreq);

                            // The E2C output swaps the two phrases and the two score pairs but
                            // keeps the alignment string unchanged, and carries no POS or count.
                            ecW.Write("{0}{1}{2}{3}{4}{5}{6:F8} {7:F8} {8:F8} {9:F8}", cePhr, gv.PhraseSeperator, ceTopick, gv.wordAlignInfoSeparater, ce_bestAlign, gv.PhraseSeperator, ecRuleProb, ecLexProb, ce_rule_probability, ce_lex_probability);


                        }
                        else
                        {
                            if (!gv.WithPOS)
                            {
                                ceW.Write("{0}{1}{2}{3}{4:F8} {5:F8} {6:F8} {7:F8}",
                                ceTopick,
                                gv.PhraseSeperator,
                                cePhr,
                                gv.PhraseSeperator,
                                ce_rule_probability, ce_lex_probability, ecRuleProb, ecLexProb);
                            }
                            else
                            {
                                ceW.Write("{0}{1}{2}{3}{4:F8} {5:F8} {6:F8} {7:F8}{8}{9}",
                                ceTopick,
                                gv.PhraseSeperator,
                                cePhr,
                                gv.PhraseSeperator,
                                ce_rule_probability, ce_lex_probability, ecRuleProb, ecLexProb, gv.PhraseSeperator, ce_bestPOS);
                            }
                            if (gv.WithFreq) ceW.Write("{0}{1}", gv.PhraseSeperator, ce_bestFreq);

                            ecW.Write("{0}{1}{2}{3}{4:F8} {5:F8} {6:F8} {7:F8}",
                                cePhr,
                                gv.PhraseSeperator,
                                ceTopick,
                                gv.PhraseSeperator,
                                ecRuleProb, ecLexProb, ce_rule_probability, ce_lex_probability);
                        }
                        // Both outputs get the exponentials of the E2C and then the C2E
                        // insert/delete counts, e.g. a count of 2 is written as 7.38905610.
                        if (gv.To_Append_InsertDel > 0)
                        {
                            ceW.Write(" {0:F8} {1:F8}", Math.Exp(ins_del_count_ec2ce), Math.Exp(ins_del_count_ce2ec));
                            ecW.Write(" {0:F8} {1:F8}", Math.Exp(ins_del_count_ec2ce), Math.Exp(ins_del_count_ce2ec));
                        }

                        ceW.WriteLine();
                        ecW.WriteLine();
                    }
                }
            }

            // These counts cover only the lines read before the loop stopped.
            Console.Error.WriteLine("\tC2E_mismatch_count={0} ; E2C_mismatch_count={1} ; Total_matched_count={2}", ceMisMatchCount, ecMisMatchCount, matchCount);
            ceW.Close();
            ecW.Close();
            ceReader.Close();
            ecReader.Close();
        }

        /// <summary>
        /// Appends to each line of PhraseC2EFile.Score a probability for its source phrase, using
        /// phrase counts from PhraseC2EFile.Count. A multi-word phrase gets the mean of its count
        /// divided by the counts of its two shorter sub-phrases, one without the last word and one
        /// without the first; a single word gets its count over the summed counts of all single
        /// words.
        /// </summary>
        private void AddProbOfProduceSrcPhr()
        {
            IDictionary<string, int> phrcnt = new Dictionary<string, int>();
            ulong srcphritemcount = 0;
            StreamReader sr = new StreamReader(gv.SysPath + gv.PhraseC2EFile + ".Count", gv.defaultEncoding);
            while (!sr.EndOfStream)
            {
                string[] items = sr.ReadLine().Trim().Split(new string[] { gv.PhraseSeperator }, StringSplitOptions.RemoveEmptyEntries);
                string k = items[0].Trim();
                // Counts are parsed as float and truncated toward zero; a repeated key makes
                // Dictionary.Add throw.
                int v = (int)float.Parse(items[1].Trim());
                phrcnt.Add(k, v);

                // Keys without a space are single words; their counts sum to the denominator for
                // one-word phrases.
                if (k.IndexOf(" ") < 0) srcphritemcount += (ulong)v;

            }
            sr.Close();

            StreamReader srscore = new StreamReader(gv.SysPath + gv.PhraseC2EFile + ".Score", gv.defaultEncoding);
            FileWriter fw = new FileWriter(gv.SysPath + gv.PhraseC2EFile + ".Score.SrcProb", false, gv.defaultEncoding);

            while (!srscore.EndOfStream)
            {
                string line = srscore.ReadLine().Trim();
                // Only the first field, the source phrase, is looked up.
                string items = line.Split(new string[] { gv.PhraseSeperator }, StringSplitOptions.RemoveEmptyEntries)[0].Trim();
                string[] src_tokens = items.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                float prob_ofsrc = 0;
                try
                {
                    float ori_srcCount = phrcnt[items];
                    if (src_tokens.Length > 1)
                    {

                        string src1 = "", src2 = "";
                        // src1 drops the last token and src2 the first: for a b c they are a b and
                        // b c.
                        for (int i = 0; i < src_tokens.Length - 1; i++)
                        {
                            src1 += src_tokens[i] + " ";
                        }
                        for (int i = 1; i < src_tokens.Length; i++)
                        {
                            src2 += src_tokens[i] + " ";
                        }
                        src1 = src1.Trim(); src2 = src2.Trim();

                        // Example: a b c with count 4, a b with 8 and b c with 16 gives (0.5 +
                        // 0.25) / 2 = 0.375.
                        prob_ofsrc = (ori_srcCount / phrcnt[src1] + ori_srcCount / phrcnt[src2]) / 2;

                    }
                    else
                    {
                        // Example: a word with count 5 among single-word counts summing to 100
                        // gives 0.05.
                        prob_ofsrc = ori_srcCount / srcphritemcount;
                    }

                    fw.WriteLine("{0}{1}{2}", line, gv.PhraseSeperator, prob_ofsrc);
                }
                catch
                {
                    // A phrase or sub-phrase missing from the count table makes the lookup throw,
                    // and the line is written with 0.
                    fw.WriteLine("{0}{1}{2}", line, gv.PhraseSeperator, prob_ofsrc);
                }
            }
            srscore.Close();
            fw.Close();
        }


        /// <summary>
        /// Decides whether a phrase pair is dropped by the punctuation filter; true means drop.
        /// </summary>
        private bool IsBadTranslation(string sPhr, string ePhr)
        {

            // One leading and one trailing comma are removed from each side before comparing.
            sPhr = Regex.Replace(sPhr, "^\\,|\\,$", "");
            ePhr = Regex.Replace(ePhr, "^\\,|\\,$", "");

            // Sides that are identical after that are always kept.
            if (sPhr.Equals(ePhr)) return false;

            // $number on exactly one side rejects the pair.
            if ((sPhr.IndexOf("$number") >= 0 && ePhr.IndexOf("$number") < 0) ||
                (sPhr.IndexOf("$number") < 0 && ePhr.IndexOf("$number") >= 0)) return true;

            string[] sW = sPhr.Split(' '); string[] eW = ePhr.Split(' ');
            // A lone period as the translation of a multi-word source is rejected.
            if (eW.Length == 1 && eW[0].Equals(".") && sW.Length > 1) return true;

            // Collects each side's punctuation tokens in order; only whole tokens found in
            // puncList count, so a comma attached to a word is not seen.
            IList<string> sPuncs = new List<string>();
            for (int i = 0; i < sW.Length; i++)
                if (puncList.ContainsKey(sW[i])) sPuncs.Add(sW[i]);

            IList<string> ePuncs = new List<string>();
            for (int i = 0; i < eW.Length; i++)
                if (puncList.ContainsKey(eW[i])) ePuncs.Add(eW[i]);


            // The pair passes only if both sides have the same punctuation tokens in the same
            // order. Example: a , b against x y is rejected, one comma against none, while a ( b )
            // against ( x ) is kept.
            if (sPuncs.Count != ePuncs.Count) return true;

            for (int i = 0; i < sPuncs.Count; i++)
            {
                if (!sPuncs[i].Equals(ePuncs[i])) return true;
            }

            return false;

        }
    }
}
