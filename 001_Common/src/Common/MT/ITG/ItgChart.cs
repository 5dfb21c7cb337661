/*
 * Stores one T per nonterminal for every source span (s1, s2) with s1 ≤ s2 in 0..srcLen and every
 * target span (t1, t2) with t1 ≤ t2 in 0..tgtLen. All values sit in one flat array preset to a
 * default.
 */
using Common.Utils;

namespace Common.MT.ITG
{
    public class ItgChart<T>
    {
        protected T[] m_rgd;

        public int SourceLen { get { return m_iSrcLen; } }
        public int TargetLen { get { return m_iTgtLen; } }
        private int m_iSrcLen;
        private int m_iTgtLen;
        private int m_iTgtMax;
        private int m_iNonterms;

        public ItgChart(int iSrcLen, int iTgtLen, int iNonterms, T tDefault)
        {
            m_iNonterms = iNonterms;
            m_iSrcLen = iSrcLen;
            m_iTgtLen = iTgtLen;
            int iSrc = ((iSrcLen + 1) * (iSrcLen + 2) / 2);
            m_iTgtMax = (iTgtLen + 1) * (iTgtLen + 2) / 2;
            int iSize = iSrc * m_iTgtMax * iNonterms;
            m_rgd = new T[iSize];
            for (int i = 0; i < iSize; i++)
            {
                m_rgd[i] = tDefault;
            }
        }

        public T this[int s1, int s2, int t1, int t2, int nt]
        {
            get
            {
                return m_rgd[Index(s1, s2, t1, t2, nt)];
            }
            set
            {
                m_rgd[Index(s1, s2, t1, t2, nt)] = value;
            }
        }

        /// <summary>
        /// Packs span pairs triangularly: with n = srcLen, pair (s1, s2) lands at s1(2n − s1 + 3)/2
        /// + s2 − s1. With n = 2, the six pairs (0,0) through (2,2) map to 0 through 5. Callers
        /// must keep s1 ≤ s2 and t1 ≤ t2; only the array's own bounds check applies.
        /// </summary>
        protected int Index(int s1, int s2, int t1, int t2, int nt)
        {
            return ((((s1 * (2 * m_iSrcLen - s1 + 3)) / 2) + s2 - s1) * m_iTgtMax + ((t1 * (2 * m_iTgtLen - t1 + 3)) / 2) + t2 - t1) * m_iNonterms + nt;
        }
    }
}
