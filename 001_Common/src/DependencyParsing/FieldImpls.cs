/*
 * Defines four value algebras, boolean, real, log and tropical, each usable as the ISemiring or
 * IField that Eisner's Inside and Outside take. Only the log and tropical variants work on
 * log-scale scores. Sub throws in all of them except the real one, and Inside and Outside never
 * call it.
 */
using System;

// This file provides basic semi-ring algebra like multiplication, addition.

namespace Common.DependencyParsing
{
    /// <summary>
    /// Add is or and Mul is and, so Inside reports whether any tree exists. Div returns its first
    /// argument, so Outside's division by the total leaves a marginal unchanged.
    /// </summary>
    public class BoolSemiring : IField<bool>, ISemiring<bool>
    {
        public bool Zero { get { return false; } }
        public bool One { get { return true; } }

        public bool Add(bool t1, bool t2)
        {
            return t1 | t2;
        }

        public bool Mul(bool t1, bool t2)
        {
            return t1 & t2;
        }

        public bool Sub(bool t1, bool t2)
        {
            throw new NotImplementedException();
        }

        public bool Div(bool t1, bool t2)
        {
            return t1;
        }
    }

    /// <summary>
    /// Ordinary arithmetic, so Outside's marginals come out as arc weight shares of the total.
    /// </summary>
    public class RealSemiring : IField<double>, ISemiring<double>
    {
        public double Zero { get { return 0.0; } }
        public double One { get { return 1.0; } }

        public double Add(double t1, double t2)
        {
            return t1 + t2;
        }

        public double Mul(double t1, double t2)
        {
            return t1 * t2;
        }

        public double Sub(double t1, double t2)
        {
            return t1 - t2;
        }

        public double Div(double t1, double t2)
        {
            return t1 / t2;
        }
    }

    /// <summary>
    /// Values are logs: Mul adds, Div subtracts, One is 0 and Zero is −∞, so multiplying by Zero
    /// stays −∞. Add is delegated to MathExt.SoftMax.
    /// </summary>
    public class LogSemiring : IField<double>, ISemiring<double>
    {
        public double Zero { get { return Double.NegativeInfinity; } }
        public double One { get { return 0.0; } }

        private static Common.Numeric.LogAddTable s_lat = new Common.Numeric.LogAddTable();

        public double Add(double t1, double t2)
        {
            return Common.Numeric.MathExt.SoftMax(t1, t2);
        }

        public double Mul(double t1, double t2)
        {
            return t1 + t2;
        }

        public double Sub(double t1, double t2)
        {
            throw new NotImplementedException();
        }

        public double Div(double t1, double t2)
        {
            return t1 - t2;
        }
    }

    /// <summary>
    /// Max replaces the sum, so Inside gives the score of the single best tree. Zero (−∞) loses
    /// every max.
    /// </summary>
    public class TropicalSemiring : IField<double>, ISemiring<double>
    {
        public double Zero { get { return Double.NegativeInfinity; } }
        public double One { get { return 0.0; } }

        public double Add(double t1, double t2)
        {
            return Math.Max(t1, t2);
        }

        public double Mul(double t1, double t2)
        {
            return t1 + t2;
        }

        public double Sub(double t1, double t2)
        {
            throw new NotImplementedException();
        }

        public double Div(double t1, double t2)
        {
            return t1 - t2;
        }
    }
}
