/*
 * Numeric helpers used across the library: in-place arithmetic on double arrays, sums in log
 * space, integer powers, primality tests, and gamma-family functions. The L1-ball projections
 * first copy absolute values into a scratch array. GetTheta then reorders that scratch array while
 * it finds the shrinkage threshold, and the projection soft-thresholds the caller's data with it.
 * ExpNormalize gets its normaliser from SoftMax. NextPrime calls IsPrime, and both use the same
 * mod-30 residue table. The only mutable shared state is the Random used for pivot sampling and
 * the log-factorial cache, which LogFactorial grows in order up to a fixed size and bypasses
 * through LogGamma beyond it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.BRARATIA.Numeric
{
    /// <summary>
    /// Numeric helper routines: arithmetic on double arrays, arithmetic on
    /// log probabilities, powers, primality and special functions.
    /// </summary>
    public static class MathUtil
    {
        #region Linear regression

        /// <summary>
        /// Fits y ≈ a·x + b by ordinary least squares, with a the slope and b the intercept, using
        /// running sums of x², x, x·y and y. Example: x = {0, 1, 2} and y = {1, 3, 5} give sums 5,
        /// 3, 13 and 9; x1 = 5·3 − 3² = 6, a = (13·3 − 9·3)/6 = 2, b = (5·9 − 13·3)/6 = 1.
        /// </summary>
        public static void SimpleLinearRegression(double[] x, double[] y, out double a, out double b)
        {
            // The classic approach.

            if (x == null)
            {
                throw new ArgumentNullException("input");
            }
            if (y == null)
            {
                throw new ArgumentNullException("output");
            }
            if (x.Length != y.Length)
            {
                throw new ArgumentException("Input and output must be same length.");
            }

            int cnt = x.Length;

            double sum1 = 0, sum2 = 0, sum3 = 0, sum4 = 0, sum5 = 0;
            for (int i = 0; i < cnt; ++i)
            {
                double inpVal = x[i];
                double outpVal = y[i];

                sum1 += inpVal * inpVal;
                sum2 += inpVal;
                sum3 += inpVal * outpVal;
                sum4 += outpVal;
                sum5 += outpVal * outpVal;
            }
            // x1 is n·Σx² − (Σx)², the shared denominator; it is zero when every x is equal or the
            // arrays are empty, and the double divisions below then give NaN or infinity rather
            // than throwing.
            double x1 = sum1 * cnt - sum2 * sum2;

            a = (sum3 * cnt - sum4 * sum2) / x1;
            b = (sum1 * sum4 - sum3 * sum2) / x1;
        }

        #endregion

        /// <summary>
        /// Projects all entries of the jagged array, taken together, onto the
        /// L1 ball of the given radius.  The array is modified in place.
        /// </summary>
        /// <param name="x"></param>
        /// <param name="radius"></param>
        public static void ProjectOntoL1Ball(double[][] x, double radius)
        {
            // Counts every entry first so that one flat scratch array can hold all absolute
            // values; GetTheta reorders that scratch array, so the caller's jagged array is
            // changed only in the final thresholding pass.
            int numentries = 0;

            for (int i = 0; i < x.Length; ++i)
            {
                numentries += x[i].Length;
            }

            double[] temp = new double[numentries];

            double total = 0;
            int count = 0;
            
            for(int i = 0;i < x.Length;++i)
            {
                double[] columnI = x[i];

                for (int j = 0; j < columnI.Length; ++j)
                {
                    // Fills the scratch slot and adds to the L1 norm in one expression; count
                    // walks the flat array across all inner arrays in order.
                    total += temp[count++] = Math.Abs(columnI[j]);
                }
            }

            // A norm strictly below radius leaves the data unchanged; a norm exactly equal to
            // radius still goes through GetTheta.
            if (total < radius)
            {
                return;
            }

            // theta is the amount by which every magnitude must shrink, clipped at zero, so that
            // the magnitudes sum to radius.
            double theta = GetTheta(temp, radius);
            for (int i = 0; i < x.Length; ++i)
            {
                double[] columnI = x[i];

                for (int j = 0; j < columnI.Length; ++j)
                {
                    double xij = columnI[j];

                    // Soft thresholding: values below −theta move up by theta, values within
                    // (−theta, theta) become 0, and values at or above theta move down by theta.
                    if (xij < -theta)
                    {
                        columnI[j] = (xij + theta);
                    }
                    else if (xij < theta)
                    {
                        columnI[j] = 0;
                    }
                    else{
                        columnI[j] = (xij - theta);
                    }
                }
            }           
        }

        /// <summary>
        /// Same projection for a flat array. Example: x = {3, −1, 2} and radius 2 give total 6 and
        /// theta 1.5, so x becomes {1.5, 0, 0.5}, whose magnitudes sum to 2.
        /// </summary>
        public static void ProjectOntoL1Ball(double[] x, double radius)
        {
            double total = 0;
            // Separate scratch copy, because GetTheta permutes the array it is given.
            double[] temp = new double[x.Length];

            for(int i = 0;i < x.Length;++i)
            {
                total += temp[i] = Math.Abs(x[i]);
            }

            if (total < radius)
            {
                return;
            }

            double theta = GetTheta(temp, radius);

            for (int i = 0; i <  x.Length; ++i)
            {
                if (x[i] < -theta)
                {
                    x[i] += theta;
                }
                else if (x[i] < theta)
                {
                    x[i] = 0;
                }
                else
                {
                    x[i] = (x[i] - theta);
                }
            }
        }

        /// <summary>
        /// Finds the shrinkage threshold for the L1 projection using a
        /// randomized quickselect, which is expected linear in the size of the input.
        /// </summary>
        /// <param name="values"></param>
        /// <param name="radius"></param>
        /// <returns></returns>
        private static double GetTheta(double[] values, double radius)
        {
            // Finds theta with Σ max(v − theta, 0) = radius. [left, right) is the unresolved
            // range. Values before left are known to lie above theta, with their sum in total and
            // their number in k. Values from right on are known not to. Callers guarantee that the
            // values sum to at least radius.
            int left = 0;
            int right = values.Length;

            double total = 0;
            int k = 0;

            int size = right - left;
            // Quickselect runs only while 20 or more values remain unresolved; a smaller remainder
            // is finished by the selection pass below.
            while (size >= 20)
            {
                //The quickselect pivot is whatever the median of these three
                //elements is.

                double a = values[rand.Next(size) + left];
                double b = values[rand.Next(size) + left];
                double c = values[rand.Next(size) + left];

                double pivot;

                // Takes the median of the three samples. Example: a = 5, b = 2, c = 4 enters the a
                // > b branch, fails both b >= c and c >= a, and picks c = 4.
                if (a <= b)
                {
                    if (b <= c)
                    {
                        pivot = b;
                    }
                    else if (c <= a)
                    {
                        pivot = a;
                    }
                    else
                    {
                        pivot = c;
                    }
                }
                else if (b >= c)
                {
                    pivot = b;
                }
                else if (c >= a)
                {
                    pivot = a;
                }
                else
                {
                    pivot = c;
                }

                int i = left;
                int j = right;
                double newtotal = total;

                // Partitions [left, right). Values above the pivot stay at the front: i advances
                // and the value is added to newtotal. Other values are swapped to the back by
                // decrementing j. A value equal to the pivot goes to either side depending on the
                // parity of j − i.
                while (i < j)
                {
                    double val = values[i];

                    if (val > pivot || (val == pivot && ((j - i) % 2 == 0)))
                    {
                        newtotal += val;
                        ++i;
                    }
                    else
                    {
                        --j;
                        values[i] = values[j];
                        values[j] = val;
                    }
                }

                // newk counts every value now known to lie above the pivot: the earlier k plus
                // those just placed in [left, i).
                int newk = k + (i - left);

                // If setting theta to the pivot still leaves at least radius of mass, theta is at
                // or above the pivot, so the values from j on leave the search. Otherwise every
                // value above the pivot is in the support and is folded into total and k.
                if (newtotal - newk * pivot >= radius)
                {
                    right = j;
                }
                else
                {
                    total = newtotal;
                    k = newk;
                    left = i;
                }

                size = right - left;
            }


            // Selection sort in descending order over the short range. The next largest value is
            // added while the top k + 1 values, shifted down to that value, still hold less than
            // radius. Example: values {3, 1, 2} with radius 2. Value 3 gives 3 − 3 = 0; value 2
            // gives 5 − 4 = 1; value 1 gives 6 − 3 = 3 ≥ 2 and stops. That leaves total 5, k 2 and
            // theta (5 − 2)/2 = 1.5.
            for (int i = left; i < right; ++i)
            {
                int j = i;

                for (int m = i + 1; m < right; ++m)
                {
                    if (values[m] > values[j])
                    {
                        j = m;
                    }
                }

                double valj = values[j];

                double newtotal = total + valj;

                if (newtotal - (k + 1) * valj >= radius)
                {
                    break;
                }

                total = newtotal;
                ++k;

                // Moves the chosen maximum into position i, so the next iteration searches only
                // the values after it.
                values[j] = values[i];
                values[i] = valj;
            }

            // Spreads the excess total − radius evenly over the k values in the support.
            return (total - radius) / k;
        }

        /// <summary>
        /// Shared empty arrays; Matrix.Transpose passes the int and double ones when it builds
        /// columns with no entries.
        /// </summary>
        public static readonly double[] ZeroLengthDoubleArr = new double[0];
        public static readonly float[] ZeroLengthFloatArr = new float[0];
        public static readonly int[] ZeroLengthIntArr = new int[0];

        /// <summary>
        /// The one generator in this class; it is used only to sample pivots in GetTheta.
        /// </summary>
        private static Random rand = new Random();

        #region Arithmetic for double arrays

        /// <summary>
        /// Returns a new array holding the exponentials of the values, normalized
        /// so that they sum to one.
        /// </summary>
        /// <param name="a"></param>
        /// <returns></returns>
        public static double[] ExpNormalize(double[] a)
        {
            // Subtracting the log-sum-exp lx before exponentiating keeps every exponent at or
            // below zero, so large inputs cannot overflow. Example: {0, log 3} gives lx = log 4
            // and the result {0.25, 0.75}. An empty input gives lx = −infinity and an empty
            // result.
            double[] l = new double[a.Length];
            double lx = SoftMax(a);
            for (int i = 0; i < a.Length; i++)
            {
                l[i] = Math.Exp(a[i] - lx);
            }
            return l;
        }

        /// <summary>
        /// Stores result in the first array, which is also returned.
        /// </summary>
        /// <param name="a"></param>
        /// <returns></returns>
        public static double[] Exp(double[] a)
        {
            // Overwrites the caller's array; the return value allows chaining.
            for (int i = 0; i < a.Length; i++)
            {
                a[i] = Math.Exp(a[i]);
            }
            return a;
        }

        public static double Sum(double[] a)
        {
            double sum = 0;
            foreach (double x in a)
            {
                sum += x;
            }
            return sum;
        }

        /// <summary>
        /// Starts from element 0, so an empty array throws IndexOutOfRangeException; Min and the
        /// int Max behave the same way.
        /// </summary>
        public static double Max(double[] a)
        {
            double max = a[0];
            for (int i = 1; i < a.Length; i++)
            {
                max = Math.Max(max, a[i]);
            }
            return max;
        }

        public static double Min(double[] a)
        {
            double min = a[0];
            for (int i = 1; i < a.Length; i++)
            {
                min = Math.Min(min, a[i]);
            }
            return min;
        }

        public static int Max(int[] a)
        {
            int max = a[0];
            for (int i = 1; i < a.Length; i++)
            {
                max = Math.Max(max, a[i]);
            }
            return max;
        }

        /// <summary>
        /// Strict &gt; keeps the first index among ties; an empty array returns 0.
        /// </summary>
        public static int ArgMax(double[] a)
        {
            int argmax = 0;
            for (int i = 1; i < a.Length; i++)
            {
                if (a[i] > a[argmax])
                {
                    argmax = i;
                }
            }
            return argmax;
        }

        /// <summary>
        /// Adds the values of the first array to the second array in place.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        public static void Add(double[] a, double[] b)
        {
            // Iterates over a's length, so b must be at least as long; entries of b beyond that
            // are left unchanged.
            for (int i = 0; i < a.Length; i++)
            {
                b[i] += a[i];
            }
        }

        public static void Add(double f, double[] b)
        {
            for (int i = 0; i < b.Length; i++)
            {
                b[i] += f;
            }
        }

        /// <summary>
        /// Adds values of arrays a and b and stores result in the third
        /// array supplied.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <param name="c"></param>
        public static void Add(double[] a, double[] b, double[] c)
        {
            // Length is taken from a; c may be the same array as a or b, because each index is
            // read before it is written.
            for (int i = 0; i < a.Length; i++)
            {
                c[i] = b[i] + a[i];
            }
        }

        public static double DotProduct(double[] a, double[] b)
        {
            double dotProd = 0;
            for (int i = 0; i < a.Length; i++)
            {
                dotProd += a[i] * b[i];
            }
            return dotProd;
        }

        /// <summary>
        /// Euclidean length, taken as the square root of the dot product of the array with itself.
        /// </summary>
        public static double Norm(double[] a)
        {
            return Math.Sqrt(DotProduct(a, a));
        }

        public static double L1_norm(double[] a)
        {
            double ret = 0.0;
            for (int i = 0; i < a.Length; i++)
            {
                double temp = a[i];
                ret += temp < 0 ? -temp : temp;
            }
            return ret;
        }

        public static double L1_norm(double[][] a)
        {
            double ret = 0.0;
            for (int i = 0; i < a.Length; ++i)
            {
                double[] aI = a[i];

                for (int j = 0; j < aI.Length; ++j)
                {
                    double temp = aI[j];

                    ret += temp < 0 ? -temp : temp;
                }
            }
            return ret;
        }

        /// <summary>
        /// Computes A &lt;- A - B.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static double[] SubtractFrom(double[] a, double[] b)
        {
            // Writes into a and returns it; ScaleBy below follows the same in-place convention.
            for (int i = 0; i < a.Length; i++)
            {
                a[i] -= b[i];
            }
            return a;
        }

        public static double[] ScaleBy(double[] a, double b)
        {
            for (int i = 0; i < a.Length; i++)
            {
                a[i] *= b;
            }
            return a;
        }

        /// <summary>
        /// Computes a + cb into d
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <param name="c"></param>
        /// <param name="d"></param>
        /// <returns></returns>
        public static double[] AffineTransform(double[] a, double[] b, double c, double[] d)
        {
            // Length is taken from a; d may be the same array as a or b, because each index is
            // read before it is written.
            for (int i = 0; i < a.Length; i++)
            {
                d[i] = a[i] + c * b[i];
            }
            return d;
        }

        public static void PrintArray(double[] a)
        {
            for (int i = 0; i < a.Length; i++)
            {
                // Index right-aligned in 3 characters, value in scientific notation with three
                // decimals, left-aligned in 10.
                Console.WriteLine("{0,3}:    {1,-10:0.000e0}", i, a[i]);
            }
        }

        
        public static void PrintTwoArrays(double[] a1, double[] a2)
        {
            for (int i = 0; i < a1.Length; i++)
            {
                Console.WriteLine("{0,3}:    {1,-10:0.000e0}  {2,-10:0.000e0}", i, a1[i], a2[i]);
            }
        }

        /// <summary>
        /// Writes a series of parallel arrays
        /// </summary>
        /// <param name="arrs"></param>
        public static void PrintArrays(params double[][] arrs)
        {
            // Row count comes from the first array, so at least one array must be passed and every
            // array must be at least that long.
            for (int j = 0; j < arrs[0].Length; ++j)
            {
                Console.Write("{0,3}: ", j);
                for (int i = 0; i < arrs.Length; i++)
                {
                    Console.Write("  {0,-10:0.000e0}", arrs[i][j]);
                }
                Console.WriteLine();
            }
        }

        #endregion

        #region Arithmetic for log probabilities
        /// <summary>
        /// Adds plain values, not log values, in ascending order; an empty sequence returns 0
        /// through Sum.
        /// </summary>
        public static double StableSum(IEnumerable<double> inputs)
        {
            double[] arr = inputs.ToArray();

            if (arr.Length == 1) // nice and quick for list of length 1
            {
                return arr[0];
            }

            // sorting gives us slightly greater numerical stability in the
            // summation below.
            Array.Sort(arr); // smallest are first in arr so don't have much influence

            return arr.Sum();
        }

        /// <summary>
        /// A term more than 30 below the largest log value contributes less than exp(−30), about
        /// 9e−14 relative, so the log-space sums drop it.
        /// </summary>
        private const double LOG_TOLERANCE = 30;

        /// <summary>
        /// Computes log Σ exp(xᵢ) as max + log(1 + Σ exp(xᵢ − max)), skipping the maximum itself
        /// because it supplies the 1, so no exponent is positive. The sequence is enumerated twice
        /// and must yield the same values both times. Example: {0, 0} gives max 0 and sum exp(0) =
        /// 1, so the result is log 2.
        /// </summary>
        public static double SoftMax(IEnumerable<double> inputs)
        {
            int count = 0;
            int maxOffset = 0;
            double max = double.NegativeInfinity;
            foreach (double input in inputs)
            {
                if (input > max)
                {
                    maxOffset = count;
                    max = input;
                }
                count++;
            }
            // Since sum starts at zero below; all zeros/-Inf will result in an answer of
            // -Infinity=log(0), so we special-case it instead of actually iterating.
            if (double.IsNegativeInfinity(max))
            {
                return double.NegativeInfinity;
            }
            // inputs has at least one single element, so just return that when count = 1
            if (count == 1)
            {
                return max;
            }
            double sum = 0;
            double cutOff = max - LOG_TOLERANCE;
            count = 0;
            foreach (double input in inputs)
            {
                // Only the one position maxOffset is skipped; other elements equal to the maximum
                // still add exp(0) = 1.
                if (count++ != maxOffset && input > cutOff)
                {
                    sum += Math.Exp(input - max);
                }
            }
            // When every other term was cut off, the result is exactly max.
            return sum > 0 ? (max + Math.Log(1 + sum)) : max;
        }

        /// <summary>
        /// Two-argument log(e^lx + e^ly). When both are −infinity, the difference is NaN, but the
        /// IsNegativeInfinity check returns max before that NaN is used. Example: lx = ly = 0 gives
        /// log 2.
        /// </summary>
        public static double SoftMax(double lx, double ly)
        {
            double max;
            double negDiff;
            if (lx > ly)
            {
                max = lx;
                negDiff = ly - lx;
            }
            else
            {
                max = ly;
                negDiff = lx - ly;
            }
            if (double.IsNegativeInfinity(max) || negDiff < -LOG_TOLERANCE)
            {
                return max;
            }
            return max + Math.Log(1 + Math.Exp(negDiff));
        }

        /// <summary>
        /// Computes log|e^a − e^b|; swapping the arguments gives the same result. Equal arguments
        /// give log 0 = −infinity. A smaller argument more than 30 below the larger one yields the
        /// larger. Example: a = log 3 and b = 0 give log 2.
        /// </summary>
        public static double LogDiffExp(double a, double b)
        {
            double max;
            double negDiff;
            if (a > b)
            {
                max = a;
                negDiff = b - a;
            }
            else
            {
                max = b;
                negDiff = a - b;
            }
            if (max == double.NegativeInfinity || negDiff < -LOG_TOLERANCE)
            {
                return max;
            }
            return max + Math.Log(1 - Math.Exp(negDiff));
        }

        /// <summary>
        /// log(1 + e^x), the log-sum-exp of x and 0. Beyond ±30 the shortcuts 0 and x are within
        /// about 9e−14 of the exact value.
        /// </summary>
        public static double SoftMaxWithZero(double x)
        {
            if (x < -LOG_TOLERANCE)
            {
                return 0.0;
            }
            if (x > LOG_TOLERANCE)
            {
                return x;
            }
            return Math.Log(1 + Math.Exp(x));
        }
        #endregion

        #region Power functions
        /// <summary>
        /// Exponentiation by squaring, using O(log e) multiplications. Example: 3^5 has e = 101 in
        /// binary, so a = 3, then b grows 9 then 81, then a = 3·81 = 243. A negative e returns 1
        /// because the loop never runs. Overflow wraps in the default unchecked context.
        /// </summary>
        public static int IntPow(int b, int e)
        {
            int a = 1;

            // invariant: e >= 0, a * (b^e) is the correct result
            while (e > 0)
            {
                // if e is odd, multiply a by b.
                if ((e & 1) == 1)
                {
                    a *= b;
                }
                // divide e by 2, and square b.
                b *= b;
                e >>= 1;
            }
            return a;
        }

        /// <summary>
        /// A fast algorithm for raising doubles to powers.
        /// </summary>
        /// <param name="b">base</param>
        /// <param name="e">exponent</param>
        /// <returns></returns>
        public static double IntPow(double b, int e)
        {
            // Same square-and-multiply as the int version; a negative exponent also returns 1.
            double a = 1;

            // invariant: e >= 0, a * (b^e) is the correct result
            while (e > 0)
            {
                // if e is odd, multiply a by b.
                if ((e & 1) == 1)
                {
                    a *= b;
                }
                // divide e by 2, and square b.
                b *= b;
                e >>= 1;
            }
            return a;
        }
        #endregion

        #region Vanilla numerics for determining some properties of doubles and integers


        /// <summary>
        /// True when the absolute difference is under 1e−12, which covers values near zero;
        /// otherwise true when the difference relative to the larger magnitude is at most 1e−8.
        /// Example: 1e6 and 1e6 + 0.001 differ by 1e−9 relatively and count as equal.
        /// </summary>
        public static bool AlmostEqual(double a, double b)
        {
            double absErr = Math.Abs(a-b);
            if (absErr < maxAbsErr)
            {
                return true;
            }
            double maxXY = Math.Max(Math.Abs(a), Math.Abs(b));
            return absErr / maxXY <= maxRelativeErr;
        }

        static double maxRelativeErr = 1e-8;
        static double maxAbsErr = 1e-12;
        #region Primality

        /// <summary>
        /// Modular square-and-multiply. Math.BigMul forms the 64-bit product, so squaring reduced
        /// values cannot overflow before the remainder. Example: 3^4 mod 5: b becomes 9 % 5 = 4,
        /// then 16 % 5 = 1, and a ends as 1. m must be nonzero.
        /// </summary>
        public static int IntPowMod(int b, int e, int m)
        {
            int a = 1;

            // invariant: e >= 0, a * (b^e) is the correct result
            while (e > 0)
            {
                // if e is odd, multiply a by b.
                if ((e & 1) == 1)
                {
                    a = (int)((Math.BigMul(a, b)) % m);
                }
                // divide e by 2, and square b.
                b = (int)((Math.BigMul(b, b)) % m);
                e >>= 1;
            }
            return a;
        }

        /// <summary>
        /// Returns the smallest prime ≥ a. Every prime above 5 has the form 30·k + r with r in
        /// possiblePrimeMod30, so only those eight candidates per block of 30 are tested. Example:
        /// a = 90 lies in block 3; 91 = 7·13 fails, and 97 is prime and returned.
        /// </summary>
        public static int NextPrime(int a)
        {
            if (a <= 2)
            {
                return 2;
            }
            if (a <= 3)
            {
                return 3;
            }
            if (a <= 5)
            {
                return 5;
            }
            int interval = (a / 30);
            for (int i = 0; i < 8; i++)
            {
                int possiblePrime = 30 * interval + possiblePrimeMod30[i];
                // In the first block, candidates below a are skipped; later blocks lie entirely
                // above a.
                if (possiblePrime >= a && IsPrime(possiblePrime))
                {
                    return possiblePrime;
                }
            }

            while (true)
            {
                interval++;
                for (int i = 0; i < 8; i++)
                {
                    int possiblePrime = 30 * interval + possiblePrimeMod30[i];
                    if (IsPrime(possiblePrime))
                    {
                        return possiblePrime;
                    }
                }
            }
        }

        /// <summary>
        /// Trial division. It first checks 2, 3 and 5, then 7 through 29 from the residue table,
        /// which also recognises those primes themselves. It then tries 30·i + r for every residue
        /// r, block by block, up to the block holding √p. Example: for 961 = 31², √961 = 31 and max
        /// = 1, and 30·1 + 1 = 31 divides it.
        /// </summary>
        public static bool IsPrime(int p)
        {
            if (p <= 1)
            {
                return false;
            }
            if (p == 2)
            {
                return true;
            }
            if (p % 2 == 0)
            {
                return false;
            }
            if (p == 3)
            {
                return true;
            }
            if (p % 3 == 0)
            {
                return false;
            }
            if (p == 5)
            {
                return true;
            }
            if (p % 5 == 0)
            {
                return false;
            }
            // Starts at index 1 because residue 1 is not a divisor to test at this stage.
            for (int i = 1; i < 8; i++)
            {
                if (p == (possiblePrimeMod30[i]))
                {
                    return true;
                }
                if (p % (possiblePrimeMod30[i]) == 0)
                {
                    return false;
                }
            }
            // max is the last block of 30 to scan; that block tests divisors up to 30·max + 29,
            // which is at least √p.
            int max = (int)Math.Sqrt(p) / 30;

            for (int i = 1; i <= max; i++)
            {
                for (int j = 0; j < 8; j++)
                {
                    if (p % (30 * i + possiblePrimeMod30[j]) == 0)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Residues modulo 30 that share no factor with 2, 3 or 5; used by both NextPrime and
        /// IsPrime.
        /// </summary>
        static int[] possiblePrimeMod30 = new int[] { 1, 7, 11, 13, 17, 19, 23, 29 };
        #endregion

        #region GreatestCommonFactor
        /// <summary>
        /// Euclid's algorithm. Example: (12, 18): 18 % 12 = 6, then 12 % 6 = 0, so the result is 6.
        /// </summary>
        public static int GreatestCommonFactor(int a, int b)
        {
            if (a <= 0 || b <= 0)
            {
                throw new ArgumentException(
                        "arguments to GreatestCommonFactor must be positive");
            }

            int max = Math.Max(a, b);
            int min = Math.Min(a, b);

            while (min != 0)
            {
                int tmp = min;
                min = max % min;
                max = tmp;
            }

            return max;
        }
        #endregion
        #endregion

        #region  Special Integral Functions

        /// <summary>
        /// ½·log(2π) term of Stirling's series; the other array holds the denominators of its
        /// corrections 1/(12x) − 1/(360x³) + 1/(1260x⁵) − 1/(1680x⁷) + 1/(1188x⁹).
        /// </summary>
        static readonly double constantForLogGamma = 0.5 * Math.Log(2 * Math.PI);
        static readonly double[] coeffsForLogGamma = new double[] { 12, -360, 1260, -1680, 1188 };

        /// <summary>
        /// Computes log(Gamma(x)).  Has error on the order of 10<sup>-10</sup>,
        /// which is sufficient for most probabilitistc and combinatorial
        /// applications.
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        public static double LogGamma(double x)
        {
            if (x <= 0.0)
            {
                throw new ArgumentException("LogGamma invalid for x <= 0", "x");
            }

            double result = 0;
            // Stirling's series needs a larger argument, so x below 6 is shifted into (6, 7] using
            // Γ(x + n) = Γ(x)·x(x+1)…(x+n−1), and the log of that product is subtracted. Example:
            // x = 0.5 gives lb = 6 and continues at x = 6.5.
            if (x < 6.0)
            {
                int lb = (int)System.Math.Floor(7.0 - x);
                double product = 1.0;
                for (int i = 0; i < lb; ++i)
                {
                    product *= x + i;
                }
                result -= System.Math.Log(product);
                x += lb;
            }
            // The formula is applied to log(x!) = log Γ(x + 1), so the argument is reduced by one
            // first.
            x -= 1;
            result += constantForLogGamma + (x + 0.5) * System.Math.Log(x) - x;

            double xx = x * x;
            double xp = x;
            // Each term is 1/(c·x^(2k−1)); xp gains a factor of x² per term.
            foreach (double cft in coeffsForLogGamma)
            {
                double newresult = result + 1.0 / (cft * xp);
                if (newresult == result) // prevent infinite loop,
                //terms of sequence  decrease slowly when x is large,
                //hence we need to stop when newresult is close to result.
                {
                    return result;
                }
                result = newresult;
                xp *= xx;

            }
            return result;
        }

        /// <summary>
        /// Shared by all callers and grown on demand; entry n holds log(n!).
        /// </summary>
        internal static List<double> logFactorialCache = null;
        internal static int logFactorialCacheSize = 1000;

        /// <summary>
        /// Efficiently computes log(n!).  For n below the cache size the value is
        /// built up as a sum of logs and cached; larger n use LogGamma(n + 1).
        /// </summary>
        /// <param name="n">the factorial to compute</param>
        /// <returns>log(n!)</returns>
        public static double LogFactorial(int n)
        {
            if (n < 0)
            {
                throw new ArgumentException("LogFactorial is invalid for n < 0.");
            }
            // n of 1000 or more bypasses the cache and uses log Γ(n + 1).
            if (n >= logFactorialCacheSize)
            {
                return LogGamma(n + 1);
            }

            if (logFactorialCache == null)
            {
                logFactorialCache = new List<double>(logFactorialCacheSize);
                // log(0!) and log(1!) are both zero.
                logFactorialCache.Add(0);
                logFactorialCache.Add(0);
            }

            // Extends the cache from its current length up to n, each entry adding log p to the
            // previous one; later calls with a smaller n only read.
            for (int p = logFactorialCache.Count; p <= n; p++)
            {
                logFactorialCache.Add(logFactorialCache[p - 1] + Math.Log(p));
            }
            return logFactorialCache[n];
        }

        #region Digamma

        /// <summary>
        /// Coefficients of successive even powers of 1/y in the series summed below, applied with
        /// alternating signs.
        /// </summary>
        const double _dg_1 = 1.0 / 24.0;

        const double _dg_2 = 7.0 / 960.0;

        const double _dg_3 = 31.0 / 8064;

        const double _dg_4 = 127.0 / 30720;

        const double _dg_5 = 511.0 / 67584;

        /// <summary>
        /// Computes the Digamma function of x, which is the derivative of
        /// log(Gamma(x)).
        /// For x > 7 the asymptotic series in (x - 1/2) is used,
        /// digamma(x) ~ log(x - 1/2) + 1/(24 y^2) - 7/(960 y^4) + ...,  y = x - 1/2,
        /// and smaller x are shifted up with the recurrence
        /// digamma(x) = digamma(x+1) - 1/x.
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        public static double DiGamma(double x)
        {
            if (x <= 0)
            {
                throw new ArgumentException("DiGamma invalid for x <= 0", "x");
            }

            double result = 0;
            // Applies digamma(x) = digamma(x + 1) − 1/x until x exceeds 7. Example: x = 6.5
            // subtracts 1/6.5 and continues at 7.5.
            while (x <= 7.0)
            {
                result -= 1.0 / x;
                x++;
            }
            double _1_half = x - 0.5;
            result += Math.Log(_1_half);

            // Even powers of y = x − ½, shared by the five correction terms.
            double x2 = _1_half * _1_half;
            double x4 = x2 * x2;
            double x6 = x4 * x2;
            double x8 = x4 * x4;
            double x10 = x8 * x2;

            result += (_dg_1 / x2 -

                _dg_2 / x4 +

                _dg_3 / x6 -

                _dg_4 / x8 +

                _dg_5 / x10
            );

            return result;

        }

        #endregion
        #endregion
    }
}
