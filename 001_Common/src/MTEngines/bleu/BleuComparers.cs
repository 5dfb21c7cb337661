using System;
using System.Collections.Generic;

namespace Common.MT.BLEU {
    /// <summary>
    /// Compares BLEU score based on a lexicographical ordering of the precisions,
    /// starting from the highest n-gram order.
    /// </summary>
	public class BleuFeaturesComparerLexicoRatio : IComparer<BleuFeatures>
	{
        public int Compare(BleuFeatures bf1, BleuFeatures bf2)
        {
            // Both arguments must have the same n-gram order, since bf1's length bounds the loop.
            // The walk goes from the highest order down, and an order with no n-grams counts as
            // precision 0 rather than dividing by zero.
            for (int i = bf1.MatchedNGrams.Length - 1; i >= 0; i--)
            {
                double r1 = bf1.NGrams[i] == 0 ? 0 : bf1.MatchedNGrams[i] / (double)bf1.NGrams[i];
                double r2 = bf2.NGrams[i] == 0 ? 0 : bf2.MatchedNGrams[i] / (double)bf2.NGrams[i];

                // The higher precision sorts first: -1 when bf1's ratio is larger, so an ascending
                // sort puts the better item first.
                if (r1 != r2)
                    return r1 < r2 ? 1 : -1;
            }
            // Break ties with shorter sentence
            return Math.Sign(bf2.OutLen - bf1.OutLen);
	    }
	}
    /// <summary>
    /// Compares BLEU score based on a lexicographical ordering of the precisions,
    /// starting from the lowest n-gram order.
    /// </summary>
    public class BleuFeaturesComparerRevLexicoRatio : IComparer<BleuFeatures>
    {
        public int Compare(BleuFeatures bf1, BleuFeatures bf2)
        {
            // Same as above, but the first differing order is searched from unigrams upward.
            for (int i = 0; i < bf1.MatchedNGrams.Length; i ++)
            {
                double r1 = bf1.NGrams[i] == 0 ? 0 : bf1.MatchedNGrams[i] / (double)bf1.NGrams[i];
                double r2 = bf2.NGrams[i] == 0 ? 0 : bf2.MatchedNGrams[i] / (double)bf2.NGrams[i];

                if (r1 != r2)
                    return r1 < r2 ? 1 : -1;
            }
            // Break ties with shorter sentence
            return Math.Sign(bf2.OutLen - bf1.OutLen);
        }
    }
    /// <summary>
    /// Compares BLEU score based on the _arithmetic_ mean of the precisions
    /// (as opposed to the geometric mean for the BLEU score proper)
    /// </summary>
    public class BleuFeaturesComparerArithMean : IComparer<BleuFeatures>
    {
        public int Compare(BleuFeatures bf1, BleuFeatures bf2)
        {
            double r1 = bf1.ArithBleu();
            // The argument order puts the larger ArithBleu first; for example 0.4 against 0.3
            // gives Sign(0.3 - 0.4) = -1.
            return Math.Sign(bf2.ArithBleu() - r1);
        }
    }
    /// <summary>
    /// Compares a pair of BleuFeatures to determine which lattice path is the best.
    /// First compares using the "best available BLEU" metric, and if that fails
    /// compares using the BLEU score for that n-gram order.
    /// </summary>
    public class BleuFeaturesComparerBestAvail : IComparer<BleuFeatures>
    {
        public int Compare(BleuFeatures bf1, BleuFeatures bf2)
        {
            int n1 = bf1.HighestNonzeroPrefix();
            int n2 = bf2.HighestNonzeroPrefix();
            // The item with more nonzero orders wins outright; only on a tie is BleuScore
            // compared, at that shared order.
            if (n1 != n2)
                return Math.Sign(n2 - n1);
            double r1 = bf1.BleuScore(n1);
            return Math.Sign(bf2.BleuScore(n1) - r1);
        }
    }

    /// <summary>
    /// Compares a pair of BleuFeatures to determine which lattice path is the best,
    /// using the BLEU score of each at its own highest n-gram order with nonzero matches.
    /// </summary>
    public class BleuFeaturesComparerBestAvail2 : IComparer<BleuFeatures>
    {
        public int Compare(BleuFeatures bf1, BleuFeatures bf2)
        {
            // Unlike BestAvail, each side is scored at its own order, so scores from different
            // orders are compared directly.
            double r1 = bf1.BleuScore(bf1.HighestNonzeroPrefix());
            return Math.Sign(bf2.BleuScore(bf2.HighestNonzeroPrefix()) - r1);
        }
    }
}
