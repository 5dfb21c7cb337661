/*
 * Extracts alignment-consistent phrase pairs without testing every box. For each source start, it
 * grows the source span and its linked target span until the source words linked back from the
 * target fit inside the source span. It then emits the tight pair and optionally its variants
 * padded with unaligned target words, and tries the next longer span. PhraseExtentState
 * precomputes the per-token link ranges and the shortest possible source end for each start. The
 * helpers read that state's arrays, and the state is rebuilt on every Phrases call.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using Common.MT.WordAlignment;
using Common.Collections;

namespace Common.MT.PhraseExtraction {
	public class OptimizedPhraseExtractor:IPhraseExtractor {
		/// <summary>
		/// m_rgpSource[i] spans the targets linked to source i, and m_rgpTarget[j] spans the
		/// sources linked to target j. m_rgiNextEnd[i] is the least end a span starting at i must
		/// reach, or -1 when no aligned source word lies at or after i.
		/// </summary>
		protected class PhraseExtentState {
			public Range<int>[] m_rgpSource;
			public Range<int>[] m_rgpTarget;
			public int[] m_rgiNextEnd;

			public PhraseExtentState(WordAlignedPair a) {
				// reset everything
				m_rgpSource = new Range<int>[a.SourceTokens];
				m_rgpTarget = new Range<int>[a.TargetTokens];
				m_rgiNextEnd = new int[a.SourceTokens];
				for (int i = 0; i < a.SourceTokens; i++) {
					m_rgpSource[i] = new Range<int>();
				}
				for (int i = 0; i < a.TargetTokens; i++) {
					m_rgpTarget[i] = new Range<int>();
				}

				// loop through associations and fill m_rgpSource and m_rgpTarget
				foreach (WordAlignedPair.Association assoc in a.BidiNonNullAssociations) {
					m_rgpSource[assoc.Source].Add(assoc.Target);
					m_rgpTarget[assoc.Target].Add(assoc.Source);
				}

				// create m_rgiNextEnd
				int iCurrMaximal = -1;
				for (int i = a.SourceTokens - 1; i >= 0; i--) {
					if (!m_rgpSource[i].Empty) {
						// The scan runs right to left, so an unaligned word inherits the value of
						// the nearest aligned word to its right. Example: source 2 links to target
						// 4, which links back to sources 1 and 3, so m_rgiNextEnd[2] is max(2, 3)
						// = 3.
						iCurrMaximal = Math.Max(i, m_rgpTarget[m_rgpSource[i].Max].Max);
					}
					m_rgiNextEnd[i] = iCurrMaximal;
				}
			}
		}

		#region IPhraseExtractor Members
		public IEnumerable<PhraseBound> Phrases(WordAlignedPair a, ISizeChecker isc, bool fIncludeBoundaryUnaligned) {

			PhraseExtentState pes = new PhraseExtentState(a);
			for (int i = 0; i < a.SourceTokens; i++) {
				// Without boundary-unaligned phrases, a span may not start on an unaligned source
				// word.
				if (!fIncludeBoundaryUnaligned && pes.m_rgpSource[i].Empty) {
					continue;
				}
				int iSrcEnd = pes.m_rgiNextEnd[i];
				if (iSrcEnd == -1) {
					continue;
				}

				// rSrc is the source span, rTgt covers every target linked from it, and rSrcBack
				// covers every source linked back from rTgt. The box is consistent when rSrc
				// covers rSrcBack.
				Range<int> rSrc = new Range<int>(i, iSrcEnd);
				Range<int> rTgt = FindBounds(rSrc, pes.m_rgpSource);
				Range<int> rSrcBack = FindBounds(rTgt, pes.m_rgpTarget);

				// This could just be "while (true)", as there are three break statements.
				// However, I want to loop in the case where I increase rSrcBack without changing rSrc.
				while (isc.SourceFitsWithinLimits(a, rSrc.Min, rSrc.Max + 1)) {
					if (IsSuperset(rSrc, rSrcBack)) {
						// print out smallest possible phrase
						PhraseBound pbSmallest = new PhraseBound(rSrc.Min,
											     rSrc.Max + 1,
											     rTgt.Min,
											     rTgt.Max + 1);
						// Breaking here ends all longer spans from this start, since rTgt can only
						// widen as rSrc grows.
						if (!isc.FitsWithinLimits(a, pbSmallest)) {
							break;
						}
						if (fIncludeBoundaryUnaligned) {
							foreach (PhraseBound pb in
										EmitWithExtensions(a, rSrc, rTgt, pes.m_rgpTarget, isc)) {
								yield return pb;
							}
						} else {
							// yield return smallest if it's source-aligned
							if (!pes.m_rgpSource[rSrc.Min].Empty) {
								yield return pbSmallest;
							}
						}

						// Pushing rSrcBack one past rSrc makes the next pass take the middle
						// branch, which absorbs that word and widens rTgt and rSrcBack to match.
						rSrcBack.Add(rSrc.Max + 1);
						if (rSrcBack.Max >= a.SourceTokens) {
							break;
						}
					} else if (rSrcBack.Min >= rSrc.Min) {
						Range<int> rtNew = UpdateBounds(rTgt,
											 rSrc,
											 rSrcBack,
											 pes.m_rgpSource);
						Range<int> rsbNew = UpdateBounds(rSrc,
											  rTgt,
											  rtNew,
											  pes.m_rgpTarget);
						rSrc.AddRange(rSrcBack);
						rTgt = rtNew;
						rSrcBack = rsbNew;
					} else {
						break;
					}
				}
			}
		}

		private static bool IsSuperset(Range<int> p1, Range<int> p2) {
			return ((p1.Min <= p2.Min) &&
					  (p1.Max >= p2.Max));
		}

		/// <summary>
		/// Widens an initially empty range by the mapped range of every position in r. For example,
		/// source 1..2 with links {3} and {5,6} gives target 3..6.
		/// </summary>
		private Range<int> FindBounds(Range<int> r, Range<int>[] ranges) {
			// including ranges[i] expands each t_i to be the whole
			// subrange, so we do that...
			Range<int> p = new Range<int>();
			for (int i = r.Min; i <= r.Max; i++) {
				p.AddRange(ranges[i]);
			}
			return p;
		}

		/// <summary>
		/// Adds to pOrig only the mapped ranges of positions that pOppositeNew covers beyond
		/// pOppositeOld, on the left and then on the right. This relies on pOppositeNew containing
		/// pOppositeOld.
		/// </summary>
		private Range<int> UpdateBounds(Range<int> pOrig,
						  Range<int> pOppositeOld,
						  Range<int> pOppositeNew,
						  Range<int>[] rgpMapping) {
			Range<int> pNew = new Range<int>();
			pNew.AddRange(pOrig);
			for (int i = pOppositeOld.Min - 1; i >= pOppositeNew.Min; i--) {
				pNew.AddRange(rgpMapping[i]);
			}
			for (int i = pOppositeOld.Max + 1; i <= pOppositeNew.Max; i++) {
				pNew.AddRange(rgpMapping[i]);
			}

			return pNew;
		}

		/// <summary>
		/// Yields the tight pair, then extends the target end rightward over unaligned words while
		/// the box fits. When that stops, it moves the start one left, resets the end to the tight
		/// end, and extends rightward again. Example: tight target 3..3 with targets 2 and 4
		/// unaligned yields 3..3, 3..4, 2..3, 2..4 when sizes allow.
		/// </summary>
		private IEnumerable<PhraseBound> EmitWithExtensions(WordAlignedPair a,
											     Range<int> pSource,
											     Range<int> pTarget,
											     Range<int>[] rgpTarget,
											     ISizeChecker isc) {
			int iTargetStart = pTarget.Min;
			int iTargetEnd = pTarget.Max;
			PhraseBound pb = new PhraseBound(pSource.Min, pSource.Max + 1,
									   iTargetStart, iTargetEnd+1);
			while (true) {
				yield return pb;
				iTargetEnd++;
				pb = new PhraseBound(pSource.Min, pSource.Max + 1,
							   iTargetStart, iTargetEnd + 1);
				// The bound test comes first so rgpTarget is not indexed at TargetTokens; the same
				// holds for the check at -1 below.
				if ((iTargetEnd < a.TargetTokens) && (rgpTarget[iTargetEnd].Empty) &&
				    isc.FitsWithinLimits(a, pb)) {
					continue;
				}
				iTargetStart--;
				iTargetEnd = pTarget.Max;
				pb = new PhraseBound(pSource.Min, pSource.Max + 1,
							   iTargetStart, iTargetEnd + 1);
				if ((iTargetStart >= 0) && (rgpTarget[iTargetStart].Empty) &&
				    isc.FitsWithinLimits(a, pb)) {
					continue;
				}
				break;
			}
		}

		#endregion
	}
}
