/*
 * Models the probability of a jump between positions as a distribution over jump sizes from -width
 * to +width; the two end buckets absorb every longer jump. Training adds fractional counts per
 * bucket, one at a time, in batches, or by summing clones. RecomputeProbs turns the counts into
 * probabilities and resets them. JumpNumerator and JumpDenominator together give a jump
 * probability conditioned on sentence length, spreading each end bucket evenly over the positions
 * it covers. OffsetList provides the arrays indexed from a negative minimum.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Common.IO;

namespace Common.MT.WordAlignment
{
    // jump distortion model for word alignment.

    public class SimpleDistortionModel
    {
        int m_iMaxWidth;
        OffsetList<float> m_lfProbs;
        OffsetList<float> m_lfCounts;
        List<double> m_ldLogs = new List<double>();
        public SimpleDistortionModel(int iMaxWidth)
        {
            m_iMaxWidth = iMaxWidth;
            // Example: width 2 gives five buckets, -2..2, each starting at 0.2.
            m_lfCounts = new OffsetList<float>(-iMaxWidth, iMaxWidth);
            m_lfProbs = new OffsetList<float>(-iMaxWidth, iMaxWidth);
            int iUniLen = 2 * iMaxWidth + 1;
            for (int x = -iMaxWidth; x <= iMaxWidth; x++)
            {
                m_lfCounts[x] = 0;
                m_lfProbs[x] = 1f / iUniLen;
            }
        }
        public SimpleDistortionModel(SerializationBuffer sb) : base()
        {
            // Reads the width, then 2*width+1 probabilities, in the order SaveBinary writes them;
            // counts start at zero.
            m_iMaxWidth = sb.ReadInt();
            m_lfCounts = new OffsetList<float>(-m_iMaxWidth, m_iMaxWidth);
            m_lfProbs = new OffsetList<float>(-m_iMaxWidth, m_iMaxWidth);
            for (int x = -m_iMaxWidth; x <= m_iMaxWidth; x++)
            {
                m_lfCounts[x] = 0;
                m_lfProbs[x] = (float)sb.ReadDouble();
            }
        }
        protected SimpleDistortionModel()
        {
        }
        public SimpleDistortionModel Clone()
        {
            // The clone accumulates into zeroed counts but reads the same probability object, so a
            // later RecomputeProbs on the original is seen by its clones too.
            SimpleDistortionModel sdmRes = new SimpleDistortionModel();
            sdmRes.m_iMaxWidth = m_iMaxWidth;
            sdmRes.m_lfCounts = new OffsetList<float>(-m_iMaxWidth, m_iMaxWidth);
            sdmRes.m_lfProbs = m_lfProbs; // no need to bother with cloning this... since only m_lfCounts should ever be altered
            return sdmRes;
        }
        public void AddCounts(SimpleDistortionModel m)
        {
            // m must not be narrower than this model, or the indexer throws; any wider buckets in
            // m are ignored.
            for (int x = -m_iMaxWidth; x <= m_iMaxWidth; x++)
            {
                m_lfCounts[x] += m.m_lfCounts[x];
            }
        }
        public double JumpNumerator(int iOldPosition, int iNewPosition, int iMaxPosition)
        {
            // An end bucket's probability is split evenly over all the jumps it stands for that
            // stay inside the sentence. Example: width 2, old position 5, new position 0 gives
            // jump -5 in bucket -2, which covers -2..-5, so the probability is divided by 4. On
            // the high side, 10 positions and old position 1 give jumps 2..8 in bucket 2, divided
            // by 7.
            int iJump = JumpBucket(iOldPosition, iNewPosition);
            double dProb = m_lfProbs[iJump];
            if (iJump == -m_iMaxWidth)
            {
                // number of items in this bucket...
                int iJumpLow = (-iOldPosition);
                int iLength = (-m_iMaxWidth) - iJumpLow + 1;
                dProb = dProb / iLength;
            }
            else if (iJump == m_iMaxWidth)
            {
                // number of items in this bucket...
                int iJumpHigh = (iMaxPosition - 1) - iOldPosition;
                int iLength = iJumpHigh - (m_iMaxWidth) + 1;
                dProb = dProb / iLength;
            }
            return dProb;
            // numerator of distortion model...
        }

        /// <summary>
        /// Each end bucket is added once as a whole, which matches the numerator's even split, so
        /// numerator over denominator summed across all new positions gives 1. Example: width 2,
        /// old position 0, length 3 sums buckets 0, 1 and 2.
        /// </summary>
        public double JumpDenominator(int iOldPosition, int iMaxPosition)
        {
            // the denominator is equal to the sum of the probabilities of jumps that could be made to get out of the current position, with regard to the length of the target sentence...
            // all the probabilities are 0... except for the ones that land within the length range of the target sentence...
            double dSum = 0;
            // calculate the range that we accept...
            // the bounds are limited both
            for (int x = Math.Max(-m_iMaxWidth, -iOldPosition) ; x <= Math.Min(m_iMaxWidth, (iMaxPosition - 1) - iOldPosition) ; x++)
            {
                dSum += m_lfProbs[x];
            }
            return dSum;
        }

        /// <summary>
        /// Checks that property for one starting position and throws when the sum is more than 0.01
        /// away from 1.
        /// </summary>
        public void CheckProbs(int iOldPosition, int iMaxPosition)
        {
            double dSum = 0;
            for (int x = 0; x < iMaxPosition; x++)
            {
                dSum += JumpNumerator(iOldPosition, x, iMaxPosition) / JumpDenominator(iOldPosition, iMaxPosition);
            }
            if (Math.Abs(dSum - 1.0) > .01)
            {
                throw new Exception("probs don't add up... = " + dSum.ToString());
            }
        }

        
        public void AddToFractionalCount(int iOldPosition, int iNewPosition, float dFrac)
        {
            m_lfCounts[JumpBucket(iOldPosition, iNewPosition)] += dFrac;
        }
        /// <summary>
        /// Adds iTgtC counts in one pass, where rgf[k] goes to jump iTgt - k, a jump from position
        /// k to iTgt. rgf is read from its end, so the leftmost jump comes first. Example: width 2,
        /// iTgt 1, iTgtC 5: rgf[4] and rgf[3] (jumps -3 and -2) are summed into bucket -2, then
        /// rgf[2], rgf[1] and rgf[0] go to -1, 0 and 1.
        /// </summary>
        public void BatchAddToFractionalCounts(float [] rgf, int iTgt, int iTgtC)
        {
            int iLeft = iTgt - (iTgtC - 1);
            int iRight = iTgt;

            int iPtr = iTgtC - 1;

            int iMinToUse = iLeft;
            
            if(iLeft <= -m_iMaxWidth)
            {
                float fSum = 0;
                for(int x = iLeft; x <= -m_iMaxWidth; x++)
                {
                    fSum += rgf[iPtr--];
                }
                m_lfCounts[-m_iMaxWidth] += fSum;
                iMinToUse = -m_iMaxWidth + 1;
            }
            // Stops one short of the top bucket, which the block below fills with every jump from
            // width up to iRight.
            int iMaxToUse = Math.Min(m_iMaxWidth - 1, iRight);
            for(int x = iMinToUse; x <= iMaxToUse; x++)
                m_lfCounts[x] += rgf[iPtr--];

            if(iRight >= m_iMaxWidth)
            {
                float fSum = 0;
                for (int x = m_iMaxWidth; x <= iRight; x++)
                {
                    fSum += rgf[iPtr--];
                }
                m_lfCounts[m_iMaxWidth] += fSum;
            }
        }

        public void RecomputeProbs()
        {
            float fSum = 0;
            for (int x = -m_iMaxWidth; x <= m_iMaxWidth; x++)
            {
                fSum += m_lfCounts[x];
            }
            // All-zero counts would divide by zero, so they throw instead.
            if (fSum == 0)
                throw new Exception("Bad sum!");
            for (int x = -m_iMaxWidth; x <= m_iMaxWidth; x++)
            {
                // Counts are zeroed as they are used, so the next round accumulates from scratch.
                m_lfProbs[x] = m_lfCounts[x] / fSum;
                m_lfCounts[x] = 0;
            }
        }

        public void Write(string s)
        {
            using (StreamWriter writer = new StreamWriter(s))
                this.Write(writer);
        }

        public void Write(TextWriter tw)
        {
            for (int x = -m_iMaxWidth; x <= m_iMaxWidth; x++)
            {
                tw.WriteLine("prob[delta={0}] = {1}", x, m_lfProbs[x]);
            }
        }
        /// <summary>
        /// Stores only the width and the probabilities; counts are not saved.
        /// </summary>
        public void SaveBinary(SerializationBuffer sb)
        {
            sb.WriteInt(m_iMaxWidth);
            for (int x = -m_iMaxWidth; x <= m_iMaxWidth; x++)
                sb.WriteDouble(m_lfProbs[x]);
        }
        /// <summary>
        /// Clamps the jump into the end buckets. Example: width 3, a move from 2 to 9 is jump 7,
        /// which lands in bucket 3.
        /// </summary>
        private int JumpBucket(int iOldPosition, int iNewPosition)
        {
            int iDiff = iNewPosition - iOldPosition;
            if (iDiff > m_iMaxWidth)
                return m_iMaxWidth;
            else if (iDiff < -m_iMaxWidth)
                return -m_iMaxWidth;
            else
                return iDiff;

        }


    }

    /// <summary>
    /// Array wrapper whose indexer subtracts the minimum, so with min -2, index -2 maps to slot 0
    /// and index 2 to slot 4; an index outside min..max throws from the array.
    /// </summary>
    public class OffsetList<T>
    {
        int m_iMin;
        int m_iMax;
        T [] m_rgt;
        public OffsetList(int iMin, int iMax)
        {
            int iSize = (iMax - iMin) + 1;
            m_rgt = new T[iSize];
            m_iMin = iMin;
            m_iMax = iMax;
        }
        public int Min
        {
            get { return m_iMin; }
        }
        public int Max
        {
            get { return m_iMax; }
        }
        public T this[int iIndex]
        {
            get
            {
                return m_rgt[iIndex - m_iMin];
            }
            set
            {
                m_rgt[iIndex - m_iMin] = value;
            }
        }
        public int Offset(int index)
        {
            return index - m_iMin;
        }
        /// <summary>
        /// Returns the backing array itself, in slot order.
        /// </summary>
        public T[] Array
        {
            get { return m_rgt; }
        }
    }
}
