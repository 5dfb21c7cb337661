/*
 * A size limit by token count: a half-open span passes when its length is at most the configured
 * size. It is checked on the source alone or on both sides of a PhraseBound, and per-alignment
 * setup does nothing.
 */
using System.Linq;

using Common.MT.WordAlignment;

namespace Common.MT.PhraseExtraction {
	public class WordSizeChecker : ISizeChecker {
		protected int m_iSize;
		public WordSizeChecker(int iSize) {
			m_iSize = iSize;
		}
		#region ISizeChecker Members
		public void NewAlignment(WordAlignedPair a) {}

		public bool SourceFitsWithinLimits(WordAlignedPair a, int iSourceStart,
																			 int iSourceEnd) {
			// Example: a size of 3 accepts start 2 with end 5 but rejects end 6.
			return (iSourceEnd - iSourceStart) <= m_iSize;
		}

		public bool FitsWithinLimits(WordAlignedPair a, PhraseBound pb) {
			return ((pb.Source.Second - pb.Source.First) <= m_iSize) &&
			       ((pb.Target.Second - pb.Target.First) <= m_iSize);
		}
		#endregion
	}
}
