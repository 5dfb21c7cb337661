/*
 * Splits one phrase-table line on " ||| " dividers in stages. The constructor locates the first
 * three dividers and extracts the two phrase sides. ComputeScore reads the two numbers in the
 * third field, and CompleteParsing finds the remaining dividers to fill the count, alignment and
 * orientation fields. Both later methods depend on the divider positions the constructor stores,
 * so they need the string constructor rather than the parameterless one.
 */
using System;
using System.Globalization;

using Common.Utils;

namespace Common.MT.PhraseExtraction
{
    /// <summary>
    /// Responsible to parse a line of phrase table
    /// </summary>
    public class PhraseTableLineParse
    {
        private int iDiv1, iDiv2, iDiv3, iDiv4, iDiv5, iDiv6;
        private readonly int DIV_LEN = " ||| ".Length;
        public string sLhs, sRhs, sAligns, sOrients, sCounts, sPhrasePairOnly, sPhrasePair;
        public double score;

        public PhraseTableLineParse()
        {
            sLhs = string.Empty;
            sRhs = string.Empty;
            sPhrasePairOnly = string.Empty;
        }

        public PhraseTableLineParse(string sPhrasePair)
        {
            this.sPhrasePair = sPhrasePair;

            // Here we assume:
            //     num-of-lhs-words num-of-rhs-words [others] ||| lexWeight1 lexWeight2 ||| count-tgt-src count-src-tgt ||| align-tgt-src align-src-tgt ||| orient_tgt_src orient_src_tgt            
            iDiv1 = PhraseTableBuilder.FindDivider(sPhrasePair);
            iDiv2 = PhraseTableBuilder.FindDivider(sPhrasePair, iDiv1 + DIV_LEN);
            iDiv3 = PhraseTableBuilder.FindDivider(sPhrasePair, iDiv2 + DIV_LEN);

            sLhs = sPhrasePair.Substring(0, iDiv1);
            sRhs = sPhrasePair.Substring(iDiv1 + DIV_LEN, iDiv2 - iDiv1 - DIV_LEN);

            // Keeps everything up to the second divider plus " |||" without its trailing space,
            // for example "a ||| b |||".
            sPhrasePairOnly = sPhrasePair.Substring(0, iDiv2 + (DIV_LEN - 1));
        }

        public void ComputeScore()
        {
            string[] parts = sPhrasePair.Substring(iDiv2 + DIV_LEN, iDiv3 - iDiv2 - DIV_LEN).Split(' ');
            double score1 = double.Parse(parts[0], CultureInfo.InvariantCulture);
            double score2 = double.Parse(parts[1], CultureInfo.InvariantCulture);
            // The sum of logs is the log of the product, so 0.5 and 0.2 give log(0.1), about
            // -2.303; a zero value gives negative infinity.
            score = Math.Log(score1) + Math.Log(score2);
        }

        public void CompleteParsing()
        {
            iDiv4 = PhraseTableBuilder.FindDivider(sPhrasePair, iDiv3 + DIV_LEN);
            iDiv5 = PhraseTableBuilder.FindDivider(sPhrasePair, iDiv4 + DIV_LEN);
            iDiv6 = PhraseTableBuilder.FindDivider(sPhrasePair, iDiv5 + DIV_LEN);

            sAligns = sPhrasePair.Substring(iDiv4 + DIV_LEN, iDiv5 - iDiv4 - DIV_LEN);
            sOrients = sPhrasePair.Substring(iDiv5 + DIV_LEN, iDiv6 - iDiv5 - DIV_LEN);
            // The count field lies between the third and fourth dividers, ahead of the alignments
            // and orientations.
            sCounts = sPhrasePair.Substring(iDiv3 + DIV_LEN, iDiv4 - iDiv3 - DIV_LEN);
        }
    }
}
