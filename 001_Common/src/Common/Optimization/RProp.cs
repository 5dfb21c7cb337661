using System;
using System.Collections.Generic;
using Common.Numeric;

namespace Common.Optimization
{
    /// <summary>
    /// Resilient backpropagation (iRprop-): each coordinate moves against the sign of its partial derivative by
    /// its own step, which grows while that sign holds and halves when it flips (with no floor, so a settled
    /// coordinate stops moving). It stops once the value has settled as in Optimizer.
    /// </summary>
    public class RProp
    {
        const double InitialStep = 0.1;
        const double MaxStep = 50;
        const double Grow = 1.2;
        const double Shrink = 0.5;

        double m_tolerance = 1e-4;

        public double ConvergenceTolerance
        {
            get { return m_tolerance; }
            set { m_tolerance = value; }
        }

        public double[] Minimize(IDifferentiableFunction f, double[] x0)
        {
            return Minimize(f, m_tolerance, x0);
        }

        /// <summary>
        /// Returns the point found, starting from x0 (left unchanged).
        /// </summary>
        public double[] Minimize(IDifferentiableFunction f, double tolerance, double[] x0)
        {
            int n = x0.Length;
            double[] x = (double[])x0.Clone();
            double[] g = new double[n];
            double[] prevG = new double[n];
            double[] step = new double[n];
            for (int i = 0; i < n; i++)
                step[i] = InitialStep;
            List<double> values = new List<double>();

            values.Add(Optimizer.Evaluate(f, x, g));
            while (true)
            {
                for (int i = 0; i < n; i++)
                {
                    double sign = g[i] * prevG[i];
                    if (sign > 0)
                        step[i] = Math.Min(step[i] * Grow, MaxStep);
                    else if (sign < 0)
                    {
                        step[i] *= Shrink;
                        g[i] = 0;
                    }
                    x[i] -= Math.Sign(g[i]) * step[i];
                    prevG[i] = g[i];
                }
                if (Optimizer.Settled(values, Optimizer.Evaluate(f, x, g), tolerance))
                    return x;
            }
        }
    }
}
