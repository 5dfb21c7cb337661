/*
 * Declares optimizer contracts: an objective over a list of doubles and a minimizer started from a
 * point with either a scale or a direction. Enums name search-direction and line-search kinds, and
 * generic boolean test delegates take one or two arguments.
 */
using System.Collections.Generic;

namespace Common.Optimization
{
    public enum DirectionType
    {
        None = 0,
        Coord = 1,
        Conjugate = 2,
        Random = 3,
        RandomAndCoord = 4
    }

    public interface IFunction
    {
        double Evaluate(List<double> ld);
    }

    public interface IOptimizer
    {
        PointValue Minimize(Point pStart, double dScale, IFunction f);
        PointValue Minimize(Point pStart, Point dDir, IFunction f);
    }

    public enum LineSearchType
    {
        GoldenSection = 0,
        GoldenSectionAlt = 1,
        Brent = 2
    }

    public delegate bool TestDelegate<T>(T t);

    public delegate bool TestDelegate<T1, T2>(T1 t1, T2 t2);
}
