/*
 * Builds a joint n-gram language model over graph-phone tokens and exposes its log probability as
 * a single perceptron-style feature for a decoder. BuildModels must run before scoring: it counts
 * every suffix n-gram of each training derivation's padded token sequence, then pushes
 * count-thresholded n-grams into the LanguageModel. GetIntFeatures scores one operation by looking
 * up the n-gram made of the last n-1 context symbols plus the operation's own graph-phone. Because
 * the only feature gets a fixed weight of 1 in Init, Score returns the summed log probabilities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Text;
using Common.Collections;
using Common.PerceptronUtil;
using Common.LanguageModeling;
using Common.Utils;

namespace Common.Morph
{
	public class JointNgramHandler : IFeatureHandler
	{
		/// <summary>
		/// N-gram order used both for the model and for the scoring window; TgtGramSize reports one
		/// less than this.
		/// </summary>
		int m_iTgtGramSize;
		IVocab m_vocab;
		LanguageModel m_lm;
		/// <summary>
		/// Maps Feature objects to the integer ids that GetFeatures yields and FWeight looks up.
		/// </summary>
		FeatVoc m_featVoc;
		DynamicWeightVector m_weights;
		int m_siBOS;
		int m_siEOS;
		int m_fi_JointNgram;

		public JointNgramHandler(int iTgtGramSize, IVocab v)
		{
			m_vocab = v;
			m_iTgtGramSize = iTgtGramSize;
			m_lm = new LanguageModel(v, iTgtGramSize);
			m_featVoc = new FeatVoc();
			m_weights = new DynamicWeightVector();
			Init();
		}

		void Init()
		{
			IVocab v = m_vocab;
			m_siBOS = m_lm.BeginBoundaryMarkerID;
			m_siEOS = m_lm.EndBoundaryMarkerID;
			m_fi_JointNgram = v.Encode("[JointNgram]");

			// Registers the single joint n-gram feature with weight 1, so Score equals the raw log
			// probability times one.
			m_weights.AddWeightedFeat(m_featVoc.Encode(new Feature(m_fi_JointNgram)), 1);
		}

		public void BuildModels(List<Derivation> ldTrain)
		{
			using (new Timer("Making Joint ngram model"))
			{
				Counter<string> csAllNgramCounts = new Counter<string>();

				using (new Timer("Counting"))
				{
					int iN = m_lm.NGramOrder;
					string sBOS = m_vocab[m_siBOS];
					string sEOS = m_vocab[m_siEOS];
					// get all joint ngrams
					foreach (Derivation dTarget in ldTrain)
					{
						// Sliding window of the last iN tokens, pre-filled with BOS so early
						// tokens form left-padded n-grams.
						string[] rgsBuffer = new string[iN];
						for (int i = 0; i < iN; i++)
						{
							rgsBuffer[i] = sBOS;
						}
						foreach (string s in dTarget.GraphPhoneString(m_vocab).Tokens())
						{
							Push(rgsBuffer, s);

							// Counts the window and each of its suffixes: with iN=3 and first
							// token a, this counts "BOS BOS a", "BOS a" and "a".
							string[] rgsKeyer = rgsBuffer;
							while (rgsKeyer.Length > 0)
							{
								csAllNgramCounts.Increment(rgsKeyer.Join(" "));
								rgsKeyer = Truncate(rgsKeyer);
							}
						}
						// The end marker closes the window once more, so n-grams ending in EOS are
						// counted too.
						Push(rgsBuffer, sEOS);
						{
							string[] rgsKeyer = rgsBuffer;
							while (rgsKeyer.Length > 0)
							{
								csAllNgramCounts.Increment(rgsKeyer.Join(" "));
								rgsKeyer = Truncate(rgsKeyer);
							}
						}
					}
				}

				using (new Timer("Building LM"))
				{
					// build the max ngrams from counts and lower grams from ngrams
					int[] rgiMinSupports = new int[] { 1, 1, 1, 2, 2 };
					// read all unigrams, make them into max-grams, fill in hierarchically
					foreach (KeyValuePair<string, int> pair in csAllNgramCounts)
					{
						string[] rgsNGram =
							new List<string>(pair.Key.Tokens()).ToArray();
						int iNgramCount = pair.Value;
						int iSupport = iNgramCount;
						int iOrder = m_iTgtGramSize;
						// Only keys with exactly m_iTgtGramSize tokens anchor model entries;
						// shorter counted keys are used only as back-off supports below.
						if (rgsNGram.Length == iOrder)
						{
							// descend hierarchy anchored at this ngram
							// note that the code relies on the
							// value of iSupport being unchanged
							// from its initial value of iNgramCount
							while (iOrder >= 1 &&
								iSupport < rgiMinSupports[iOrder - 1])
							{
								// Drops the oldest token and reads the suffix's count. With order
								// 5, a 5-gram seen once fails its minimum of 2, so its 4-gram
								// suffix is tried; if that suffix was seen twice it meets
								// rgiMinSupports[3]=2 and is kept.
								rgsNGram = Truncate(rgsNGram);
								iSupport = csAllNgramCounts[
									rgsNGram.Join(" ")];
								--iOrder;
							}
							// if the ngram or its truncations were above
							// threshold then add them repeatedly iNgramCount
							// times so that their probability is determined
							// by relative frequency
							if (iOrder >= 1)
							{
								// Adds the surviving n-gram as many times as the anchoring
								// full-order n-gram was seen, not as many times as the suffix was
								// seen.
								for (int i = 0; i < iNgramCount; ++i)
								{
									m_lm.AddNGram(rgsNGram.Join(" ").TokenizeToArray(m_vocab));
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Shifts every entry one slot left, dropping the oldest, and writes s into the last slot
		/// in place.
		/// </summary>
		void Push(string[] rgs, string s)
		{
			for (int i = 0; i < rgs.Length - 1; i++)
			{
				rgs[i] = rgs[i + 1];
			}
			rgs[rgs.Length - 1] = s;
		}

		int[] Truncate(int[] rgiFull)
		{
			int[] rgiShort = new int[rgiFull.Length - 1];
			for (int i = 1; i < rgiFull.Length; ++i)
			{
				rgiShort[i - 1] = rgiFull[i];
			}
			return rgiShort;
		}

		/// <summary>
		/// Returns a new array without the first element, that is, the suffix one shorter; a
		/// one-element input yields an empty array.
		/// </summary>
		string[] Truncate(string[] rgsFull)
		{
			string[] rgsShort = new string[rgsFull.Length - 1];
			for (int i = 1; i < rgsFull.Length; ++i)
			{
				rgsShort[i - 1] = rgsFull[i];
			}
			return rgsShort;
		}


		public double FWeight(int f)
		{
			return m_weights.FWeight(f);
		}
		public IntFeatureList GetIntFeatures(TransOp tOp)
		{
			IntFeatureList ifl = new IntFeatureList();

			// don't get features for the first operation
			if (tOp.TargetPhrase.Count >= 0 && tOp.Context != null)
			{
				double val = 0;
				int crem = tOp.Context.Count;
				// The first n-1 slots hold context and the last slot holds the token being
				// predicted.
				int[] rgiSeqScorer = new int[m_iTgtGramSize];
				int ciSeqScorer = m_iTgtGramSize;
				int[] rgiCtx = tOp.Context.ToArray();
				for (int i = 0; i < ciSeqScorer - 1; ++i)
				{
					// Copies the last n-1 context ids; with n=3 and context [x, y, z] this yields
					// [y, z, _]. Context needs at least n-1 items or the index goes negative.
					rgiSeqScorer[i] = rgiCtx[crem - (ciSeqScorer - 1) + i];
				}
				double dTransOpLogprob = 0;
				int[] rgiExpansion = 
						 new int[] { m_vocab.Encode(tOp.GraphPhone(m_vocab)) };
				int ciExp = rgiExpansion.Length;
				for (int i = 0; i < ciExp; ++i)
				{
					rgiSeqScorer[ciSeqScorer - 1] = rgiExpansion[i];
					float fLogprob = (float)m_lm.NGramLogprob(rgiSeqScorer);
					dTransOpLogprob += fLogprob;
					
					rgiSeqScorer.ShiftLeft();
				}
				val = dTransOpLogprob;
				ifl.Add(new Feature(m_fi_JointNgram), val);
			}
			return ifl;
		}

		public IEnumerable<Pair<int, double>> GetFeatures(TransOp tOp)
		{
			IntFeatureList ifl = GetIntFeatures(tOp);
			foreach (Pair<Feature, double> fVal in ifl.FeatVals())
			{
				// Converts the Feature to its integer id through m_featVoc; Init registered this
				// feature, so the lookup finds it.
				yield return new Pair<int, double>(m_featVoc[fVal.First],
					fVal.Second);
			}
		}

		public int TgtGramSize
		{
			// Number of preceding target symbols the scorer needs, n-1, clamped at zero for order
			// 0.
			get { return System.Math.Max(m_iTgtGramSize -1, 0); }
		}

		public int BeginOfSentence
		{
			get { return m_siBOS; }
		}

		public int EndOfSentence
		{
			get { return m_siEOS; }
		}

		public void PrepForSentence(IList<int> liSource)
		{
		}

		public void Clear()
		{
		}

		public double Score(TransOp tOp)
		{
			double d = 0;
			foreach (Pair<int, double> fVal in GetFeatures(tOp))
			{
				d += fVal.Second * FWeight(fVal.First);
			}
			return d;
		}

		public double Score(Derivation d)
		{
			double dRet = 0;
			foreach (TransOp tOp in d.Ops())
			{
				dRet += Score(tOp);
			}
			return dRet;
		}

		public int Walk(int iIndex, Phrase phr)
		{
			// never look ahead
			return -1;
		}

		public IVocab SymbolVoc
		{
			get { return m_vocab; }
		}

		public void Save(string sSaveFile)
		{
			// Only the language model counts are written; the feature weights are not saved.
			m_lm.ToCounts(sSaveFile);
		}

		public FeatVoc FeatVoc
		{
			get { return m_featVoc; }
		}
	}
}
