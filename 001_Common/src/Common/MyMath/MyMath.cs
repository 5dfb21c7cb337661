using System;
using Common.Utils;
using System.Collections.Generic;
using System.Diagnostics;

namespace Common.Numeric
{   // a statick class implementing various mathematic functions
    public static class MyMath
    {
        /// <summary>
        /// Same 50-unit cut-off as MathExt: exp(-50) cannot change such a sum in double precision.
        /// </summary>
        const double LOG_TOLERANCE = 50.0;

        /// <summary>
        /// return the maximum value in a[]
        /// </summary>
        public static double Max(double[] a)
        {
            // An empty array throws at a[0]; one NaN element makes the result NaN, since Math.Max
            // propagates it.
            double max_a = a[0];
            for (int i = 1; i < a.Length; i++)
                max_a = Math.Max(max_a, a[i]);
            return max_a;
        }

        public static void Fill(this double[] vec, double c)
        {
            for (int i = 0; i < vec.Length; i++)
                vec[i] = c;
        }

        /// <summary>
        /// return the minimum value in a[]
        /// </summary>
        public static double Min(double[] a)
        {
            // An empty array throws at a[0]; one NaN element makes the result NaN.
            double min_a = a[0];
            for (int i = 1; i < a.Length; i++)
                min_a = Math.Min(min_a, a[i]);
            return min_a;
        }

        /// <summary>
        /// return the max in a[]
        /// </summary>
        public static int Max(int[] a)
        {
            int max_a = a[0];
            for (int i = 1; i < a.Length; i++)
                max_a = Math.Max(max_a, a[i]);
            return max_a;
        }

        /// <summary>
        /// return the arg max in a[]
        /// </summary>
        public static int ArgMax(double[] a)
        {
            // Ties keep the first index; an empty array returns 0 rather than throwing.
            int maxId = 0;
            for (int i = 1; i < a.Length; i++)
            {
                if (a[i] > a[maxId]) maxId = i;
            }
            return maxId;
        }

        /// <summary>
        /// return the sum of a[]
        /// </summary>
        public static double Sum(double[] a)
        {
            double sum = 0.0;
            for (int i = 0; i < a.Length; i++)
                sum += a[i];
            return sum;
        }

        /// <summary>
        /// compute a[0]+..+a[n]=1, return true if not, false if
        /// a[0]=...=a[n]=0
        /// </summary>
        public static bool ProbailisticNormalize(double[] counts)
        {
            // Scales in place: {1, 3} becomes {0.25, 0.75}. A sum at or below zero leaves the
            // array untouched.
            double rSum = Sum(counts);
            if (rSum <= 0) return false;
            ScaleBy(counts, (1 / rSum));
            return true;
        }

        public static double fMeasure(int tp, int fp, int fn)
        {
            // With no predictions precision counts as 1, and with no positives recall counts as 1,
            // so all-zero counts give an F-measure of 1.
            double p = 1;
            if (tp + fp > 0) p = tp / (double)(tp + fp);
            double r = 1;
            if (tp + fn > 0) r = tp / (double)(tp + fn);
            // Guards the 0/0 of p + r; tp = 2, fp = 2, fn = 0 gives p = 0.5, r = 1 and F about
            // 0.667.
            if (p == 0 && r == 0) return 0;
            return (2 * p * r) / (p + r);
        }

        public static double Recall(int tp, int fp, int fn)
        {
            double r = 1;
            if (tp + fn > 0) r = tp / (double)(tp + fn);
            return r;
        }

        public static double Precision(int tp, int fp, int fn)
        {
            double p = 1;
            if (tp + fp > 0) p = tp / (double)(tp + fp);
            return p;
        }

        /// <summary>
        /// Adds two aligned sets of doubles written to array parameters a and b.
        /// NOTE! This is a destructive function: it replaces elements in the second
        /// array with elements form the first array where the sum occurs.
        /// This garuntees that the Importance-Weighted Average assessment
        /// technique will produce the corrrect normalized doubles.
        /// See <class>FiniteVariableOrderMarkovModel </class>
        /// </summary>
        public static void Add(double[] a, double[] b)
        {
            // The length of a drives the loop; b must be at least as long and takes the sum while
            // a is left unchanged.
            for (int i = 0; i < a.Length; i++)
            {
                b[i] += a[i];
            }
        }

        /// <summary>
        /// Adds two aligned sets of double[] rows matrices.
        /// NOTE! This is a destructive function: it replaces elements in the second
        /// 2-d array with elements form the first 2-d array where the sum occurs.
        /// </summary>
        public static void AddMultipleSets(double[][] a, double[][] b)
        {
            // Checked only in debug builds; each row pair follows the rules of Add.
            Debug.Assert(a.Length == b.Length);
            for (int i = 0; i < a.Length; i++)
            {
                Add(a[i], b[i]);
            }
        }

        /// <summary>
        /// Adds two aligned sets of doubles written to array parameters a and b.
        /// The sum is returned as an array of the same length as a and b.
        /// </summary>
        public static void Add(double[] a, double[] b, double[] c)
        {
            // Each element is read before it is written, so c may be the same array as a or b.
            for (int i = 0; i < a.Length; i++)
            {
                c[i] = b[i] + a[i];
            }
        }

        public static double DotProduct(this double[] a, double[] b)
        {
            double sum = 0.0;
            // The length comes from a; a shorter b throws.
            for (int i = 0; i < a.Length; i++)
            {
                sum += a[i] * b[i];
            }
            return sum;
        }

        public static double DotProduct(double[] a, float[] b)
        {
            double sum = 0.0;
            for (int i = 0; i < a.Length; i++)
            {
                sum += a[i] * b[i];
            }
            return sum;
        }

        public static double Norm(double[] a)
        {
            return Math.Sqrt(DotProduct(a, a));
        }


        /// <summary>
        /// Takes the difference of two arrays componentwise
        /// </summary>
        public static double L1Distance(double[] a, double[] b)
        {
            double norm = 0.0;
            for (int i = 0; i < a.Length; i++)
            {
                norm += Math.Abs(a[i] - b[i]);
            }
            return norm;
        }

        /// <summary>
        /// return false iff some number in vp is INF or NaN
        /// </summary>
        public static bool IsFinite(double[] a)
        {
            foreach (double d in a)
                if (double.IsInfinity(d) || double.IsNaN(d))
                    return false;
            return true;
        }

        /// <summary>
        /// Subtracts b[] from a[] and returns a[]
        /// </summary>
        public static double[] SubtractFrom(double[] a, double[] b)
        {
            // Modifies and returns a, so calls can be chained.
            for (int i = 0; i < a.Length; i++)
            {
                a[i] = a[i] - b[i];
            }
            return a;
        }
        public static double[] ScaleBy(this double[] a, double b)
        {
            for (int i = 0; i < a.Length; i++)
            {
                a[i] *= b;
            }
            return a;
        }

        /// returns vector c = a + l*b = a vector + length*b
        public static double[] AffineTransform(this double[] a, double[] b, double l, double[] c)
        {
            // c may be a or b itself, since each index is read before it is written.
            for (int i = 0; i < a.Length; i++)
            {
                c[i] = a[i] + l * b[i];
            }
            return c;
        }

        /// <summary>
        /// Prints out the index and contents of the array params vectors
        /// </summary>
        /// <param name="a"> first vector</param>
        public static void PrintArray(double[] a)
        {
            for (int i = 0; i < a.Length; i++)
            {
                // Index right-aligned in 3 columns, value left-aligned in 10 in scientific form,
                // so 1500 prints as 1.500e3.
                Logger.WriteLine("{0,3}:    {1,-10:0.000e0}", i, a[i]);
            }
        }

        /// <summary>
        /// Prints out the index and contents of the array params vectors
        /// </summary>
        /// <param name="a1"> first vector</param>
        /// <param name="a2"> second vector</param>
        public static void PrintTwoArrays(double[] a1, double[] a2)
        {
            for (int i = 0; i < a1.Length; i++)
            {
                Logger.WriteLine("{0,3}:    {1,-10:0.000e0}  {2,-10:0.000e0}", i, a1[i], a2[i]);
            }
        }

        /// <summary>
        /// Prints out the index and contents of the array params vectors
        /// </summary>
        /// <param name="arrs">variable length argument array of vector
        /// parameters</param>
        public static void PrintArrays(params double[][] arrs)
        {
            // The row count comes from the first array; every other array must be at least that
            // long.
            for (int i = 0; i < arrs[0].Length; i++)
            {
                Logger.Write("{0,3}: ", i);
                for (int j = 0; j < arrs.Length; j++)
                {
                    Logger.Write("  {0,-10:0.000e0}", arrs[j][i]);
                }
                Logger.WriteLine();
            }
        }

        public static double SoftMax(IList<double> logInputs)
        {
            int logLeng = logInputs.Count;
            if (logLeng == 0) return double.NegativeInfinity;
            if (logLeng == 1) return logInputs[0];
            if (logLeng == 2) return SoftMax(logInputs[0], logInputs[1]);

            int max = 0;
            // Starting from negative infinity, an all-negative-infinity input leaves nothing above
            // the cut-off and returns negative infinity.
            double maxValue = double.NegativeInfinity;
            for (int i = 0; i < logLeng; i++)
            {
                if (logInputs[i] > maxValue)
                {
                    max = i; maxValue = logInputs[i];
                }
            }
            bool foundValue = false;
            double total = 0.0;
            double globalCutoff = maxValue - LOG_TOLERANCE;

            for (int i = 0; i < logLeng; i++)
            {
                // Only the first maximum is skipped, since it supplies the 1 in log(1 + total);
                // equal values add exp(0) = 1 each.
                if (logInputs[i] > globalCutoff &&
                    i != max)
                {
                    {
                        foundValue = true;
                        total += Math.Exp(logInputs[i] - maxValue);
                    }
                }
            }

            if (foundValue)
                return maxValue + Math.Log(1 + total);
            else
                return maxValue;
        }

        /// <summary>
        /// Uses only the first leng entries, with the same rules as the IList overload.
        /// </summary>
        public static double SoftMax(double[] logInputs, int leng)
        {
            if (leng == 0) return double.NegativeInfinity;
            if (leng == 1) return logInputs[0];
            if (leng == 2) return SoftMax(logInputs[0], logInputs[1]);

            int max = 0;
            double maxValue = double.NegativeInfinity;
            for (int i = 0; i < leng; i++)
            {
                if (logInputs[i] > maxValue)
                {
                    max = i; maxValue = logInputs[i];
                }
            }
            bool foundValue = false;
            double total = 0.0;
            double globalCutoff = maxValue - LOG_TOLERANCE;
            for (int i = 0; i < leng; i++)
            {
                if (logInputs[i] > globalCutoff &&
                    i != max)
                {
                    {
                        foundValue = true;
                        total += Math.Exp(logInputs[i] - maxValue);
                    }
                }
            }

            if (foundValue)
                return maxValue + Math.Log(1 + total);
            else
                return maxValue;
        }

        /// lx, ly, are in log domain
        /// returns log (exp(lx) + exp(ly))
        /// if lx - ly > LOG_TOLERANCE, returns lx
        /// if ly - lx > LOG_TOLERANCE, returns ly
        public static double SoftMax(double lx, double ly)
        {
            double dMax, dDiff;
            if (lx > ly)
            {
                dMax = lx;
                dDiff = ly - lx;
            }
            else
            {
                dMax = ly;
                dDiff = lx - ly;
            }
            // Both inputs at negative infinity would make dDiff NaN; returning dMax gives log 0.
            if (dMax == double.NegativeInfinity || dDiff < -LOG_TOLERANCE)
                return dMax;
            return dMax + Math.Log(1 + Math.Exp(dDiff));
        }

        /// return log(0 + exp(x)) = log(1 + exp(x))
        /// = 0 when x < -LOG_TOLERANCE;
        /// = x when x > LOG_TOLERANCE;
        public static double SoftMaxWithZero(double x)
        {
            if (x < -LOG_TOLERANCE) return 0.0;
            // Above 50, log(1 + exp(x)) differs from x by about exp(-x), below precision, and Exp
            // itself would overflow past about 709.
            if (x > LOG_TOLERANCE) return x;
            return Math.Log(1 + Math.Exp(x));
        }

        public static int IntPow(int b, int e)
        {
            // Square-and-multiply: for 3^5, e is 101 in binary and sofar becomes 3, then 3 * 81 =
            // 243. An e at or below 0 gives 1; overflow wraps unless checked arithmetic is on.
            int sofar = 1;
            int power = b;
            while (e > 0)
            {
                if ((e & 0x1) == 1)
                {
                    sofar *= power;
                }
                power *= power;
                e >>= 1;
            }
            return sofar;
        }

        /// <summary>
        /// return the least prime number >= x.
        /// </summary>
        public static int NextPrime(int a)
        {
            // 2, 3 and 5 are not of the form 30b + r with r coprime to 30, so they are handled
            // before the wheel.
            if (a <= 2) return 2;
            if (a <= 3) return 3;
            if (a <= 5) return 5;

            // Scans the block containing a first, skipping residues below a: 32 skips 31 and
            // returns 37.
            int b = a / 30;
            for (int i = 0; i < 8; i++)
            {
                int c = 30 * b + possiblePrimeMod30[i];
                if (c >= a)
                    if (IsPrime(c)) return c;
            }
            // Later blocks need no lower bound, and residues go in ascending order, so the first
            // prime found is the least.
            for (; ; )
            {
                b++;
                for (int i = 0; i < 8; i++)
                {
                    int c = 30 * b + possiblePrimeMod30[i];
                    if (IsPrime(c)) return c;
                }
            }
        }

        /// <summary>
        /// return true if a is a prime number, false if not; 
        /// accurate since x<=1e10; (x+1, if x is large)
        /// </summary>
        public static bool IsPrime(int p)
        {
            if (p == 1) return false;
            // Each divisor is guarded by p > divisor so that 2, 3 and 5 themselves pass.
            if (p > 2 && (p % 2 == 0)) return false;
            if (p > 3 && (p % 3 == 0)) return false;
            if (p > 5 && (p % 5 == 0)) return false;
            // Index 0 is skipped because residue 1 divides everything; the p > residue guard lets
            // 7 through 29 pass as primes.
            for (int i = 1; i < 8; i++)
            {
                if (p > possiblePrimeMod30[i] &&
                    (p % possiblePrimeMod30[i]) == 0) return false;
            }

            // Tries 30i + r for every block up to sqrt(p); the last block may overshoot sqrt(p)
            // but stays below p. 961 = 31^2 fails at the first divisor, 31.
            int n = (int)Math.Sqrt(p) / 30;
            for (int i = 1; i <= n; i++)
            {
                for (int j = 0; j < 8; j++)
                {
                    if ((p % (30 * i + possiblePrimeMod30[j])) == 0) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The residues modulo 30 that are coprime to 30; ascending order is what makes NextPrime
        /// return the least prime.
        /// </summary>
        static int[] possiblePrimeMod30 = new int[] { 1, 7, 11, 13, 17, 19, 23, 29 };

        public static double[,] IdentityMatrix(int sz)
        {
            double[,] result = new double[sz, sz];

            for (int i = 0; i < sz; i++)
                for (int j = 0; j < sz; j++)
                    result[i, j] = i == j ? 1 : 0;

            return result;
        }
    }
}
