using System.Collections.Generic;

namespace BelviNex
{
    /// <summary>
    /// The word alignment of a sentence pair: [t, s] is set when target word t is aligned to source word s.
    /// </summary>
    class AlignmentMatrix
    {
        public int tLength;
        public int sLength;
        private bool[,] links;

        public AlignmentMatrix(int tLen, int sLen)
        {
            tLength = tLen;
            sLength = sLen;
            links = new bool[tLen, sLen];
        }

        public bool this[int t, int s]
        {
            get { return links[t, s]; }
            set { links[t, s] = value; }
        }

        public bool SourceWordUnaligned(int s)
        {
            for (int t = 0; t < tLength; t++)
                if (links[t, s])
                    return false;
            return true;
        }

        public bool TargetWordUnaligned(int t)
        {
            for (int s = 0; s < sLength; s++)
                if (links[t, s])
                    return false;
            return true;
        }

        public IEnumerable<int> TargetWordsAlignedTo(int s)
        {
            for (int t = 0; t < tLength; t++)
                if (links[t, s])
                    yield return t;
        }

        public IEnumerable<int> SourceWordsAlignedTo(int t)
        {
            for (int s = 0; s < sLength; s++)
                if (links[t, s])
                    yield return s;
        }

        // The tests of Och and Ney's refined symmetrization, for a point (i, j) not yet set.

        /// <summary>Neither row i nor column j holds a link.</summary>
        public bool NeitherJNorIHaveAlign(int i, int j)
        {
            return TargetWordUnaligned(i) && SourceWordUnaligned(j);
        }

        /// <summary>A horizontal or vertical neighbour of (i, j) is set.</summary>
        public bool AijHasNeighbor(int i, int j)
        {
            return At(i - 1, j) || At(i + 1, j) || At(i, j - 1) || At(i, j + 1);
        }

        /// <summary>With (i, j) set, some link would have both a horizontal and a vertical neighbour.</summary>
        public bool ExistAlignHavingHVNeighbors(int i, int j)
        {
            bool old = links[i, j];
            links[i, j] = true;
            bool exist = HasHVNeighbors(i, j) || HasHVNeighbors(i - 1, j) || HasHVNeighbors(i + 1, j)
                || HasHVNeighbors(i, j - 1) || HasHVNeighbors(i, j + 1);
            links[i, j] = old;
            return exist;
        }

        private bool HasHVNeighbors(int i, int j)
        {
            return At(i, j) && (At(i - 1, j) || At(i + 1, j)) && (At(i, j - 1) || At(i, j + 1));
        }

        private bool At(int i, int j)
        {
            return i >= 0 && j >= 0 && i < tLength && j < sLength && links[i, j];
        }
    }
}
