/*
 * Parses one line of a phrase count file into its two sides, alignment, orientation, an optional
 * part-of-speech field and the trailing counts. Every divider is checked before any substring is
 * cut, and a malformed line is logged and then thrown as an exception. The UseSyntaxNGram flag in
 * ParamPhraseExtraction adds one more divider and field before the counts.
 */
using System;

using Common.Utils;

namespace Common.MT.PhraseExtraction
{
    /// <summary>
    /// Responsible to parse a line of phrase count file
    /// </summary>
    public class CountFileLineParse
    {
        /// <summary>
        /// Only iDiv5 has the -1 initializer, and it stays -1 when UseSyntaxNGram is false.
        /// </summary>
        public int iDiv1, iDiv2, iDiv3, iDiv4, iDiv5 = -1;
        private readonly int DIV_LEN = OnePhrasePair.Div.Length;
        /// <summary>
        /// Only sPos starts as empty, and it stays empty when the line has no syntax field.
        /// </summary>
        public string sLhs, sRhs, sAligns, sOrients, sCounts, sPhrasePairOnly, sPos = string.Empty;

        public CountFileLineParse(string sPhrasePair, ParamPhraseExtraction Param)
        {
            // Here we assume:
            //     ||| num-of-lhs-words num-of-rhs-words [others] ||| count1
            // or
            //     ||| num-of-lhs-words num-of-rhs-words [others] ||| pos ||| count1            
            iDiv1 = PhraseTableBuilder.FindDivider(sPhrasePair);
            iDiv2 = PhraseTableBuilder.FindDivider(sPhrasePair, iDiv1 + DIV_LEN);
            iDiv3 = PhraseTableBuilder.FindDivider(sPhrasePair, iDiv2 + DIV_LEN);
            iDiv4 = PhraseTableBuilder.FindDivider(sPhrasePair, iDiv3 + DIV_LEN);
            if (Param.UseSyntaxNGram)
            {
                iDiv5 = PhraseTableBuilder.FindDivider(sPhrasePair, iDiv4 + DIV_LEN);
            }

            // bDone means the line is malformed: a divider is missing, or it starts before the
            // previous divider ends. The later checks run only while no earlier check has failed.
            bool bDone = iDiv1 < 0 || iDiv2 < 0 || iDiv3 < 0 || iDiv4 < 0;
            if (!bDone)
            {
                bDone = iDiv2 - iDiv1 - DIV_LEN < 0 || iDiv3 - iDiv2 - DIV_LEN < 0 || iDiv4 - iDiv3 - DIV_LEN < 0;
            }
            if (!bDone && Param.UseSyntaxNGram)
            {
                bDone = iDiv5 < 0 || iDiv5 - iDiv4 - DIV_LEN < 0;
            }

            if (bDone)
            {
                Logger.WriteLine("WARNING: Failed to parse: {0}", sPhrasePair);
                throw new Exception("Failed to parse: " + sPhrasePair);
            }

            sLhs = sPhrasePair.Substring(0, iDiv1);
            sRhs = sPhrasePair.Substring(iDiv1 + DIV_LEN, iDiv2 - iDiv1 - DIV_LEN);
            sAligns = sPhrasePair.Substring(iDiv2 + DIV_LEN, iDiv3 - iDiv2 - DIV_LEN);
            sOrients = sPhrasePair.Substring(iDiv3 + DIV_LEN, iDiv4 - iDiv3 - DIV_LEN);

            if (Param.UseSyntaxNGram)
            {
                sPos = sPhrasePair.Substring(iDiv4 + DIV_LEN, iDiv5 - iDiv4 - DIV_LEN);
                // The counts field runs to the end of the line, so it may hold several
                // space-separated values.
                sCounts = sPhrasePair.Substring(iDiv5 + DIV_LEN);
            }
            else
            {
                sCounts = sPhrasePair.Substring(iDiv4 + DIV_LEN);
            }

            // This is the same prefix as in PhraseTableLineParse: the two sides plus the second
            // divider without its last character.
            sPhrasePairOnly = sPhrasePair.Substring(0, iDiv2 + (DIV_LEN - 1));
        }
    }
}
