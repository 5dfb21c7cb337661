/*
 * Computes one-variable summary statistics for a sequence of doubles, all inside the constructor.
 * It makes two passes over a private list copy. The first pass gathers sum, count, min and max,
 * and the second accumulates central moments around the mean from the first pass. All moments are
 * population moments divided by Count, and skewness and excess kurtosis are derived from them.
 */
using System;
using System.Collections.Generic;

namespace Common.Numeric
{
    public class DetailedOneVarStats
    {
        public double Sum;
        public int Count;
        public double Mean;
        public double Max;
        public double Min;
        public double SecondCentralMoment;
        public double ThirdCentralMoment;
        public double FourthCentralMoment;
        public double StDev;
        public double Skewness;
        public double Kurtosis;

        public DetailedOneVarStats(IEnumerable<double> ed)
        {
            ed = new List<double>(ed); // enumerated twice below
            this.Sum = 0;
            this.Count = 0;
            Min = Max = 0;
            foreach (double d in ed)
            {
                this.Sum += d;
                this.Count++;
                if (this.Count == 1)
                {
                    Min = Max = d;
                }
                else
                {
                    this.Max = Math.Max(d, this.Max);
                    this.Min = Math.Min(d, this.Min);
                }
            }

            // Empty input gives 0/0 here, so Mean and every moment become NaN, while Min and Max
            // stay 0.
            this.Mean = this.Sum / this.Count;
            this.SecondCentralMoment = this.ThirdCentralMoment = this.FourthCentralMoment = 0;
            foreach (double d in ed)
            {

                double v = d - this.Mean;
                double v2 = v * v;
                this.SecondCentralMoment += v2;
                v2 *= v;
                this.ThirdCentralMoment += v2;
                v2 *= v;
                this.FourthCentralMoment += v2;
            }
            this.SecondCentralMoment /= this.Count;
            this.ThirdCentralMoment /= this.Count;
            this.FourthCentralMoment /= this.Count;
            this.StDev = Math.Sqrt(this.Variance);
            // Skewness is m3 / sigma^3 and kurtosis is m4 / variance^2 minus 3; constant input has
            // zero variance, so both divide by zero. Example {1,2,3}: mean 2, m2 = 2/3, m3 = 0, m4
            // = 2/3, giving skewness 0 and kurtosis 1.5 - 3 = -1.5.
            this.Skewness = this.ThirdCentralMoment / (this.StDev * this.Variance);
            this.Kurtosis = this.FourthCentralMoment / (this.Variance * this.Variance) - 3;
        }

        public double Variance
        {
            get
            {
                return SecondCentralMoment;
            }
        }
    }
}
