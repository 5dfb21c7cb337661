/*
 * Learns phrase-pair translation probabilities from weighted phrase-pair counts and then uses them
 * to score ITG charts. All phrases share one HashTrie, where a path of source tokens is followed
 * by a -1 marker and then the target tokens. Each trie node id indexes the parallel NodeInfo list,
 * which holds that node's counts and current probability. For each sentence pair, callers run
 * BeginSentence, then any number of IncrementPhraseCounts calls, then EndSentence. After a corpus
 * pass, Reestimate turns the accumulated counts into Prob and clears them. Match reads those
 * probabilities to fill a chart, and WriteModel dumps them as text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

using Common.Numeric;
using Common.Collections;
using Common.LinearAlgebra;

namespace Common.MT.WordAlignment
{
	public class PhraseAlignmentModel
	{
		/// <summary>
		/// Selects how Reestimate normalizes counts. Joint divides every pair count by the overall
		/// total. PredictLengthThenJoint multiplies a source-length probability by the pair's share
		/// within that length. PredictSourceThenTarget keeps separate source-segment and
		/// target-given-source probabilities, and it also changes how counts are gathered per
		/// sentence.
		/// </summary>
		public enum ModelType { Joint, PredictLengthThenJoint, PredictSourceThenTarget }
		/// <summary>
		/// Selects how SegmentationProbs turns raw source-phrase probabilities into posteriors when
		/// PosteriorSeg is set; the field nt starts as Transducer.
		/// </summary>
		private enum NormType { BrokenFwdBwd, Transducer }
		/// <summary>
		/// When true, CountAdjust replaces each count by exp(digamma(count + prior)), the
		/// variational Dirichlet update; when false, plain relative frequencies result.
		/// </summary>
		public bool VariationalBayes = true;
		public double VBPrior = 1e-10f;

		public ModelType Type;
		/// <summary>
		/// Subtracted from each source segment's expected count before normalizing in
		/// PredictSourceThenTarget, with the result floored at 0.00001.
		/// </summary>
		public double SegDiscount;
		/// <summary>
		/// When true, Match scales pairs by posterior segmentation probabilities instead of the raw
		/// source-phrase probabilities.
		/// </summary>
		public bool PosteriorSeg;
		public Text.IVocab SourceVocab;
		public Text.IVocab TargetVocab;
		NormType nt = NormType.Transducer;

		/// <summary>
		/// Set by Reestimate, so BeginSentence counts every source substring (SourceCount) during
		/// the first pass only.
		/// </summary>
		bool m_fGatheredSourceCount;
		/// <summary>
		/// Sentences begun since the last Reestimate; read only in EndSentence's logging condition.
		/// </summary>
		int m_iSentence;
		int m_iNonzero;               // number of nonzero events in the table
		/// <summary>
		/// Sum of all weights counted by InternalIncrement since the last Reestimate; the Joint and
		/// length models divide by it.
		/// </summary>
		double m_fTotal;

		/// <summary>
		/// Per-sentence source span weights indexed [start, length], used with m_itgTargetCounts so
		/// counting can wait until EndSentence normalizes per source span.
		/// </summary>
		protected TriangularArray<double> m_tfSourceCounts;
		protected ITG.ItgChart<double> m_itgTargetCounts;
		protected List<int> m_liXSrc;
		protected List<int> m_liXTgt;
		/// <summary>
		/// Weights below this are dropped by InternalIncrement; set through SetThreshold.
		/// </summary>
		protected double m_fThreshold = 0;
		/// <summary>
		/// Limits are compared against Second - First, which is span length minus one, so a limit
		/// of 3 keeps spans of up to 3 tokens.
		/// </summary>
		protected int m_iSourcePhraseLimit = 999;
		protected int m_iTargetPhraseLimit = 999;
		
		/// <summary>
		/// Shared trie of token paths; its node ids index m_lni.
		/// </summary>
		[CLSCompliant(false)]
		protected HashTrie m_ht;
		[CLSCompliant(false)]
		protected List<NodeInfo> m_lni;

		/// <summary>
		/// Indexed by source span length minus one: total weight and distinct pair count per
		/// length. Only PredictLengthThenJoint reads and clears them.
		/// </summary>
		protected List<double> m_lfCountsByLen;
		protected List<int> m_liNonzeroByLen;

		public PhraseAlignmentModel(Text.IVocab vSrc, Text.IVocab vTgt)
		{
			m_ht = new HashTrie();
			m_lni = new List<PhraseAlignmentModel.NodeInfo>();
			m_lfCountsByLen = new List<double>();
			m_liNonzeroByLen = new List<int>();

			this.SourceVocab = vSrc;
			this.TargetVocab = vTgt;
		}

		public int SourcePhraseLimit
		{
			get { return m_iSourcePhraseLimit; }
			set { m_iSourcePhraseLimit = value; }
		}
		public int TargetPhraseLimit
		{
			get { return m_iTargetPhraseLimit; }
			set { m_iTargetPhraseLimit = value; }
		}

		#region Writing
		/// <summary>
		/// Write the model out to a file. Only print the entries greater than the probability limit.
		/// </summary>
		public void WriteModel(string sFile, double fLimit)
		{
			XList<int> liLeft, liRight;
			using(StreamWriter sw = new StreamWriter(sFile, false, Encoding.Unicode))
			{
				liLeft = new XList<int>();
				liRight = new XList<int>();
				// Only target nodes carry pair probabilities; each one is decoded by climbing the
				// trie from its end node.
				for (int i = 0; i < m_lni.Count; i++)
				{
					if (m_lni[i].NT == NodeType.Target)
					{
						if (m_lni[i].Prob > fLimit)
						{
							int iN = i;

							// Print the north label...
							liLeft.Clear();
							liRight.Clear();
							// Climbing from the pair's end node yields the target tokens from last
							// to first, until the -1 marker node is reached.
							while (true)
							{
								int iLabel = m_ht.Label(iN);
								if (iLabel == -1)
									break;
								liLeft.Add(iLabel);
								iN = m_ht.Parent(iN);
							}

							// skip past the special marker
							iN = m_ht.Parent(iN);

							// Print the south label...
							while (true)
							{
								// Above the marker lie the source tokens, again collected from
								// last to first, up to the root.
								if (iN == m_ht.Root)
									break;
								liRight.Add(m_ht.Label(iN));
								iN = m_ht.Parent(iN);
							}

							// Both lists were gathered backwards; each output line is "prob |||
							// source ||| target".
							Reverse(liLeft);
							Reverse(liRight);
							sw.WriteLine("{2:0.00000000} ||| {0} ||| {1}", Text.VocabUtils.Untokenize(liRight, SourceVocab), Text.VocabUtils.Untokenize(liLeft, TargetVocab), m_lni[i].Prob);
						}
					}
				}
			}

			// Write the source segmentation model
			if (this.Type == ModelType.PredictSourceThenTarget)
			{
				// Source nodes hold segmentation probabilities in this model and are written as
				// "prob ||| source phrase" to a file with a .srcseg suffix, without the fLimit
				// filter.
				using (StreamWriter sw = new StreamWriter(sFile + ".srcseg", false, Encoding.Unicode))
				{
					liLeft = new XList<int>();
					liRight = new XList<int>();
					for (int i = 0; i < m_lni.Count; i++)
					{
						if (m_lni[i].NT == NodeType.Source)
						{
							int iN = i;

							// Print the north label...
							liLeft.Clear();
							liRight.Clear();
							while (true)
							{
								if (iN == m_ht.Root)
									break;
								liLeft.Add(m_ht.Label(iN));
								iN = m_ht.Parent(iN);
							}
							Reverse(liLeft);
							sw.WriteLine("{1:0.00000000} ||| {0}", Text.VocabUtils.Untokenize(liLeft, SourceVocab), m_lni[i].Prob);
						}
					}
				}
			}
		}

		/// <summary>
		/// Swaps the two ends toward the middle: with 5 items it swaps (0,4) and (1,3) and leaves
		/// index 2 in place.
		/// </summary>
		private void Reverse(XList<int> li)
		{
			int iSize = li.Count;
			int iHalf = iSize / 2;
			int iStart = 0;
			int iEnd = iSize - 1;

			while (iStart < iHalf)
			{
				int iSwap = li[iStart];
				li[iStart] = li[iEnd];
				li[iEnd] = iSwap;
				iStart++;
				iEnd--;
			}
		}
		#endregion Writing

		#region Reestimation
		/// <summary>
		/// Converts the counts gathered since the last call into Prob on every node and zeroes the
		/// counts for the next pass, so it must run after all sentences of a pass are counted.
		/// </summary>
		public void Reestimate()
		{
			m_fGatheredSourceCount = true;
			m_iSentence = 0;
			switch (this.Type)
			{
				case ModelType.Joint:
					// Here, we assume the denominator is the total number of nonzero parameters and the numerator is the count, modified by
					// VarBayes dirichlet prior (if on)
					Common.Utils.Logger.WriteLine("nonzero params: {0}", m_iNonzero);
					// With variational Bayes, the denominator gets one prior unit per nonzero
					// parameter, matching the single unit each numerator gets.
					double fDenom = CountAdjust(m_fTotal, m_iNonzero);
					m_fTotal = 0;
					m_iNonzero = 0;
					for (int i = 0; i < m_lni.Count; i++)
					{
						// Nodes with no counts get probability 0; in this model that includes
						// every source node.
						if (m_lni[i].NumCounts == 0)
						{
							m_lni[i].Prob = 0;
							continue;
						}
						else
						{
							double fNum = CountAdjust(m_lni[i].NumCounts, 1);
							m_lni[i].NumCounts = 0;
							m_lni[i].Prob = fNum / fDenom;
						}
					}
					break;
				case ModelType.PredictLengthThenJoint:
					m_iNonzero = 0;
					List<double> lfLenProb = new List<double>();
					List<double> lfLenDenom = new List<double>();
					// Length probability is the count at that length over the total, with one
					// prior unit per length slot.
					fDenom = CountAdjust(m_fTotal, m_lfCountsByLen.Count);
					m_fTotal = 0;
					for (int i = 0; i < m_lfCountsByLen.Count; i++)
					{
						if (m_lfCountsByLen[i] == 0)
						{
							lfLenProb.Add(0);
							lfLenDenom.Add(0);
							continue;
						}

						double fNum = CountAdjust(m_lfCountsByLen[i], 1);
						if (fNum > fDenom)
							throw new Exception(string.Format("bad prob: num ({0}) greater than denom ({1}) for len {2}", fNum, fDenom, i + 1));
						lfLenProb.Add(fNum / fDenom);
						// Denominator for pairs of this length, with one prior unit per distinct
						// pair of that length.
						lfLenDenom.Add(CountAdjust(m_lfCountsByLen[i], m_liNonzeroByLen[i]));
					}
					// Clear them for the next run
					m_lfCountsByLen.Clear();
					m_liNonzeroByLen.Clear();
					for (int i = 0; i < m_lni.Count; i++)
					{
						if (m_lni[i].NumCounts == 0)
						{
							m_lni[i].Prob = 0;
							continue;
						}

						double fNum = CountAdjust(m_lni[i].NumCounts, 1);
						int iLen = m_lni[i].SourceLen;
						// SourceLen matches the list index. Example without variational Bayes:
						// length 0 holds 6 of 10 total, and a pair holding 3 of those 6 gets 0.6 *
						// 0.5 = 0.3.
						fDenom = lfLenDenom[iLen];

						if (fNum > fDenom)
							throw new Exception(string.Format("bad prob: num ({0}) greater than denom ({1}) for node {2}", fNum, fDenom, i));

						m_lni[i].NumCounts = 0;
						m_lni[i].Prob = lfLenProb[iLen] * (fNum / fDenom);
					}
					break;
				case ModelType.PredictSourceThenTarget:
					m_fTotal = 0;
					m_iNonzero = 0;
					// Target nodes get p(target | source): the pair count over the source node's
					// summed pair weights, with a prior unit per distinct follower. This loop must
					// run first, because the next loop zeroes DenomCounts and FollowerCount.
					for(int i=0; i<m_lni.Count; i++)
					{
						if (m_lni[i].NT != NodeType.Target)
							continue;

						if (m_lni[i].NumCounts == 0)
							m_lni[i].Prob = 0;
						else
						{
							int src = m_lni[i].SourceNode;
							double fNum = CountAdjust(m_lni[i].NumCounts, 1);
							double fLocalDenom = CountAdjust(m_lni[src].DenomCounts, m_lni[src].FollowerCount);
							m_lni[i].NumCounts = 0;
							double p = fNum / fLocalDenom;
							if (p < 0 || p > 1.01)
								throw new Exception("bad prob!");
							m_lni[i].Prob = p;
						}
					}

					// Source nodes get the expected segment count minus SegDiscount over the
					// number of times the substring occurred in the first pass (SourceCount, which
					// is not reset here).
					for (int i = 0; i < m_lni.Count; i++)
					{
						if (m_lni[i].NT != NodeType.Source)
							continue;

                        double src = CountAdjust(Math.Max(0.00001, m_lni[i].NumCounts - SegDiscount), 1);
						double denom = CountAdjust(m_lni[i].SourceCount, 1);

						m_lni[i].NumCounts = m_lni[i].DenomCounts = 0;

						double p = src / denom;
						if (p < 0 || p > 1.01)
							throw new Exception("bad prob! " + p.ToString() + " = " + src.ToString() + " / " + denom.ToString());
						m_lni[i].Prob = p;
						m_lni[i].FollowerCount = 0;
					}
					break;
				default:
					throw new Exception("unknown update type");
			}
		}

		/// <summary>
		/// Without variational Bayes the count is returned unchanged; otherwise the result is
		/// exp(digamma(count + VBPrior * multiplier)), where the multiplier is the number of prior
		/// units pooled into that count.
		/// </summary>
		private double CountAdjust(double fCount, int iPriorMultiplier)
		{
			if (VariationalBayes == false)
				return fCount;

			// apply the variational dirichlet update
			return ExpDigamma(fCount + VBPrior * iPriorMultiplier);
		}

		/// <summary>
		/// Non-positive arguments map to 0, so an empty count contributes nothing.
		/// </summary>
		private double ExpDigamma(double p)
		{
			if (p <= 0)
				return 0;
			return Math.Exp(MathExt.Digamma(p));
		}
		#endregion Reestimation

		#region Matching
		/// <summary>
		/// Writes the score of every stored phrase pair found in this sentence pair into chart c,
		/// using exclusive ends ([i, j+1) source, [m, n+1) target). Entries are assigned rather
		/// than added, and zero scores are skipped.
		/// </summary>
		public void Match(int iSent, List<int> liSource, List<int> liTarget, ITG.ItgChart<double> c)
		{
			TriangularArray<double> tfSeg = null;
			if (this.Type == ModelType.PredictSourceThenTarget)
				tfSeg = SegmentationProbs(iSent, liSource);

			for (int i = 0; i < liSource.Count; i++)
			{
				int iSrc = m_ht.Root;
				for (int j = i; j < liSource.Count; j++)
				{
					iSrc = m_ht.Walk(iSrc, liSource[j]);
					// No stored path extends this source prefix, so no longer span starting at i
					// can match.
					if (iSrc == m_ht.Nil)
						break;

					// pull the segmentation prob
					double fSeg = 1;
					if (this.Type == ModelType.PredictSourceThenTarget)
						fSeg = tfSeg[i, j - i + 1];

					// Cross the barrier
					int iTgt = this.m_ht.Walk(iSrc, -1);
					// This span occurs only inside longer phrases and has no pair of its own; a
					// longer span may still have one.
					if (iTgt == m_ht.Nil)
						continue;

					for (int m = 0; m < liTarget.Count; m++)
					{
						int iTemp = iTgt;
						for (int n = m; n < liTarget.Count; n++)
						{
							// Extend the tail of the target side phrase all the way
							iTemp = this.m_ht.Walk(iTemp, liTarget[n]);
							if (iTemp == m_ht.Nil)
								break;

                            // fSeg stays 1 except in PredictSourceThenTarget, where it scales the
                            // conditional pair probability.
                            double prob = fSeg * m_lni[iTemp].Prob;
							if (prob != 0)
                                c[i, j + 1, m, n + 1, 0] = prob;
                        }
					}
				}
			}
		}

		/// <summary>
		/// Builds a table indexed [start, length] holding each source span's source-node
		/// probability. With PosteriorSeg, the table is renormalized in place.
		/// </summary>
		private TriangularArray<double> SegmentationProbs(int iSent, List<int> liSource)
		{
			TriangularArray<double> tf = new TriangularArray<double>(liSource.Count);
			// Raw values are kept for the diagnostic dump.
			TriangularArray<double> tfOrig = new TriangularArray<double>(liSource.Count);

			for (int i = 0; i < liSource.Count; i++)
			{
				int iSrc = m_ht.Root;
				for (int j = i; j < liSource.Count; j++)
				{
					iSrc = m_ht.Walk(iSrc, liSource[j]);
					double f;
					tfOrig[i, j - i + 1] = tf[i, j - i + 1] = (f = m_lni[iSrc].Prob);
				}
			}

			if (!PosteriorSeg)
				return tf;

			switch (this.nt)
			{
				// fFwd[k] sums over segmentations of the first k tokens, and fBwd[k] over
				// segmentations from token k onward; both totals must agree within 1%.
				case NormType.BrokenFwdBwd:
					// Compute the outside probabilities from each end
					double[] fFwd = new double[liSource.Count + 1];
					fFwd[0] = 1;
					for (int i = 0; i < liSource.Count; i++)
					{
						for (int j = 1; j + i <= liSource.Count; j++)
						{
							fFwd[i + j] += fFwd[i] * tf[i, j];
						}
					}
					double fTotal = fFwd[liSource.Count];

					double[] fBwd = new double[liSource.Count + 1];
					fBwd[liSource.Count] = 1;
					for (int j = liSource.Count; j > 0; j--)
					{
						for (int i = j - 1; i >= 0; i--)
						{
							fBwd[i] += fBwd[j] * tf[i, j - i];
						}
					}

					if (Math.Abs(fBwd[0] - fTotal) / Math.Abs(fTotal) > 0.01)
						throw new Exception("bad seg calc -- fwd/bwd calc of total prob doesn't agree.");

					// Check our work
					double[] fBrain = new double[liSource.Count + 1];
					fBrain[0] = 1;
					for (int i = 0; i < liSource.Count; i++)
					{
						for (int j = 1; i + j <= liSource.Count; j++)
						{

							// Posterior of span (i, j): the paths reaching i, times the span
							// itself, times the paths from i+j, divided by the total.
							tf[i, j] = fFwd[i] * tf[i, j] * fBwd[i + j] / fTotal;
							fBrain[i + j] += fBrain[i] * tf[i, j];

							if (iSent <= 3 && tf[i, j] > 0.01)
								Utils.Logger.WriteLine("  {0:0.00} : {1}", tf[i, j], Text.VocabUtils.UntokenizeSublist(liSource, i, j, SourceVocab));
						}
					}

					// Verify that this turned out to get 100% prob.
					if (Math.Abs(fBrain[liSource.Count] - 1) > 0.01)
						throw new Exception("bad seg posterior!");
					break;
				case NormType.Transducer:
					// fForward[i] sums over all segmentations of the suffix starting at i, filled
					// right to left from fForward[n] = 1.
					double[] fForward = new double[liSource.Count + 1];
					fForward[liSource.Count] = 1;
					for (int j = liSource.Count; j > 0; j--)
					{
						for (int i = j - 1; i >= 0; i--)
						{
							fForward[i] += fForward[j] * tf[i, j - i];
						}
					}
					double[] fSanity = new double[liSource.Count + 1];
					fSanity[0] = 1;
					for (int i = 0; i < liSource.Count; i++)
					{
						for (int j = 1; i + j <= liSource.Count; j++)
						{

							// Each span becomes the chance of choosing it at position i, so the
							// spans leaving each position sum to 1. Example with spans (0,1)=0.5,
							// (1,1)=0.5, (0,2)=0.5: fForward = [0.75, 0.5, 1], giving 1/3, 1 and
							// 2/3, so fSanity[2] = 2/3 + 1/3 = 1.
							tf[i, j] = fForward[i + j] * tf[i, j] / fForward[i];
							fSanity[i + j] += fSanity[i] * tf[i, j];

							if (iSent <= 3 && tf[i, j] > 0.01)
								Utils.Logger.WriteLine("  {0:0.00} : {1}", tf[i, j], Text.VocabUtils.UntokenizeSublist(liSource, i, j, SourceVocab));
						}
					}

					// Verify that this turned out to get 100% prob.
					if (Math.Abs(fSanity[liSource.Count] -1) > 0.01)
					{
						// On failure, logs the raw table with words as row and column headers, the
						// suffix totals and the normalized table, then throws.
						Matrix<string> m = new Matrix<string>(liSource.Count + 1, liSource.Count + 1);
						m[0, 0] = string.Empty;
						for (int i = 0; i < liSource.Count; i++)
							m[0, i + 1] = m[i + 1, 0] = SourceVocab[liSource[i]];
						for (int i = 0; i < liSource.Count; i++)
						{
							for (int j = 0; j < liSource.Count; j++)
							{
								if (j < i)
									m[i + 1, j + 1] = string.Empty;
								else
									m[i + 1, j + 1] = tfOrig[i, j - i + 1].ToString("0.00");
							}
						}
						Utils.Logger.WriteLine(m.PrettyPrint());
						Utils.Logger.WriteLine();
						Utils.Logger.WriteLine("bwd:");
						StringBuilder sb = new StringBuilder();
						for (int i = 0; i < fForward.Length; i++)
						{
							sb.AppendFormat("  {0:0.00}", fForward[i]);
						}
						Utils.Logger.WriteLine(sb.ToString());

						for (int i = 0; i < liSource.Count; i++)
						{
							for (int j = 0; j < liSource.Count; j++)
							{
								if (j < i)
									m[i + 1, j + 1] = string.Empty;
								else
									m[i + 1, j + 1] = tf[i, j - i + 1].ToString("0.00");
							}
						}
						Utils.Logger.WriteLine(m.PrettyPrint());
						throw new Exception("bad seg posterior! " + fSanity[liSource.Count]);
					}
					break;
			}

			return tf;
		}
		#endregion Matching

		public void SetThreshold(double fThreshold)
		{
			m_fThreshold = fThreshold;
		}

		#region Methods for adding counts
		/// <summary>
		/// In PredictSourceThenTarget, keeps the token lists and allocates fresh per-sentence
		/// tables, which IncrementPhraseCounts fills and EndSentence drains.
		/// </summary>
		public void BeginSentence(List<int> source, List<int> target)
		{
			m_iSentence++;

			if (this.Type == ModelType.PredictSourceThenTarget)
			{
				m_liXSrc = source;
				m_liXTgt = target;

				m_tfSourceCounts = new TriangularArray<double>(source.Count);
				m_itgTargetCounts = new ITG.ItgChart<double>(source.Count, target.Count, 1, 0);
			}

			if (m_fGatheredSourceCount)
				return;

			// When we're initializing, we want to count the all possible source sequences. This won't be represented in
			// the segmentation pair decomposition, but will be crucial to get a valid probability for the events. It's important
			// to know how many times the whole source string appeared preceded by the special -1 index, etc.
			for (int i = 0; i < source.Count; i++)
			{
				// First pass only: every source substring is added to the trie and its SourceCount
				// is incremented, giving the denominator of the segmentation probability.
				int iSrc = m_ht.Root;
				for (int j = i; j < source.Count; j++)
				{
					// walk the source segmentation tree
					iSrc = m_ht.Add(iSrc, source[j]);
					while (m_lni.Count <= iSrc)
						m_lni.Add(new NodeInfo());
					m_lni[iSrc].SourceCount += 1;
				}
			}
		}

		/// <summary>
		/// pSrc and pTgt are inclusive token ranges. Non-finite weights throw. In
		/// PredictSourceThenTarget, weights above 1.01 throw and valid weights are buffered for
		/// EndSentence; in the other models they are counted immediately.
		/// </summary>
		public void IncrementPhraseCounts(List<int> source, List<int> target, Pair<int, int> pSrc, Pair<int, int> pTgt, double fWeight)
		{
			// protect from bad counts
			if (!MathExt.IsFinite(fWeight))
				throw new Exception("non finite increment " + fWeight);

			// Accumulate all the counts, we'll sort them out after we get the total scores
			if (this.Type == ModelType.PredictSourceThenTarget)
			{
				if (fWeight > 1.01)
					throw new Exception("Invalid weight " + fWeight);

				m_tfSourceCounts[pSrc.First, pSrc.Second - pSrc.First + 1] += fWeight;
				m_itgTargetCounts[pSrc.First, pSrc.Second + 1, pTgt.First, pTgt.Second + 1, 0] += fWeight;
				return;
			}

			InternalIncrement(source, target, pSrc, pTgt, fWeight);
		}

		/// <summary>
		/// Builds the path source tokens, -1, target tokens, then adds the weight to the end node's
		/// count and to the source node's DenomCounts.
		/// </summary>
		private void InternalIncrement(List<int> source, List<int> target, Pair<int, int> pSrc, Pair<int, int> pTgt, double fWeight)
		{
			if (fWeight < m_fThreshold)
				return;
			if (pSrc.Second - pSrc.First >= m_iSourcePhraseLimit || pTgt.Second - pTgt.First >= m_iTargetPhraseLimit)
				return;

			int iSrcLen = pSrc.Second - pSrc.First;
			while (iSrcLen >= m_lfCountsByLen.Count)
			{
				m_lfCountsByLen.Add(0.0);
				m_liNonzeroByLen.Add(0);
			}

			int iN = m_ht.Root;
			for (int i = pSrc.First; i <= pSrc.Second; i++)
				iN = m_ht.Add(iN, source[i]);

			// Keep track of the north marker for this location, so we know which phrase the event goes with.
			int iNorth = iN;

			// Follow the path backwards across the interface
			iN = m_ht.Add(iN, -1);
			for (int i = pTgt.First; i <= pTgt.Second; i++)
				iN = m_ht.Add(iN, target[i]);

			// The trie may have created new nodes, so m_lni is extended to cover index iN.
			while (m_lni.Count <= iN)
				m_lni.Add(new NodeInfo());

			// A first count for this pair raises the distinct-parameter tallies that serve as
			// prior multipliers. Reestimate zeroes NumCounts, so these tallies restart each pass.
			if (m_lni[iN].NumCounts == 0)
			{
				m_iNonzero++;
				m_lni[iNorth].FollowerCount++;
				m_liNonzeroByLen[iSrcLen]++;
			}
			m_lni[iN].NumCounts += fWeight;
			m_lni[iNorth].DenomCounts += fWeight;
			m_lni[iN].SourceNode = iNorth;
			m_lni[iN].NT = NodeType.Target;
			m_lni[iNorth].NT = NodeType.Source;

			// Stored as span length minus one, the index Reestimate uses for the length tables.
			m_lni[iN].SourceLen = (sbyte)iSrcLen;

			m_fTotal += fWeight;
			m_lfCountsByLen[iSrcLen] += fWeight;
		}

		/// <summary>
		/// Each source span with buffered weight adds its expected segment count, capped at 1, to
		/// its node. Then each target span's share of that span's weight is passed to
		/// InternalIncrement.
		/// </summary>
		public void EndSentence()
		{
			// Add the counts for this sentence to the global counter
			if (this.Type == ModelType.PredictSourceThenTarget)
			{
				for (int i = 0; i < m_liXSrc.Count; i++)
				{
					int iSrc = m_ht.Root;
					for (int j = i; j < m_liXSrc.Count; j++)
					{
						// walk the source segmentation tree
						iSrc = m_ht.Add(iSrc, m_liXSrc[j]);
						double fSrcSeg = m_tfSourceCounts[i, j - i + 1];

						// The target segmentation probabilities are renormalized to sum to the source phrase exactly once
						if (m_tfSourceCounts[i, j - i + 1] != 0)
						{
							while (m_lni.Count <= iSrc)
								m_lni.Add(new NodeInfo());
							m_lni[iSrc].NumCounts += Math.Min(fSrcSeg, 1);
							if (m_iSentence <= 0)
								Utils.Logger.WriteLine("{0} // {1:0.000}", Common.Text.VocabUtils.UntokenizeSublist(m_liXSrc, i, j - i + 1, this.SourceVocab), fSrcSeg);

							double fSum = 0;	// make sure they're normalized right
							for (int a = 0; a < m_liXTgt.Count; a++)
							{
								for (int b = a; b < m_liXTgt.Count; b++)
								{
									// IncrementPhraseCounts adds each weight to both tables, so
									// these shares over all target spans should sum to 1; a sum
									// off by more than 0.01 throws.
									double fTgtSeg = m_itgTargetCounts[i, j + 1, a, b + 1, 0] / m_tfSourceCounts[i, j - i + 1];
									fSum += fTgtSeg;
									
									if (fTgtSeg != 0)
										InternalIncrement(m_liXSrc, m_liXTgt, new Pair<int, int>(i, j), new Pair<int, int>(a, b), fTgtSeg);
									if (m_iSentence <= 0)
										Utils.Logger.WriteLine("   {0} --> {1} // {2:0.000}", 
											Common.Text.VocabUtils.UntokenizeSublist(m_liXSrc, i, j - i + 1, this.SourceVocab),
											Common.Text.VocabUtils.UntokenizeSublist(m_liXTgt, a, b - a + 1, this.TargetVocab),
											fTgtSeg);
								}
							}
							if (Math.Abs(fSum - 1) > 0.01)
								throw new Exception("bad prob set... " + fSum);
						}
					}
				}
			}
		}
		#endregion

		#region NodeInfo
		/// <summary>
		/// Statistics per trie node. Target nodes hold pair counts and Prob. Source nodes hold
		/// segment counts, the summed weight of their pairs (DenomCounts), their distinct pair
		/// count (FollowerCount) and substring occurrences (SourceCount).
		/// </summary>
		[CLSCompliant(false)]
		protected class NodeInfo
		{
			public double NumCounts;
			public double DenomCounts;
			public double Prob;
			public NodeType NT;
			public int FollowerCount;
			public int SourceCount;

			public sbyte SourceLen = -1;
			public sbyte TargetLen = -1;

			/// <summary>
			/// For a target node, the trie node of its source phrase; -1 until set.
			/// </summary>
			public int SourceNode = -1;
		}

		/// <summary>
		/// Unk is the default, left on nodes never tagged by InternalIncrement.
		/// </summary>
		protected enum NodeType { Unk, Source, Target }
		#endregion NodeInfo
	}

}
