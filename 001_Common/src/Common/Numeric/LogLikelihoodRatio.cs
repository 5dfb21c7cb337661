using System;


namespace Common.Numeric {
    /// <summary>
    /// Utility functions for calculating the likelihood of a binomial distribution.
    /// Useful for finding the log-likelihood ratio. See Moore and Quirk 2008 EMNLP for definitions. Note throughout, we
    /// assume p1 and p2 are estimated from c1 and c2, so we drop that from the signature
    /// to make it a bit less cluttered.
    /// </summary>
    public class LogLikelihoodRatio {
        /// <summary>
        /// Log of p^k (1-p)^(n-k), without the binomial coefficient, which cancels in LLR because
        /// each pair of terms shares n and k. p of 0 or 1 returns 0, which keeps Math.Log(0) out.
        /// Example: p = 0.5, n = 2, k = 1 gives 2 ln 0.5 ≈ -1.386.
        /// </summary>
        public static double BinomialLogLikelihood(double p, double n, double k) {
            // deal with special cases
            if (p == 1 && n == k) return 0;
            if (p == 0 && k == 0) return 0;
            if (p == 0 || p == 1) return 0;
            return k * Math.Log(p) + (n - k) * Math.Log(1 - p);
        }

        /// <summary>
        /// Compares separate rates for "t given s" and "t given not s" against one shared rate. c1
        /// must be above 0 and below nSents, otherwise a zero denominator makes p1 or p2 NaN.
        /// </summary>
        public static double LLR(double c1, double c2, double cBoth, double nSents) {
            // we slightly rename the variables to match the
            // definitions from Moore/Quirk
            // a: count(s or t) for any given substring s
            double a = c1;

            // b: count(s* and not t) = |S| - a
            double b = nSents - c1;

            // c: count(s* and t*) = count(s or t) - count(s* and not t* or not s* and t*) = count(s* and t*)
            double c = cBoth;

            // d: count(not s* and t*)
            double d = c2 - c;

            // here comes the laundry list...
            double p1 = c / a;   // p1 = count(s* and t*)/count(s*)

            // p2 = (count(t*) - count(s* and t*))/count(not s*) = count(not s* and t*)/count(not s*)
            double p2 = d / b;


            // Shared rate under the hypothesis that t does not depend on s.
            double p12 = c2 / nSents;    // p12 = count(t*)/|S|

            double L1 = BinomialLogLikelihood(p1, a, c);
            double L2 = BinomialLogLikelihood(p2, b, d);

            double L12 = BinomialLogLikelihood(p12, a, c);
            double L22 = BinomialLogLikelihood(p12, b, d);

            return L1 + L2 - L12 - L22;
        }
    }
}
