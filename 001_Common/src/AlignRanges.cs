/*
 * Builds, for one sentence pair, a Range per token of the aligned positions on the other side:
 * Source[i] covers the target indices linked to source i, and Target[j] covers the source indices
 * linked to target j. One constructor takes raw (source, target) index pairs with explicit
 * lengths. The other reads a WordAlignedPair and keeps only Align-type associations.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Common.Collections;
using Common.MT.WordAlignment;

namespace Common.MT.PhraseExtraction {
	public class AlignRanges {
		public Range<int>[] Source;
		public Range<int>[] Target;

		public AlignRanges(List<Pair<int, int>> l, int iSrcLen, int iTgtLen) {
			Source = new Range<int>[iSrcLen];
			for (int i = 0; i < iSrcLen; i++) {
				Source[i] = new Range<int>();
			}
			Target = new Range<int>[iTgtLen];
			for (int i = 0; i < iTgtLen; i++) {
				Target[i] = new Range<int>();
			}
			foreach (Pair<int, int> pair in l) {
				Source[pair.First].Add(pair.Second);
				Target[pair.Second].Add(pair.First);
			}
		}

		public AlignRanges(WordAlignedPair wap) {
			Source = new Range<int>[wap.SourceTokens];
			for (int i = 0; i < wap.SourceTokens; i++) {
				Source[i] = new Range<int>();
			}
			Target = new Range<int>[wap.TargetTokens];
			for (int i = 0; i < wap.TargetTokens; i++) {
				Target[i] = new Range<int>();
			}
			foreach (WordAlignedPair.Association assoc in wap.Associations) {
				if (assoc.Type != WordAlignedPair.Association.AscType.Align)
					continue;
				// An index of -1 marks a link with no word on one side; indexing an array with it
				// would throw, so these links are skipped.
				if (assoc.Source == -1 || assoc.Target == -1)
					continue;
				Source[assoc.Source].Add(assoc.Target);
				Target[assoc.Target].Add(assoc.Source);
			}
		}
	}
}
