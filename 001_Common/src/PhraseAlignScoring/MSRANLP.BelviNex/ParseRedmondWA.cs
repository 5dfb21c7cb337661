/*
 * Converts word alignment records in the Redmond .wa layout into three line-parallel files holding
 * source sentences, target sentences and alignment pairs. Redmond2BeltatecWA opens the writers and
 * feeds either one input or each file named in a .list file to Redmond2BeltatecWA_sub, which reads
 * three lines per record and calls ParseRedmondWordAlignFormat. That parser rebuilds the target
 * sentence and sorts links into three groups separated by slashes. Depending on
 * gv.UseBeltatecAlignMerge it emits the first group directly or merges the second and third
 * through GetBeltatecAlign and IG.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Common.IO;

namespace BelviNex
{
    class ParseRedmondWA
    {
        // conversion of Redmond word alignment (.wa) format to BELTATEC word alignment format

        GV gv;
        /// <summary>
        /// Says which link group an index belongs to; each "/" token in a target word's link list
        /// moves it one step.
        /// </summary>
        enum AssociationType { Bidi, Forward, Backward };

        public ParseRedmondWA(GV _gv)
        {
            gv = _gv;
        }

        /// <summary>
        /// Convert .WA format alignments to out put target sentences and its align matrix.
        /// </summary>
        public void Redmond2BeltatecWA_sub(System.IO.StreamReader sr, FileWriter wS, FileWriter wT, FileWriter wA)
        {
            while (!sr.EndOfStream)
            {
                // Each record is exactly three lines; a missing line at the end of input reads as
                // an empty string.
                string comments = (sr.ReadLine() ?? "").Trim();
                string srcStr = (sr.ReadLine() ?? "").Trim();
                string tgtStr = (sr.ReadLine() ?? "").Trim();

                // parse .WA format into output format of BELTATEC
                string toWriteKey = ParseRedmondWordAlignFormat(comments, srcStr, tgtStr);
                string[] filedList = toWriteKey.Split(new string[] { gv.PhraseSeperator }, StringSplitOptions.RemoveEmptyEntries);
                // Split drops empty fields, so a record with an empty alignment string yields
                // fewer than three fields and is skipped entirely, which keeps the three outputs
                // line-aligned.
                if (filedList.Length == 3)
                {
                    wS.WriteLine(filedList[0]);
                    wT.WriteLine(filedList[1]);
                    wA.WriteLine(filedList[2]);
                }
            }
        }

        public void Redmond2BeltatecWA(string redmonWAFile, string outSrcFile, string outTrgFile, string ourAlignFile)
        {

            DateTime sta = DateTime.Now;
            FileWriter wS = new FileWriter(outSrcFile, false, gv.defaultEncoding);
            FileWriter wT = new FileWriter(outTrgFile, false, gv.defaultEncoding);
            FileWriter wA = new FileWriter(ourAlignFile, false, gv.defaultEncoding);

            // For a .list input, each line it yields is opened as an alignment file, and all of
            // them are appended to the same three outputs in list order.
            if (redmonWAFile.EndsWith(".list"))
            {
                foreach (string inFile in FileEnum.GetLines(redmonWAFile))
                {
                    Console.WriteLine("Converting {0}", inFile);
                    System.IO.StreamReader sr = GZHelper.OpenReaderMaybeGZDetectEncoding(inFile, Encoding.UTF8);
                    Redmond2BeltatecWA_sub(sr, wS, wT, wA);
                    sr.Close();
                }
            }
            else
            {
                Console.WriteLine("Converting {0}", redmonWAFile);
                System.IO.StreamReader sr = GZHelper.OpenReaderMaybeGZDetectEncoding(redmonWAFile, Encoding.UTF8);
                Redmond2BeltatecWA_sub(sr, wS, wT, wA);
                sr.Close();
            }

            wS.Close();
            wT.Close();
            wA.Close();

            DateTime end = DateTime.Now;

            Console.Error.WriteLine("\tTime cost for WA format conversion = {0}", (end - sta).ToString());
        }

        /// <summary>
        /// Convert Redmond Word Alignment format 
        /// </summary>
        /// <returns>The string: source sentence, target sentence and word alignment, joined by the phrase separator</returns>
        string ParseRedmondWordAlignFormat(string alignInfo, string source, string target)
        {
            // Source tokens are only counted here; the source sentence itself is passed through
            // unchanged apart from trimming.
            string[] srcStrList = source.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries); // string list of e
            string[] tgtStrList = target.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries); // string list of f

            List<string> extractedPhrPairsList = new List<string>();
            string outSent = source;

            string targetSent = "";
            string conservABStr = "";
            string forABStr = "";
            string backABStr = "";
            string alignStr = "";

            // Target positions are 0-based and start at -1 because the first word group of the
            // target line is not treated as a word: its token is not added to the sentence, and
            // its links are dropped by the targetSentLen >= 0 checks.
            int targetSentLen = -1;
            for (int i = 0; i < tgtStrList.Length; i++)
            {
                if (i > 0)
                {
                    targetSentLen++;
                    targetSent += tgtStrList[i] + " ";
                }

                // We ignore the target phrse probability
                i++;
                // From a word at position i, scanning starts at i + 2, so the token at i + 1 is
                // never read.
                i++;


                AssociationType at = AssociationType.Bidi;
                // Each word group must end with a "})" token; without it the scan runs past the
                // array and throws IndexOutOfRangeException, and a non-numeric link token makes
                // int.Parse throw.
                while (tgtStrList[i] != "})")
                {
                    // handle the direction
                    if (tgtStrList[i] == "/")
                    {
                        // Slashes move Bidi to Forward and then to Backward; a third slash leaves
                        // it at Backward.
                        if (at == AssociationType.Bidi)
                        {
                            at = AssociationType.Forward;
                        }
                        else if (at == AssociationType.Forward)
                        {
                            at = AssociationType.Backward;
                        }

                        i++;
                    }
                    else
                    {
                        if (at == AssociationType.Bidi && targetSentLen >= 0)
                        {
                            // Indices in the line count from 1 and are stored as 0-based
                            // source-target pairs: token "3" under the target word at position 0
                            // becomes "2-0".
                            conservABStr += (int.Parse(tgtStrList[i]) - 1).ToString() + "-" + targetSentLen.ToString() + " ";
                        }

                        if (at == AssociationType.Forward && targetSentLen >= 0)
                        {
                            forABStr += (int.Parse(tgtStrList[i]) - 1).ToString() + "-" + targetSentLen.ToString() + " ";
                        }

                        if (at == AssociationType.Backward && targetSentLen >= 0)
                        {
                            backABStr += (int.Parse(tgtStrList[i]) - 1).ToString() + "-" + targetSentLen.ToString() + " ";
                        }
                        i++;
                    }
                }
            }
            string toWriteKey = outSent.Trim() + gv.PhraseSeperator + targetSent.Trim() + gv.PhraseSeperator;
            // The target length passed on is the token count of the whole target line, which is at
            // least the number of target words, so every target position fits the matrices.
            if (gv.UseBeltatecAlignMerge) { return toWriteKey + GetBeltatecAlign(srcStrList.Length, tgtStrList.Length, forABStr, backABStr); }
            return toWriteKey + conservABStr.Trim();

        }
        /// <summary>
        /// Loads the forward pairs into a matrix indexed [target, source] and the backward pairs
        /// into one indexed [source, target], merges them with IG, and prints the result as
        /// space-separated pairs. A pair with nothing before its dash is ignored, and any exception
        /// while parsing or setting a pair is swallowed, so only that pair is lost.
        /// </summary>
        string GetBeltatecAlign(int srcLen, int trgLen, string forAlignStr, string backAlignStr)
        {
            AlignmentMatrix tempAMC2E = new AlignmentMatrix(trgLen, srcLen);
            foreach (string pairStr in forAlignStr.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries))
            {
                int isplit = pairStr.IndexOf('-');
                if (isplit > 0)
                {
                    try
                    {
                        tempAMC2E[int.Parse(pairStr.Substring(isplit + 1)), int.Parse(pairStr.Substring(0, isplit))] = true;
                    }
                    catch
                    {
                        ;
                    }
                }
            }

            AlignmentMatrix tempAME2C = new AlignmentMatrix(srcLen, trgLen);
            foreach (string item in backAlignStr.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries))
            {
                int isplit = item.IndexOf('-');
                if (isplit > 0)
                {
                    try
                    {
                        tempAME2C[int.Parse(item.Substring(0, isplit)), int.Parse(item.Substring(isplit + 1))] = true;
                    }
                    catch
                    {; }
                }
            }

            AlignmentMatrix tempFinalAM = IG(tempAMC2E, tempAME2C);
            string WaString = "";
            // The merged matrix keeps the [target, source] order of tempAMC2E, so writing j-i
            // gives the same source-target order as the input strings.
            for (int i = 0; i < tempFinalAM.tLength; i++)
            {
                for (int j = 0; j < tempFinalAM.sLength; j++)
                {
                    if (tempFinalAM[i, j])
                    {
                        WaString += j + "-" + i + " ";
                    }
                }
            }
            return WaString.Trim();
        }

        /// <summary>
        /// Merges the two directional alignments. It starts from the cells both directions agree
        /// on, then adds any cell either direction proposes when ConservationArr reports
        /// NeitherJNorIHaveAlign, or reports AijHasNeighbor without ExistAlignHavingHVNeighbors.
        /// Passes repeat until one adds nothing; the loop ends because cells only ever turn on and
        /// candidates are limited to the union of both directions.
        /// </summary>
        AlignmentMatrix IG(AlignmentMatrix tempAMC2E, AlignmentMatrix tempAME2C)
        {
            int myinputSLen = tempAMC2E.tLength, myinputTLen = tempAMC2E.sLength;
            AlignmentMatrix ConservationArr = new AlignmentMatrix(myinputSLen, myinputTLen);

            // Initialize with intersection
            for (int i = 0; i < myinputSLen; ++i)
            {
                for (int j = 0; j < myinputTLen; ++j)
                {
                    // tempAME2C is indexed the other way round, hence [j, i].
                    if (tempAMC2E[i, j] && tempAME2C[j, i])
                    {
                        ConservationArr[i, j] = true;
                    }
                    else
                    {
                        ConservationArr[i, j] = false;
                    }
                }
            }

            bool IfChanged = false;
            do
            {
                IfChanged = false;
                // Cells added earlier in a pass are seen by later checks in the same pass, so the
                // scan order can change the result.
                for (int s1_id = 0; s1_id < myinputSLen; s1_id++)
                {
                    for (int s2_id = 0; s2_id < myinputTLen; s2_id++)
                    {
                        if (!ConservationArr[s1_id, s2_id])
                        {
                            if (tempAMC2E[s1_id, s2_id] || tempAME2C[s2_id, s1_id])
                            {
                                if (ConservationArr.NeitherJNorIHaveAlign(s1_id, s2_id) ||
                                    (ConservationArr.AijHasNeighbor(s1_id, s2_id) && !ConservationArr.ExistAlignHavingHVNeighbors(s1_id, s2_id)))
                                {
                                    ConservationArr[s1_id, s2_id] = true;
                                    IfChanged = true;
                                }
                            }
                        }
                    }
                }
            } while (IfChanged);

            return ConservationArr;
        }


    }
}
