using System;
using System.Collections.Generic;
using System.Linq;
using Common.Numeric;

namespace Common.Optimization
{
    /// <summary>
    /// L-BFGS minimizer: a quasi-Newton direction from the last m steps, then a backtracking line search.
    /// It stops once the value has settled (see Settled) or no step lowers it any more.
    /// </summary>
    public class Optimizer
    {
        const int Window = 5;
        const double C1 = 1e-4;

        int m_m;

        public Optimizer() : this(10)
        {
        }

        public Optimizer(int m)
        {
            m_m = m;
        }

        /// <summary>
        /// Returns the point found, starting from x0 (left unchanged). tolerance bounds the relative
        /// change of the value per iteration at which the search stops.
        /// </summary>
        public double[] Minimize(IDifferentiableFunction f, double tolerance, double[] x0)
        {
            int n = x0.Length;
            double[] x = (double[])x0.Clone();
            double[] g = new double[n];
            double[] newX = new double[n];
            double[] newG = new double[n];
            double[] dir = new double[n];
            List<double[]> ls = new List<double[]>();
            List<double[]> ly = new List<double[]>();
            List<double> values = new List<double>();

            double value = Evaluate(f, x, g);
            values.Add(value);
            for (int iter = 1; ; iter++)
            {
                Direction(g, ls, ly, dir);
                double dirDeriv = dir.DotProduct(g);
                if (dirDeriv >= 0)
                    return x;

                // The first step has no curvature to go by: try a unit-length step.
                double alpha = (iter == 1) ? 1 / Math.Sqrt(dir.DotProduct(dir)) : 1;
                double backoff = (iter == 1) ? 0.1 : 0.5;
                double newValue;
                while (true)
                {
                    x.AffineTransform(dir, alpha, newX);
                    newValue = Evaluate(f, newX, newG);
                    if (newValue <= value + C1 * alpha * dirDeriv)
                        break;
                    alpha *= backoff;
                    if (alpha < 1e-20)
                        return x;
                }

                double[] s = new double[n];
                double[] y = new double[n];
                for (int i = 0; i < n; i++)
                {
                    s[i] = newX[i] - x[i];
                    y[i] = newG[i] - g[i];
                }
                if (y.DotProduct(s) > 0)
                {
                    ls.Add(s);
                    ly.Add(y);
                    if (ls.Count > m_m)
                    {
                        ls.RemoveAt(0);
                        ly.RemoveAt(0);
                    }
                }

                double[] t = x; x = newX; newX = t;
                t = g; g = newG; newG = t;
                value = newValue;
                if (Settled(values, value, tolerance))
                    return x;
            }
        }

        /// <summary>
        /// The objectives only add into the gradient, so it is cleared before every evaluation.
        /// </summary>
        internal static double Evaluate(IDifferentiableFunction f, double[] x, double[] g)
        {
            Array.Clear(g, 0, g.Length);
            return f.ValueAt(x, g);
        }

        /// <summary>
        /// Adds value to the values seen so far and tells whether the last few have settled: their spread,
        /// per iteration, is at most tolerance times the value's size.
        /// </summary>
        internal static bool Settled(List<double> values, double value, double tolerance)
        {
            values.Add(value);
            if (values.Count > Window)
                values.RemoveAt(0);
            if (values.Count < Window)
                return false;
            return (values.Max() - values.Min()) / (Window - 1) <= tolerance * Math.Abs(value);
        }

        /// <summary>
        /// dir = -H g, H being the inverse Hessian estimate built from the stored steps (two-loop recursion).
        /// </summary>
        static void Direction(double[] g, List<double[]> ls, List<double[]> ly, double[] dir)
        {
            int k = ls.Count;
            double[] a = new double[k];
            double[] rho = new double[k];
            Array.Copy(g, dir, g.Length);
            for (int j = k - 1; j >= 0; j--)
            {
                rho[j] = 1 / ly[j].DotProduct(ls[j]);
                a[j] = rho[j] * ls[j].DotProduct(dir);
                dir.AffineTransform(ly[j], -a[j], dir);
            }
            if (k > 0)
                dir.ScaleBy(ls[k - 1].DotProduct(ly[k - 1]) / ly[k - 1].DotProduct(ly[k - 1]));
            for (int j = 0; j < k; j++)
            {
                double b = rho[j] * ly[j].DotProduct(dir);
                dir.AffineTransform(ls[j], a[j] - b, dir);
            }
            dir.ScaleBy(-1);
        }
    }
}
