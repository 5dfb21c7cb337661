/*
 * Orders BleuFeatures so higher match counts come first, comparing from the highest n-gram order
 * down; full ties put the longer OutLen first.
 */
using System;
using System.Collections.Generic;

namespace Common.MT.BLEU
{
    public class BleuFeaturesComparerLexico : IComparer<BleuFeatures>
        {
            public int Compare(BleuFeatures bf1, BleuFeatures bf2)
            {
                for (int i = bf1.MatchedNGrams.Length - 1; i >= 0; --i)
                {
                    int val = Math.Sign(bf2.MatchedNGrams[i] - bf1.MatchedNGrams[i]);
                    if (val != 0)
                        return val;
                }

                return Math.Sign(bf2.OutLen - bf1.OutLen);
            }
        }
}
