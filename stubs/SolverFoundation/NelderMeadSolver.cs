// Stand-in for Microsoft Solver Foundation's NelderMeadSolver (Microsoft.Solver.Foundation.dll, .NET Framework only):
// only the member MSFDownhillSimplex calls, a plain Nelder-Mead downhill simplex.
using System;
using System.Linq;

namespace Microsoft.SolverFoundation.Solvers
{
    /// <summary>
    /// Unconstrained minimization by the Nelder-Mead downhill simplex.
    /// </summary>
    public class NelderMeadSolver
    {
        /// <summary>
        /// Minimizes f starting from x0; returns the best point found.
        /// </summary>
        public static double[] Solve(Func<double[], double> f, double[] x0)
        {
            int n = x0.Length;
            double[][] p = new double[n + 1][];
            double[] y = new double[n + 1];
            for (int i = 0; i <= n; i++)
            {
                p[i] = (double[])x0.Clone();
                if (i > 0)
                {
                    p[i][i - 1] += 0.1 * Math.Max(1, Math.Abs(x0[i - 1]));
                }
                y[i] = f(p[i]);
            }

            for (int iter = 0; iter < 1000 * (n + 1); iter++)
            {
                int[] order = Enumerable.Range(0, n + 1).OrderBy(i => y[i]).ToArray();
                p = order.Select(i => p[i]).ToArray();
                y = order.Select(i => y[i]).ToArray();
                // converged: equal values, and the simplex has shrunk to a point
                if (Math.Abs(y[n] - y[0]) <= 1e-12 * (Math.Abs(y[0]) + 1e-12)
                    && p.All(q => q.Zip(p[0], (a, b) => Math.Abs(a - b)).Max() <= 1e-9 * (p[0].Max(Math.Abs) + 1)))
                {
                    break;
                }

                // centroid of all points but the worst
                double[] c = new double[n];
                for (int i = 0; i < n; i++)
                {
                    for (int j = 0; j < n; j++)
                    {
                        c[j] += p[i][j] / n;
                    }
                }

                double[] xr = Along(c, p[n], -1);
                double yr = f(xr);
                if (yr < y[0])
                {
                    double[] xe = Along(c, p[n], -2);
                    double ye = f(xe);
                    Replace(p, y, n, ye < yr ? xe : xr, Math.Min(ye, yr));
                }
                else if (yr < y[n - 1])
                {
                    Replace(p, y, n, xr, yr);
                }
                else
                {
                    double[] xc = yr < y[n] ? Along(c, p[n], -0.5) : Along(c, p[n], 0.5);
                    double yc = f(xc);
                    if (yc < Math.Min(yr, y[n]))
                    {
                        Replace(p, y, n, xc, yc);
                    }
                    else
                    {
                        // shrink towards the best point
                        for (int i = 1; i <= n; i++)
                        {
                            p[i] = Along(p[0], p[i], 0.5);
                            y[i] = f(p[i]);
                        }
                    }
                }
            }
            int best = Array.IndexOf(y, y.Min());
            return p[best];
        }

        // c + t * (x - c)
        private static double[] Along(double[] c, double[] x, double t)
        {
            double[] r = new double[c.Length];
            for (int j = 0; j < c.Length; j++)
            {
                r[j] = c[j] + t * (x[j] - c[j]);
            }
            return r;
        }

        private static void Replace(double[][] p, double[] y, int i, double[] x, double v)
        {
            p[i] = x;
            y[i] = v;
        }
    }
}
