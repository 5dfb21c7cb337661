using System;

namespace Common.FiniteStateAutomata
{
    public interface ILogAdd
    {
        double LogAdd(double v1, double v2);
    }

    /// <summary>
    /// Computes log(e^r1 + e^r2) without evaluating exp of a large value. For example, LogAdd(0, 0)
    /// = log 2 ≈ 0.693.
    /// </summary>
    public sealed class ExactLogAdd : ILogAdd
    {
        public double LogAdd(double r1, double r2)
        {
            // r1 is the larger magitude
            if (r1 < r2) { double tmp = r1; r1 = r2; r2 = tmp; }
            // IEEE floating point behavior is defined for Negative + Infinity,
            // but not Positive + Infinity or any form of NaN.
            if (double.IsPositiveInfinity(r1) || double.IsNaN(r1) || double.IsPositiveInfinity(r2) || double.IsNaN(r2))
            {
                throw new ArgumentException("Cannot perform logadd on positive infinity or NaN!");
            }
            //deal with Negative infinities manually to ensure numeric stability and no NaNs
            if (double.IsNegativeInfinity(r1))
            {
                // if r2 is -inf, return -inf (r1)
                return r1;
            }
            // After the swap, otherTerms is always <= 0, so Exp returns a value in (0, 1].
            double otherTerms = r2 - r1;
            // deal with large numbers.
            // result will always be > r1
            // but the exponent to compute the fractional value may be too big
            // e^alot > infinity, but r + e^alot == r to machine precision if r != infinity
            if (otherTerms < -20)
            {
                return r1;
            }
            return r1 + Math.Log(1 + Math.Exp(otherTerms));
        }
    }
}
