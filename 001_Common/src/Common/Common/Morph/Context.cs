using System.Collections.Generic;

namespace Common.Morph
{
    /// <summary>
    /// The target history of a hypothesis: its last Order target symbols (begin-of-sentence ids before the first),
    /// and where its target string stands in the feature handler's dictionary trie (HashIndex_2, -1 at the start).
    /// </summary>
    public class Context : List<int> {

        private int m_iOrder;
        private int m_iHashIndex2 = -1;

        public Context(int iOrder, int iBOS) : base() {
            m_iOrder = iOrder;
            for (int i = 0; i < iOrder; ++i) {
                Add(iBOS);
            }
        }

        public int HashIndex_2 {
            get { return m_iHashIndex2; }
        }

        /// <summary>
        /// The history after the phrase p is output.
        /// </summary>
        public Context Shift(Phrase p, IFeatureHandler fh) {
            List<int> l = new List<int>(this);
            l.AddRange(p);
            Context c = new Context(0, 0);
            c.m_iOrder = m_iOrder;
            c.AddRange(l.GetRange(l.Count - m_iOrder, m_iOrder));
            c.m_iHashIndex2 = fh.Walk(m_iHashIndex2, p);
            return c;
        }

        public override bool Equals(object obj) {
            Context c = obj as Context;
            if (c == null || c.Count != Count || c.m_iHashIndex2 != m_iHashIndex2)
                return false;
            for (int i = 0; i < Count; ++i) {
                if (c[i] != this[i])
                    return false;
            }
            return true;
        }

        public override int GetHashCode() {
            int h = m_iHashIndex2;
            foreach (int i in this) {
                h = h * 31 + i;
            }
            return h;
        }
    }
}
