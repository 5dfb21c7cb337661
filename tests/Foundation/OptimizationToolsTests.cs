/*
 * Tests the optimization helpers on two small functions with known minima: Bowl, a two-variable
 * quadratic with minimum 0 at (3, -1), and Parabola, with minimum 5 at 1. Gradient checking is
 * judged by the messages it writes to the logger, which Logged captures into a temporary file;
 * grid search and the downhill simplex are judged by the point and value they return.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Common.Numeric;
using Common.Optimization;
using Common.Utils;
using Xunit;
using Point = Common.Optimization.Point;
using PointValue = Common.Optimization.PointValue;

namespace Tests.Foundation
{
    public class OptimizationToolsTests
    {
        // f(x) = (x0 - 3)^2 + (x1 + 1)^2; with fWrongSign the gradient points the wrong way.
        class Bowl : IDifferentiableFunction, IFunction
        {
            public bool fWrongSign;

            /// <summary>
            /// At the origin the value is 9 + 1 = 10 and the gradient (-6, 2); with fWrongSign it
            /// becomes (6, -2).
            /// </summary>
            public double ValueAt(double[] x, double[] g)
            {
                g[0] = 2 * (x[0] - 3) * (fWrongSign ? -1 : 1);
                g[1] = 2 * (x[1] + 1) * (fWrongSign ? -1 : 1);
                return Evaluate(x.ToList());
            }

            public double Evaluate(List<double> x)
            {
                return (x[0] - 3) * (x[0] - 3) + (x[1] + 1) * (x[1] + 1);
            }
        }

        /// <summary>
        /// Points Logger at a temp file for the action only, resetting LogFileName in finally so
        /// later tests do not write there, then returns the text and deletes the file.
        /// </summary>
        static string Logged(Action a)
        {
            string file = Path.GetTempFileName();
            Logger.LogFileName = file;
            try
            {
                a();
            }
            finally
            {
                Logger.LogFileName = null;
            }
            string s = File.ReadAllText(file);
            File.Delete(file);
            return s;
        }

        [Fact]
        public void GradientChecksPassARightGradientAndCatchAWrongOne()
        {
            double[] g = new double[2];
            // GradientCheck must pass through the inner value and gradient; Quiet = false makes it
            // log its verdict.
            string log = Logged(() => Assert.Equal(10, new GradientCheck(new Bowl()) { Quiet = false }.ValueAt(new double[2], g)));
            Assert.Contains("[gradcheck] Decreased; looks okay.", log);
            Assert.Equal(new double[] { -6, 2 }, g);

            // Quiet is left unset here, yet the error must still be logged.
            log = Logged(() => new GradientCheck(new Bowl { fWrongSign = true }).ValueAt(new double[2], g));
            Assert.Contains("[gradcheck] ERROR: found increase along opposite of gradient!", log);

            log = Logged(() => DifferentiableFunctionTester.test(new Bowl(), new double[] { 1, 1 }, 1e-6));
            // 20 is the length of the prefix "Norm of difference: "; the number is parsed with the
            // invariant culture.
            string norm = log.Split('\n').First(l => l.StartsWith("Norm of difference: ")).Substring(20);
            Assert.True(double.Parse(norm, CultureInfo.InvariantCulture) < 1e-4, norm);
        }

        [Fact]
        public void GridSearchFindsTheBestGridPoint()
        {
            // the grid 0..4 x 0..-4 in steps of 1
            PointValue pv = new GridSearchOptimizer(4).Minimize(new Point(new double[] { 0, 0 }), new Point(new double[] { 4, -4 }), new Bowl());
            // Four steps over each range give steps of 1, so (3, -1) is a grid point and its value
            // is exactly 0.
            Assert.Equal(new double[] { 3, -1 }, pv.Point);
            Assert.Equal(0, pv.Value);
        }

        [Fact]
        public void DownhillSimplexMinimizesThroughTheSolverFoundationStandIn()
        {
            // Starts at the origin with an initial step of 1.0.
            PointValue pv = new MSFDownhillSimplex().Minimize(new Point(new double[] { 0, 0 }), 1.0, new Bowl());
            Assert.Equal(3, pv.Point[0], 4);
            Assert.Equal(-1, pv.Point[1], 4);
            Assert.True(pv.Value < 1e-8);

            // f(0.9) = f(1.1) on the way: equal values alone don't end the search
            pv = new MSFDownhillSimplex().Minimize(new Point(new double[] { 0 }), 1.0, new Parabola());
            Assert.Equal(1, pv.Point[0], 4);
            Assert.Equal(5, pv.Value, 8);

            // a second run of the same minimizer answers for its own function
            var simplex = new MSFDownhillSimplex();
            simplex.Minimize(new Point(new double[] { 0, 0 }), 1.0, new Bowl());
            Assert.Equal(5, simplex.Minimize(new Point(new double[] { 0 }), 1.0, new Parabola()).Value, 8);
        }

        // f(x) = (x0 - 1)^2 + 5
        class Parabola : IFunction
        {
            public double Evaluate(List<double> x)
            {
                return (x[0] - 1) * (x[0] - 1) + 5;
            }
        }
    }
}
