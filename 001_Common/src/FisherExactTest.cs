/*
 * Memoizes Fisher's exact test log probabilities for (e count, f count, joint count) triples over
 * a corpus of fixed sentence count. The (1,1,1) value is computed in the constructor and serves as
 * the baseline for the rare-event test. The cache grows with every distinct triple queried and is
 * never cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Collections;
using Common.Utils;
using Common.Numeric;
namespace Common.MT.PhraseExtraction
{
	/// <summary>
	/// caches the Fisher's exact test log probability of the null hypothesis for
	/// (count of e, count of f, count of e with f); TripleSinglesValue holds the value for (1,1,1)
	/// </summary>
	[Serializable]
	public class FisherExactTest
	{
		private Dictionary<Triple<int, int, int>, double> FisherValues;
		private double TripleSinglesValue;
		private int NumSentences;

		public FisherExactTest(int SentenceCount)
		{
			NumSentences = SentenceCount;
			FisherValues = new Dictionary<Triple<int, int, int>, double>();
			Triple<int, int, int> TripleSingles = new Triple<int, int, int>(1, 1, 1);
			getFisherValue(TripleSingles, out TripleSinglesValue);
			Logger.WriteLine("P(1|Fisher({0},1,1))={1}", NumSentences, TripleSinglesValue);
		}

		private double CalculateFisherValue(Triple<int, int, int> entry)
		{
				int countOfESentences = entry.First;
				int countOfFSentences = entry.Second;
				int countOfESentencesWithF = entry.Third;
				// When the two marginals sum past the corpus size, the larger is cut to
				// NumSentences minus the other, and the joint count is capped by both. Example:
				// NumSentences 10 and (8,5,4) become (5,5,4).
				if (countOfESentences + countOfFSentences > NumSentences)
				{
					if (countOfESentences > countOfFSentences)
					{
						countOfESentences = NumSentences - countOfFSentences;
					}
					else
					{
						countOfFSentences = NumSentences - countOfESentences;
					}
					countOfESentencesWithF = Math.Min(Math.Min(countOfESentences, countOfFSentences),countOfESentencesWithF);
				}
				return FishersExactTest.LogprobOfNullHyp(NumSentences, countOfESentences, countOfFSentences, countOfESentencesWithF);
		}

		/// <summary>
		/// Returns true on a cache hit and false when the value was just computed and stored; value
		/// is set in both cases.
		/// </summary>
		public bool getFisherValue(Triple<int, int, int> entry, out double value)
		{
			if (FisherValues.TryGetValue(entry, out value))
				return true;
			value = CalculateFisherValue(entry);
			FisherValues[entry] = value;
			return false;

		}

		public bool isFisherRareEvent(Triple<int, int, int> entry)
		{
			double v;
			getFisherValue(entry, out v);
			// A triple is rare only when its log probability is strictly greater than the (1,1,1)
			// baseline; an equal value is not rare.
			if (v > TripleSinglesValue) return true;
			return false;
		}
	}
}
