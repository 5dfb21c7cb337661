using System;

namespace Common.Numeric
{
    /// <summary>
    /// Adds values held as natural logs, using tables sampled every 1/1000 over log differences
    /// from 0 to 24.
    /// </summary>
    public sealed class LogAddTable
    {
        private const int TABLE_SIZE = 24000;
        private const int TABLE_SCALE = 1000;
        /// <summary>
        /// Keeps (int)(1000 * diff) at most 23998, inside the tables; past it the smaller term adds
        /// under about 4e-11 and is dropped.
        /// </summary>
        private const double TABLE_RANGE = 23.998;
        /// <summary>
        /// Logs below this count as log 0 and are skipped.
        /// </summary>
        private const double MIN_LOG = -68000.0;

        private double[] m_rgdTable = new double[TABLE_SIZE];
        private double[] m_rgdTable2 = new double[TABLE_SIZE];

        public LogAddTable()
        {
            for (int i = 0; i < TABLE_SIZE; i++)
            {
                // Sampled at bin midpoints: d = 0.0007 truncates to index 0, which is evaluated at
                // 0.0005.
                m_rgdTable[i] = Math.Log(1 + Math.Exp(-((0.5 + i) / TABLE_SCALE)));
                m_rgdTable2[i] = Math.Exp(-((double)i / TABLE_SCALE));
            }
        }

        /// <summary>
        /// Add two numbers that are already the logs of some other number using 
        /// a cache lookup table.  Bound is there in case we want to only use a 
        /// portion of the array.  No bounds checking -- this had better be right!
        /// </summary>
        /// <param name="rgd">An array of floats containing the log of some number</param>
        /// <param name="iBound">The size of the array to use</param>
        /// <returns>The log of the sum of all of the numbers involved, or the log of 
        /// 0 if they all correspond to 0.</returns>
        public double LogAdd(double[] rgd, int iBound)
        {
            // iBound must be at least 1, because rgd[0] is always read.
            double dMax = rgd[0];
            double dTemp;

            for (int i = 1; i < iBound; i++)
            {
                if ((dTemp = rgd[i]) > dMax) dMax = dTemp;
            }

            double dSum = 0.0;

            for (int i = 0; i < iBound; i++)
            {
                double dDiff = rgd[i];

                if (dDiff < MIN_LOG) continue;

                // Measuring from the maximum keeps each exp term at most 1.
                dDiff = dMax - dDiff;

                if (dDiff > TABLE_RANGE) continue;

                dSum += m_rgdTable2[(int)(TABLE_SCALE * dDiff)];
            }

            // Example: {0, 0} gives 0 + log 2. If every entry is below MIN_LOG, dSum stays 0 and
            // the result is negative infinity.
            return dMax + Math.Log(dSum);
        }

        public float LogAdd(float f1, float f2)
        {
            // Ordering so f1 >= f2 keeps the difference non-negative: log(e^a + e^b) = a + log(1 +
            // e^-(a-b)).
            if (f2 > f1)
            {
                float fTemp = f2;

                f2 = f1;
                f1 = fTemp;
            }

            if (f2 < MIN_LOG) return f1;

            float fDiff = f1 - f2;

            if (fDiff > TABLE_RANGE) return f1;

            return f1 + (float)m_rgdTable[(int)(TABLE_SCALE * fDiff)];
        }

        public double LogAdd(double d1, double d2)
        {
            if (d2 > d1)
            {
                double fTemp = d2;

                d2 = d1;
                d1 = fTemp;
            }

            if (d2 < MIN_LOG) return d1;

            double fDiff = d1 - d2;

            if (fDiff > TABLE_RANGE) return d1;

            return (double)(d1 + m_rgdTable[(int)(TABLE_SCALE * fDiff)]);
        }
    }
}
