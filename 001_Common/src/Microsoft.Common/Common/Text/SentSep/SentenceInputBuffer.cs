namespace Common.Text.SentSep
{
    using System;

    using Common.Collections;

    /// <summary>
    /// Input buffer for SentenceFinder.FindEndOfSentence operation.
    /// Input buffer; starting point and count of chars to process.
    /// </summary>
    public class SentenceInputBuffer
    {
        /// <summary>Size of buffer</summary>
        public int cchBuff;

        /// <summary>
        /// Index at which to start processing rgchBuff
        /// </summary>
        public int cchStart;

        /// <summary>
        /// Buffer containing text to process.
        /// </summary>
        public string rgchBuff;
    }
}
