namespace Common.Text
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Security;

    /// <summary>
    /// Wraps the native FindSentences entry point, bound once per instance to the import for the
    /// chosen language and the process bitness.
    /// </summary>
    public class SentenceSeparator
    {
        /// <summary>
        /// Has the same shape as every extern import below, so the constructor can bind any of them
        /// and the loop calls through it without knowing which DLL answers.
        /// </summary>
        private delegate int FindSentencesDelegate(bool refind, ref SentenceInputBuffer sib, int max, ref SentenceReturnBuffer srb, out int numSents, out bool hitEof);

        /// <summary>
        /// Each import names the exported "FindSentences" through EntryPoint, so the managed method
        /// names can differ while the native symbol stays the same.
        /// </summary>
        [DllImport("sentsepenu.dll", EntryPoint = "FindSentences", SetLastError = false), SuppressUnmanagedCodeSecurity]
        private static extern int FindSentencesEnu64(bool fRefind, ref SentenceInputBuffer pSentenceInputBuffer, int maxSentencesToFind, ref SentenceReturnBuffer srb, out int pNumSentencesFound, out bool pfHitEndOfParagraph);

        [DllImport("sentsepesn.dll", EntryPoint = "FindSentences", SetLastError = false), SuppressUnmanagedCodeSecurity]
        private static extern int FindSentencesEsn64(bool fRefind, ref SentenceInputBuffer pSentenceInputBuffer, int maxSentencesToFind, ref SentenceReturnBuffer srb, out int pNumSentencesFound, out bool pfHitEndOfParagraph);

        [DllImport("sentsepenu.dll", EntryPoint = "FindSentences", SetLastError = false), SuppressUnmanagedCodeSecurity]
        private static extern int FindSentencesEnu32(bool fRefind, ref SentenceInputBuffer pSentenceInputBuffer, int maxSentencesToFind, ref SentenceReturnBuffer srb, out int pNumSentencesFound, out bool pfHitEndOfParagraph);

        [DllImport("sentsepesn.dll", EntryPoint = "FindSentences", SetLastError = false), SuppressUnmanagedCodeSecurity]
        private static extern int FindSentencesEsn32(bool fRefind, ref SentenceInputBuffer pSentenceInputBuffer, int maxSentencesToFind, ref SentenceReturnBuffer srb, out int pNumSentencesFound, out bool pfHitEndOfParagraph);

        /// <summary>
        /// This is the buffer that will be fed to SentSep.
        /// </summary>
        private struct SentenceInputBuffer
        {
            /// <summary>
            /// cchBuff is the whole paragraph length in chars; cchStart is the offset the native
            /// scan resumes from and is advanced by the loop after every call.
            /// </summary>
            public int cchBuff;

            public int cchStart;

            /// <summary>
            /// Marshalled as a UTF-16 pointer, so the offsets that come back are in .NET char units
            /// and go straight into Substring.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            public string rgchBuff;
        }

        /// <summary>
        /// This is the buffer that will be returned from SentSep.
        /// </summary>
        private struct SentenceReturnBuffer
        {
            /// <summary>
            /// -1 of start of sentence next read (or end of string if no more sentences)
            /// </summary>
            public int iStart;

            /// <summary>
            /// Count of Chars in the sentences (-1 if END of string reached)
            /// </summary>
            public int cchSent;

            /// <summary>
            /// Count of Chars to sentence accumulate
            /// this array exists because several functions return the same information, so values are
            /// saved in this array during processing.  Guaranteed to be non-negative.
            /// </summary>
            public int cchProc;

            /// <summary>
            /// Count of Non-space Chars (including EOS Punc)
            /// </summary>
            public int cNonSpaceChars;

            /// <summary>
            /// Count of Words in sentence
            /// </summary>
            public int cWords;

            /// <summary>
            /// Count of Chars in Only the words of text (& is one, for instance)
            /// </summary>
            public int cWordChars;

            /// <summary>
            /// Count of nonspace chars not including EOS punctuation
            /// </summary>
            public int cSemicolonFlesch;

            /// <summary>
            /// Flags E or U to indicate if Actual Text is a real sentence
            /// </summary>
            public bool fIsSentence;

            /// <summary>
            /// Count of Actual characters between end of previous and end of this sentence.
            /// </summary>
            public int ctcActualLengthSpacesBetweenSentences;
        }

        public class SentenceBounds
        {
            public bool IsSentence;

            // The sentence includes any initial whitespace which came with the sentence in the paragraph.
            public int StartingPosition;

            // The sentence includes any ending whitespace.
            public int SentenceLength;
        }

        public class SentenceSeparatorException : Exception
        {
            /// <summary>
            /// The native return code is kept only in the message text.
            /// </summary>
            public SentenceSeparatorException(int returnval) : base(String.Format("Sentence separator failed with return value {0}", returnval))
            {
                // empty
            }
        }

        /// <summary>
        /// Only this return value counts as success; any other code aborts the scan.
        /// </summary>
        private const int SB_OK = 0;
        private SentenceSeparator.FindSentencesDelegate m_findSents = null;

        /// <summary>
        /// languageTla is trimmed and lowercased; any value other than "esn", including unknown
        /// codes, falls back to the enu separator. A null value throws from Trim.
        /// </summary>
        public SentenceSeparator(string languageTla)
        {
            bool is64Bit;
            // Pointer size picks the import set: 4 bytes for 32-bit, 8 for 64-bit, anything else
            // throws.
            switch (IntPtr.Size)
            {
                case 4:
                    is64Bit = false;
                    break;
                case 8:
                    is64Bit = true;
                    break;
                default:
                    throw new Exception("Can't determine whether your system is 32 bit or 64 bit!");
            }

            switch (languageTla.Trim().ToLower())
            {
                case "esn":
                    this.m_findSents = is64Bit ? new SentenceSeparator.FindSentencesDelegate(SentenceSeparator.FindSentencesEsn64) : new SentenceSeparator.FindSentencesDelegate(SentenceSeparator.FindSentencesEsn32);
                    break;
                case "enu":
                default:
                    this.m_findSents = is64Bit ? new SentenceSeparator.FindSentencesDelegate(SentenceSeparator.FindSentencesEnu64) : new SentenceSeparator.FindSentencesDelegate(SentenceSeparator.FindSentencesEnu32);
                    break;
            }
        }

        /// <summary>
        /// Each string is cut from the paragraph by the reported offsets, so it keeps the leading
        /// and trailing whitespace described in SentenceBounds. All native calls run when
        /// enumeration starts, not once per yielded sentence.
        /// </summary>
        public IEnumerable<string> FindSentences(string paragraph)
        {
            foreach (SentenceBounds bounds in this.FindSentenceBoundaries(paragraph))
            {
                yield return paragraph.Substring(bounds.StartingPosition, bounds.SentenceLength);
            }
        }

        /// <summary>
        /// Returns a collection of the starting position, actual start, actual end and length of all the sentences in the paragraph;
        /// (NOTE: ignores empty phrases/sentences).
        /// </summary>
        /// <param name="paragraph"></param>
        /// <returns></returns>
        public List<SentenceBounds> FindSentenceBoundaries(string paragraph)
        {
            List<SentenceBounds> boundaries = new List<SentenceBounds>();
            // Scanning starts at offset 0 of the full paragraph; a null paragraph throws on
            // Length.
            SentenceInputBuffer sib = new SentenceInputBuffer() { cchBuff = paragraph.Length, cchStart = 0, rgchBuff = paragraph };
            SentenceReturnBuffer srb = new SentenceReturnBuffer();

            while (true)
            {
                int numSents;
                bool hitEof;
                // Asks for at most one sentence per call with refind false; the loop moves
                // cchStart forward itself instead of letting the native side continue.
                int returnval = this.m_findSents(false, ref sib, 1, ref srb, out numSents, out hitEof);
                // One failed call throws away every boundary found so far for this paragraph.
                if (returnval != SB_OK)
                {
                    throw new SentenceSeparatorException(returnval);
                }

                // This is the only exit. A call that consumes no characters leaves cchStart
                // unchanged, so without this check the same call would repeat forever.
                if (srb.cchProc == 0)
                {
                    break;
                }

                // A call can consume characters without reporting a sentence; that text is skipped
                // but still consumed.
                if (numSents > 0)
                {
                    boundaries.Add(new SentenceBounds() { IsSentence = srb.fIsSentence, StartingPosition = srb.iStart, SentenceLength = srb.cchSent });
                }

                // The next scan starts just past the consumed text. For example, iStart 10 and
                // cchProc 25 resume the scan at offset 35.
                sib.cchStart = srb.iStart + srb.cchProc;
            }

            return boundaries;
        }
    }
}
