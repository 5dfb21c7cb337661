/*
 * Enumerates alignment-consistent phrase pairs by brute force: every source span within the
 * checker's source limit is paired with every target span, and each box is tested against all
 * Align associations. A box qualifies when no link leaves it in either direction and at least one
 * link touches it. Unless boundary-unaligned phrases are requested, all four box edges must also
 * carry a link. Bounds are built half-open, so each inclusive end gets +1 when passed to the
 * checker or PhraseBound.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Common.MT.WordAlignment;

namespace Common.MT.PhraseExtraction {
	public class ExhaustivePhraseExtractor : IPhraseExtractor {
		#region IPhraseExtractor Members
		public IEnumerable<PhraseBound> Phrases(WordAlignedPair a, ISizeChecker isc, bool fIncludeBoundaryUnaligned) {
			for (int iSrcStart = 0; iSrcStart < a.SourceTokens; iSrcStart++) {
				for (int iSrcEnd = iSrcStart; iSrcEnd < a.SourceTokens; iSrcEnd++) {
					// The span only grows as iSrcEnd rises, so the break assumes that once a span
					// fails, no longer span from this start can fit.
					if (!isc.SourceFitsWithinLimits(a, iSrcStart, iSrcEnd + 1)) {
						break;
					}
					for (int iTgtStart = 0; iTgtStart < a.TargetTokens; iTgtStart++) {
						for (int iTgtEnd = iTgtStart; iTgtEnd < a.TargetTokens; iTgtEnd++) {
							bool fOkToContinue = true;
							bool hasAssociation = false;
							bool sourceAtStart = false, sourceAtEnd = false;
							bool targetAtStart = false, targetAtEnd = false;
							foreach (WordAlignedPair.Association assoc in a.Associations) {
								if (assoc.Type != WordAlignedPair.Association.AscType.Align) {
									continue;
								}
								if (assoc.Source == -1 || assoc.Target == -1) {
									continue;
								}
								// A link touching only one of the two spans also sets this flag,
								// but such a link then fails one of the two checks below, and the
								// box is rejected.
								if ((assoc.Source >= iSrcStart && assoc.Source <= iSrcEnd) ||
								    (assoc.Target >= iTgtStart && assoc.Target <= iTgtEnd)) {
									hasAssociation = true;
								}
								if (assoc.Source >= iSrcStart && assoc.Source <= iSrcEnd) {
									if (assoc.Target < iTgtStart || assoc.Target > iTgtEnd) {
										fOkToContinue = false;
										break;
									}
								}
								if (assoc.Target >= iTgtStart && assoc.Target <= iTgtEnd) {
									if (assoc.Source < iSrcStart || assoc.Source > iSrcEnd) {
										fOkToContinue = false;
										break;
									}
								}
								if (assoc.Source == iSrcStart) {
									sourceAtStart = true;
								}
								if (assoc.Target == iTgtStart) {
									targetAtStart = true;
								}
								if (assoc.Source == iSrcEnd) {
									sourceAtEnd = true;
								}
								if (assoc.Target == iTgtEnd) {
									targetAtEnd = true;
								}
							}
							if (fOkToContinue && hasAssociation) {
								PhraseBound pb = new PhraseBound(iSrcStart, iSrcEnd + 1, iTgtStart, iTgtEnd + 1);
								// The break drops the remaining longer target ends for this target
								// start; with WordSizeChecker the target length only grows as
								// iTgtEnd rises.
								if (!isc.FitsWithinLimits(a, pb)) {
									break;
								}
								// Edge flags are set by any link on that edge index; for example,
								// a box with source 2..4 and target 1..1 needs links on source 2,
								// source 4 and target 1.
								if (fIncludeBoundaryUnaligned || (sourceAtStart && targetAtStart && sourceAtEnd && targetAtEnd)) {
									yield return pb;
								}
							}
						}
					}
				}
			}
		}
		#endregion
	}
}
