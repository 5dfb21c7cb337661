/*
 * A value type for a phrase box: half-open [start, end) token spans on the source and target
 * sides. It provides containment tests, a text form of the covered words joined by '|||', and an
 * ordering by the four bounds.
 */
using System;
using System.Linq;
using System.Text;

using Common.Collections;
using Common.MT.WordAlignment;

namespace Common.MT.PhraseExtraction {
	public struct PhraseBound:IComparable<PhraseBound> {
		public Pair<int, int> Source;
		public Pair<int, int> Target;

		public PhraseBound(int SrcStart, int SrcEnd, int TgtStart, int TgtEnd) {
			Source = new Pair<int, int>(SrcStart, SrcEnd);
			Target = new Pair<int, int>(TgtStart, TgtEnd);
		}

		public bool ContainsSource(int i) {
			return ((Source.First <= i) && (i < Source.Second));
		}

		public bool ContainsTarget(int i) {
			return ((Target.First <= i) && (i < Target.Second));
		}

		/// <summary>
		/// Bounds compare inclusively, so a box contains itself and any box sharing its edges.
		/// </summary>
		public bool Contains(PhraseBound other) {
			return (Source.First <= other.Source.First) &&
			       (Source.Second >= other.Source.Second) &&
			       (Target.First <= other.Target.First) &&
			       (Target.Second >= other.Target.Second);
		}

		/// <summary>
		/// Each source word is followed by a space and each target word is preceded by one, giving
		/// "a b ||| x y".
		/// </summary>
		public string PrettyPrint(WordAlignedPair wap) {
			StringBuilder sb = new StringBuilder();
			for (int i = Source.First; i < Source.Second; i++) {
				sb.Append(wap.Source(i) + " ");
			}
			sb.Append("|||");
			for (int i = Target.First; i < Target.Second; i++) {
				sb.Append(" " + wap.Target(i));
			}
			return sb.ToString();
		}

		/// <summary>
		/// The first nonzero difference decides the order: source start, then source end, target
		/// start and target end. For example, (0,2,1,3) against (0,2,1,4) returns -1.
		/// </summary>
		public int CompareTo(PhraseBound other) {
			int c;
			if ((c = (Source.First - other.Source.First)) != 0) {
				return c;
			}
			if ((c = (Source.Second - other.Source.Second)) != 0) {
				return c;
			}
			if ((c = (Target.First - other.Target.First)) != 0) {
				return c;
			}
			if ((c = (Target.Second - other.Target.Second)) != 0) {
				return c;
			}
			return 0;
		}
	}
}
