/*
 * Minimizes a function with a Nelder-Mead solver that is loaded by reflection from the Solver
 * Foundation assembly. The result is not read from the solver. Instead, each evaluation goes
 * through EvaluateWrapper, which records the lowest value seen and its point in fields that are
 * reset for every Minimize call. Because of this, calls on the same instance must not overlap.
 */
using System;
using System.Reflection;
using Common.Numeric;

namespace Common.Optimization
{
    public class MSFDownhillSimplex : IOptimizer {
        protected MethodInfo m_solveMethod;

        static readonly string OptimaDllName = "Microsoft.Solver.Foundation.dll";

        protected Point m_bestX;
        protected double m_bestY = double.MaxValue;

        public MSFDownhillSimplex() {
            try {
                System.Reflection.Assembly a = System.Reflection.Assembly.Load(System.IO.Path.GetFileNameWithoutExtension(OptimaDllName));
                Console.WriteLine("Loaded: {0}", a.GetName());

                Type tNelder = a.GetType("Microsoft.SolverFoundation.Solvers.NelderMeadSolver");
                // Looks up the overload of Solve that takes an objective delegate and a start
                // array; it is later invoked as a static method.
                m_solveMethod = tNelder.GetMethod("Solve", new[] { typeof(Func<double[], double>), typeof(double[]) });

            } catch (Exception e) {
                Console.WriteLine("Could not load Nelder Mead method from: {0}\nException: {1}", OptimaDllName, e);
                // Rethrows after logging, so the object cannot be constructed without the solver.
                throw;
            }
        }

        public PointValue Minimize(Point pStart, double dScale, IFunction f) {
            Console.WriteLine("Warning: step size currently ignored.");
            return Minimize(pStart, f);
        }

        public PointValue Minimize(Point pStart, Point dDir, IFunction f) {
            Console.WriteLine("Warning: start simplex (other than starting point) currently ignored.");
            return Minimize(pStart, f);
        }

        protected PointValue Minimize(Point pStart, IFunction f) {
            m_bestX = null;
            m_bestY = double.MaxValue;
            Func<double[], double> del = (x => EvaluateWrapper(x, f));

            // The return value of Solve is ignored; the best point is read from the fields that
            // EvaluateWrapper fills in.
            m_solveMethod.Invoke(null, new object[] { del, pStart.ToArray() });
                        
            Console.WriteLine("{0} -> {1}", m_bestX, m_bestY);
            return new PointValue(new Point(m_bestX), m_bestY);
        }

        protected double EvaluateWrapper(double[] x, IFunction f) {
            // List<double> copies the array, so the stored best point stays valid even if the
            // solver reuses its buffer.
            Point pt = new Point(x);
            double y = f.Evaluate(pt);
                        
            if (y < m_bestY) {
                m_bestY = y;
                m_bestX = pt;
            }

            return y;
        }
    }
}
