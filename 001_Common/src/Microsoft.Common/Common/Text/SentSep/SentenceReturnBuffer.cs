namespace Common.Text.SentSep
{
    using System;
    using System.Linq;

    /// <summary>
    /// Output buffer for SentenceFinder.FindEndOfSentence operation.
    /// Return buffer; where first char is (index into rgchBuff), and count of
    /// chars to be processed in rgchBuff, number actually processed (including
    /// the current sentence), start of current contiguous group of non-blank
    /// lines, number of characters in the current sentence, number of non-space
    /// characters in the current sentence (this is only a rough count; multiple
    /// spaces are counted as a single space for the purpose of this count).
    /// </summary>
    public class SentenceReturnBuffer
    {
        /// <summary>
        /// Index in rgchBuff to start processing depends on starting
        /// cchStart from SentenceInputBuffer object.
        /// </summary>
        public int iStart;

        /// <summary>
        /// Number of chars processed in rgchBuff.
        /// </summary>
        public int cchSent;

        /// <summary>
        /// Number of chars sentence is extended beyond iStart by.
        /// This is greater than cchSent because we may report that we are finished with
        /// this sentence but that it is continued with trailing spaces or can be concatenated
        /// with the next sentence at end of current chunk.
        /// </summary>
        public int cchProc;

        /// <summary>
        /// Number of non-space chars that are in current sentence.
        /// This is only a rough count; multiple spaces are counted as a
        /// single space for the purpose of this count).
        /// </summary>
        public int cNonSpaceChars;

        /// <summary>
        /// Number of words in the sentence.
        /// </summary>
        public int cWords;

        /// <summary>
        /// Number of chars in words in the sentence. Words include alpha
        /// numeric and hyphenated strings.
        /// </summary>
        public int cWordChars;

        /// <summary>FINE NOT YET IMPLEMENTED!</summary>
        public int cSemicolonFlesch;

        /// <summary>
        /// True when sentence is of length greater than 2 and ends with end
        /// of sentence punctuation or when ``this´´ is a bullet item that
        /// doesn´t end with punctuation.
        /// </summary>
        public bool fIsSentence;

        /// <summary>
        /// Number of inebriated spaces between the current and previous sentences.
        /// </summary>
        public int ctcActualLengthSpacesBetweenSentences;
    }
}
