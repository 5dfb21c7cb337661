/*
 * Stores, for each first-and-last pair of a unary chain, the symbols between them, so a chain
 * collapsed into one unary rule can be expanded back. Chains are added as symbol ids or as
 * strings, and strings are mapped through the vocabulary given at construction; lookups work the
 * same two ways.
 */
using Common.Text;
using System.Collections.Generic;

namespace Common.Parsing
{
    public class UnaryMapper
    {
        private UnaryMapper() { }

        public UnaryMapper(IVocab v)
        {
            m_voc = v;
        }

        public void AddTransformation(List<int> lUnaryChain)
        {
            // A two-symbol chain has no middle, so only longer chains are stored; for example,
            // [A,B,C] stores key (A,C) with the list [B].
            if(lUnaryChain.Count > 2)
            {
                var uk = new UnaryKey(lUnaryChain[0], lUnaryChain[lUnaryChain.Count - 1]);
                var fwd = lUnaryChain.GetRange(1, lUnaryChain.Count - 2);
                // Dictionary.Add throws if the same first-and-last pair is added twice.
                m_transformations.Add(uk, fwd);
            }
        }

        public void AddTransformation(List<string> lUnaryChain)
        {
            List<int> iChain = new List<int>();
            foreach(var s in lUnaryChain)
            {
                iChain.Add(m_voc[s]);
            }
            AddTransformation(iChain);
        }

        public List<string> GetMiddleSymbols(string sParent, string sChild)
        {
            var iParent = m_voc[sParent];
            var iChild = m_voc[sChild];
            var iret = GetMiddleSymbols(iParent, iChild);

            var ret = new List<string>();
            foreach(var i in iret)
            {
                ret.Add(m_voc[i]);
            }
            return ret;
        }

        public List<int> GetMiddleSymbols(int iParent, int iChild)
        {
            var ukey = new UnaryKey(iParent, iChild);
            List<int> tmp;
            if(m_transformations.TryGetValue(ukey, out tmp))
            {
                // The stored list itself is returned, so a caller that changes it also changes the
                // mapping.
                return tmp;
            }
            return new List<int>(); //have to return something, although we should not be here in practice
        }

        private Common.Text.IVocab m_voc;
        private Dictionary<UnaryKey, List<int>> m_transformations = new Dictionary<UnaryKey, List<int>>();
        private struct UnaryKey
        {
            private int S1;
            private int S2;

            public UnaryKey(int s1, int s2) { S1 = s1; S2 = s2; }

            public override bool Equals(object obj)
            {
                if (!(obj is UnaryKey))
                    return false;
                UnaryKey o = (UnaryKey)obj;
                if (this.S1 != o.S1) return false;
                if (this.S2 != o.S2) return false;
                return true;
            }

            public override int GetHashCode()
            {
                // Multiplying by 37 makes swapped pairs hash differently: (1,2) gives 39 and (2,1)
                // gives 75.
                return S1.GetHashCode() * 37 + S2.GetHashCode();
            }
        }
    }
}
