namespace Common.Text.SentSep
{
    using System;
    using System.Collections.Generic;

    using Common.Collections;

    /// <summary>
    /// SentenceSeparator
    /// 
    /// the basic function called to separate the paragraph into sentences
    /// 
    /// </summary>
    public class SentenceSeparator
    {
        private string _language;

        /// <summary>
        /// Initializes a new instance of the SentenceSeparator class.
        /// </summary>
        /// <param name="language">Language, which will determine EOS algorithm.</param>
        public SentenceSeparator(string language)
        {
            _language = language;
        }

        /// <summary>
        /// Given a string, return an iterator over the sentences in the string.
        /// </summary>
        /// <param name="s">String to sentence-separate.</param>
        /// <returns>Detailed iterator over sentences in string.</returns>
        public IEnumerable<SentenceReturnBuffer> FindSentencesDetailed(string s)
        {
            SentenceInputBuffer sib = new SentenceInputBuffer();

            // This is an iterator, so this code and any failure on a null s run on the first
            // MoveNext, not at call time.
            sib.cchBuff = s.Length;
            sib.cchStart = 0;
            sib.rgchBuff = s;

            // Each enumeration gets its own finder, so separate enumerations do not share state.
            SentenceFinder sf = new SentenceFinder(_language);

            while (true)
            {
                SentenceReturnBuffer srb = new SentenceReturnBuffer();

                sf.FindEndOfSentence(sib, srb);
                // A zero-length processed span ends the loop, including when the buffer is used
                // up.
                if (srb.cchProc == 0)
                {
                    break;
                }

                // A new return buffer is made each pass, so callers may keep earlier results.
                yield return srb;

                // Advances past cchProc, which can cover trailing spaces beyond the sentence text
                // itself.
                sib.cchStart = srb.iStart + srb.cchProc;
            }
        }

        /// <summary>
        /// Given a string, return an iterator over the sentences in the string.
        /// </summary>
        /// <param name="s">String to sentence-separate.</param>
        /// <returns>Enumerator over sentences in string.</returns>
        public IEnumerable<string> FindSentences(string s)
        {
            foreach (SentenceReturnBuffer b in FindSentencesDetailed(s))
            {
                // Only cchSent chars are returned, so chars counted only in cchProc are left out.
                yield return s.Substring(b.iStart, b.cchSent);
            }
        }
    }
}
