/*
 * Two lexical phrase scorers, one for each direction. Each has its own translation table loaded
 * from a file, with its own pair of vocabularies. For each word on the conditioned side, a scorer
 * adds the table entry for index 0 to the entries for every word on the other side. It then
 * multiplies these per-word sums by adding their logs and exponentiating once at the end.
 */
using System;

using Common.Utils;
using Common.Collections;
using Common.IO;
using Common.Text;

using Common.MT.WordAlignment;

namespace Common.MT.PhraseExtraction {
	public class ModelOneSrcGivenTgtScorer : IPhraseScorer {

		private FileWordTranslationModel m_fwtm;

		private Vocab m_vocabSrc = new Vocab();
		private Vocab m_vocabTgt = new Vocab();

		public ModelOneSrcGivenTgtScorer(string sTTable, float fUnkProb) {
			m_fwtm = new FileWordTranslationModel(m_vocabSrc, m_vocabTgt, sTTable, fUnkProb);
		}

		#region IPhraseScorer Members
		public double ScorePhrase(PhrasePairInfo ppi) {
			double dSum = 0;
			foreach (string sSource in ppi.SourceWords) {
				// Index 0 stands as the other-side word, so each per-word sum starts from that
				// entry before the real words are added.
				double dParts = m_fwtm.Prob(m_vocabSrc[sSource],
								  0);
				foreach (string sTarget in ppi.TargetWords) {
					dParts += m_fwtm.Prob(m_vocabSrc[sSource],
								  m_vocabTgt[sTarget]);
				}
				// A zero per-word sum makes the log negative infinity, and the final score is then
				// 0.
				dSum += Math.Log(dParts);
			}
			return Math.Exp(dSum);
		}
		#endregion

	}

	public class ModelOneTgtGivenSrcScorer : IPhraseScorer {

		private FileWordTranslationModel m_fwtm;

		private Vocab m_vocabSrc = new Vocab();
		private Vocab m_vocabTgt = new Vocab();

		public ModelOneTgtGivenSrcScorer(string sTTable, float fUnkProb) {
			// The vocabularies are passed in the reverse order from the source-given-target
			// scorer, so the table is keyed target word first.
			m_fwtm = new FileWordTranslationModel(m_vocabTgt, m_vocabSrc, sTTable, fUnkProb);
		}


		#region IPhraseScorer Members
		public double ScorePhrase(PhrasePairInfo ppi) {
			double dSum = 0;
			foreach (string sTarget in ppi.TargetWords) {
				double dParts = m_fwtm.Prob(m_vocabTgt[sTarget],
								  0);
				// A bare Exception is thrown as soon as a sum or the running log becomes infinite,
				// which includes a per-word sum of zero.
				if (double.IsInfinity(dParts)) throw new Exception();

				foreach (string sSource in ppi.SourceWords) {
					dParts += m_fwtm.Prob(m_vocabTgt[sTarget],
								  m_vocabSrc[sSource]);
					if (double.IsInfinity(dParts)) throw new Exception();
				}
				dSum += Math.Log(dParts);
				if (double.IsInfinity(dSum)) throw new Exception();
			}
			return Math.Exp(dSum);
		}
		#endregion

	}
}
