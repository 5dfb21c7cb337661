/*
 * Loads a word translation table from a text file whose lines hold a source word, a target word
 * and a probability, separated by spaces. It stores the table in compact arrays and answers
 * Prob(source, target) lookups, with a floor for rare or missing pairs. The constructor reads the
 * file twice. The first read collects a sorted list of distinct source ids per target id, which
 * MakeArrays flattens. The second read stores each probability at the offset GetOffset finds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Collections;
using Common.Text;

namespace Common.MT.WordAlignment
{
	public class FileWordTranslationModel : IWordTranslationModel
	{
		protected Vocab m_vocabSrc;
		protected Vocab m_vocabTgt;

		protected int[] m_rgiTgt;
		protected int[] m_rgiSrcOffset;
		protected float[] m_rgfProb;
		protected float m_fUnkProb;

		public FileWordTranslationModel(Vocab vSrc, Vocab vTgt, string sFile, float fUnkProb)
		{
			m_fUnkProb = fUnkProb;
			m_vocabSrc = vSrc; m_vocabTgt = vTgt;
			var lli = new List<List<int>>();
			foreach (var sLine in IO.FileEnum.GetLines(sFile))
			{
				var rgs = sLine.Split(' ');
				AddPair(lli, m_vocabSrc[rgs[0]], m_vocabTgt[rgs[1]]);
			}
			MakeArrays(lli);
			foreach (var sLine in IO.FileEnum.GetLines(sFile))
			{
				var rgs = sLine.Split(' ');
				int iKey = GetOffset(m_vocabSrc[rgs[0]], m_vocabTgt[rgs[1]]);
				m_rgfProb[iKey] = float.Parse(rgs[2]);
			}
		}
		void MakeArrays(List<List<int>> lli)
		{
			// Flattens the lists so that target t's sources sit in m_rgiSrcOffset from m_rgiTgt[t]
			// up to m_rgiTgt[t+1]. Example: lists [2,5] and [7] give m_rgiTgt [0,2,3] and sources
			// [2,5,7].
			int cTgt = lli.Count;
			int cPair = 0;
			foreach (var l in lli)
				cPair += l.Count;

			m_rgfProb = new float[cPair];
			m_rgiTgt = new int[cTgt + 1];
			m_rgiSrcOffset = new int[cPair];

			int i = 0;
			for (int iTgt = 0; iTgt < cTgt; iTgt++)
			{
				m_rgiTgt[iTgt] = i;
				foreach (var iSrc in lli[iTgt])
					m_rgiSrcOffset[i++] = iSrc;
			}
			m_rgiTgt[cTgt] = i;
		}
		void AddPair(List<List<int>> lli, int iSource, int iTarget)
		{
			while (lli.Count <= iTarget)
				lli.Add(new List<int>());
			var li = lli[iTarget];
			if (li.Count == 0)
			{
				li.Add(iSource);
				return;
			}
			// The binary search keeps each list sorted and drops repeated sources. For a repeated
			// pair, the later line still overwrites the probability in the second read.
			int iLo = 0, iHi = li.Count - 1;
			while (iLo <= iHi)
			{
				int iMid = iLo + (iHi - iLo) / 2;
				int iDiff = iSource - li[iMid];
				if (iDiff < 0)
					iHi = iMid - 1;
				else if (iDiff > 0)
					iLo = iMid + 1;
				else if (iDiff == 0)
					return;
			}
			li.Insert(iLo, iSource);
		}

		int GetOffset(int iSource, int iTarget)
		{
			// Target ids beyond the table have no entries, and -1 signals that no pair was found.
			if (iTarget + 1 >= m_rgiTgt.Length)
				return -1;

			int iLo = m_rgiTgt[iTarget], iHi = m_rgiTgt[iTarget + 1] - 1;
			while (iLo <= iHi)
			{
				int iMid = iLo + (iHi - iLo) / 2;
				int iDiff = iSource - m_rgiSrcOffset[iMid];
				if (iDiff == 0)
					return iMid;
				else if (iDiff < 0)
					iHi = iMid - 1;
				else
					iLo = iMid + 1;
			}

			return -1;
		}
		public float Prob(int iSource, int iTarget)
		{
			int iOffset = GetOffset(iSource, iTarget);
			if (iOffset == -1)
				return m_fUnkProb;
			float f = m_rgfProb[iOffset];
			// Known pairs whose probability is below the unknown-word probability are raised to
			// it.
			if (f < m_fUnkProb)
				return m_fUnkProb;
			return f;
		}
		public IEnumerable<Pair<int, int>> Keys()
		{
			throw new Exception("The method or operation is not implemented.");
		}
	}
}
