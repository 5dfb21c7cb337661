using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Numeric
{
    public class RandomUtils
    {

        /// <summary>
        /// Dividing by uint.MaxValue rather than 2^32 makes NextDouble span [0, 1], including 1.
        /// </summary>
        const double OneOverMaxUintAsDouble = 1.0 / (double)UInt32.MaxValue;

        public static int NextInt(IRandom r, int iMin, int iMac)
        {
            // NextDouble can return exactly 1.0, which would give iMac. Min keeps the result in
            // [iMin, iMac-1].
            return Math.Min(iMin + (int)Math.Floor(NextDouble(r) * (iMac - iMin)), iMac - 1);  // should never have to be mac
        }

        public static double NextDouble(IRandom r, double dMin, double dMax)
        {
            return NextDouble(r) * (dMax - dMin) + dMin;
        }

        /// <summary>
        /// Results reach 1 only if NextRandom covers the full uint range.
        /// </summary>
        public static double NextDouble(IRandom r)
        {
            // only works if the uint32 max is 4294967295!!
            return r.NextRandom() * OneOverMaxUintAsDouble;
        }


        /// <summary>
        /// Returns true with probability about p. Since x never exceeds 1, p &gt;= 1 always gives
        /// true.
        /// </summary>
        public static bool NextBinomial(IRandom r, double p)
        {
            double x = NextDouble(r);
            return x <= p;
        }


        public static int NextMultinomial(IRandom r, double[] rgd)
        {
            double tSum = 0;
            for (int i = 0; i < rgd.Length; i++)
                tSum += rgd[i];
            return NextMultinomial(r, rgd, tSum);
        }


        /// <summary>
        /// Picks index i with probability rgd[i]/dSum by walking the cumulative weights, so dSum
        /// must be their total. If x passes every weight, as rounding can cause, the last index is
        /// returned.
        /// </summary>
        public static int NextMultinomial(IRandom r, double[] rgd, double dSum)
        {
            double x = r.NextRandom();
            x = x / (double)uint.MaxValue;
            x = x * dSum;

            for (int i = 0; i < rgd.Length; ++i)
            {
                if (x <= rgd[i])
                    return i;
                x -= rgd[i];
            }

            return rgd.Length - 1;
        }
        /// <summary>
        /// Only the first iCount weights are scanned, so dSum should be their total.
        /// </summary>
        public static int NextMultinomial(IRandom r, double[] rgd, int iCount, double dSum)
        {
            double x = r.NextRandom();
            x = x / (double)uint.MaxValue;
            x = x * dSum;

            for (int i = 0; i < iCount; ++i)
            {
                if (x <= rgd[i])
                    return i;
                x -= rgd[i];
            }

            return rgd.Length - 1;
        }


        // use polar method
        public static double NextGaussianDouble(IRandom r)
        {
            double x, y, d;
            do
            {
                x = 2.0 * NextDouble(r) - 1.0;        // range is [-1, 1)
                y = 2.0 * NextDouble(r) - 1.0;
                d = x * x + y * y;
            } while (d >= 1.0);     // need x,y in unit circle

            // For a point inside the unit circle, x*sqrt(-2 ln d / d) is standard normal. The
            // matching y deviate is discarded.
            d = Math.Sqrt(-2.0 * Math.Log(d) / d);      // box-muller transform
            return x * d;
        }



        public static double NextExponentialDouble(IRandom r)
        {
            // dRate = 1
            return NextExponentialDouble(r, 1.0);
        }
        public static double NextExponentialDouble(IRandom r, double dRate)
        {
            // Exponential Distribution: e ^ -rt :  t = - ln(NextDouble) / rate
            return -Math.Log(NextDouble(r)) / dRate;
        }



        // this method is for iShape is integer
        public static double NextGammaDouble(IRandom r, int iShape)
        {
            // generate gamma deviate by summing iShape exponential deviates
            // Discussed in Probability & Statistics with reliability , Queuing and Computer Science Applications,
            //      by K.S. Trivedi, 1982, page 471.
            double dRet = 0.0;
            // A sum of iShape exponential(1) deviates is Gamma(iShape, 1). iShape <= 0 gives 0.
            while (iShape-- > 0)
                dRet -= Math.Log(NextDouble(r));
            return dRet;
        }


        // this method works for any double value of dShape.
        //  For integer values it falls back to sum-of-exponentials.
        // from: http://en.wikipedia.org/wiki/Gamma_distribution#Generating_gamma-distributed_random_variables
        public static double NextGammaDouble(IRandom r, double dShape)
        {
            // Gamma shapes add for independent draws with equal scale. So the result is an
            // integer-shape draw plus a fractional-shape deviate, e.g. 2.3 = 2 + 0.3.
            int iIntShape = (int)Math.Floor(dShape);
            double dLeftover = dShape - iIntShape;
            double dIntSum = NextGammaDouble(r, iIntShape);  // will be zero if iIntShape == 0
            double z1, z2, z3;

            int iIter = 1;
            double dExp, eta;
            // use rejection sampling (ARS!)
            dExp = Math.Exp(1) / (Math.Exp(1) + dLeftover); // a small probability

            // Rejection loop. z3 comes from a power-law part on [0,1) (chosen with probability
            // dExp) or an exponential tail from 1 up. It is accepted when eta falls under
            // z3^(leftover-1) e^-z3.
            while (true)
            {
                z1 = NextDouble(r);
                z2 = NextDouble(r);
                if (z1 < dExp)
                {
                    z3 = Math.Pow((z1 / dExp), (1.0 / dLeftover));
                    eta = z2 * Math.Pow(z3, (dLeftover - 1));
                }
                else
                {
                    z3 = 1.0 - Math.Log((z1 - dExp) / (1.0 - dExp));
                    eta = z2 * Math.Exp(-z3);
                }
                if (!(eta > Math.Pow(z3, (dLeftover - 1)) * Math.Exp(-z3)))
                    break;
                iIter++;
            }

            return dIntSum + z3;
        }



        public static double NextGammaDouble(IRandom r, double dShape, double dScale)
        {
            return NextGammaDouble(r, dShape) * dScale;
        }



        // Returns a multinomial of size alpha.Count that sums to 1.
        // Basically, each var is a gamma with shape alpha[i], then they
        // are all divided by their sum.
        public static List<double> NextDirichletDouble(IRandom r, List<double> alpha)
        {
            // Each output is gamma_i divided by the sum of the draws, so entries are non-negative
            // and total 1.
            List<double> dMulti = new List<double>();
            double dSum = 0.0;
            foreach (double pval in alpha)
            {
                double d = NextGammaDouble(r, pval);
                dMulti.Add(d);
                dSum += d;
            }

            for (int i = 0; i < dMulti.Count; i++)
                dMulti[i] /= dSum;

            return dMulti;
        }



        public static float NextFloat(IRandom r, float fMin, float fMax)
        {
            uint n = r.NextRandom();
            float f = (fMax - fMin) / (4294967295.0f);   // max-1 = ((2^32) -1 )/ 2^32,  = 255/256
            return ((float)n) * f + fMin;
        }

        public static float NextFloat(IRandom r)
        {
            uint n = r.NextRandom();
            return (((float)n) / (4294967295.0f));
        }


        public static float NextGaussianFloat(IRandom r)
        {
            float x, y, d;
            do
            {
                x = 2.0f * RandomUtils.NextFloat(r) - 1.0f;        // range is [-1, 1)
                y = 2.0f * RandomUtils.NextFloat(r) - 1.0f;
                d = x * x + y * y;
            } while (d >= 1.0f);     // need x,y in unit circle

            d = (float)Math.Sqrt(-2.0f * (float)Math.Log(d) / d);      // box-muller transform
            return x * d;
        }


        /// <summary>
        /// Generates a random orthogonal matrix using Householder transformations.
        /// (See "Fast Generation of Random Orthogonal Matrices" by Mezzadri)
        /// </summary>
        /// <param name="r"></param>
        /// <param name="sz">Matrix size, where sz=n means the matrix will be n-by-n</param>
        /// <returns></returns>
        public static double[,] NextOrthogonalMatrix(IRandom r, int sz)
        {
            double[,] A = new double[sz, sz];
            double[] d = new double[sz];

            // Generate an identity matrix
            for (int n = 0; n < sz; n++)
                A[n, n] = 1;

            // Application of a series of Householder transformations
            // that act only on the lower right submatrix.
            for (int m = sz - 1; m >= 1; m--)
            {
                // x has one entry per row m-1 through sz-1, so each step reflects only the
                // lower-right block.
                double[] x = new double[sz - m + 1];
                // Obtain a random vector of size n-m+1 with entries from a uniform distribution on [-1, 1).
                for (int k = 0; k < x.Length; k++)
                    x[k] = NextDouble(r, -1, 1);

                double s = MyMath.Norm(x);
                // Math.Sign returns 0 for 0, and adding 1 then makes sgn 1. So sgn is never 0, and
                // x[0] + s does not cancel.
                double sgn = Math.Sign(x[0]) + (x[0] == 0 ? 1 : 0);
                s = sgn * s;
                d[m - 1] = -sgn;
                x[0] = x[0] + s;
                // beta is half the squared norm of the updated x, so A -= x(x^T A)/beta is the
                // reflection I - 2xx^T/|x|^2. Example: x=(3,4) gives s=5, x[0]=8, beta=40,
                // |x|^2=80.
                double beta = s * x[0];

                // Apply the transformation
                double[] v = new double[sz];
                // v = x^T A over the active rows is computed in full before A changes.
                for (int i = 0; i < sz; i++)
                    for (int j = m - 1; j < sz; j++)
                        v[i] += x[j - m + 1] * A[j, i];

                for (int i = 0; i < sz; i++)
                    for (int j = m - 1; j < sz; j++)
                        A[j, i] -= x[j - m + 1] * v[i] / beta;
            }

            // Apply the stored signs to every row but the last.
            for (int i = 0; i < sz - 1; i++)
            {
                for (int j = 0; j < sz; j++)
                    A[i, j] = d[i] * A[i, j];
            }

            // Set sign of the final row randomly; otherwise the determinant
            // will always be 1. Not that this is any big deal.
            double final_sgn = Math.Sign(NextDouble(r, -1, 1));
            for (int i = 0; i < sz; i++)
                A[sz - 1, i] = A[sz - 1, i] * final_sgn;

            return A;
        }

        /// <summary>
        /// Fisher-Yates shuffle.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="rnd"></param>
        /// <param name="list"></param>
        public static void Shuffle<T>(Random rnd, IList<T> list)
        {
            var count = list.Count;

            while (count > 1)
            {
                --count;

                // index is in [0, count], so an element may stay in place. Every permutation is
                // equally likely only with that included.
                var index = rnd.Next(count + 1);
                var value = list[index];
                list[index] = list[count];
                list[count] = value;
            }
        }

    }
}
