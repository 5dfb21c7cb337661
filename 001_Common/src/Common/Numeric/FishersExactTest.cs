/*
 * Computes, in log space, the probability under the null hypothesis of a 2x2 table having a joint
 * count at least as large as the observed one, given its margins. The observed table's
 * hypergeometric log probability comes from log factorials via a Lanczos log-gamma. Larger joint
 * counts are then reached by multiplying by the ratio between consecutive hypergeometric terms.
 * The terms are summed with a log-space add that stops the walk once a term no longer changes the
 * sum.
 */
using System;
using System.Linq;

namespace Common.Numeric
{
    public class FishersExactTest
    {
        public static double LogprobOfNullHyp(int totalEvents, int sourceMarginalCount,
           int targetMarginalCount, int jointCount)
        {
            double initLogProb =
                HypergeometricLogprob(totalEvents, sourceMarginalCount, targetMarginalCount,
                    jointCount);

            double retLogProb = initLogProb;
            // The joint count can exceed neither marginal, so min(s, t) is the largest table to
            // sum.
            for (int numEvents = jointCount + 1; numEvents <= System.Math.Min(sourceMarginalCount, targetMarginalCount); ++numEvents)
            {
                // The ratio P(k)/P(k-1) = (s-k+1)(t-k+1) / (k(N-s-t+k)); e.g. N=10, s=4, t=5, k=3
                // gives (2*3)/(3*4) = 0.5.
                double incrNumerator =
                    ((double)(sourceMarginalCount - numEvents + 1) *
                    (double)(targetMarginalCount - numEvents + 1));
                double incrDenom = (double)numEvents * (double)(totalEvents - sourceMarginalCount
                            - targetMarginalCount + numEvents);
                double nextLogProb = initLogProb + System.Math.Log(incrNumerator / incrDenom);
                bool changed;
                retLogProb = LogAdd(retLogProb, nextLogProb, out changed);
                // The loop ends early when LogAdd reports that this term was too small to alter
                // the running sum.
                if (!changed)
                {
                    break;
                }
                initLogProb = nextLogProb;
            }

            return retLogProb;
        }

        private static double HypergeometricLogprob(int N, int s, int t, int j)
        {
            int n11 = j;
            int n12 = s - j;
            int n21 = t - j;
            // The remaining cell comes from the total; a negative cell count makes LogGamma
            // receive a non-positive argument and throw.
            int n22 = N - n11 - n12 - n21;
            return LogFactorial(n11 + n12) + LogFactorial(n21 + n22) +
                LogFactorial(n11 + n21) + LogFactorial(n12 + n22) - LogFactorial(n11) -
                LogFactorial(n12) - LogFactorial(n21) - LogFactorial(n22) - LogFactorial(N);
        }

        private static double LogFactorial(int N)
        {
            return(LogGamma(N + 1));
        }

        protected static double sqrt2PI = System.Math.Sqrt(2 * System.Math.PI);
        protected static double[] GammaConsts = { 1.000000000190015, 76.18009172947146, -86.50532032941678,
            24.01409824083091, -1.231739572450155, 0.001208650973866179,
            -0.00000539523938495 };

        private static double LogGamma(double f)
        {
            // LogFactorial(n) calls this with n+1, so any negative cell count reaches this check.
            if (double.IsInfinity(f) || double.IsNaN(f) || f <= 0)
            {
                throw new Exception("LnGamma requires positive input");
            }
            // using the Lanczos approximation
            double ret = (f + 0.5) * System.Math.Log(f + 5.5) - (f + 5.5);
            double ser = GammaConsts[0];
            for (int i = 1; i < GammaConsts.Length; ++i)
            {
                ser += GammaConsts[i] / (f + i);
            }
            ret += System.Math.Log(sqrt2PI * ser / f);
            // THIS CAN NOT CORRECTLY OCCUR
            if (double.IsInfinity(ret) || double.IsNaN(ret))
            {
                throw new Exception("Internal error in LnGamma!");
            }
            return ret;
        }

        private static double LogAdd(double a, double b, out bool changed)
        {
            changed = false;
            // want a >= b
            if (a < b)
            {
                double swap = a;
                a = b;
                b = swap;
            }
            // if a == negative infinity, no need to do anything (also avoid oddity of
            // trying to compute (-infinity) - (-infinity) below)
            if (double.IsInfinity(a))
            {
                // If the larger value is infinite, the other value cannot change it, and returning
                // here avoids subtracting infinity from infinity.
                return a;
            }

            // if negligible, return a
            double logDiff = b - a;
            // A gap over 20 in log space means b is below e^-20 (about 2e-9) times a, so it is
            // dropped and changed stays false.
            if (logDiff < -20)
            {
                return a;
            }
            changed = true;
            // otherwise a non-trivial sum is performed
            return a + System.Math.Log(1 + System.Math.Exp(logDiff));
        }
    }
}
