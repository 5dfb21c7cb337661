/*
 * Minimizes a function by exhaustive grid search over the box from pStart to pStart + dDir. Every
 * coordinate runs through m_iSteps + 1 evenly spaced values, and the point with the lowest value
 * is kept.
 */
using System;
using Common.Numeric;

namespace Common.Optimization {
    public class GridSearchOptimizer : IOptimizer {
        protected int m_iSteps;
        const double TOLERANCE = 0.000001;
        public GridSearchOptimizer(int iSteps) {
            m_iSteps = iSteps;
        }

        public PointValue Minimize(Point pStart, Point dDir, IFunction f) {
            // dEnd is the moving grid point, and dNext holds the far corner where each coordinate
            // stops.
            Point dEnd = new Point(pStart), dNext = new Point(pStart);
            for (int i = 0; i < dNext.Count; i++) dNext[i] += dDir[i];
            // PointValue copies the point, so later changes to dEnd do not corrupt pvBest.
            PointValue pvBest = new PointValue(dEnd, f.Evaluate(dEnd));

            bool finished = false;
            while (true) {
                // Odometer step: coordinates already at their far end are reset to their start and
                // the next one is advanced. For 2D with start (0,0), dir (1,1) and 2 steps, the
                // order is (0,0), (0.5,0), (1,0), (0,0.5) and so on up to (1,1), giving 9 points.
                // The search finishes when the last coordinate is at its end.
                for (int i = 0; i < dEnd.Count; i++) {
                    // Tolerance, not equality, because repeated adds of dDir[i]/m_iSteps build up
                    // rounding error.
                    if (Math.Abs(dEnd[i] - dNext[i]) < TOLERANCE) {
                        if (i == dEnd.Count - 1) 
                            finished = true;
                        else 
                            dEnd[i] = pStart[i];
                    } else {
                        dEnd[i] += dDir[i] / m_iSteps;
                        break;
                    }
                }

                if (finished)
                    break;

                double dValue = f.Evaluate(dEnd);
                // Strict < keeps the first point found among equal values.
                if (dValue < pvBest.Value) {
                    pvBest = new PointValue(dEnd, dValue);
                }
            }

            return pvBest;
        }

        public PointValue Minimize(Point pStart, double dScale, IFunction f) {
            // Turns a scalar into a cube: every coordinate spans dScale.
            Point dDir = new Point(pStart);
            for (int i = 0; i < dDir.Count; i++) dDir[i] = dScale;
            return Minimize(pStart, dDir, f);
        }
    }
}
