/*
 * Translates query words between two vocabularies using probability tables read from text files,
 * and counts how far two id sequences overlap under those tables. The constructor loads both
 * vocabularies first, since AddEntry looks up words by id. Each table entry then feeds a
 * word-to-translations dictionary, used by TranslateWord and TransateQuery, and a list of id
 * triples that becomes the search table VocabOverlap walks. A stop-word list, when given, is
 * dropped from string translations and from content-match counts.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Common.Collections;
using Common.Text;
using Common.IO;

namespace Common.Indexing
{


	public class QueryTranslator
	{
		public QueryTranslator(string sSrcVocab, string sTgtVocab, string sBackTTable, string sForeTTable, Encoding e, StopWordList swl, double dProbThres, bool fPassthroughUntranslated)
		{
			m_swl = swl;
			m_fPassthroughUntranslated = fPassthroughUntranslated;

			m_vocabSrc = LoadVocab(sSrcVocab, e);
			m_vocabTgt = LoadVocab(sTgtVocab, e);

			List<Triple<int, int, double>> lItems = new List<Triple<int, int, double>>();

			// Load back translation.
			foreach (string s in FileEnum.GetLines(sBackTTable))
			{
				string[] args = s.Split(' ');
				int iTgt = int.Parse(args[0]);
				int iSrc = int.Parse(args[1], System.Globalization.CultureInfo.InvariantCulture);
				double dProb = double.Parse(args[2], System.Globalization.CultureInfo.InvariantCulture);
				// The first column of a back-table line is stored as the source id and the second
				// as the target id.
				AddEntry(dProbThres, lItems, iTgt, iSrc, dProb);
			}

			// Load fore translation.
			if (sForeTTable != null && File.Exists(sForeTTable))
			{
				foreach (string s in FileEnum.GetLines(sForeTTable))
				{
					string[] args = s.Split(' ');
					int iTgt = int.Parse(args[0]);
					int iSrc = int.Parse(args[1], System.Globalization.CultureInfo.InvariantCulture);
					double dProb = double.Parse(args[2], System.Globalization.CultureInfo.InvariantCulture);
					// Fore-table columns are swapped relative to the back table. A pair listed in
					// both tables is added twice.
					AddEntry(dProbThres, lItems, iSrc, iTgt, dProb);
				}
			}

			m_bstValues = new BinarySearchTable<double>(lItems);
		}

		private void AddEntry(double dProbThres, List<Triple<int, int, double>> lItems, int iSrc, int iTgt, double dProb)
		{
			if (dProb >= dProbThres)
			{
				lItems.Add(new Triple<int, int, double>(iSrc, iTgt, dProb));
			}
			// Id 0 is the preset "[NULL]" source; its entries still reach lItems for overlap
			// counting but never get a string translation.
			if (iSrc == 0)
			{
				return;
			}
			string sSrc = m_vocabSrc[iSrc];
			List<string> ls;
			// The list is created even below threshold, so a word whose every entry is under
			// threshold maps to an empty list and is never passed through.
			if (!m_dTranslations.TryGetValue(sSrc, out ls))
			{
				m_dTranslations[sSrc] = ls = new List<string>();
			}
			if (iSrc == 0 || dProb < dProbThres)
			{
				return;
			}
			string sTgt = m_vocabTgt[iTgt];

			// If it is a stop word, don't return it.
			m_dKnownTargetWords[sTgt] = true;
			if (m_swl!= null && m_swl.IsStopWord(sTgt)) 
			{ 
				return; 
			}

			ls.Add(sTgt);
		}

		private static Vocab LoadVocab(string sVocabFile, Encoding e)
		{
			Vocab v = new Vocab();
			// Id 0 is reserved before reading "id word" lines; a repeated word keeps its last id.
			v["[NULL]"] = 0;
			foreach (string s in FileEnum.GetLines(sVocabFile, e))
			{
				string[] args = s.Split(' ');
				int a = int.Parse(args[0], System.Globalization.CultureInfo.InvariantCulture);
				v[args[1]] = a;
			}
			v.Lock();
			return v;
		}

		public string TransateQuery(string s)
		{
			StringBuilder bldr = new StringBuilder();
			foreach(string sToken in WhitespaceTokenize.Tokens(s))
			{
				foreach (string sTranslation in TranslateWord(sToken))
				{
					// Each translation gets a leading space, so two tokens translating to x and
					// y,z give " x y z".
					bldr.Append(' ');
					bldr.Append(sTranslation);
				}
			}
			return bldr.ToString();
		}

		public ICollection<string> TranslateWord(string s)
		{
			List<string> ls;
			if (!m_dTranslations.TryGetValue(s, out ls))
			{
				if (m_fPassthroughUntranslated)
				{
					return new string[] { s };
				}
				return m_lsEmpty;
			}
			// Returns the stored list itself.
			return ls;
		}

		/// <summary>
		/// A source position counts if its id has an entry whose target occurs in liTgt; each
		/// target position counts at most once.
		/// </summary>
		public void VocabOverlap(int[] liSrc, int[] liTgt, out int iSrcMatches, out int iTgtMatches, out int iTgtContentMatches, bool fDebug)
		{
			iSrcMatches = 0;
			iTgtMatches = 0;
			iTgtContentMatches = 0;
			int iSrcLen = liSrc.Length;
			int iTgtLen = liTgt.Length;
			if (iSrcLen == 0 || iTgtLen == 0)
			{
				return;
			}
			bool[] rgfCounted = new bool[iTgtLen];
			bool fSrcLastTranslatable = false;
			// One below the first id, so the first position is never a repeat; adjacent equal ids
			// reuse the previous result.
			int iSrcLast = liSrc[0] - 1;
			for (int iSrc = 0; iSrc < iSrcLen; iSrc++)
			{
				int iSrcCur = liSrc[iSrc];
				if (iSrcCur == iSrcLast)
				{
					if (fSrcLastTranslatable)
					{
						iSrcMatches++;
					}
				}
				else
				{
					iSrcLast = iSrcCur;
					bool fSrcCurTranslatable = false;
					Pair<int, int> p = m_bstValues.MatchedRange(iSrcCur);
					if (p.First != p.Second)
					{
						int iMatchedRangePos = p.First;
						int iTgtPos = 0;
						int iTgtCur = liTgt[iTgtPos];
						int iMatchedRangeCur = m_bstValues.GetItem(iMatchedRangePos).First;
						// Walks the matched range and liTgt like a merge, assuming both ascend by
						// target id: a smaller range item advances the range, otherwise the target
						// advances. On equality only the target moves, so range {5} against liTgt
						// {5,5} marks both positions.
						while (true)
						{
							int i = iMatchedRangeCur - iTgtCur;
							if (i < 0)
							{
								iMatchedRangePos++;
								if (iMatchedRangePos >= p.Second)
								{
									break;
								}
								iMatchedRangeCur = m_bstValues.GetItem(iMatchedRangePos).First;
							}
							else
							{
								if (i == 0)
								{
									fSrcCurTranslatable = true;
									if (!rgfCounted[iTgtPos])
									{
										rgfCounted[iTgtPos] = true;
										iTgtMatches++;
										if (m_swl == null || !m_swl.IsStopWord(TargetVocab[iTgtCur]))
										{
											iTgtContentMatches++;
										}
									}
								}
								iTgtPos++;
								if (iTgtPos >= iTgtLen)
								{
									break;
								}
								iTgtCur = liTgt[iTgtPos];
							}
						}
						if (fSrcCurTranslatable)
						{
							iSrcMatches++;
						}
					}
					fSrcLastTranslatable = fSrcCurTranslatable;
				}
			}
		}

		protected bool m_fPassthroughUntranslated;

		protected Vocab m_vocabSrc;
		protected Vocab m_vocabTgt;

		protected BinarySearchTable<double> m_bstValues;
		protected Dictionary<string, List<string>> m_dTranslations = new Dictionary<string,List<string>>();
		protected List<string> m_lsEmpty = new List<string>();
		protected Dictionary<string, bool> m_dKnownTargetWords = new Dictionary<string,bool>();
		protected StopWordList m_swl;

		public Vocab SourceVocab { get { return m_vocabSrc; } }
		public Vocab TargetVocab { get { return m_vocabTgt; } }
		public int TranslationCount { get { return m_bstValues.Count; } }
		public bool PassthroughUntranslated { get { return m_fPassthroughUntranslated; } set { m_fPassthroughUntranslated = value; } }
    }

	public class StopWordList
	{
		public StopWordList(string sFilename) : this(sFilename, Encoding.UTF8) { }
		/// <summary>
		/// Each line is one stop word, matched exactly.
		/// </summary>
		public StopWordList(string sFilename, Encoding e)
		{
			foreach (string s in FileEnum.GetLines(sFilename, e))
			{
				m_dList[s] = true;
			}
		}
		public bool IsStopWord(string s)
		{
			return m_dList.ContainsKey(s);
		}
		protected Dictionary<string, bool> m_dList = new Dictionary<string,bool>();
		public ICollection<string> StopWords { get { return m_dList.Keys; } }
	}
}
