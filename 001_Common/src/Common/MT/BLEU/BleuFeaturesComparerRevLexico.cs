/*
 * Orders BleuFeatures with more matches first, comparing unigram matches before higher orders;
 * full ties put the longer OutLen first.
 */
using System;
using System.Collections.Generic;

namespace Common.MT.BLEU
{
    public class BleuFeaturesComparerRevLexico : IComparer<BleuFeatures>
    {
        public int Compare(BleuFeatures bf1, BleuFeatures bf2)
        {
            for (int i = 0; i < bf1.NGrams.Length; i++)
            {
                int val = Math.Sign(bf2.MatchedNGrams[i] - bf1.MatchedNGrams[i]);
                if (val != 0)
                    return val;
            }

            return Math.Sign(bf2.OutLen - bf1.OutLen);
        }
    }
}
