/*
 * Builds a phrase-pair count table from word-aligned sentence pairs using only sorted files and
 * streaming merges. GetAllPhrases writes each extracted pair with a fractional count 1/Denominator
 * to .pass1 (target first), and the same count for its source and target alone to .src and .tgt.
 * GatherCounts sorts these, sums duplicate lines with CountMarginal, folds each pair's alignments
 * together in PredomAlign, attaches the target total in Merge1 and, after re-sorting on source,
 * the source total in Merge2. Each merge walks two sorted streams forward in step, so both inputs
 * must share one sort order; intermediate files are deleted once merged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Common.IO;
using Common.Utils;
using Common.MT.WordAlignment;
using Common.Collections;


namespace Common.MT.DiscPhrases
{
    public class DiscPhrasesBuilder
    {

        /// <summary>
        /// The result is sDiscPhraseFile + ".counts", one line per pair as "src ||| tgt |||
        /// count:align ... ||| pairCount tgtCount srcCount".
        /// </summary>
        public void Extract(string sDiscPhraseFile, IEnumerable<WordAlignedPair> alignments,
                                  int iLen, int iGaps, int iSpan, int iMaxSent)
        {
            DiscPhraseExtractor discPhraseExtractor = new DiscPhraseExtractor(iLen, iSpan, iGaps, iMaxSent);

            using (new Timer("Extracting phrases"))
                GetAllPhrases(alignments, discPhraseExtractor, sDiscPhraseFile);

            GatherCounts(sDiscPhraseFile);
        }

        //Assumes these files are sorted for Merge1
        public void GatherCounts(string sDiscPhraseFile)
        {
            //sort the source phrases
            string SrcPhrases = sDiscPhraseFile + ".src";
            string SrcPhrasesS = SrcPhrases + ".sorted";

            using (new Timer("Sorting LHS"))
            {
                Sort(SrcPhrases, SrcPhrasesS);
                // Each unsorted input is deleted once its sorted copy exists; the sorted .src copy
                // is kept until Merge2 needs it.
                File.Delete(SrcPhrases);
            }

            //do the same for the target phrases
            string TgtPhrases = sDiscPhraseFile + ".tgt";
            string TgtPhrasesS = TgtPhrases + ".sorted";
            using (new Timer("Sorting RHS"))
            {
                Sort(TgtPhrases, TgtPhrasesS);
                File.Delete(TgtPhrases);
            }

            //merge and maximize counts for pass1/tgt
            string pass1 = sDiscPhraseFile + ".pass1";
            string pass1S = pass1 + ".sorted";
            using (new Timer("Sorting pass1 pairs"))
                Sort(pass1, pass1S);

            string pass2 = sDiscPhraseFile + ".pass2";
            using (new Timer("Merging RHS counts"))
            {
                // Merge1 only moves forward through the target totals, so pass1S and TgtPhrasesS
                // must be sorted the same way.
                Merge1(pass1S, TgtPhrasesS, pass2);
                File.Delete(pass1S);
                File.Delete(TgtPhrasesS);
            }

            //now take sum of pass2 counts to produce count(src) = sum(count(src,tgt1)+count(src,tgt2)+...)
            string pass2S = pass2 + ".sorted";
            using (new Timer("Sorting pass2 pairs"))
            {
                // pass2 lines begin with the source phrase, so this sort groups them by source for
                // Merge2.
                Sort(pass2, pass2S);
                File.Delete(pass2);
            }

            //Now merge the counts in.
            using (new Timer("Merging LHS counts"))
            {
                Merge2(pass2S, SrcPhrasesS, sDiscPhraseFile + ".counts");
                File.Delete(pass2S);
                File.Delete(SrcPhrasesS);
            }
        }


        /// <summary>
        /// Ordinal prefix test; keys from CountMarginal end in " |||", so target "a" matches "a |||
        /// b ||| ..." but not "a b ||| ...".
        /// </summary>
        bool MyStartsWith(string s1, string s2)
        {
            if (s1.Length < s2.Length)
                return false;
            return String.CompareOrdinal(s1.Substring(0, s2.Length), s2) == 0;
        }


        // <src> ||| <tgt> ||| <align> [SEP] <count>
        private void Merge1(string sPass1Sorted, string sTgtSorted, string sPass2)
        {
            //if eof pass2, stop
            //if not starts with, get buffer of everything with the same src and align features, then advance src file
            //write down pass2 file, read next pass2 line.
            IEnumerator<Pair<String, double>> pass1 = PredomAlign(CountMarginal(FileEnum.GetLines(sPass1Sorted,m_enc))).GetEnumerator();
            // pass1 yields one entry per target and source pair as "tgt ||| src ||| c:align ..."
            // with the summed pair count; tgt yields each key "tgt |||" with its total count.
            IEnumerator<Pair<String, double>> tgt = CountMarginal(FileEnum.GetLines(sTgtSorted, m_enc)).GetEnumerator();

            // Fetches the first target so tgt.Current is valid for the first prefix test.
            if (!tgt.MoveNext()) throw new Exception("empty tgt sides!");

            using (pass1)
            using (tgt)
            using (StreamWriter sw = new StreamWriter(sPass2, false, m_enc))
            {
                while (pass1.MoveNext())
                {
                    // Skips forward to the target total for this pair; running out means the
                    // pair's target is absent from the .tgt stream, and it throws.
                    while (!MyStartsWith(pass1.Current.First, tgt.Current.First))
                        if (!tgt.MoveNext()) throw new Exception("Premature end of tgt sides!");

                    // Splits "tgt ||| src ||| aligns" at its first two five-character dividers and
                    // writes the pair back source first, followed by the pair count and the target
                    // count.
                    int iSep = FindDivider(pass1.Current.First);
                    int iTgtSep = FindDivider(pass1.Current.First, iSep + 5);
                    String sAlignments = pass1.Current.First.Substring(iTgtSep + 5);
                    String sSrc = pass1.Current.First.Substring(iSep + 5, iTgtSep - (iSep + 5));
                    String sTgt = pass1.Current.First.Substring(0, iSep);

                    

                    sw.WriteLine("{0} ||| {1} ||| {2} ||| {3} {4}", sSrc, sTgt, sAlignments, pass1.Current.Second, tgt.Current.Second);
                }
            }

        }

        //s[SEP]<align>:<count> ||| ||| means we are switching to a new phrase, reset buffer
        private IEnumerable<Pair<String, double>> PredomAlign(IEnumerable<Pair<String, double>> e)
        {
            // Groups adjacent entries sharing target and source but differing in alignment: "t |||
            // s ||| A1 |||" 0.5 and "t ||| s ||| A2 |||" 0.25 become "t ||| s ||| 0.5:A1 0.25:A2"
            // with 0.75. Entries SplitApart rejects are dropped.
            string cur_pair = "";
            StringBuilder buf = new StringBuilder();
            bool fFirst = true;
            double dCum = 0.0;

            foreach (Pair<String, double> p in e)
            {
                String sPair, sAlign;
                if (SplitApart(p.First, out sPair, out sAlign))
                {
                    if (fFirst)
                    {
                        fFirst = false;
                        cur_pair = sPair;
                        buf.AppendFormat(" {0}:{1}", p.Second, sAlign);
                        dCum = p.Second;
                    }
                    else if (String.CompareOrdinal(sPair, cur_pair) == 0)
                    {
                        dCum += p.Second;
                        buf.AppendFormat(" {0}:{1}", p.Second, sAlign);
                    }
                    else
                    {
                        yield return new Pair<string, double>(cur_pair + " |||" + buf.ToString(), dCum);
                        dCum = p.Second;
                        cur_pair = sPair;
                        buf = new StringBuilder();
                        buf.AppendFormat(" {0}:{1}", p.Second, sAlign);
                    }
                }
            }
            // Flushes the last group; fFirst still true means no entry was accepted, so nothing is
            // yielded.
            if (!fFirst)
                yield return new Pair<string, double>(cur_pair + " |||" + buf.ToString(), dCum);

        }

        //Split string by divider
        //returns false if string has no divider.
        //everything before first div is sPair, rest is sAlign
        private bool SplitApart(string s, out string sPair, out string sAlign)
        {
            sPair = "";
            sAlign = "";

            // Removes the trailing " |||" that CountMarginal leaves on every key before looking
            // for the divider after the source phrase.
            s = s.Substring(0, s.Length - " |||".Length);
            int div = SecondDiv(s);
            if (div == -1)
                return false;

            sPair = s.Substring(0, div);
            sAlign = s.Substring(div + 5);
            return true;
        }

        private bool SamePair(string s1, string s2)
        {
            int iDiv1 = SecondDiv(s1);
            int iDiv2 = SecondDiv(s2);
            if (iDiv1 != iDiv2)
                return false;

            return String.CompareOrdinal(s1.Substring(0, iDiv1), s2.Substring(0, iDiv2)) == 0;
        }


        private bool SameTriple(string s1, string s2)
        {
            int iDiv1 = ThirdDiv(s1);
            int iDiv2 = ThirdDiv(s2);
            if (iDiv1 != iDiv2)
                return false;

            return String.CompareOrdinal(s1.Substring(0, iDiv1), s2.Substring(0, iDiv2)) == 0;
        }

        private int SecondDiv(string s)
        {
            return FindDivider(s, FindDivider(s) + 5);
        }

        private int ThirdDiv(string s)
        {
            return FindDivider(s, FindDivider(s,FindDivider(s) + 5) + 5);
            }

        private int FindDivider(string s)
        {
            return FindDivider(s, 0);
        }

        //find index of divider; divider is " ||| " in s. returns -1 if divider not found, first char of divider otherwise.
        private int FindDivider(string s, int iPos)
        {
            if (iPos == -1)
                return -1;

            // The scan stops before s.Length − 5, so a divider counts only when at least one
            // character follows it.
            for (int i = iPos; i < s.Length - 5; i++)
            {
                //           v---- LENGTH OF DIVIDER - 1!!!
                if (s[i] == ' ' && s[i + 1] == '|' && s[i + 2] == '|' && s[i + 3] == '|' && s[i + 4] == ' ')
                    return i;
            }
            return -1;
        }

        private int FindLastDivider(string s)
        {
            // Starts at the last place a five-character divider fits, so unlike FindDivider it
            // also finds one ending the string.
            for (int i = s.Length - 5; i  >= 0  ; i--)
            {
                //           v---- LENGTH OF DIVIDER - 1!!!
                if (s[i] == ' ' && s[i + 1] == '|' && s[i + 2] == '|' && s[i + 3] == '|' && s[i + 4] == ' ')
                    return i;
            }
            return -1;

        }
         
        

        //gets counts for each string by adding up the statistics for each string in sorted input.
        // input: {s || s || stats}
        // output: {s || s || stats [SEP] count(s)}
        // count(key) = sum count(key , i)  all i
        private IEnumerable<Pair<String,double>> CountMarginal(IEnumerable<string> e)
        {
            // Sums the trailing counts of adjacent lines with the same key, the text up to and
            // including the last " |||": "a ||| 0.500" then "a ||| 0.250" yield ("a |||", 0.75).
            // Equal keys must be adjacent, which sorted input gives.
            string curKey = null;
            double cur = 0.0;
            foreach (String s in e)
            {
                int iSep = FindLastDivider(s);
                if (iSep == -1)
                    throw new Exception("ill-formed string: " + s);
                string sKey = s.Substring(0, iSep + " |||".Length);
                double dCur = double.Parse(s.Substring(iSep + 5));
                if (curKey == null)
                {  
                    curKey = sKey;
                    cur = dCur;
                }
                else if (String.CompareOrdinal(curKey, sKey) == 0)
                {
                        cur += dCur;
                }
                else
                {
                    yield return new Pair<string, double>(curKey, cur);
                    curKey = sKey;
                    cur = dCur;
                }
            }
            if (curKey != null)
                yield return new Pair<string, double>(curKey, cur);
        }

        //take from pass2 and the src counts and output in original-src ||| fmt
        private void Merge2(string sPass2Sorted, string sSrcSorted, string sPhrasePairFile)
        {
            // if it does start with, output count and the string.
            IEnumerator<String> pass2 = FileEnum.GetLines(sPass2Sorted,m_enc).GetEnumerator();
            // src yields each key "src |||" with its total; pass2 lines start with the source, so
            // the same forward-only prefix matching as in Merge1 applies and a missing source
            // throws.
            IEnumerator<Pair<String, double>> src = CountMarginal(FileEnum.GetLines(sSrcSorted, m_enc)).GetEnumerator();

            if (!src.MoveNext()) throw new Exception("empty src sides!");

            using (pass2)
            using (src)
            using (StreamWriter sw = new StreamWriter(sPhrasePairFile, false, m_enc))
            {
                while (pass2.MoveNext())
                {
                    while (!MyStartsWith(pass2.Current, src.Current.First))
                        if (!src.MoveNext()) throw new Exception("Premature end of src sides!");

                    // Appends the source total, completing "src ||| tgt ||| aligns ||| pairCount
                    // tgtCount srcCount".
                    sw.WriteLine("{0} {1}", pass2.Current, src.Current.Second);
                    
                }
            }
        }

        /// <summary>
        /// UTF-8 without a byte order mark, for every file written and read here.
        /// </summary>
        UTF8Encoding m_enc = new UTF8Encoding(false);
        /// <summary>
        /// Writes the three unsorted inputs for GatherCounts in one pass over the alignments,
        /// logging every 1000 sentence pairs.
        /// </summary>
        private void GetAllPhrases(IEnumerable<WordAlignedPair> alignments,
                                   DiscPhraseExtractor discPhraseExtractor, string phrFile)
        {
            using (StreamWriter phrasePairFile = new StreamWriter(phrFile + ".pass1",false,m_enc))
            using (StreamWriter sourcePhrasesFile = new StreamWriter(phrFile + ".src", false, m_enc))
            using (StreamWriter targetPhrasesFile = new StreamWriter(phrFile + ".tgt", false, m_enc))
            {
                int iSentence = 0;
                foreach (WordAlignedPair wordPair in alignments)
                {
                    if (++iSentence % 1000 == 0) Logger.WriteLine("Alignment {0}", iSentence);
                    foreach (RawPhrasePair discPhrase in discPhraseExtractor.Phrases(wordPair))
                    {
                        WritePhrase(discPhrase, phrasePairFile, sourcePhrasesFile, targetPhrasesFile);
                    }
                }
            }
        }

        /// <summary>
        /// Each pair adds 1/Denominator, written with three decimals, to its pair, source and
        /// target totals. The divider scans need a space before each |||, so later parsing relies
        /// on Source and Target ending in a space.
        /// </summary>
        void WritePhrase(RawPhrasePair discPhrase, StreamWriter swPhrases, StreamWriter swSource, StreamWriter swTarget)
        {
            // phrase printing
            swPhrases.WriteLine("{0}||| {1}||| {2} ||| {3:0.000}", discPhrase.Target, discPhrase.Source, discPhrase.Alignment, 1.0 / discPhrase.Denominator);

            // source phrase counts
            swSource.WriteLine("{0}||| {1:0.000}", discPhrase.Source, 1.0 / discPhrase.Denominator);

            // target phrase counts
            swTarget.WriteLine("{0}||| {1:0.000}", discPhrase.Target, 1.0 / discPhrase.Denominator);
        }

        /// <summary>
        /// The merges need this output to put identical keys next to each other and to order the
        /// files they pair the same way.
        /// </summary>
        private void Sort(string sInfile, string sOutfile)
        {
            SortFile.InternalSort(sInfile, sOutfile);
        }
    }
}
