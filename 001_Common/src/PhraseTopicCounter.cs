/*
 * Accumulates a float vector for each space-separated phrase. The phrase's path of word IDs in a
 * trie picks a node, and that node's index picks the vector in a list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Collections;
using Common.Text;

//Same as PhraseCounter.cs, except that each phrase accumulates a weight vector instead of a count

namespace Common.MT.PhraseExtraction {
	public class PhraseTopicCounter {
		public void Increment(string s, float[] inc) {
			int iHtPos = m_ht.Root;
			foreach (string sWord in s.Split(' ')) {
				int iMyWord = m_v.Encode(sWord);
				iHtPos = m_ht.Add(iHtPos, iMyWord);
			}
			while (m_list.Count <= iHtPos) {
				// New slots are zero vectors sized to the inc of whichever call extends the list.
				// The addition runs over the stored length, so a longer inc has its extra entries
				// ignored and a shorter one throws.
				m_list.Add(new float[inc.Length]);
			}
			// vals is the stored array itself, so the loop updates the total in place.
			float[] vals = m_list[iHtPos];
			for (int i = 0; i < vals.Length; i++) {
				vals[i] += inc[i];
			}
			m_list[iHtPos] = vals;
		}

		public float[] this[string s] {
			// Returns null when the walk ends at Nil; otherwise it returns the stored array
			// itself, so a caller writing into it changes the total.
			get {
				int iHtPos = m_ht.Root;
				foreach (string sWord in s.Split(' ')) {
					int iMyWord = m_v[sWord];
					iHtPos = m_ht.Walk(iHtPos, iMyWord);
				}
				if (iHtPos == m_ht.Nil) {
					return null;
				} else {
					return m_list[iHtPos];
				}
			}
			set {
				int iHtPos = m_ht.Root;
				foreach (string sWord in s.Split(' ')) {
					int iMyWord = m_v.Encode(sWord);
					iHtPos = m_ht.Add(iHtPos, iMyWord);
				}
				while (m_list.Count <= iHtPos) {
					m_list.Add(new float[value.Length]);
				}
				m_list[iHtPos] = value;
			}
		}
		protected Vocab m_v = new Vocab();
		[CLSCompliant(false)]
		protected HashTrie m_ht = new HashTrie();
		protected List<float[]> m_list = new List<float[]>();
	}
}
