/*
 * Counts edits between two token arrays as the negated best BtgParser score. Exact matches score
 * 0; substitution, deletion, insertion and each swap node cost -1; concatenation is free. Example:
 * a b against b a is one swap of two matches, score -1, so Edits is 1.
 */
using Common.LinearAlgebra;

namespace Common.MT.ITG
{
    /// <summary>
    /// Inversion Word Edit Rate measure
    /// </summary>
    public class InvWER
    {
        private BtgParser m_parse;

        public InvWER(string[] rgs1, string[] rgs2)
        {
            const double match = 0;
            const double wrong = -1;
            const double del = -1;
            const double ins = -1;
            const double concat = 0;
            const double swap = -1;

            Matrix<double> mTrans = new Matrix<double>(rgs1.Length, rgs2.Length);
            for (int i = 0; i < rgs1.Length; i++)
            {
                for (int j = 0; j < rgs2.Length; j++)
                {
                    // C# string == compares ordinally, so tokens must match exactly to score as a
                    // match.
                    mTrans[i, j] = (rgs1[i] == rgs2[j]) ? match : wrong;
                }
            }
            double[] vDel = new double[rgs1.Length];
            double[] vIn = new double[rgs2.Length];
            for (int j = 0; j < rgs1.Length; j++)
            {
                vDel[j] = del;
            }
            for (int j = 0; j < rgs2.Length; j++)
            {
                vIn[j] = ins;
            }
            m_parse = new BtgParser(rgs1.Length, rgs2.Length, mTrans, vDel, vIn, concat, swap);
        }

        /// <summary>
        /// Negated because the parser maximises a sum of non-positive costs.
        /// </summary>
        public double Edits
        {
            get { return -m_parse.ViterbiScore; }
        }
    }
}
