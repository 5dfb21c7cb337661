using System.Collections.Generic;
using System.IO;

using Common.Text;

namespace Common.Parsing.ChartCellPruning
{
	/// <summary>
	/// Tags each word with DerivFromTree's labels, "O" where a constituent of two or more words may start (or end)
	/// and "C" where none does, so that CKY can skip those chart cells. The file has one line per word:
	/// word TAB start-label TAB end-label. A word not listed is "O" for both, so an empty file prunes nothing.
	/// </summary>
	public class SpanTagger
	{
		Dictionary<string, string[]> m_labels = new Dictionary<string, string[]>();
		IVocab m_voc;

		public SpanTagger(string file, IVocab voc)
		{
			m_voc = voc;
			foreach (string line in File.ReadLines(file))
			{
				string[] cols = line.Split('\t');
				m_labels[cols[0]] = new string[] { cols[1], cols[2] };
			}
		}

		/// <summary>
		/// For each word id: whether no span of two or more words starts there, whether none ends there, and its two
		/// labels ("OC": open at the start, closed at the end).
		/// </summary>
		public void TagSpans(int[] terms, out bool[] cannotStart, out bool[] cannotEnd, out string[] labels)
		{
			cannotStart = new bool[terms.Length];
			cannotEnd = new bool[terms.Length];
			labels = new string[terms.Length];
			for (int i = 0; i < terms.Length; ++i)
			{
				string[] l;
				if (!m_labels.TryGetValue(m_voc[terms[i]], out l))
					l = new string[] { "O", "O" };
				cannotStart[i] = l[0] == "C";
				cannotEnd[i] = l[1] == "C";
				labels[i] = l[0] + l[1];
			}
		}
	}
}
