/*
 * Numeric helpers: a prime table that grows on demand by trial division, the digamma and log-gamma
 * functions, log-factorial and Poisson probability, and log-domain sums (SoftMax) that add values
 * stored as logarithms without overflow. The prime generator keeps one sorted list seeded with the
 * 168 primes below 1000. Index lookups and next-prime queries both read that list and call the
 * extender when they run past its end, so every answer comes from the same list. The shared static
 * generator is guarded by a lock; instance methods take no lock.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace Common.Numeric
{
    /// <summary>
    /// Summary description for MathExt.
    /// </summary>
    public static class MathExt
    {
        /// <summary>
        /// Holds primes in ascending order with no gaps; each new prime is appended, so index i
        /// always holds the (i+1)-th prime.
        /// </summary>
        public class PrimeNumberGenerator
        {
            /// <summary>
            /// Position for the parameterless NextPrimeNumber, which reads and overwrites it; the
            /// list does not depend on it.
            /// </summary>
            ulong m_current_prime = 2;
            List<ulong> m_existingPrimeNumbers = new List<ulong>(new ulong[]
            {
                2, 3, 5, 7, 11, 13, 17, 19, 23, 29, //10
                31, 37, 41, 43, 47, 53, 59, 61, 67, 71, //20
                73, 79, 83, 89, 97, 101, 103, 107, 109, 113, //30
                127, 131, 137, 139, 149, 151, 157, 163, 167, 173, //40
                179, 181, 191, 193, 197, 199, 211, 223, 227, 229, //50
                233, 239, 241, 251, 257, 263, 269, 271, 277, 281, //60
                283, 293, 307, 311, 313, 317, 331, 337, 347, 349, //70
                353, 359, 367, 373, 379, 383, 389, 397, 401, 409, //80
                419, 421, 431, 433, 439, 443, 449, 457, 461, 463, //90
                467, 479, 487, 491, 499, 503, 509, 521, 523, 541, //00
                547, 557, 563, 569, 571, 577, 587, 593, 599, 601, //10
                607, 613, 617, 619, 631, 641, 643, 647, 653, 659, //20
                661, 673, 677, 683, 691, 701, 709, 719, 727, 733, //30
                739, 743, 751, 757, 761, 769, 773, 787, 797, 809, //40
                811, 821, 823, 827, 829, 839, 853, 857, 859, 863, //50
                877, 881, 883, 887, 907, 911, 919, 929, 937, 941, //60
                947, 953, 967, 971, 977, 983, 991, 997 //70
            });

            /// <summary>
            /// Shared instance behind GetIthPrimeNumber; its starting value of 37 only matters to
            /// the parameterless NextPrimeNumber, which the static path does not use.
            /// </summary>
            static PrimeNumberGenerator m_gen = new PrimeNumberGenerator(37);

            /// <summary>
            /// Zero-based: index 0 gives 2 and index 167 gives 997 from the seed table, while index
            /// 168 makes one extension and gives 1009. The lock serializes growth of the shared
            /// list.
            /// </summary>
            public static int GetIthPrimeNumber(int i)
            { lock (m_gen) return m_gen._GetIthPrimeNumber(i); }

            public PrimeNumberGenerator(ulong current)
            {
                m_current_prime = current;
            }

            public PrimeNumberGenerator(int current)
            {
                m_current_prime = (ulong)current;
            }

            private int _GetIthPrimeNumber(int i)
            {
                // Extends one prime at a time until index i exists; a negative i skips the loop
                // and the list indexer throws.
                while (m_existingPrimeNumbers.Count <= i)
                {
                    extend_the_list_to_next_prime();
                }
                return (int)m_existingPrimeNumbers[(int)i];
            }

            private ulong extend_the_list_to_next_prime()
            {
                // Starts from the last listed prime plus 2; that prime is odd, so only odd
                // candidates are ever tried.
                ulong candidate = m_existingPrimeNumbers[m_existingPrimeNumbers.Count - 1] + 2;
                while (true)
                {
                    // A composite has a factor no larger than its square root, so trial division
                    // can stop there.
                    ulong maxTest = (ulong)Math.Sqrt(candidate);
                    bool bIsPrime = true;
                    // Starts at index 1 (the prime 3) because candidates are odd. For candidate
                    // 1009, maxTest is 31, so 3 through 31 are tried and the loop ends on reaching
                    // 37.
                    for (int i = 1; m_existingPrimeNumbers[i] <= maxTest; i++)
                    {
                        if (candidate % m_existingPrimeNumbers[i] == 0)
                        {
                            bIsPrime = false;
                            break;
                        }
                    }
                    if (bIsPrime == true)
                    {
                        // Appending here keeps the list sorted and gapless, which the backward
                        // scan in NextPrimeNumber relies on.
                        m_existingPrimeNumbers.Add(candidate);
                        return candidate;
                    }
                    candidate += 2;
                }
            }

            public int NextPrimeNumber() // a 32-bit value
            {
                // Moves m_current_prime to the next prime strictly above it, e.g. 37 becomes 41.
                return (int)(m_current_prime = (ulong)NextPrimeNumber((int)m_current_prime));
            }

            /// <summary>
            /// Returns the smallest prime strictly greater than exist.
            /// </summary>
            public ulong NextPrimeNumber(ulong exist) // a 32-bit value
            {
                ulong lastTest = m_existingPrimeNumbers[m_existingPrimeNumbers.Count - 1];
                // If the table already reaches past exist, the answer is inside it: scan down for
                // the largest listed prime <= exist and return the one after it, e.g. exist 10
                // finds 7 and returns 11.
                if (lastTest > exist)
                {
                    for (int i = m_existingPrimeNumbers.Count - 2; i >= 0; i--)
                    {
                        if (m_existingPrimeNumbers[i] <= exist)
                            return m_existingPrimeNumbers[i + 1];
                    }
                    // No listed prime is <= exist (exist 0 or 1), so the first prime is the
                    // answer.
                    return 2;
                }
                // Otherwise grow the list until a prime above exist appears; exist equal to the
                // last listed prime also lands here and gets the next one.
                do
                {
                    lastTest = extend_the_list_to_next_prime();
                }
                while (lastTest <= exist);

                return lastTest;
            }

            public int NextPrimeNumber(int exist) // a 32-bit value
            {
                // Zero and negative inputs map to 2, so the cast to ulong below only sees positive
                // values.
                if (exist <= 0)
                    return 2;
                ulong n = NextPrimeNumber((ulong)exist);
                // A result too large for int falls back to 2.
                return (n <= int.MaxValue) ? (int)n : 2;
            }
        }


        /// <summary>
        /// exp(-50) is about 1.9e-22, far below double's relative precision of about 1.1e-16, so
        /// terms more than 50 below the maximum cannot change a log-domain sum and are skipped.
        /// </summary>
        const double LOG_TOLERANCE = 50.0;

        #region digamma(f)
        public static bool IsFinite(this double d)
        {
            return !double.IsInfinity(d) && !double.IsNaN(d);
        }

        /// <summary>
        /// Not an extension method, unlike the double overload.
        /// </summary>
        public static bool IsFinite(float f)
        {
            return !float.IsInfinity(f) && !float.IsNaN(f);
        }

        /// the digamma function - computed using Bernardo's AS 103
        /// Applied Statistics (1976) 25(3), pp315-317.
        /// Accurate to better than 1e-8 for f >= 0.000001
        /// Code is rewritten from AS 103 source for extra safety.
        public static double Digamma(double f)
        {
            if (double.IsInfinity(f) || double.IsNaN(f) || f <= 0)
                throw new Exception("Digamma requires positive input");

            double result = 0;
            // Uses digamma(x) = digamma(x+1) - 1/x to push f above 7, where the series below is
            // accurate; e.g. f = 2.5 subtracts 1/2.5 through 1/6.5 and leaves f = 7.5.
            while (f <= 7)
            {
                result -= 1.0 / f;
                f += 1;
            }
            // The log and the even-power series are taken at f - 0.5, so the f = 7.5 example
            // evaluates them at 7.
            f -= 0.5;
            result += Math.Log(f);
            // Each higher power of 1/f^2 is built from lower ones to reuse multiplications.
            var invF_2 = 1 / (f * f);
            var invF_4 = invF_2 * invF_2;
            var invF_6 = invF_4 * invF_2;
            var invF_8 = invF_4 * invF_4;
            var invF_10 = invF_6 * invF_4;

            result += 1 / 24.0 * invF_2;
            result -= 7 / 960.0 * invF_4;
            result += 31 / 8064.0 * invF_6;
            result -= 127 / 30720.0 * invF_8;
            result += 511 / 67584.0 * invF_10;
            if (double.IsInfinity(result) || double.IsNaN(result))
                throw new Exception("Internal error in Digamma!");
            return result;
        }
        #endregion
        #region LnGamma(f)
        private static double[] GammaConsts = { 
            // these are supposed to f(x+1), or (x) in the formula,
            // yet if we pass the right value, it doesn't work. So for now
            // I pretend these take x as input.

            76.18009172947146,
            -86.50532032941678,
            24.01409824083091,
            -1.231739572450155,
            1.208650973866179e-3,
            -5.395239384953e-6
        };


        /// computes LN(Gamma(f)), with Gamma the Gamma function.
        /// sligthly lower precision that Digamma.
        public static double LnGamma(double f)
        {
            if (double.IsInfinity(f) || double.IsNaN(f) || f <= 0)
                throw new Exception("LnGamma requires positive input");
            // x is incremented before each division, so the six terms divide by f+1 through f+6.
            double x = f;

            // tmp ends as (f+5.5) - (f+0.5)ln(f+5.5) and is negated in the result.
            var tmp = f + 5.5;
            tmp -= (f + 0.5) * Math.Log(tmp);
            var ser = 1.000000000190015;
            for (int i = 0; i < 6; i++)
            {
                ser += GammaConsts[i] / (++x);
            }

            var result = -tmp + Math.Log(2.5066282746310007 * ser / f); // ln (sqrt(2pi) * ser / x)    
            if (double.IsInfinity(f) || double.IsNaN(f))
                throw new Exception("Internal error in LnGamma!");
            return result;

        }
        #endregion
        /// Logarithm of n factorial
        public static double LogFact(int iValue)
        {
            // Sums ln 2 through ln n; 0 and 1 give 0, and 3 gives ln 2 + ln 3 = ln 6. Cost grows
            // linearly with n.
            if (iValue < 0) throw new Exception("factorial is only defined over non-negative integers");
            double result = 0.0;
            for (int i = 2; i <= iValue; i++)
                result += Math.Log(i);

            return result;
        }

        public static double PoissionPdf(int iValue, double dMean)
        {
            // Evaluated as exp(k ln(mean) - mean - ln k!), so the large power and the factorial
            // are never formed directly.
            return Math.Exp((iValue) * Math.Log(dMean) - dMean - LogFact(iValue));
        }

        /// "soft_max(x_1, ..., x_N) = log (exp (x_1) + ... + exp(x_N))
        /// For N = 2, SoftMax is a numerically stable version of:
        /// log (exp x + exp y) = x + log(1 + exp(y - x))
        public static double SoftMax(double d1, double d2)
        {
            // dx becomes the larger input and dy the non-positive gap, so exp(dy) is at most 1 and
            // cannot overflow; e.g. 0 and 0 give ln 2.
            double dx, dy;
            if (d1 > d2)
            {
                dx = d1;
                dy = d2 - d1;
            }
            else
            {
                dx = d2;
                dy = d1 - d2;
            }
            // When the larger input is negative infinity both are, and dy is NaN; returning dx
            // gives log(0 + 0).
            if (dx == double.NegativeInfinity || dy < -LOG_TOLERANCE)
                return dx;
            return dx + Math.Log(1 + Math.Exp(dy));
        }

        public static double SoftMax(IList<double> rgd)
        {
            return SoftMax(rgd, rgd.Count);
        }
        /// <summary>
        /// Only the first iLen entries are read, so iLen must not exceed the list's size. Zero
        /// entries give negative infinity, the log of an empty sum.
        /// </summary>
        public static double SoftMax(IList<double> rgd, int iLen)
        {
            if (iLen == 0)
                return double.NegativeInfinity;
            if (iLen == 1)
                return rgd[0];
            if (iLen == 2)
                return SoftMax(rgd[0], rgd[1]);

            // Ties keep the first maximum's index.
            int iMaxId = 0;
            double dMax = rgd[0];
            for (int i = 1; i < iLen; i++)
            {
                if (rgd[i] > dMax)
                {
                    iMaxId = i;
                    dMax = rgd[i];
                }
            }

            bool bAnyOutside = false;
            // Every entry except the one at iMaxId adds exp(entry - max) when it is within 50 of
            // the max; the skipped maximum is the 1 in log(1 + dsum). Equal maxima at other
            // indexes add exp(0) = 1 each, so [1, 1, 1] gives 1 + ln 3.
            double dsum = 0, dSummensy = dMax - LOG_TOLERANCE;
            for (int i = 0; i < iMaxId; i++)
            {
                if (rgd[i] > dSummensy)
                {
                    bAnyOutside = true;
                    dsum += Math.Exp(rgd[i] - dMax);
                }
            }
            for (int i = iMaxId + 1; i < iLen; i++)
            {
                if (rgd[i] > dSummensy)
                {
                    bAnyOutside = true;
                    dsum += Math.Exp(rgd[i] - dMax);
                }
            }
            // If no other entry was within range, the maximum alone is the result.
            return bAnyOutside ? dMax + Math.Log(1 + dsum) : dMax;
        }
        #region SoftMax(rgd, ...)

        public static double SoftMax(double[] rgd)
        {
            return SoftMax(rgd, rgd.Length);
        }
        /// <summary>
        /// Same algorithm as the IList overload, applied to an array.
        /// </summary>
        public static double SoftMax(double[] rgd, int iLen)
        {
            if (iLen == 0)
                return double.NegativeInfinity;
            if (iLen == 1)
                return rgd[0];
            if (iLen == 2)
                return SoftMax(rgd[0], rgd[1]);

            int iMaxId = 0;
            double dMax = rgd[0];
            for (int i = 1; i < iLen; i++)
            {
                if (rgd[i] > dMax)
                {
                    iMaxId = i;
                    dMax = rgd[i];
                }
            }

            bool bAnyOutside = false;
            double dsum = 0, dSummensy = dMax - LOG_TOLERANCE;
            for (int i = 0; i < iMaxId; i++)
            {
                if (rgd[i] > dSummensy)
                {
                    bAnyOutside = true;
                    dsum += Math.Exp(rgd[i] - dMax);
                }
            }
            for (int i = iMaxId + 1; i < iLen; i++)
            {
                if (rgd[i] > dSummensy)
                {
                    bAnyOutside = true;
                    dsum += Math.Exp(rgd[i] - dMax);
                }
            }
            return bAnyOutside ? dMax + Math.Log(1 + dsum) : dMax;
        }
        #endregion
    }

}
