/*
 * Extracts hierarchical translation rules from a word-aligned parallel corpus. For each sentence
 * pair it finds every source/target span pair consistent with the alignment, then cuts one or two
 * nested pairs out of an enclosing pair to form rules with gaps. ExtractHierachialRules reads the
 * source, target and alignment files in step. GenValidPhrases builds the ordered span list,
 * GetRules_RemoveDup forms and de-duplicates rule strings, ReplacePlaceHolder filters and rewrites
 * them, and ReverseRule derives the target-to-source copy. ParallelExtractRules either runs this
 * once or splits the input into parts handled on separate tasks, then sorts and merges the
 * outputs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace ElnoRo
{
    class RuleExtraction
    {
        private BelviNex.GV gv = null;

        /// <summary>
        /// Placeholder spellings written on the target side of output rules; on the source side
        /// both gaps become newPlaceHolder.
        /// </summary>
        private string newFirstPlaceHolder = "#1";
        private string newSecondPlaceHolder = "#2";
        private string newPlaceHolder = "#";
        /// <summary>
        /// A source token that is exactly one of these characters makes PassPuncConstraint reject
        /// the rule; longer tokens made of them pass.
        /// </summary>
        private string midPoisonPuncs = ",.;!?:\"'()[]{}/*-~+=|<>^%&@`";

        /// <summary>
        /// All limits, separators, placeholders and file names used below are read from this shared
        /// gv object.
        /// </summary>
        public RuleExtraction(BelviNex.GV _gv)
        {
            gv = _gv;
        }

        /// <summary>
        /// Writes every rule of every sentence pair to s2tResultFile and its reversed form to
        /// t2sResultFile. The loop is driven by the alignment file: each alignment line is paired
        /// with the next line of the source and target files, so the three files must hold the same
        /// sentences in the same order.
        /// </summary>
        public void ExtractHierachialRules(bool isAddManulRule, string srcFile, string tarFile, string aligntableFile, 
            string s2tResultFile, string t2sResultFile)
        {
            DateTime startTime = DateTime.Now;
            Console.Error.WriteLine("Hiero Phrase Extracting ...");

            int lineIndex = 0;

            BelviNex.FileWriter s2tw = new BelviNex.FileWriter(s2tResultFile, false, gv.defaultEncoding);
            BelviNex.FileWriter t2sw = new BelviNex.FileWriter(t2sResultFile, false, gv.defaultEncoding);

            StreamReader srcr = new StreamReader(srcFile, BelviNex.FileEncoding.GetFileEncoding(srcFile, gv.defaultEncoding));
            StreamReader tarr = new StreamReader(tarFile, BelviNex.FileEncoding.GetFileEncoding(tarFile, gv.defaultEncoding));
            StreamReader aliR = new StreamReader(aligntableFile, BelviNex.FileEncoding.GetFileEncoding(aligntableFile, gv.defaultEncoding));

            string src = "";
            string tar = "";
            string alignStr = "";

            while ((alignStr = aliR.ReadLine()) != null)
            {
                lineIndex++;
                tar = tarr.ReadLine();
                src = srcr.ReadLine();

                //Generate all possible valid phrase pair list
                List<PhrasePair> ppList = GenValidPhrases(src, tar, alignStr);

                ExtractRule(ppList, src, tar, alignStr, s2tw, t2sw);
            }

            // Manual rules are appended after all extracted rules, through the same two writers.
            if (isAddManulRule)
            {
                AddManualRules(s2tw, t2sw);
            }

            srcr.Close();
            tarr.Close();
            aliR.Close();
            s2tw.Close();
            t2sw.Close();

            DateTime endTime = DateTime.Now;
            Console.Error.WriteLine("\tTime cost for Hierarchical rule extraction = {0}", (endTime - startTime).ToString());
        }

        /// <summary>
        /// Returns every source span of at most MaximumPhraseLen words that starts and ends on an
        /// aligned word and whose target span is consistent, meaning no target word inside it is
        /// aligned to a source word outside the source span. Matrix rows are source words and
        /// columns are target words. The list is kept ordered by InsertSortedList.
        /// </summary>
        private List<PhrasePair> GenValidPhrases(string cs, string es, string alignStr)
        {
            List<PhrasePair> ppList = new List<PhrasePair>();

            string[] es_words = es.Split(gv.spaceSeparator, StringSplitOptions.RemoveEmptyEntries);
            string[] cs_words = cs.Split(gv.spaceSeparator, StringSplitOptions.RemoveEmptyEntries);

            AlignmentMatrixInRule amatrix = new AlignmentMatrixInRule(cs_words.Length, es_words.Length);
            amatrix.FillMatrix_Aligntable(alignStr);

            for (int i = 0; i < cs_words.Length; i++)
            {
                // Spans that start on an unaligned word are skipped, so every span examined has at
                // least one aligned column and left_min never stays at -1.
                if (amatrix.IsSrcAligned(i) == true)
                {
                    for (int len = 1; len <= gv.MaximumPhraseLen; len++)
                    {
                        if (i + len > cs_words.Length)
                            break;

                        int left_min = -1;
                        int right_max = -1;

                        // j is the exclusive end of the span; a span longer than one word must
                        // also end on an aligned word, while unaligned words in its interior are
                        // allowed.
                        int j = i + len;
                        if (len <= 1 || amatrix.IsSrcAligned(j - 1) == true)
                        {
                            // Collects the smallest and largest target column reached by any word
                            // of the span; unaligned interior words add nothing.
                            List<int> cols = new List<int>();
                            for (int k = i; k < j; k++)
                            {
                                for (int m = 0; m < amatrix.colNum; m++)
                                {
                                    if (amatrix.matrix[k, m] == true && !cols.Contains(m))
                                    {
                                        cols.Add(m);
                                        if (left_min == -1 || left_min > m)
                                            left_min = m;
                                        if (right_max == -1 || right_max < m)
                                            right_max = m;
                                    }
                                }
                            }

                            // Consistency check: every source row aligned to any column from
                            // left_min to right_max must lie in [i, j). Example with source a b c,
                            // target x y z and links a-x, b-z, c-y: span a b reaches columns 0..2,
                            // but column 1 is linked to c, so it fails; span a b c passes and
                            // yields (0,2,0,2).
                            bool ok = true;
                            for (int k = left_min; k <= right_max; k++)
                            {
                                for (int m = 0; m < amatrix.rowNum; m++)
                                    if (amatrix.matrix[m, k] == true)
                                    {
                                        if (m < i || m >= j)
                                        {
                                            ok = false;
                                            break;
                                        }
                                    }
                                if (!ok)
                                    break;
                            }
                            if (ok)
                            {
                                // A target span wider than the limit leaves the len loop, so no
                                // longer span starting at this i is tried.
                                if(right_max + 1 - left_min > gv.MaximumPhraseLen)
                                    break;

                                string srcPhrase = UtilityFuc.GetPhrase(i, j - 1, cs_words);
                                string trgPhrase = UtilityFuc.GetPhrase(left_min, right_max, es_words);

                                PhrasePair pp = new PhrasePair();
                                pp.ssi = i; pp.sei = j - 1; pp.tsi = left_min; pp.tei = right_max;
                                // ssi and sei take the inclusive source bounds i and j - 1, tsi
                                // and tei the inclusive target bounds.
                                InsertSortedList(ppList, pp);
                            }
                        }
                    }
                }
            }
            return ppList;
        }

        /// <summary>
        /// Rebuilds the tokens and alignment matrix for the same sentence pair and passes them on;
        /// a sentence pair with no consistent span writes nothing.
        /// </summary>
        private void ExtractRule(List<PhrasePair> ppList, string srcstr, string tarstr,
            string alignStr, BelviNex.FileWriter s2tw, BelviNex.FileWriter t2sw)
        {
            if (ppList.Count == 0)
                return;

            string[] srcwords = srcstr.Split(gv.spaceSeparator, StringSplitOptions.RemoveEmptyEntries);
            string[] tarwords = tarstr.Split(gv.spaceSeparator, StringSplitOptions.RemoveEmptyEntries);

            AlignmentMatrixInRule amatrix = new AlignmentMatrixInRule(srcwords.Length, tarwords.Length);
            amatrix.FillMatrix_Aligntable(alignStr);

            GetRules_RemoveDup(ppList, srcwords, tarwords, s2tw, t2sw, amatrix);

        }//ExtractRule() function

       /// <summary>
       /// Keeps the list ordered by ssi ascending and, for equal ssi, by sei descending, so a span
       /// always comes before any different span nested inside it; GetRules_RemoveDup relies on
       /// this by pairing each entry only with later ones. Example: inserting (ssi 1, sei 3) into
       /// [(1,4),(1,2),(2,2)] passes (1,4) and is placed before (1,2).
       /// </summary>
       private void InsertSortedList(List<PhrasePair> pplist, PhrasePair pp)
        {
            int j = 0;
            for (; j < pplist.Count; j++)
            {
                if (pp.ssi <= pplist[j].ssi)
                {
                    if (pp.ssi == pplist[j].ssi)
                    {
                        if (pp.sei > pplist[j].sei)
                        {
                            pplist.Insert(j, pp);
                            break;
                        }
                    }
                    else
                    {
                        pplist.Insert(j, pp);
                        break;
                    }
                }
            }
            // Reached when no earlier slot was found, which includes an empty list.
            if (j >= pplist.Count)
                pplist.Add(pp);
        }

        /// <summary>
        /// Builds rules by taking an enclosing pair i and cutting out one nested pair j (one gap)
        /// or two nested pairs j and m (two gaps), each replaced by a placeholder on both sides. A
        /// rule is kept only if each side has at most MaximumTokenNum tokens, counting each
        /// placeholder as one. Strings are collected first, then de-duplicated, rewritten and
        /// written in both directions.
        /// </summary>
        private void GetRules_RemoveDup(List<PhrasePair> pplist, string[] srcwords, string[] tarwords, 
            BelviNex.FileWriter s2tw, BelviNex.FileWriter t2sw,
            AlignmentMatrixInRule amatrix)
        {
            string[] tarPOSs = null;
            // Each target token is split at its last POSSep into word and tag, and the word
            // overwrites the token in tarwords; every target token must therefore contain POSSep.
            if (gv.WithPOS)
            {
                tarPOSs = new string[tarwords.Length];
                for (int i = 0; i < tarwords.Length; i++)
                {
                    int posPos = tarwords[i].LastIndexOf(gv.POSSep);
                    tarPOSs[i] = tarwords[i].Substring(posPos + 1, tarwords[i].Length - posPos - 1);
                    tarwords[i] = tarwords[i].Substring(0, posPos);
                }
            }

            string sSepL = gv.PhraseSeperator;
            string sSepR = " " + gv.PhraseSeperator + " ";

            List<string> ruleList = new List<string>();

            for (int i = 0; i < pplist.Count - 1; i++)
            {
                for (int j = i + 1; j < pplist.Count; j++)
                {
                    // Only pairs where j lies inside i on the source end and on both target ends
                    // go on; the list order already gives j.ssi >= i.ssi.
                    if (pplist[i].sei < pplist[j].sei || pplist[i].tsi > pplist[j].tsi || pplist[i].tei < pplist[j].tei)
                        continue;

                    string src = "", trg = "";
                    StringBuilder strbuf = null;

                    // Each side counts the words of i left outside j plus one placeholder.
                    // Example: i = (0,2,0,2) and j = (1,1,2,2) over a b c / x y z give source a,
                    // gap, c and target x y, gap, three tokens each.
                    if ((pplist[j].ssi - pplist[i].ssi) + (pplist[i].sei - pplist[j].sei) + 1 <= gv.MaximumTokenNum
                        && (pplist[j].tsi - pplist[i].tsi) + (pplist[i].tei - pplist[j].tei) + 1 <= gv.MaximumTokenNum)
                    {
                        // GetPhrase returns an empty string when start > end, so a gap at either
                        // edge leaves a stray space that Trim removes.
                        src = UtilityFuc.GetPhrase(pplist[i].ssi, pplist[j].ssi - 1, srcwords);
                        src += " " + gv.FirstPlaceHolder + " ";
                        src += UtilityFuc.GetPhrase(pplist[j].sei + 1, pplist[i].sei, srcwords);
                        trg = UtilityFuc.GetPhrase(pplist[i].tsi, pplist[j].tsi - 1, tarwords);
                        trg += " " + gv.FirstPlaceHolder + " ";
                        trg += UtilityFuc.GetPhrase(pplist[j].tei + 1, pplist[i].tei, tarwords);

                        strbuf = new StringBuilder();
                        strbuf.Append(src.Trim());
                        strbuf.Append(" ");
                        strbuf.Append(sSepL);
                        strbuf.Append(" ");
                        strbuf.Append(trg.Trim());
                        strbuf.Append(" ");
                        strbuf.Append(sSepL);
                        strbuf.Append(" ");
                        // Fields are joined with PhraseSeperator padded by spaces;
                        // ReplacePlaceHolder later splits on the bare separator and trims the word
                        // fields.
                        strbuf.Append(amatrix.GetAlignStr_Src(pplist[i], pplist[j])); 

                        // The POS field mirrors the target side, with tags in place of words.
                        if (gv.WithPOS)
                        {
                            string tarPOSStr = "";
                            tarPOSStr += UtilityFuc.GetPhrasePOS(pplist[i].tsi, pplist[j].tsi - 1, tarPOSs);
                            tarPOSStr += " " + gv.FirstPlaceHolder + " ";
                            tarPOSStr += UtilityFuc.GetPhrasePOS(pplist[j].tei + 1, pplist[i].tei, tarPOSs);

                            strbuf.Append(" ");
                            strbuf.Append(sSepL);
                            strbuf.Append(" ");
                            strbuf.Append(tarPOSStr.Trim());
                        }

                        ruleList.Add(strbuf.ToString());

                    }

                    // Every later entry m is tried as a second gap, whether or not the one-gap
                    // rule above met its limits.
                    for (int m = j + 1; m < pplist.Count; m++)
                    {
                        strbuf = new StringBuilder();

                        // m lies right of j in the source with at least one source word between
                        // them, but left of j in the target, so the gaps are swapped: the target
                        // shows the second placeholder before the first.
                        if (pplist[m].ssi > (pplist[j].sei + 1) && pplist[m].sei <= pplist[i].sei
                            && pplist[m].tsi >= pplist[i].tsi && pplist[m].tei < pplist[j].tsi)
                        {
                            // Each side now counts its remaining words plus two placeholders.
                            if ((pplist[j].ssi - pplist[i].ssi) + (pplist[m].ssi - (pplist[j].sei + 1))
                                + (pplist[i].sei - pplist[m].sei) + 2 <= gv.MaximumTokenNum
                                && (pplist[m].tsi - pplist[i].tsi) + (pplist[j].tsi - (pplist[m].tei + 1))
                                + (pplist[i].tei - pplist[j].tei) + 2 <= gv.MaximumTokenNum)
                            {
                                src = UtilityFuc.GetPhrase(pplist[i].ssi, pplist[j].ssi - 1, srcwords);
                                src += " " + gv.FirstPlaceHolder + " ";
                                src += UtilityFuc.GetPhrase(pplist[j].sei + 1, pplist[m].ssi - 1, srcwords);
                                src += " " + gv.SecondPlaceHolder + " ";
                                src += UtilityFuc.GetPhrase(pplist[m].sei + 1, pplist[i].sei, srcwords);

                                trg = UtilityFuc.GetPhrase(pplist[i].tsi, pplist[m].tsi - 1, tarwords);
                                trg += " " + gv.SecondPlaceHolder + " ";
                                trg += UtilityFuc.GetPhrase(pplist[m].tei + 1, pplist[j].tsi - 1, tarwords);
                                trg += " " + gv.FirstPlaceHolder + " ";
                                trg += UtilityFuc.GetPhrase(pplist[j].tei + 1, pplist[i].tei, tarwords);

                                // Replace collapses the double space left when the segment between
                                // the two gaps is empty, which can happen on the target side.
                                strbuf.Append(src.Replace("  ", " ").Trim());
                                strbuf.Append(" ");
                                strbuf.Append(sSepL);
                                strbuf.Append(" ");
                                strbuf.Append(trg.Replace("  ", " ").Trim());
                                strbuf.Append(" ");
                                strbuf.Append(sSepL);
                                strbuf.Append(" ");
                                strbuf.Append(amatrix.GetAlignStr_Src(pplist[i], pplist[j], pplist[m]));

                                if (gv.WithPOS)
                                {
                                    string tarPOSStr = "";
                                    tarPOSStr = UtilityFuc.GetPhrase(pplist[i].tsi, pplist[m].tsi - 1, tarPOSs);
                                    tarPOSStr += " " + gv.SecondPlaceHolder + " ";
                                    tarPOSStr += UtilityFuc.GetPhrase(pplist[m].tei + 1, pplist[j].tsi - 1, tarPOSs);
                                    tarPOSStr += " " + gv.FirstPlaceHolder + " ";
                                    tarPOSStr += UtilityFuc.GetPhrase(pplist[j].tei + 1, pplist[i].tei, tarPOSs);

                                    strbuf.Append(" ");
                                    strbuf.Append(sSepL);
                                    strbuf.Append(" ");
                                    strbuf.Append(tarPOSStr.Trim());
                                }

                                ruleList.Add(strbuf.ToString());
                            }
                        }
                        //If this 3rd phrase is on the right of j
                        else if (pplist[m].ssi > (pplist[j].sei + 1) && pplist[m].sei <= pplist[i].sei
                            && pplist[m].tsi > pplist[j].tei && pplist[m].tei <= pplist[i].tei
                            && (pplist[j].ssi - pplist[i].ssi) + (pplist[m].ssi - (pplist[j].sei + 1)) + (pplist[i].sei - pplist[m].sei) + 2 <= gv.MaximumTokenNum
                            && (pplist[j].tsi - pplist[i].tsi) + (pplist[m].tsi - (pplist[j].tei + 1)) + (pplist[i].tei - pplist[m].tei) + 2 <= gv.MaximumTokenNum)
                        {
                            // Here both gaps keep the same order on both sides, and the token
                            // limits are tested in the branch condition itself rather than in a
                            // nested test.
                            src = UtilityFuc.GetPhrase(pplist[i].ssi, pplist[j].ssi - 1, srcwords);
                            src += " " + gv.FirstPlaceHolder + " ";
                            src += UtilityFuc.GetPhrase(pplist[j].sei + 1, pplist[m].ssi - 1, srcwords);
                            src += " " + gv.SecondPlaceHolder + " ";
                            src += UtilityFuc.GetPhrase(pplist[m].sei + 1, pplist[i].sei, srcwords);

                            trg = UtilityFuc.GetPhrase(pplist[i].tsi, pplist[j].tsi - 1, tarwords);
                            trg += " " + gv.FirstPlaceHolder + " ";
                            trg += UtilityFuc.GetPhrase(pplist[j].tei + 1, pplist[m].tsi - 1, tarwords);
                            trg += " " + gv.SecondPlaceHolder + " ";
                            trg += UtilityFuc.GetPhrase(pplist[m].tei + 1, pplist[i].tei, tarwords);

                            strbuf.Append(src.Replace("  ", " ").Trim());
                            strbuf.Append(" ");
                            strbuf.Append(sSepL);
                            strbuf.Append(" ");
                            strbuf.Append(trg.Replace("  ", " ").Trim());
                            strbuf.Append(" ");
                            strbuf.Append(sSepL);
                            strbuf.Append(" ");
                            strbuf.Append(amatrix.GetAlignStr_Src(pplist[i], pplist[j], pplist[m]));

                            if (gv.WithPOS)
                            {
                                string tarPOSStr = "";
                                tarPOSStr = UtilityFuc.GetPhrase(pplist[i].tsi, pplist[j].tsi - 1, tarPOSs);
                                tarPOSStr += " " + gv.FirstPlaceHolder + " ";
                                tarPOSStr += UtilityFuc.GetPhrase(pplist[j].tei + 1, pplist[m].tsi - 1, tarPOSs);
                                tarPOSStr += " " + gv.SecondPlaceHolder + " ";
                                tarPOSStr += UtilityFuc.GetPhrase(pplist[m].tei + 1, pplist[i].tei, tarPOSs);

                                strbuf.Append(" ");
                                strbuf.Append(sSepL);
                                strbuf.Append(" ");
                                strbuf.Append(tarPOSStr.Trim());
                            }

                            ruleList.Add(strbuf.ToString());
                        }
                    }
                }
            }

            if (ruleList.Count > 0)
            {
                // Duplicates are dropped only within this sentence pair's list, so the same rule
                // from another line is written again. ReplacePlaceHolder can reject a rule, and
                // then neither direction is written.
                Dictionary<string, string> oldRuleList = new Dictionary<string, string>();
                foreach (string oldRule in ruleList)
                {
                    if (!oldRuleList.ContainsKey(oldRule))
                    {
                        oldRuleList.Add(oldRule, "");
                        string newRule = ReplacePlaceHolder(oldRule);
                        if (newRule != null)
                        {
                            s2tw.WriteLine(newRule);
                            // The target-to-source line is derived from the already rewritten
                            // source-to-target line.
                            t2sw.WriteLine(ReverseRule(newRule));
                        }
                    }
                }
            }

        }//GetRules_RemoveDup function

        /// <summary>
        /// Reads lines of the form source ==&gt; target1 | target2 from ExtractorDataPath. Each
        /// target becomes a pair of lines joined with the bare PhraseSeperator and the fixed
        /// alignment 0-0, without passing through ReplacePlaceHolder or the token limits. A missing
        /// file only prints a warning.
        /// </summary>
        private void AddManualRules(BelviNex.FileWriter s2tw, BelviNex.FileWriter t2sw)
        {
            string manuallyBuiltRuleFileName = Path.Combine(gv.ExtractorDataPath, gv.manullyBuiltRuleFile);

            if (!File.Exists(manuallyBuiltRuleFileName))
            {
                Console.Error.WriteLine("\tWarning: Can not find the manually-built rule file {0} !", manuallyBuiltRuleFileName);
                return;
            }

            StreamReader sr = new StreamReader(manuallyBuiltRuleFileName, BelviNex.FileEncoding.GetFileEncoding(manuallyBuiltRuleFileName, gv.defaultEncoding));
            while (!sr.EndOfStream)
            {
                string tempLine = sr.ReadLine().Trim();
                if (tempLine.Equals(""))
                    continue;

                string[] items = tempLine.Split(new string[] { "==>" }, StringSplitOptions.RemoveEmptyEntries);
                // Lines with no part after ==> are ignored; parts after the second are not used.
                if (items.Length >= 2)
                {
                    string src = items[0].Trim();
                    string[] trgs = items[1].Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries);

                    foreach (string tempTrg in trgs)
                    {
                        string trg = tempTrg.Trim();
                        string tempStr = src + gv.PhraseSeperator + trg + gv.PhraseSeperator + "0-0";
                        string reverseStr = trg + gv.PhraseSeperator + src + gv.PhraseSeperator + "0-0";

                        // The loop runs Cutoff_Phrase + 1 times; with Cutoff_Phrase = 2 each entry
                        // is written three times in each direction.
                        for (int i = 0; i <= gv.Cutoff_Phrase; i++)
                        {
                            s2tw.WriteLine(tempStr);
                            t2sw.WriteLine(reverseStr);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when the string has fewer than three fields or its source side fails
        /// PassPuncConstraint; otherwise it rejoins the fields with newSeparateString. Both source
        /// gaps become newPlaceHolder, which loses nothing because the source side always has the
        /// first gap before the second. The target keeps #1 and #2 to show which source gap each
        /// target gap matches.
        /// </summary>
        private string ReplacePlaceHolder(string s2tStr)
        {
            string[] items = s2tStr.Split(new string[] { gv.PhraseSeperator }, StringSplitOptions.RemoveEmptyEntries);
            if (items.Length < 3)
                return null;

            if (!PassPuncConstraint(items[0], items[1]))
                return null;

            items[0] = items[0].Replace(gv.FirstPlaceHolder, newPlaceHolder).Replace(gv.SecondPlaceHolder, newPlaceHolder).Trim();
            items[1] = items[1].Replace(gv.FirstPlaceHolder, newFirstPlaceHolder).Replace(gv.SecondPlaceHolder, newSecondPlaceHolder).Trim();

            StringBuilder newStr = new StringBuilder();
            newStr.Append(items[0]);
            newStr.Append(gv.newSeparateString);
            newStr.Append(items[1]);
            newStr.Append(gv.newSeparateString);
            // The third field is the alignment string, appended without trimming.
            newStr.Append(items[2]);

            if (gv.WithPOS)
            {
                // With POS enabled a fourth field must be present.
                items[3] = items[3].Replace(gv.FirstPlaceHolder, newFirstPlaceHolder).Replace(gv.SecondPlaceHolder, newSecondPlaceHolder).Replace("  ", " ").Trim();
                newStr.Append(gv.newSeparateString);
                newStr.Append(items[3]);
            }

            return newStr.ToString();
        }

        /// <summary>
        /// Only the source side is examined: it fails when empty or when any space-separated token
        /// is a single character listed in midPoisonPuncs.
        /// </summary>
        private bool PassPuncConstraint(string srcStr, string trgStr)
        {
            if (string.IsNullOrEmpty(srcStr))
            {
                return false;
            }

            string[] ss = srcStr.Split(gv.spaceSeparator, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < ss.Length; i++)
            {
                if (ss[i].Length == 1 && midPoisonPuncs.IndexOf(ss[i]) >= 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Swaps the first two fields and flips each alignment entry a-b to b-a, so 0-1 2-0 becomes
        /// 1-0 0-2. Entries without exactly one dash are dropped, and any field after the
        /// alignment, such as the POS pattern, is not carried over. Empty input, or fewer than
        /// three fields, gives an empty string.
        /// </summary>
        private string ReverseRule(string s2tFormatStr)
        {
            if (s2tFormatStr == null || s2tFormatStr.Equals(""))
                return "";

            string[] items = s2tFormatStr.Split(new string[] { gv.newSeparateString }, StringSplitOptions.RemoveEmptyEntries);
            if(items.Length < 3)
                return "";

            //Reverse Alignment
            string[] aligns = items[2].Split(gv.spaceSeparator, StringSplitOptions.RemoveEmptyEntries);

            StringBuilder newStr = new StringBuilder();
            newStr.Append(items[1]);
            newStr.Append(gv.newSeparateString);
            newStr.Append(items[0]);
            newStr.Append(gv.newSeparateString);
            for (int i = 0; i < aligns.Length; i++)
            {
                string[] site = aligns[i].Split(new char[] { '-' });
                if (site.Length == 2)
                {
                    newStr.Append(site[1] + "-" + site[0]);
                    if (i != aligns.Length - 1)
                        newStr.Append(" ");
                }
            }

            return newStr.ToString();
        }

        /// <summary>
        /// With one thread, extraction runs directly into PhraseC2EFile and PhraseE2CFile, and each
        /// is sorted into SysPath with a .sorted suffix. Otherwise each input file is split into
        /// NumThread parts, and each part is extracted and sorted on its own task by AsyncDecode.
        /// The per-part sorted files are then merged into the same final names.
        /// </summary>
        internal void ParallelExtractRules(string srcFile, string trgFile, string aliFile)
        {
            DateTime startTime = DateTime.Now;
            
            //Extract phrases from parallel training data (src file, trg file and alignment file)
            BelviNex.Sort sort = new BelviNex.Sort(gv);
            Console.Error.WriteLine("\tExtracting rule table with {0} threads...", gv.NumThread);

            if (gv.NumThread == 1)
            {
                ExtractHierachialRules(true, srcFile, trgFile, aliFile, gv.PhraseC2EFile, gv.PhraseE2CFile);
                sort.sort(gv.PhraseC2EFile, Path.Combine(gv.SysPath, gv.PhraseC2EFile) + ".sorted");
                sort.sort(gv.PhraseE2CFile, Path.Combine(gv.SysPath, gv.PhraseE2CFile) + ".sorted");

                // Unsorted outputs are removed unless isKeepTmpFiles is set.
                if (!gv.isKeepTmpFiles)
                {
                    File.Delete(gv.PhraseC2EFile);
                    File.Delete(gv.PhraseE2CFile);
                }

                DateTime callTime = DateTime.Now;
                Console.Error.WriteLine("\tSingle-thread rule extraction time cost is {0}", (callTime - startTime).ToString());
                return;
            }

            BelviNex.FileSplitMerge ms = new BelviNex.FileSplitMerge(gv);

            //Split files
            ms.SplitFile(srcFile, gv.NumThread);
            // AsyncDecode and the cleanup below expect each part at the original file name with
            // the part index appended.
            ms.SplitFile(trgFile, gv.NumThread);
            ms.SplitFile(aliFile, gv.NumThread);

            //Call rule extraction multi-threaded
            ExtractRuleDelegate[] caller = new ExtractRuleDelegate[gv.NumThread];
            IAsyncResult[] ar = new IAsyncResult[gv.NumThread];
            for (int i = 0; i < gv.NumThread; i++)
            {
                caller[i] = new ExtractRuleDelegate(AsyncDecode);
                // Copying i into id gives each lambda its own index; capturing the loop variable
                // would let a task see a later value of i.
                int id = i;
                ar[i] = System.Threading.Tasks.Task.Run(() => caller[id](id, srcFile, trgFile, aliFile));
            }

            for (int i = 0; i < gv.NumThread; i++)
            {
                // Waiting on the handle blocks until the task ends; Task.Wait then rethrows,
                // wrapped in an AggregateException, any exception the part raised.
                ar[i].AsyncWaitHandle.WaitOne();
                ((System.Threading.Tasks.Task)ar[i]).Wait();
            }

            //Collect all extracted rule files and merge and sort the all
            List<string> phrC2EFiles = new List<string>();
            List<string> phrE2CFiles = new List<string>();
            for (int i = 0; i < gv.NumThread; i++)
            {
                phrC2EFiles.Add( gv.PhraseC2EFile + i + ".sorted" );
                phrE2CFiles.Add( gv.PhraseE2CFile + i + ".sorted");
            }
            // The sorted per-part files from all tasks are merged into the final sorted tables
            // under SysPath.
            sort.MergeSortedFiles(phrC2EFiles, Path.Combine(gv.SysPath, gv.PhraseC2EFile) + ".sorted");
            sort.MergeSortedFiles(phrE2CFiles, Path.Combine(gv.SysPath, gv.PhraseE2CFile) + ".sorted");

            //Remove all the temp train parts and rule encoding parts of source and target
            if (!gv.isKeepTmpFiles)
            {
                // Removes the split inputs and both the unsorted and the sorted per-part outputs.
                for (int i = 0; i < gv.NumThread; i++)
                {
                    File.Delete(srcFile + i);
                    File.Delete(trgFile + i);
                    File.Delete(aliFile + i);
                    File.Delete(gv.PhraseC2EFile + i);
                    File.Delete(gv.PhraseE2CFile + i);
                    File.Delete(gv.PhraseC2EFile + i + ".sorted");
                    File.Delete(gv.PhraseE2CFile + i + ".sorted");
                }
            }

            DateTime endTime = DateTime.Now;
            Console.Error.WriteLine("\n\tParallel rule extraction time cost is {0}", (endTime - startTime).ToString());
        }

       
        /// <summary>
        /// Handles part id by extracting from the part files into part-numbered outputs, then
        /// sorting them into .sorted copies. Only part 0 adds manual rules, so they appear once in
        /// the merged table.
        /// </summary>
        internal void AsyncDecode(int id, string srcFile, string trgFile, string aliFile)
        {
            ExtractHierachialRules(id == 0, srcFile + id, trgFile + id, aliFile + id, gv.PhraseC2EFile + id, gv.PhraseE2CFile + id);

            BelviNex.Sort sort = new BelviNex.Sort(gv);
            sort.sort(gv.PhraseC2EFile + id, gv.PhraseC2EFile + id + ".sorted");
            sort.sort(gv.PhraseE2CFile + id, gv.PhraseE2CFile + id + ".sorted");
        }

    }
}
