using System;
using System.IO;
using System.Globalization;

using Common;
using Common.IO;
using Common.Collections;
using Common.Utils;
using Common.Text;

namespace Common.MT.BLEU
{
    /// <summary>
    /// Utilities to compute BLEU scores and other such stuff.
    /// </summary>
    public class BleuUtils
    {
        /// <summary>
        /// Computes the BLEU score of a translation test file using a reference file.
        /// </summary>
        /// <param name="iNGramOrder">Maximum length of the n-gram to use in computing BLEU</param>
        /// <param name="sRefFile">File to use to extract the references for each query</param>
        /// <param name="sTestFile">File of translations to use for the tests</param>
        /// <param name="rl">Type of reference length to use</param>
        /// <returns>The BLEU score for the test</returns>
        public static BleuFeatures ComputeFileBleuScore(int iNGramOrder, string sRefFile, string sTestFile, BleuFeatures.ReferenceLength rl)
        {
            // Case-insensitive, with one reference line for each test line and no custom n-gram
            // weights.
            return CSComputeFileBleuScore(iNGramOrder, false, rl, 1, sRefFile, sTestFile, "", null);
        }

        /// <summary>
        /// Same as other method, extra arguments.
        /// </summary>
        /// <param name="iNGramOrder"></param>
        /// <param name="caseSensitive"></param>
        /// <param name="rl"></param>
        /// <param name="nref"></param>
        /// <param name="sRefFile"></param>
        /// <param name="sTestFile"></param>
        /// <param name="BLEUweights">Colon-separated set of n-gram weighting factors.  If null or zero-length, equal weighting.</param>
        /// <param name="TLA">Culture to use for tokenizing</param>
        /// <param name="ignorePunctuation">Ignore punctuation during scoring</param>
        /// <returns>The accumulated BLEU features for the test file.</returns>
        public static BleuFeatures CSComputeFileBleuScore(int iNGramOrder, bool caseSensitive, BleuFeatures.ReferenceLength rl, int nref, string sRefFile, string sTestFile, string BLEUweights, CultureInfo TLA = null, bool ignorePunctuation = false)
        {
            // bsTemp is reused for every line and cleared after each Add, so one sentence's counts
            // never leak into the next.
            BleuFeatures bsTotal = new BleuFeatures(iNGramOrder, caseSensitive, rl, BLEUweights, TLA, ignorePunctuation);
            BleuFeatures bsTemp = new BleuFeatures(iNGramOrder, caseSensitive, rl, BLEUweights, TLA, ignorePunctuation);

            int cUntrans = 0;
            // Pair each group of references with its test line.
            foreach (Pair<string[], string> p in PairEnum<string[], string>.E (FileEnum.GetLines(sRefFile, nref), FileEnum.GetLines(sTestFile)))
            {
                string[] rs = p.First;
                string t = p.Second;

                // An empty test line counts as untranslated: it adds nothing to the n-gram totals
                // but still increments m_sent.
                if (t.Length > 0)
                {
                    bsTemp.ComputeBLEU(t, rs);
                    bsTotal.Add(bsTemp);
                    bsTemp.Clear();
                }
                else
                {
                    ++cUntrans;
                }
                
                // Incremented for every pair, translated or not.
                bsTotal.m_sent++;
            }

            bsTotal.m_Untranslated = cUntrans;

            return bsTotal;
        }
    }
}
