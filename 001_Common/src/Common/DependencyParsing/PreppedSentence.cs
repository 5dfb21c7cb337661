/*
 * Precomputes hashed word, tag, prefix and suffix features and sibling links for a sentence with a
 * given dependency parse. Position 0 is the root and position i holds token s[i-1], with every
 * array sized by the parent array. Sibling links connect modifiers of the same head in order of
 * position.
 */
namespace Common.DependencyParsing.DependencyLabeling
{
    public class PreppedSentence
    {
        public Sentence S;
        public int[] Parents;
        public int[] Word, POS;
        public int[] Pre2, Pre3;
        public int[] Suf2, Suf3;
        public int[] LeftSibling, RightSibling;
        public int[] ModCount;

        public PreppedSentence(Sentence s, int[] parents)
        {
            S = s;
            Parents = parents;
            int n = Parents.Length;
            Word = new int[n];
            POS = new int[n];
            Pre2 = new int[n];
            Pre3 = new int[n];
            Suf2 = new int[n];
            Suf3 = new int[n];
            LeftSibling = new int[n];
            RightSibling = new int[n];
            ModCount = new int[n];
            // Modifiers of a head are visited in increasing position, so the last one seen becomes
            // the left sibling of the next; parents -1,2,0,2,2 give head 2 modifiers 1,3,4, so
            // LeftSibling[3]=1, RightSibling[3]=4 and ModCount[2]=3.
            int[] lastSeenModifierForHead = new int[n];
            for (int i = 0; i < n; i++) LeftSibling[i] = RightSibling[i] = lastSeenModifierForHead[i] = -1;
            for (int i = 0; i < n; i++)
            {
                // The root keeps 0 in every hashed feature array.
                if (i != 0) // means we don't have root as S[0]
                {
                    Sentence.Token t = s[i - 1];
                    Word[i] = Hash(t.Word);
                    POS[i] = Hash(t.PartOfSpeech);
                    // Words of length 2 or less, or 3 or less for the 3-character features, hash
                    // whole, so prefix and suffix then equal the word.
                    Pre2[i] = Hash(t.Word.Length > 2 ? t.Word.Substring(0, 2) : t.Word);
                    Pre3[i] = Hash(t.Word.Length > 3 ? t.Word.Substring(0, 3) : t.Word);
                    Suf2[i] = Hash(t.Word.Length > 2 ? t.Word.Substring(t.Word.Length - 2) : t.Word);
                    Suf3[i] = Hash(t.Word.Length > 3 ? t.Word.Substring(t.Word.Length - 3) : t.Word);
                }
                int p = Parents[i];
                // A parent of -1 marks the root, which adds no count and no sibling link.
                if (p == -1) continue;
                ModCount[p]++;
                int olderSib = lastSeenModifierForHead[p];
                if (olderSib != -1)
                {
                    LeftSibling[i] = olderSib;
                    RightSibling[olderSib] = i;
                }
                lastSeenModifierForHead[p] = i;
            }
        }

        /// <summary>
        /// Mixes in each character with add, shift and xor, then applies a final avalanche; uint
        /// arithmetic wraps and the cast to int may give a negative value.
        /// </summary>
        internal static int Hash(string s)
        {
            uint h = 0;
            for (int i = 0; i < s.Length; i++)
            {
                h += s[i];
                h += (h << 10);
                h ^= (h >> 6);
            }
            h += (h << 3);
            h ^= (h >> 11);
            h += (h << 15);
            return (int)h;
        }
    }
}
