/*
 * Builds a phrase table from a word-aligned parallel corpus. For each sentence pair it fills an
 * AlignmentMatrix, walks the source spans and the target spans consistent with the alignment, and
 * emits each pair twice: as a source-to-target (C2E) line and as a target-to-source (E2C) line.
 * Lines build up in memory and are spilled as ordinally sorted chunk files whenever the collected
 * size passes twice the per-thread sort budget. The chunks are then merged by
 * Sort.MergeSortedFiles into the two outputs. ParallelExtractPhraseTable runs this once, or splits
 * the inputs into NumThread parts and runs one extraction per part on a task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace BelviNex
{
    class ExtractingPhrase
    {
        /// <summary>
        /// Spill budget, set once in the constructor and read only by the spill test in
        /// ExtractFromCorpus.
        /// </summary>
        private ulong _memSizeForSort;
        private GV gv;

        public ExtractingPhrase(GV _gv)
        {
            gv = _gv;
            // Integer division gives each concurrent extraction an equal share. For example,
            // 1,000,000 with 4 threads gives 250,000, so a worker spills after collecting more
            // than 500,000. NumThread must be positive or the ulong division throws.
            _memSizeForSort = gv.WinSortMemoryBufferSize / (ulong)gv.NumThread;
        }

        /// <summary>
        /// Extracting phrase table from bilingual word-aligned corpus
        /// </summary>
        public void ExtractFromCorpus(string srcF, string trgF, string aliFile, string outC2EFile, string outE2cFile)
        {
            DateTime t = DateTime.Now;
            // All three inputs are read with gv.defaultEncoding.
            StreamReader aliReader = new StreamReader(aliFile, gv.defaultEncoding);
            StreamReader srcReader = new StreamReader(srcF, gv.defaultEncoding);
            StreamReader trgReader = new StreamReader(trgF, gv.defaultEncoding);
            // Names of the sorted chunk files written so far, in creation order; they are merged
            // and then deleted at the end.
            List<string> outputC2EFiles = new List<string>();
            List<string> outputE2CFiles = new List<string>();
            // Zero-based index of the current sentence pair, used in messages and progress output.
            // It also advances for skipped sentences.
            int N = 0;
            List<string> ceList4sort = new List<string>();
            List<string> ecList4sort = new List<string>();
            // Sum of the lengths of the C2E lines held in ceList4sort. E2C lines are not added, so
            // the spill test tracks only the C2E list.
            ulong numCollectedBytes = 0;

            Console.Error.WriteLine("Phrase Extracting ...");
            // The three files are read in lockstep, one line each per sentence. Reading stops at
            // the end of the shortest file, and extra lines in the longer files are ignored.
            while (!aliReader.EndOfStream && !srcReader.EndOfStream && !trgReader.EndOfStream)
            {
                try
                {
                    string aliStr = aliReader.ReadLine();
                    string srcStr = srcReader.ReadLine();
                    // Each line is split on single spaces with empty tokens dropped, so repeated
                    // or edge spaces do not create empty words.
                    string[] tgtWds = trgReader.ReadLine().Trim().Split(new string[] {" "}, StringSplitOptions.RemoveEmptyEntries);
                    string[] alnInfos = aliStr.Trim().Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                    string[] srcWds = srcStr.Trim().Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                    // A sentence whose alignment line is empty is skipped entirely, but N still
                    // advances below, so numbering stays in step with the files.
                    if (alnInfos.Length != 0 && !string.IsNullOrEmpty(alnInfos[0]))
                    {
                        try
                        {
                            // The matrix is indexed [target, source], matching the (target length,
                            // source length) constructor order used here.
                            AlignmentMatrix alMtx = new AlignmentMatrix(tgtWds.Length, srcWds.Length);
                            foreach (string pos in alnInfos)
                            {
                                string[] x = pos.Split(new char[] { '-' });
                                // Each token s-t places source position s against target position
                                // t; for example "0-2" sets alMtx[2, 0]. A token without a dash,
                                // or with a non-number, throws and lands in the format-error
                                // handler below.
                                alMtx[int.Parse(x[1]), int.Parse(x[0])] = true;
                            }

                            // ExtractFromSentence may strip POS tags from tgtWds in place, so the
                            // NULL extraction that follows sees the bare target words.
                            ExtractFromSentence(alMtx, srcWds, tgtWds, ref numCollectedBytes, ref ceList4sort, ref ecList4sort);

                            if (gv.To_Consider_Phr_NULL_Translation > 0)
                            {
                                ExtractNullPhrTranslation(alMtx, srcWds, tgtWds, ref numCollectedBytes, ref ceList4sort, ref ecList4sort);
                            }

                            // Spill step: once the collected size passes twice the budget, both
                            // lists are sorted, written to fresh chunk files and emptied. This
                            // bounds memory however large the corpus is.
                            if (numCollectedBytes > _memSizeForSort * 2)
                            {
                                // GUID names keep chunk files from concurrent workers apart. As
                                // bare relative names they are created in the current working
                                // directory.
                                string tmpOutputC2E = Guid.NewGuid().ToString();
                                string tmpOutputE2C = Guid.NewGuid().ToString();
                                outputC2EFiles.Add(tmpOutputC2E);
                                outputE2CFiles.Add(tmpOutputE2C);

                                // Each chunk is sorted with ordinal comparison before writing,
                                // because the chunks are later handed to MergeSortedFiles as
                                // sorted runs.
                                ceList4sort.Sort(StringComparer.Ordinal);
                                FileWriter oC2E = new FileWriter(tmpOutputC2E, false, gv.defaultEncoding);
                                for (int i = 0; i < ceList4sort.Count; i++)
                                {
                                    oC2E.WriteLine(ceList4sort[i]);
                                }
                                oC2E.Close();

                                ecList4sort.Sort(StringComparer.Ordinal);
                                FileWriter oE2C = new FileWriter(tmpOutputE2C, false, gv.defaultEncoding);
                                for (int i = 0; i < ecList4sort.Count; i++)
                                {
                                    oE2C.WriteLine(ecList4sort[i]);
                                }
                                oE2C.Close();

                                // Resetting the counter and both lists starts the next chunk from
                                // empty.
                                numCollectedBytes = 0;
                                ceList4sort.Clear();
                                ecList4sort.Clear();
                            }
                        }
                        catch
                        { 
                            // A format error in the alignment or in the POS tags skips only this
                            // sentence; extraction goes on with the next one.
                            Console.Error.WriteLine("Note: #Sentences of {0} encounter a error format!", N);
                        }
                    }
                }
                catch
                {
                    // Any other exception while reading or splitting ends extraction at once. The
                    // method returns before the final flush and merge, so the outputs below are
                    // not written by this call.
                    Console.Error.WriteLine("No. {0} sentences read error!!!", N);
                    return;
                }
                N++;
                // Progress is printed every ShowUnit*100 sentences, and the carriage return
                // overwrites the same console line. ShowUnit must be non-zero, since the modulo
                // sits outside the try blocks.
                if (N % (gv.ShowUnit * 100) == 0)
                {
                    Console.Error.Write("\t{0} sentences have been processed.\r", N);
                }
            }


            // Final flush of whatever was collected after the last spill. The test uses the C2E
            // size, which is positive whenever any line was added, because every line holds at
            // least one word and a space.
            if (numCollectedBytes > 0)
            {
                string tmpOutputC2E = Guid.NewGuid().ToString();
                string tmpOutputE2C = Guid.NewGuid().ToString();
                outputC2EFiles.Add(tmpOutputC2E);
                outputE2CFiles.Add(tmpOutputE2C);

                ceList4sort.Sort(StringComparer.Ordinal);
                FileWriter oC2E = new FileWriter(tmpOutputC2E, false, gv.defaultEncoding);
                for (int i = 0; i < ceList4sort.Count; i++)
                {
                    oC2E.WriteLine(ceList4sort[i]);
                }
                oC2E.Close();

                ecList4sort.Sort(StringComparer.Ordinal);
                FileWriter oE2C = new FileWriter(tmpOutputE2C, false, gv.defaultEncoding);
                for (int i = 0; i < ecList4sort.Count; i++)
                {
                    oE2C.WriteLine(ecList4sort[i]);
                }
                oE2C.Close();

                numCollectedBytes = 0;
                ceList4sort.Clear();
                ecList4sort.Clear();
            }
            

            // The inputs are closed before merging; the merge reads only the chunk files.
            aliReader.Close(); aliReader = null;
            srcReader.Close(); srcReader = null;
            trgReader.Close(); trgReader = null;


            // Chunk files are merged into the final outputs, one merge per direction, and are
            // deleted only after both merges finish.
            Sort mySort = new Sort(gv);
            mySort.MergeSortedFiles(outputC2EFiles, outC2EFile);
            mySort.MergeSortedFiles(outputE2CFiles, outE2cFile);

            for (int i = 0; i < outputC2EFiles.Count; i++)
            {
                System.IO.File.Delete(outputC2EFiles[i]);
            }
            for (int i = 0; i < outputE2CFiles.Count; i++)
            {
                System.IO.File.Delete(outputE2CFiles[i]);
            }

            DateTime t2 = DateTime.Now;
            Console.Error.WriteLine("\tTime cost for phrase extraction is : {0}", (t2 - t).ToString());
        }



        /// <summary>
        /// Walks every source span [i, j) of up to MaxLenSrcPhr words and finds the target words
        /// aligned to it. It keeps the span only when the alignment is consistent, then emits the
        /// tight target span plus widenings over unaligned target words on both sides. Each result
        /// becomes a C2E line "source SEP target SEP points" and an E2C line with the sides
        /// swapped. Every word carries a trailing space.
        /// </summary>
        private void ExtractFromSentence(AlignmentMatrix aMx, string[] srcWords, string[] tarWords, ref ulong numCollectedBytes, ref List<string> ceList4sort, ref List<string> ecList4sort)
        {
            string[] posOfSrc = null;
            // With WithPOS, each target token is split at its last POSSep: the part after it goes
            // to posOfSrc and the part before replaces the token in the caller's array. A token
            // lacking POSSep makes Substring(0, -1) throw, which the caller reports as a format
            // error.
            if (gv.WithPOS)
            {
                posOfSrc = new string[tarWords.Length];
                for (int i = 0; i < tarWords.Length; i++)
                {
                    int pos = tarWords[i].LastIndexOf(gv.POSSep);
                    posOfSrc[i] = tarWords[i].Substring(pos + 1, tarWords[i].Length - pos - 1);
                    tarWords[i] = tarWords[i].Substring(0, pos);
                }
            }

            List<int> tRange = new List<int>();
            StringBuilder s_c_2_e = new StringBuilder();
            StringBuilder s_e_2_c = new StringBuilder();

            int sLength = srcWords.Length;
            int tLength = tarWords.Length;

            // i is the first source word of the span; j, computed below, is one past its last
            // word.
            for (int i = 0; i < sLength; i++)
            {
                int srcRightMove = 0;
                int srcLeftMove = 0;

                for (int len = 1; len <= gv.MaxLenSrcPhr; len++)
                {
                    int j = i + len;
                    if (j > sLength)
                        break;

                    // srcRightMove counts the unaligned words just added at the right end, and an
                    // aligned word resets it. Meeting one more unaligned word after MaxSrcRightExt
                    // of them ends all spans from i. For example, with MaxSrcRightExt 2 and flags
                    // aligned, unaligned, unaligned, unaligned, spans from i stop at length 3.
                    if (aMx.SourceWordUnaligned(j - 1))
                    {
                        if (srcRightMove == gv.MaxSrcRightExt)
                            break;
                        srcRightMove++;
                    }
                    else
                        srcRightMove = 0;

                    // srcLeftMove is the number of unaligned words at the start of the span. It
                    // can only grow as j grows, so once it exceeds MaxSrcLeftExt no longer span
                    // from i can qualify and the loop ends.
                    srcLeftMove = 0;
                    while (i + srcLeftMove < j && aMx.SourceWordUnaligned(i + srcLeftMove))
                        srcLeftMove++;

                    if (srcLeftMove > gv.MaxSrcLeftExt)
                        break;

                    ////Find out all the aligned words Range in target side
                    tRange.Clear();
                    // minTPos starts at tLength and maxTPos at 0, so the first aligned target
                    // position sets both; maxTPos is exclusive. For a span whose words align to
                    // targets 3 and 5, minTPos is 3 and maxTPos is 6.
                    int minTPos = tLength;
                    int maxTPos = 0;
                    for (int k = i; k < j; k++)
                    {
                        foreach (int tPos in aMx.TargetWordsAlignedTo(k))
                        {
                            if (!tRange.Contains(tPos))
                            {
                                tRange.Add(tPos);
                                if (tPos + 1 > maxTPos)
                                    maxTPos = tPos + 1;
                                if (tPos < minTPos)
                                    minTPos = tPos;
                            }
                        }
                    }
                    // A span with no aligned target word gives no pair, but longer spans from the
                    // same i are still tried.
                    if (tRange.Count == 0)
                        continue;

                    ////Find whether the range contains pair which are not aligned to souce words.
                    bool isConsistant = true;
                    // The range [minTPos, maxTPos) is consistent only if every word in it is
                    // either unaligned or aligned only to source words inside [i, j). An aligned
                    // word in the range that this span did not reach must be aligned outside it,
                    // so the span is rejected.
                    for (int k = minTPos; k < maxTPos; k++)
                    {
                        if (!tRange.Contains(k))
                        {
                            if (!aMx.TargetWordUnaligned(k))
                                isConsistant = false;
                        }
                        else
                        {
                            foreach (int sPos in aMx.SourceWordsAlignedTo(k))
                            {
                                if (sPos < i || sPos >= j)
                                {
                                    isConsistant = false;
                                    break;
                                }
                            }
                        }
                        if (!isConsistant)
                            break;
                    }
                    if (!isConsistant)
                        continue;

                    ////extract from the given span
                    int backLeftBoundary = minTPos;
                    // The outer loop widens the target phrase leftwards over unaligned words and
                    // the inner loop widens it rightwards. Every combination is emitted, with up
                    // to MaxTarLeftExt and MaxTarRightExt extra words.
                    do
                    {

                        int backtrackRightBound = 0;
                        do
                        {
                            // A target phrase longer than MaxLenTarPhr ends the rightward widening
                            // for this left edge, since wider phrases would only be longer.
                            if (maxTPos + backtrackRightBound - minTPos > gv.MaxLenTarPhr)
                                break;

                            // Fresh builders per pair, because each built string is stored as its
                            // own list line.
                            s_c_2_e = new StringBuilder();
                            s_e_2_c = new StringBuilder();

                            for (int k = i; k < j; k++)
                            {
                                s_c_2_e.AppendFormat("{0} ", srcWords[k]);
                            }
                            s_c_2_e.Append(gv.PhraseSeperator);
                            for (int k = minTPos; k < maxTPos + backtrackRightBound; k++)
                            {
                                s_c_2_e.AppendFormat("{0} ", tarWords[k]);
                            }
                            s_c_2_e.Append(gv.PhraseSeperator);
                            // Alignment points are offsets within the pair, source offset k then
                            // target offset w, written source-major. For a source span starting at
                            // 4 and a target span starting at 7, matrix cell [8, 5] is written as
                            // 1-1.
                            for (int k = 0; k < j - i; k++)
                            {
                                for (int w = 0; w < maxTPos + backtrackRightBound - minTPos; w++)
                                {
                                    if (aMx[minTPos + w, i + k] == true)
                                    {
                                        s_c_2_e.AppendFormat("{0}-{1} ", k, w);
                                    }
                                }
                            }
                            // The POS tags of the target phrase words form a fourth field, on the
                            // C2E line only.
                            if (gv.WithPOS)
                            {
                                s_c_2_e.Append(gv.PhraseSeperator);
                                for (int k = minTPos; k < maxTPos + backtrackRightBound; k++)
                                {
                                    s_c_2_e.AppendFormat("{0} ", posOfSrc[k]);
                                }
                            }
                            ceList4sort.Add(s_c_2_e.ToString());
                            // Only the C2E line length is added to the spill counter.
                            numCollectedBytes += (ulong)ceList4sort[ceList4sort.Count - 1].Length;

                            for (int k = minTPos; k < maxTPos + backtrackRightBound; k++)
                            {
                                s_e_2_c.AppendFormat("{0} ", tarWords[k]);
                            }
                            s_e_2_c.Append(gv.PhraseSeperator);
                            for (int k = i; k < j; k++)
                            {
                                s_e_2_c.AppendFormat("{0} ", srcWords[k]);
                            }
                            s_e_2_c.Append(gv.PhraseSeperator);
                            for (int k = 0; k < j - i; k++)
                            {
                                for (int w = 0; w < maxTPos + backtrackRightBound - minTPos; w++)
                                {
                                    if (aMx[minTPos + w, i + k] == true)
                                    {
                                        // E2C lines write each point as target offset then source
                                        // offset, but keep the source-major order, so they are not
                                        // ordered by their first number.
                                        s_e_2_c.AppendFormat("{0}-{1} ", w, k);
                                    }
                                }
                            }
                            ecList4sort.Add(s_e_2_c.ToString());

                            // Widening stops after MaxTarRightExt extra words; otherwise it grows
                            // by one while the next target word exists and is unaligned. For
                            // source a, target x y z, with a aligned to x and y unaligned, this
                            // emits a/x and then a/x y when MaxTarRightExt is at least 1.
                            if (backtrackRightBound == gv.MaxTarRightExt)
                                break;
                            backtrackRightBound++;
                        }
                        while ((maxTPos + backtrackRightBound <= tLength) && aMx.TargetWordUnaligned(maxTPos + backtrackRightBound - 1));

                        // Widening stops after MaxTarLeftExt extra words; otherwise the left edge
                        // steps one word left and the loop continues only while that word is
                        // inside the sentence and unaligned.
                        if ((backLeftBoundary - minTPos) == gv.MaxTarLeftExt)
                            break;

                        minTPos--;
                    }
                    while (minTPos >= 0 && aMx.TargetWordUnaligned(minTPos));
                }
            }

        }

        /// <summary>
        /// Streams the same consistent phrase pairs straight to two writers, without POS tags,
        /// in-memory sorting or size counting.
        /// </summary>
        private void ExtractFromSentence(AlignmentMatrix aMx, string[] srcWords, string[] tarWords, ref FileWriter sWC2E, ref FileWriter sWE2C)
        {
            List<int> tRange = new List<int>();

            int sLength = srcWords.Length;
            int tLength = tarWords.Length;

            for (int i = 0; i < sLength; i++)
            {
                int srcRightMove = 0;
                int srcLeftMove = 0;

                for (int len = 1; len <= gv.MaxLenSrcPhr; len++)
                {
                    int j = i + len;
                    if (j > sLength)
                        break;

                    if (aMx.SourceWordUnaligned(j - 1))
                    {
                        if (srcRightMove == gv.MaxSrcRightExt)
                            break;
                        srcRightMove++;
                    }
                    else
                        srcRightMove = 0;

                    srcLeftMove = 0;
                    while (i + srcLeftMove < j && aMx.SourceWordUnaligned(i + srcLeftMove))
                        srcLeftMove++;

                    if (srcLeftMove > gv.MaxSrcLeftExt)
                        break;

                    ////Find out all the aligned words Range in target side
                    tRange.Clear();
                    int minTPos = tLength;
                    int maxTPos = 0;
                    for (int k = i; k < j; k++)
                    {
                        foreach (int tPos in aMx.TargetWordsAlignedTo(k))
                        {
                            if (!tRange.Contains(tPos))
                            {
                                tRange.Add(tPos);
                                if (tPos + 1 > maxTPos)
                                    maxTPos = tPos + 1;
                                if (tPos < minTPos)
                                    minTPos = tPos;
                            }
                        }
                    }
                    if (tRange.Count == 0)
                        continue;

                    ////Find whether the range contains pair which are not aligned to souce words.
                    bool isConsistant = true;
                    for (int k = minTPos; k < maxTPos; k++)
                    {
                        if (!tRange.Contains(k))
                        {
                            if (!aMx.TargetWordUnaligned(k))
                                isConsistant = false;
                        }
                        else
                        {
                            foreach (int sPos in aMx.SourceWordsAlignedTo(k))
                            {
                                if (sPos < i || sPos >= j)
                                {
                                    isConsistant = false;
                                    break;
                                }
                            }
                        }
                        if (!isConsistant)
                            break;
                    }
                    if (!isConsistant)
                        continue;

                    ////extract from the given span
                    int backLeftBoundary = minTPos;
                    do
                    {

                        int backtrackRightBound = 0;
                        do
                        {
                            // Besides the length limit, the number of alignment cells in a pair,
                            // source length times target length, may not exceed 31. For example, 4
                            // by 7 (28) passes, while 4 by 8 (32) ends the widening.
                            if (maxTPos + backtrackRightBound - minTPos > gv.MaxLenTarPhr 
                                || ((j-i) *(maxTPos + backtrackRightBound - minTPos)) > 31)
                                break;

                            // Each line is written piece by piece and ended by WriteLine, giving
                            // the same "source SEP target SEP points" layout as the list version.
                            for (int k = i; k < j; k++)
                            {
                                sWC2E.Write("{0} ", srcWords[k]);
                            }
                            sWC2E.Write(gv.PhraseSeperator);
                            for (int k = minTPos; k < maxTPos + backtrackRightBound; k++)
                            {
                                sWC2E.Write("{0} ", tarWords[k]);
                            }
                            sWC2E.Write(gv.PhraseSeperator);
                            for (int k = 0; k < j - i; k++)
                            {
                                for (int w = 0; w < maxTPos + backtrackRightBound - minTPos; w++)
                                {
                                    if (aMx[minTPos + w, i + k] == true)
                                    {
                                        sWC2E.Write("{0}-{1} ", k, w);
                                    }
                                }
                            }
                            sWC2E.WriteLine();

                            for (int k = minTPos; k < maxTPos + backtrackRightBound; k++)
                            {
                                sWE2C.Write("{0} ", tarWords[k]);
                            }
                            sWE2C.Write(gv.PhraseSeperator);
                            for (int k = i; k < j; k++)
                            {
                                sWE2C.Write("{0} ", srcWords[k]);
                            }
                            sWE2C.Write(gv.PhraseSeperator);
                            for (int k = 0; k < j - i; k++)
                            {
                                for (int w = 0; w < maxTPos + backtrackRightBound - minTPos; w++)
                                {
                                    if (aMx[minTPos + w, i + k] == true)
                                    {
                                        sWE2C.Write("{0}-{1} ", w, k);
                                    }
                                }
                            }
                            sWE2C.WriteLine();

                            if (backtrackRightBound == gv.MaxTarRightExt)
                                break;
                            backtrackRightBound++;
                        }
                        while ((maxTPos + backtrackRightBound <=tLength) && aMx.TargetWordUnaligned(maxTPos + backtrackRightBound - 1));

                        if ((backLeftBoundary - minTPos) == gv.MaxTarLeftExt)
                            break;

                        minTPos--;
                    }
                    while (minTPos >= 0 && aMx.TargetWordUnaligned(minTPos));
                }
            }
        }

        /// <summary>
        /// Adds NULL translations for isolated unaligned words. A source word without alignment
        /// whose neighbours are aligned or sentence edges gets the C2E line "word SEP NULL SEP 0-0"
        /// and the E2C line "NULL SEP word SEP 0-0". An isolated unaligned target word gets the
        /// mirrored pair.
        /// </summary>
        private void ExtractNullPhrTranslation(AlignmentMatrix aMx, string[] srcWords, string[] tarWords, 
            ref ulong numCollectedBytes, ref List<string> ceList4sort, ref List<string> ecList4sort)
        {
            StringBuilder s_c_2_e = new StringBuilder();
            StringBuilder s_e_2_c = new StringBuilder();
            int sLength = srcWords.Length;
            int tLength = tarWords.Length;
            // src_is_aligned[i] is true unless SourceWordUnaligned reports word i; tar_is_aligned
            // does the same for target words.
            bool[] src_is_aligned = new bool[srcWords.Length];

            for (int i = 0; i < sLength; i++)
            {
                if (aMx.SourceWordUnaligned(i))
                    src_is_aligned[i] = false;
                else
                    src_is_aligned[i] = true;
            }

            bool[] tar_is_aligned = new bool[tarWords.Length];
            for (int i = 0; i < tLength; i++)
            {
                if (aMx.TargetWordUnaligned(i))
                    tar_is_aligned[i] = false;
                else
                    tar_is_aligned[i] = true; 
            }

            // src
            for (int i = 0; i < sLength; i++)
            {
                // The condition j - i < 1 lets j take only the value i, so each candidate is a
                // single word and break just ends that one step.
                for (int j = i; j - i < 1 && j < sLength; j++)
                {
                    // A word next to another unaligned word is skipped. Flags aligned, unaligned,
                    // aligned yield word 1, while aligned, unaligned, unaligned, aligned yield
                    // nothing.
                    if (src_is_aligned[j] ||
                        !IsAlignedBothSide(src_is_aligned, sLength, i, j))
                        break;

                    s_c_2_e = new StringBuilder();
                    s_e_2_c = new StringBuilder();

                    s_e_2_c.AppendFormat("{0} ", gv.SYMBOL_NULL); 
                    s_e_2_c.Append(gv.PhraseSeperator);
                    for (int k = i; k <= j; k++)
                    {
                        s_e_2_c.AppendFormat("{0} ", srcWords[k]);
                        s_c_2_e.AppendFormat("{0} ", srcWords[k]);
                    }
                    s_e_2_c.Append(gv.PhraseSeperator);
                    s_c_2_e.Append(gv.PhraseSeperator);
                    s_c_2_e.AppendFormat("{0} ", gv.SYMBOL_NULL);
                    s_c_2_e.Append(gv.PhraseSeperator);

                    // With one-word spans this loop writes only the point 0-0, pairing offset 0 of
                    // the word with offset 0 of NULL.
                    for (int k = 0; k <= j - i; k++)
                    {
                        s_c_2_e.AppendFormat("{0}-{1} ", k, 0);
                        s_e_2_c.AppendFormat("{0}-{1} ", 0, k);
                    }

                    ceList4sort.Add(s_c_2_e.ToString());
                    numCollectedBytes += (ulong)ceList4sort[ceList4sort.Count - 1].Length;
                    ecList4sort.Add(s_e_2_c.ToString());
                }
            }

            // tgt 
            for (int i = 0; i < tLength; i++)
            {
                // The target side mirrors the source loop, with NULL now on the source side of the
                // C2E line.
                for (int j = i; j - i < 1 && j < tLength; j++)
                {
                    if (tar_is_aligned[j] ||
                         !IsAlignedBothSide(tar_is_aligned, tLength, i, j))
                        break;

                    s_c_2_e = new StringBuilder();
                    s_e_2_c = new StringBuilder();

                    s_c_2_e.AppendFormat("{0} ", gv.SYMBOL_NULL); 
                    s_c_2_e.Append(gv.PhraseSeperator);
                    for (int k = i; k <= j; k++)
                    {
                        s_c_2_e.AppendFormat("{0} ", tarWords[k]);
                        s_e_2_c.AppendFormat("{0} ", tarWords[k]);
                    }
                    s_c_2_e.Append(gv.PhraseSeperator);
                    s_e_2_c.Append(gv.PhraseSeperator);
                    s_e_2_c.AppendFormat("{0} ", gv.SYMBOL_NULL);
                    s_e_2_c.Append(gv.PhraseSeperator);

                    for (int k = 0; k <= j - i; k++)
                    {
                        s_e_2_c.AppendFormat("{0}-{1} ", k, 0);
                        s_c_2_e.AppendFormat("{0}-{1} ", 0, k);
                    }

                    ecList4sort.Add(s_e_2_c.ToString());
                    ceList4sort.Add(s_c_2_e.ToString());
                    // Here too only the C2E line length is counted.
                    numCollectedBytes += (ulong)ceList4sort[ceList4sort.Count - 1].Length;
                }
            }
        }

        /// <summary>
        /// Writer-based counterpart of the NULL extraction above; it writes each pair directly as
        /// one line per writer.
        /// </summary>
        private void ExtractNullPhrTranslation(AlignmentMatrix aMx, string[] srcWords, string[] tarWords, ref FileWriter sWC2E, ref FileWriter sWE2C)
        {
            int sLength = srcWords.Length;
            int tLength = tarWords.Length;
            bool[] src_is_aligned = new bool[srcWords.Length];
            for (int i = 0; i < sLength; i++)
            {
                if (aMx.SourceWordUnaligned(i))
                    src_is_aligned[i] = false;
                else
                    src_is_aligned[i] = true;
            }

            bool[] tar_is_aligned = new bool[tarWords.Length];
            for (int i = 0; i < tLength; i++)
            {
                if (aMx.TargetWordUnaligned(i))
                    tar_is_aligned[i] = false;
                else
                    tar_is_aligned[i] = true; 
            }

            // src
            for (int i = 0; i < sLength; i++)
            {
                for (int j = i; j - i < 1 && j < sLength; j++)
                {
                    if (src_is_aligned[j] ||
                        !IsAlignedBothSide(src_is_aligned, sLength, i, j))
                        break;

                    sWE2C.Write("{0} ", gv.SYMBOL_NULL);
                    sWE2C.Write(gv.PhraseSeperator);
                    for (int k = i; k <= j; k++)
                    {
                        sWE2C.Write("{0} ", srcWords[k]);
                        sWC2E.Write("{0} ", srcWords[k]);
                    }
                    sWE2C.Write(gv.PhraseSeperator);
                    sWC2E.Write(gv.PhraseSeperator);
                    sWC2E.Write("{0} ", gv.SYMBOL_NULL);
                    sWC2E.Write(gv.PhraseSeperator);

                    for (int k = 0; k <= j - i; k++)
                    {
                        sWC2E.Write("{0}-{1} ", k, 0);
                        sWE2C.Write("{0}-{1} ", 0, k);
                    }
                    sWC2E.WriteLine();
                    sWE2C.WriteLine();
                }
            }

            // tgt 
            for (int i = 0; i < tLength; i++)
            {
                for (int j = i; j - i < 1 && j < tLength; j++)
                {
                    if (tar_is_aligned[j] ||
                         !IsAlignedBothSide(tar_is_aligned, tLength, i, j))
                        break;

                    sWC2E.Write("{0} ", gv.SYMBOL_NULL);
                    sWC2E.Write(gv.PhraseSeperator);
                    for (int k = i; k <= j; k++)
                    {
                        sWC2E.Write("{0} ", tarWords[k]);
                        sWE2C.Write("{0} ", tarWords[k]);
                    }
                    sWC2E.Write(gv.PhraseSeperator);
                    sWE2C.Write(gv.PhraseSeperator);
                    sWE2C.Write("{0} ", gv.SYMBOL_NULL);
                    sWE2C.Write(gv.PhraseSeperator);

                    for (int k = 0; k <= j - i; k++)
                    {
                        sWE2C.Write("{0}-{1} ", k, 0);
                        sWC2E.Write("{0}-{1} ", 0, k);
                    }
                    sWE2C.WriteLine();
                    sWC2E.WriteLine();
                }
            }
        }

        /// <summary>
        /// Returns true when the span [leftPos, rishtPos] has an aligned word or a sentence edge on
        /// each side. For len 5, span 0..0 needs only isAligned[1], and span 4..4 needs only
        /// isAligned[3].
        /// </summary>
        private bool IsAlignedBothSide(bool[] isAligned, int len, int leftPos, int rishtPos)
        {
            if (leftPos == 0 || isAligned[leftPos - 1])
            {
                if (rishtPos == len - 1 || isAligned[rishtPos + 1])
                    return true;
            }
            return false;
        } 

        internal void ParallelExtractPhraseTable()
        {
            DateTime prepareTimer = DateTime.Now;
            // A missing input only logs an error and returns, without producing any output.
            if (!File.Exists(gv.SrcText))
            {
                Console.Error.WriteLine("\tError: cannot find {0}", gv.SrcText);
                return;
            }
            if (!File.Exists(gv.TarText))
            {
                Console.Error.WriteLine("\tError: cannot find {0}", gv.TarText);
                return;
            }
            if (!File.Exists(gv.AlignTableFile))
            {
                Console.Error.WriteLine("\tError: cannot find {0}", gv.AlignTableFile);
                return;
            }
            Sort mySort = new Sort(gv);
            Console.Error.WriteLine("\tExtracting phrase table with {0} threads...", gv.NumThread);
            // Single-thread path: extraction writes PhraseC2EFile and PhraseE2CFile directly, and
            // they are then renamed into SysPath with a .sorted suffix. Any earlier result is
            // deleted first, because File.Move throws when the destination exists.
            if (gv.NumThread == 1)
            { 
                ExtractFromCorpus(gv.SrcText, gv.TarText, gv.AlignTableFile, gv.PhraseC2EFile, gv.PhraseE2CFile);
                File.Delete(Path.Combine(gv.SysPath, gv.PhraseC2EFile) + ".sorted");
                File.Move(gv.PhraseC2EFile, Path.Combine(gv.SysPath, gv.PhraseC2EFile) + ".sorted");
                File.Delete(Path.Combine(gv.SysPath, gv.PhraseE2CFile) + ".sorted");
                File.Move(gv.PhraseE2CFile, Path.Combine(gv.SysPath, gv.PhraseE2CFile) + ".sorted");
                DateTime tSingle = DateTime.Now;
                Console.Error.WriteLine("\tSingle-thread phrase extraction time cost is {0}", (tSingle - prepareTimer).ToString());
                return;
            }
   
            FileSplitMerge mySplit = new FileSplitMerge(this.gv);
            // All three inputs are split into the same number of parts. AsyncDecode opens part id
            // as the base name plus id, and reads the three parts in lockstep, so their lines must
            // correspond.
            mySplit.SplitFile(gv.SrcText, gv.NumThread);
            mySplit.SplitFile(gv.TarText, gv.NumThread);
            mySplit.SplitFile(gv.AlignTableFile, gv.NumThread);
            ExtractPhrDelegate[] extractPhr = new ExtractPhrDelegate[gv.NumThread];
            IAsyncResult[] rphr = new IAsyncResult[gv.NumThread];
            for (int i = 0; i < gv.NumThread; i++)
            {
                extractPhr[i] = new ExtractPhrDelegate(AsyncDecode);
                // The loop variable is copied into id so each lambda captures its own value;
                // capturing i would let the tasks see a later value of the shared loop variable.
                int id = i;
                rphr[i] = System.Threading.Tasks.Task.Run(() => extractPhr[id](id));
            }
            for (int i = 0; i < gv.NumThread; i++)
            {
                // Each task is awaited through its wait handle and then through Wait, which
                // rethrows any worker exception wrapped in an AggregateException.
                rphr[i].AsyncWaitHandle.WaitOne();
                ((System.Threading.Tasks.Task)rphr[i]).Wait();
            }

  
            // The per-part .sorted outputs are merged in part order into the final files under
            // SysPath.
            List<string> sortedC2EFiles = new List<string>(); 
            List<string> sortedE2CFiles = new List<string>();
            for (int i = 0; i < gv.NumThread; i++)
            {
                sortedC2EFiles.Add(gv.PhraseC2EFile + i.ToString() + ".sorted");
                sortedE2CFiles.Add(gv.PhraseE2CFile + i.ToString() + ".sorted");
            }

            DateTime t = DateTime.Now;
            mySort.MergeSortedFiles(sortedC2EFiles, Path.Combine(gv.SysPath, gv.PhraseC2EFile) + ".sorted");
            mySort.MergeSortedFiles(sortedE2CFiles, Path.Combine(gv.SysPath, gv.PhraseE2CFile) + ".sorted");
            DateTime t2 = DateTime.Now;
            Console.Error.WriteLine("\tTime cost of merging sub-sorted phrase pairs is {0}", (t2 - t).ToString());

            // Temporary part files are removed unless isKeepTmpFiles is set.
            if (!gv.isKeepTmpFiles)
            {
                for (int i = 0; i < gv.NumThread; i++)
                {
                    System.IO.File.Delete(gv.SrcText + i.ToString());
                    System.IO.File.Delete(gv.TarText + i.ToString());
                    System.IO.File.Delete(gv.AlignTableFile + i.ToString());
                    System.IO.File.Delete(gv.PhraseC2EFile + i.ToString());
                    System.IO.File.Delete(gv.PhraseE2CFile + i.ToString());
                    System.IO.File.Delete(gv.PhraseC2EFile + i.ToString() + ".sorted");
                    System.IO.File.Delete(gv.PhraseE2CFile + i.ToString() + ".sorted");
                }
            }
            DateTime t3 = DateTime.Now;
            Console.Error.WriteLine("\tParallel phrase extraction time cost is {0}", (t3 - prepareTimer).ToString());
        }

        /// <summary>
        /// Task body for part id. It extracts from the id-th split inputs into per-part outputs,
        /// then renames them to .sorted names, deleting any stale file first so File.Move succeeds.
        /// </summary>
        internal void AsyncDecode(int id)
        {

           ExtractFromCorpus(gv.SrcText + id,
                                  gv.TarText + id,
                                  gv.AlignTableFile + id,
                                  gv.PhraseC2EFile + id,
                                  gv.PhraseE2CFile + id);
            System.IO.File.Delete(gv.PhraseC2EFile + id + ".sorted");
            System.IO.File.Move(gv.PhraseC2EFile + id, gv.PhraseC2EFile + id + ".sorted");
            System.IO.File.Delete(gv.PhraseE2CFile + id + ".sorted");
            System.IO.File.Move(gv.PhraseE2CFile + id, gv.PhraseE2CFile + id + ".sorted");
        }
    }
}
