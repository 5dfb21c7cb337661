using System.Collections.Generic;
using Common.Text;

namespace Common.Morph
{
    /// <summary>
    /// A sequence of symbol ids (one side of a transliteration operation), equal to another with the same ids,
    /// so that it can be a key in a translation table.
    /// </summary>
    public class Phrase : List<int> {

        public Phrase() : base() {
        }

        /// <summary>
        /// The white-space separated symbols of s.
        /// </summary>
        public Phrase(string s, IVocab v) : base(VocabUtils.TokenizeToArray(s, v)) {
        }

        /// <summary>
        /// The items i to j (inclusive) of l; empty when j is before i.
        /// </summary>
        public Phrase(int i, int j, IList<int> l) : base() {
            for (int k = i; k <= j; ++k) {
                Add(l[k]);
            }
        }

        public static Phrase SingleToken(int i) {
            Phrase p = new Phrase();
            p.Add(i);
            return p;
        }

        public string PrettyPrint(IVocab v) {
            return VocabUtils.Untokenize(this, v);
        }

        public override bool Equals(object obj) {
            Phrase p = obj as Phrase;
            if (p == null || p.Count != Count)
                return false;
            for (int i = 0; i < Count; ++i) {
                if (p[i] != this[i])
                    return false;
            }
            return true;
        }

        public override int GetHashCode() {
            int h = Count;
            foreach (int i in this) {
                h = h * 31 + i;
            }
            return h;
        }
    }
}
