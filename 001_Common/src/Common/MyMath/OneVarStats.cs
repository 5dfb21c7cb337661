/*
 * Accumulates count, total, mean, minimum, maximum and the sum of squared deviations for a stream
 * of doubles, updating with Welford's method so no values are stored. AddItem and RemoveItem
 * update this state one value at a time, and MergeMe folds in another accumulator. Var, Stdev,
 * ZScore and ComputeNormDensity derive the population variance (divided by the count) from it.
 * Removal cannot restore the minimum and maximum, so after any removal the Min and Max getters
 * throw.
 */
using System;
using System.Text;

namespace Common.Numeric
{
    [Serializable]
    public class OneVarStats
    {
        protected long m_iCount;
        protected double m_dTotal = 0;
        protected double m_dMean = 0;
        /// <summary>
        /// Sum of squared deviations from the current mean; Var divides it by the count.
        /// </summary>
        protected double m_dS = 0.0;
        protected double m_dMax;
        protected double m_dMin;
        /// <summary>
        /// Set by RemoveItem or merged in from another accumulator; it blocks Min and Max until
        /// Clear.
        /// </summary>
        protected bool m_everRemoved;

        public OneVarStats()
        {
        }

        public OneVarStats(int count, double mean)
            : this(count, mean, 0.0)// variance param: run the 
        {
        }                            // estimator in var estimate mode

        /// <summary>
        /// Seeds the state as if count values with this mean and population variance had been
        /// added; min and max are set to the mean.
        /// </summary>
        public OneVarStats(int count, double mean, double var)
        {
            m_iCount = count;
            m_dTotal = mean * count;
            m_dMean = mean;
            m_dMin = m_dMax = mean;
            m_dS = var * count;
            m_everRemoved = false;
        }

        public double ComputeNormDensity(double x)
        {
            // Zero variance is treated as a point mass: the density is double.MaxValue at the mean
            // and 0 elsewhere.
            if (Var == 0)
            {
                if (Mean == x)
                    return double.MaxValue;
                return 0;
            }

            return Math.Exp(-((x - Mean) * (x - Mean)) / (2 * Var)) /
                Math.Sqrt(2 * Math.PI * Var);
        }

        public double ZScore(double d)
        {
            return Var == 0 ? 0 : (d - Mean) / Stdev;
        }

        public void RemoveItem(double d)
        {
            if (m_iCount == 0) throw new Exception("No more data to remove");
            m_everRemoved = true;
            m_iCount--;
            // The last value is gone, so mean, total and S reset to 0 rather than being divided by
            // a zero count.
            if (m_iCount == 0)
            {
                m_dMean = m_dS = m_dTotal = 0;
                return;
            }
            m_dTotal -= d;
            // Reverses the Welford step: with {2, 4} (mean 3, S 2), removing 4 gives total 2, mean
            // 2 and S -= (4-3)(4-2), leaving 0.
            double d1 = (d - m_dMean);
            m_dMean = m_dTotal / m_iCount;
            // this is now the delta estimator
            m_dS -= d1 * (d - m_dMean);
            // Rounding can push S slightly below zero.
            if (m_dS < 0) m_dS = 0;
        }

        public void AddItem(double d)
        {
            AddItem(d, 1);
        }

        public void AddItem(double d, int freq)
        {
            // Non-positive frequencies are ignored.
            if (freq <= 0) return;
            // The first item sets min, max and mean directly; freq copies of one value have zero
            // spread.
            if (m_iCount == 0)
            {
                m_dMin = m_dMax = m_dMean = d;
                m_dS = 0;
                m_dTotal = d * freq;
                m_iCount = freq;
                return;
            }
            m_dMax = Math.Max(m_dMax, d);
            m_dMin = Math.Min(m_dMin, d);

            m_dTotal += d * freq;
            m_iCount += freq;
            // this should use the delta estimator, since it is much better behaved numerically.
            double d1 = (d - m_dMean);
            // Weighted Welford update: adding 4 to {2} gives d1 = 2, mean 3 and S = 0 + 1*2*(4-3)
            // = 2, so Var = 1.
            m_dMean += freq * d1 / m_iCount;
            m_dS += freq * d1 * (d - m_dMean);
        }

        #region Propreties
        // DON'T CHANGE THIS FUNCTION'S NAME! 
        // (or the .previous file parser for stat files)
        public int Count
        {
            // Truncated to int; LongCount gives the full count.
            get { return (int)m_iCount; }
        }
        public long LongCount
        {
            get { return m_iCount; }
        }

        public double Total
        {
            get { return m_dTotal; }
        }

        public double Min
        {
            get { if (m_everRemoved) throw new Exception("Min isn't guaranteed anymore"); return m_dMin; }
        }
        public double Max
        {
            get { if (m_everRemoved) throw new Exception("Max isn't guaranteed anymore"); return m_dMax; }
        }
        public double Mean
        {
            get { return m_dMean; }
        }

        public double VarN
        {
            get { return m_dS; }
        }

        public double Var
        {
            get
            {
                // Population variance: S divided by the count, not count - 1. An empty accumulator
                // gives 0, and a negative S is reported as 0.
                double dS = m_iCount > 0 ? m_dS / m_iCount : 0;
                return 0 >= dS ? 0 : dS;
            }
        }

        public double Stdev
        {
            get
            {
                return Math.Sqrt(Var);
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("Count: {0}", LongCount);
            sb.AppendLine();
            sb.AppendFormat("Total: {0:0.000}", Total);
            sb.AppendLine();
            // Min and Max are left out after a removal because their getters would throw.
            if (!m_everRemoved)
            {
                sb.AppendFormat("Min  : {0:0.000}", Min);
                sb.AppendLine();
                sb.AppendFormat("Max  : {0:0.000}", Max);
                sb.AppendLine();
            }
            sb.AppendFormat("Mean : {0:0.000}", Mean);
            sb.AppendLine();
            sb.AppendFormat("Stdev: {0:0.000}", Stdev);
            return sb.ToString();
        }

        #endregion
        public void MergeMe(OneVarStats stat2)
        {
            if (stat2.LongCount == 0) return;
            OneVarStats stat1 = this;
            // When this side is empty, its min and max are not data, so stat2's are copied
            // instead.
            bool wasEmpty = stat1.LongCount == 0;

            long newCount = stat1.LongCount + stat2.LongCount;
            double newWeight = (double)stat1.LongCount / (double)newCount;
            double newMean = stat1.Mean * newWeight + stat2.Mean * (1 - newWeight);
            // Each side's S is rebuilt as n*(Var + (newMean - mean)^2), its squared deviations
            // about the combined mean.
            double newS = stat1.LongCount * (stat1.Var + (newMean - stat1.Mean) * (newMean - stat1.Mean)) +
                stat2.LongCount * (stat2.Var + (newMean - stat2.Mean) * (newMean - stat2.Mean));
            m_iCount = newCount;
            m_dTotal = stat1.Total + stat2.Total;
            m_dMean = newMean;
            m_dS = newS;
            m_dMin = wasEmpty ? stat2.m_dMin : Math.Min(stat1.m_dMin, stat2.m_dMin);
            m_dMax = wasEmpty ? stat2.m_dMax : Math.Max(stat1.m_dMax, stat2.m_dMax);
            m_everRemoved |= stat2.m_everRemoved;
        }

        public void Clear()
        {
            // Restores the empty state, so Min and Max work again.
            m_iCount = 0;
            m_dTotal = m_dMean = m_dS = m_dMax = m_dMin = 0;
            m_everRemoved = false;
        }
    }
}
