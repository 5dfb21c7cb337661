/*
 * Counts space-separated phrases by walking their words, as vocabulary IDs, into a trie. It keeps
 * one int per trie node in a list indexed by node position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Collections;
using Common.Text;

namespace Common.MT.PhraseExtraction {
	public class PhraseCounter {
		public void Increment(string s) {
			int iHtPos = m_ht.Root;
			foreach (string sWord in s.Split(' ')) {
				int iMyWord = m_v.Encode(sWord);
				iHtPos = m_ht.Add(iHtPos, iMyWord);
			}
			// The list is padded with zeros until the node's index is valid, so nodes created by
			// other phrases also get slots.
			while (m_list.Count <= iHtPos) {
				m_list.Add(0);
			}
			m_list[iHtPos]++;
		}

		/// <summary>
		/// The getter looks words up without encoding and walks without adding nodes, so querying
		/// an unseen phrase doesn't grow the trie; a walk ending at Nil yields 0.
		/// </summary>
		public int this[string s] {
			get {
				int iHtPos = m_ht.Root;
				foreach (string sWord in s.Split(' ')) {
					int iMyWord = m_v[sWord];
					iHtPos = m_ht.Walk(iHtPos, iMyWord);
				}
				if (iHtPos == m_ht.Nil) {
					return 0;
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
					m_list.Add(0);
				}
				m_list[iHtPos] = value;
			}
		}
		protected Vocab m_v = new Vocab();
		protected HashTrie m_ht = new HashTrie();
		protected List<int> m_list = new List<int>();
	}
}
