/*
 * Checks an IDifferentiableFunction's analytic gradient against a forward-difference estimate,
 * then logs both side by side with the norm of their difference. The public test overloads narrow
 * down step by step: first a sweep over step sizes, then a default point of length n, then the
 * first coordinates up to 20. The last overload takes an explicit index list and does the actual
 * comparison.
 */
using System;
using Common.Utils;

namespace Common.Numeric
{
    public class DifferentiableFunctionTester
    {
        static double EPS = 1.0E-6;
        /// <summary>
        /// Each tested coordinate is bumped by eps, the function is re-evaluated, and the slope
        /// (f(x + eps*e_i) - f(x)) / eps is recorded. x is restored after every step, and grad only
        /// serves as a scratch buffer for ValueAt.
        /// </summary>
        private static double[] GetTestGrad(IDifferentiableFunction f, double[] x, int[] testIndices, double eps)
        {
            double[] grad = new double[x.Length];

            Logger.WriteLine("testing on a vactor of lenght " + x.Length + " indices :");

            double orig = f.ValueAt(x, grad);
            double[] ret = new double[testIndices.Length];
            for (int i = 0; i < testIndices.Length; i++)
            {
                double temp = x[testIndices[i]];
                x[testIndices[i]] += eps;
                ret[i] = (f.ValueAt(x, grad) - orig) / eps;
                x[testIndices[i]] = temp;
            }
            return ret;
        }

        private static double[] GetTestGrad(IDifferentiableFunction f, double[] x, int[] testIndices)
        {
            return GetTestGrad(f, x, testIndices, EPS);
        }

        public static void test(IDifferentiableFunction f, int n)
        {
            // Sweeps eps from 1e-2 down to 1e-15, one decade per run, so the comparison can be
            // seen across a wide range of step sizes.
            for (int order = -2; order > -16; order--)
            {
                double eps = Math.Pow(10, order);
                Logger.WriteLine("testing for eps " + eps);
                test(f, n, eps);
            }
        }

        public static void test(IDifferentiableFunction f, int n, double eps)
        {
            double[] x = new double[n];
            for (int i = 0; i < x.Length; i++)
            {
                // Default point is x[i] = i * 0.001; for example, n = 3 gives {0, 0.001, 0.002}.
                x[i] = i * 1E-3;
            }
            test(f, x, eps);
        }

        public static void test(IDifferentiableFunction f, double[] x, double eps)
        {
            int n = Math.Min(20, x.Length);
            int[] ind = new int[n];

            for (int i = 0; i < ind.Length; i++)
            {
                ind[i] = i;
            }
            test(f, x, ind, eps);
        }

        public static void test(IDifferentiableFunction f, double[] x, int[] ind, double eps)
        {
            double[] gn = GetTestGrad(f, x, ind, eps);
            double[] ga = new double[x.Length];
            f.ValueAt(x, ga);
            double[] ga_ind = new double[ind.Length];
            for (int i = 0; i < ind.Length; i++)
            {
                ga_ind[i] = ga[ind[i]];
            }
            Logger.WriteLine("        Numeric     Analytic");
            MyMath.PrintTwoArrays(gn, ga_ind);
            Logger.WriteLine();

            MyMath.SubtractFrom(gn, ga_ind);
            Logger.WriteLine("Norm of difference: " + MyMath.Norm(gn));
        }
    }
}
