/*
 * Builds an in-memory inverted index over named text documents and ranks them against free-text
 * queries by TF-IDF cosine or BM25. The constructor indexes every document and then FinalizeIndex
 * turns raw term counts into stored weights, so K1 and B only take effect in that pass; K3 is read
 * at query time. Each term id owns a linked list of TermInfo postings whose Tag is a document
 * number. A query walks the lists of its own terms, sums scores into one shared array and returns
 * the best documents through a fixed-size priority queue.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Common.Text;
using Common.Collections;

namespace Common.Indexing
{
	public class IndexedDocSet<T>
	{
		public enum RankingFunction { TF_IDF, BM25 };

		public IndexedDocSet(IEnumerable<Pair<T, string>> eCollection, StopWordList swl)
			: this(eCollection, swl, null, RankingFunction.BM25)
		{
		}

		public IndexedDocSet(IEnumerable<Pair<T, string>> eCollection, StopWordList swl, ITokenizer it)
			: this(eCollection, swl, it, RankingFunction.BM25)
		{
		}

		public IndexedDocSet(IEnumerable<Pair<T, string>> eCollection, StopWordList swl, ITokenizer it, RankingFunction rf)
		{
			m_itokenizer = it;
			m_rf = rf;
			// Setting K1 or B after this constructor leaves the stored BM25 weights unchanged.
			m_fK1 = 18.0f;
			m_fK3 = 0.54f;
			m_fB = 0.65f;
			m_swl = swl;

			foreach (Pair<T, string> p in eCollection)
			{
				IndexDoc(p.First, p.Second);
			}

			FinalizeIndex();
		}

		public float K1
		{
			get { return m_fK1; }
			set { m_fK1 = value; }
		}

		public float K3
		{
			get { return m_fK3; }
			set { m_fK3 = value; }
		}

		public float B
		{
			get { return m_fB; }
			set { m_fB = value; }
		}

		protected Vocab m_vocab = new Vocab();
        protected ITokenizer m_itokenizer;

        protected int m_iTermCount;
		protected List<TermInfo> m_lti = new List<TermInfo>();
		protected List<T> m_ltDocNames = new List<T>();
		/// <summary>
		/// One slot per document, reused by every query and zeroed at the start of each.
		/// </summary>
		protected float[] m_rgfScores;
		protected List<float> m_lfIDF = new List<float>();
		protected List<int> m_liDocLen = new List<int>();
		protected List<int> m_liDocsContainingTerm = new List<int>();
		protected StopWordList m_swl;
		protected float m_fK1;
		protected float m_fK3;
		protected float m_fB;
		/// <summary>
		/// Holds the sum of document lengths until FinalizeIndex divides it by the document count.
		/// </summary>
		protected float m_fAvgDocLen;
		protected RankingFunction m_rf;

		protected void IndexDoc(T tName, string sDoc)
		{
			int iDocNumber = m_ltDocNames.Count;
			m_ltDocNames.Add(tName);
			// A document with no tokens left after stop words are removed still gets a number and
			// a name, with length 0 and no postings.
			TermInfo[] rgti = TermInfosFromString(sDoc);
			if (rgti == null)
			{
				m_liDocLen.Add(0);
				return;
			}
			float fLen = 0;
			for (int i = 0; i < rgti.Length; i++)
			{
				TermInfo ti = rgti[i];
				// Grows the table so this term id has a slot, then pushes the posting onto the
				// front of that term's list; Tag switches from term id to document number.
				while (m_lti.Count <= ti.Tag)
				{
					m_lti.Add(null);
				}
				ti.Next	= m_lti[ti.Tag];
				m_lti[ti.Tag] = ti;
				ti.Tag = iDocNumber;
				// Under BM25 the scores are raw counts, so fLen is the token count; under TF_IDF
				// they are fractions that sum to about 1.
				fLen += ti.Score;
			}
			m_fAvgDocLen += fLen;
			m_iTermCount += (int)fLen;
			m_liDocLen.Add((int)fLen);
		}

		protected void FinalizeIndex()
		{
			//Calculate the IDF value for each term
			float fDocLog = (float)Math.Log(m_ltDocNames.Count);
			float[] rgfDocLen = new float[m_ltDocNames.Count];

			m_fAvgDocLen /= m_ltDocNames.Count;
			
			for (int iTerm = 0; iTerm < m_lti.Count; iTerm++)
			{
				//Calculate how many documents have this term
				int iDocsWithTerm = 0;
				for (TermInfo ti = m_lti[iTerm]; ti != null; ti = ti.Next)
				{
					iDocsWithTerm++;
				}
				m_liDocsContainingTerm.Add(iDocsWithTerm);

				//Calculate idf -- log(#docs) - log(#docs with this term)
				float fIDF = fDocLog - (float)Math.Log(iDocsWithTerm);
				m_lfIDF.Add(fIDF);

				//If cosine normalization, weight each score by the idf and add its square to the document's sum of squares
				if (m_rf == RankingFunction.TF_IDF)
				{
					for (TermInfo ti = m_lti[iTerm]; ti != null; ti = ti.Next)
					{
						ti.Score *= fIDF;
						rgfDocLen[ti.Tag] += ti.Score * ti.Score;
					}
				}
			}

			if (m_rf == RankingFunction.TF_IDF)
			{
				// Square roots turn the sums of squares into vector lengths, and documents of
				// length 0 are left unscaled.
				for (int i = 0; i < rgfDocLen.Length; i++)
				{
					rgfDocLen[i] = (float)Math.Sqrt(rgfDocLen[i]);
				}
				for (int iTerm = 0; iTerm < m_lti.Count; iTerm++)
				{
					for (TermInfo ti = m_lti[iTerm]; ti != null; ti = ti.Next)
					{
						if (rgfDocLen[ti.Tag] > 0)
							ti.Score /= rgfDocLen[ti.Tag];
					}
				}
			}
			else if (m_rf == RankingFunction.BM25)
			{
				for (int iTerm = 0; iTerm < m_lti.Count; iTerm++)
				{
					int iDocsWithTerm = m_liDocsContainingTerm[iTerm];
					for (TermInfo ti = m_lti[iTerm]; ti != null; ti = ti.Next)
					{
						// Replaces each raw count with its BM25 weight, using the K1 and B current
						// at this point.
						ti.Score = BM25Score(m_fK1, m_fB, m_liDocLen[ti.Tag], m_fAvgDocLen, ti.Score, iDocsWithTerm, m_ltDocNames.Count);
					}
				}
			}

			m_rgfScores = new float[m_ltDocNames.Count];
		}

		/// <summary>
		/// Unlinks the postings of every document the restriction excludes, moving a list's head
		/// when its first node goes. Only the lists change; lengths, IDF values and stored weights
		/// keep their earlier values.
		/// </summary>
		public void TrimIndex(IQueryRestriction<T> iqr)
		{
			for (int iTerm = 0; iTerm < m_lti.Count; iTerm++)
			{
				TermInfo ti = m_lti[iTerm];
				TermInfo tiCur = ti;
				TermInfo tiPrev = null;
				while (tiCur != null)
				{
					if (iqr.IncludeDocument(m_ltDocNames[tiCur.Tag]) == false)
					{
						if (tiPrev == null)
						{
							ti = tiCur.Next;
						}
						else
						{
							tiPrev.Next = tiCur.Next;
						}
					}
					else
					{
						tiPrev = tiCur;
					}
					tiCur = tiCur.Next;
				}
				m_lti[iTerm] = ti;
			}
		}

		public List<Pair<T, float>> QueryFromFile(string sFilename, Encoding e, int iTopResults)
		{
			return this.QueryFromString(File.ReadAllText(sFilename, e), iTopResults);
		}

		public List<Pair<T, float>> QueryFromString(string sQuery, int iTopResults)
		{
			return QueryFromString(sQuery, iTopResults, null);
		}
		
		public List<Pair<T, float>> QueryFromString(string sQuery, int iTopResults, IQueryRestriction<T> qr)
		{
			switch (m_rf)
			{
				case RankingFunction.TF_IDF: return QueryFromStringTfIdf(sQuery, iTopResults, qr);
				case RankingFunction.BM25: return QueryFromStringBM25(sQuery, iTopResults, qr);
			}
			throw new Exception("Unknown ranking function " + m_rf);
		}

		protected List<Pair<T, float>> QueryFromStringBM25(string sQuery, int iTopResults, IQueryRestriction<T> qr)
		{
			// An empty or all-stop-word query yields an empty result.
			TermInfo[] rgtiQuery = TermInfosFromString(sQuery);
			if (rgtiQuery == null || rgtiQuery.Length == 0)
			{
				return new List<Pair<T, float>>();
			}

			for (int i = 0; i < m_rgfScores.Length; i++)
			{
				m_rgfScores[i] = 0f;
			}

			for (int i = 0; i < rgtiQuery.Length; i++)
			{
				TermInfo ti = rgtiQuery[i];
				
				int iTerm = ti.Tag;

				// Saturating weight for a query term. Example with K3 = 0.54: count 1 gives
				// 1.54·1/1.54 = 1, and count 2 gives 1.54·2/2.54 ≈ 1.21; an infinite K3 weighs
				// every term 1.
				float qS;
				if (!float.IsInfinity(m_fK3))
				{
					qS = (m_fK3 + 1) * ti.Score / (m_fK3 + ti.Score);
				}
				else
				{
					qS = 1f;
				}

				// A term id past the end of the table has no postings and adds nothing.
				if (iTerm < m_lti.Count)
				{
					for (TermInfo tiDoc = m_lti[iTerm]; tiDoc != null; tiDoc = tiDoc.Next)
					{
						m_rgfScores[tiDoc.Tag] += tiDoc.Score * qS;
					}
				}
			}

			// Sort.
			FixedSizePrioQueue<TermInfo> pq = new FixedSizePrioQueue<TermInfo>(iTopResults);
			// Only documents with a nonzero total that pass the restriction enter the queue, which
			// keeps at most iTopResults items; results are read out in PopBest order.
			for (int i = 0; i < m_rgfScores.Length; i++)
			{
				if (m_rgfScores[i] != 0)
				{
					if (qr == null || qr.IncludeDocument(m_ltDocNames[i]))
					{
						TermInfo ti = new TermInfo();
						ti.Tag = i;
						ti.Score = m_rgfScores[i];
						pq.Enqueue(ti);
					}
				}
			}

			List<Pair<T, float>> lsResults = new List<Pair<T, float>>();
			while (!pq.IsEmpty)
			{
				TermInfo ti = pq.PopBest();
				lsResults.Add(new Pair<T, float>(m_ltDocNames[ti.Tag], ti.Score));
			}

			return lsResults;
		}

		protected float BM25Score(float fK1, float fB, int iDocLen, float fAvgDocLen, float fTermFreqInDoc, int iDocsContainingTerm, int iDocCount)
		{
			// Example: with 10 documents and the term in 2, ri = ln(8.5/2.5) ≈ 1.22. With K1 = 18,
			// B = 0.65, count 3 and an average-length document, K = 3 + 18 = 21 and the score is
			// 1.22·57/21 ≈ 3.32. ri turns negative once a term appears in more than half the
			// documents.
			float ri = (float)Math.Log((iDocCount - iDocsContainingTerm + 0.5) / (iDocsContainingTerm + 0.5));
			float Kp1S = (fK1 + 1) * fTermFreqInDoc;
			float K = fTermFreqInDoc + fK1 * (1 - fB + fB * iDocLen / fAvgDocLen);
			return ri * Kp1S / K;

		}


		protected List<Pair<T, float>> QueryFromStringTfIdf(string sQuery, int iTopResults, IQueryRestriction<T> qr)
		{
			TermInfo[] rgtiQuery = TermInfosFromString(sQuery);
			if (rgtiQuery == null)
			{
				return new List<Pair<T, float>>();
			}
			for (int i = 0; i < m_rgfScores.Length; i++)
			{
				m_rgfScores[i] = 0f;
			}

			// Multiply and sum.
			float qLen = 0f;
			// Query weights are plain term fractions without IDF, dotted with the normalized
			// document weights. Example: "a b a" gives 2/3 and 1/3, so qLen = √(5/9) ≈ 0.745,
			// which divides each result.
			for (int i = 0; i < rgtiQuery.Length; i++)
			{
				TermInfo ti = rgtiQuery[i];
				int iTerm = ti.Tag;

				qLen += ti.Score * ti.Score;
				if (iTerm < m_lti.Count)
				{
					float dS = ti.Score;
					for (TermInfo tiDoc = m_lti[iTerm]; tiDoc != null; tiDoc = tiDoc.Next)
					{
						m_rgfScores[tiDoc.Tag] += dS * tiDoc.Score;
					}
				}
			}

			qLen = (float)Math.Sqrt(qLen);

			// Sort.
			FixedSizePrioQueue<TermInfo> pq = new FixedSizePrioQueue<TermInfo>(iTopResults);
			for (int i = 0; i < m_rgfScores.Length; i++)
			{
				if (m_rgfScores[i] != 0)
				{
					if (qr == null || qr.IncludeDocument(m_ltDocNames[i]))
					{
						TermInfo ti = new TermInfo();
						ti.Tag = i;
						ti.Score = m_rgfScores[i];
						pq.Enqueue(ti);
					}
				}
			}

			List<Pair<T, float>> lsResults = new List<Pair<T, float>>();
			while (!pq.IsEmpty)
			{
				TermInfo ti = pq.PopBest();
				lsResults.Add(new Pair<T, float>(m_ltDocNames[ti.Tag], ti.Score / qLen));
			}

			return lsResults;
		}
		protected TermInfo[] TermInfosFromString(string s)
		{
			// Applies the optional tokenizer to the whole string, splits on whitespace, drops stop
			// words and maps each remaining token to its vocab id.
			List<int> liTokens = new List<int>();

            if (m_itokenizer != null)
            {
                s = m_itokenizer.Tokenize(s);
            }

			foreach (string sTok in WhitespaceTokenize.Tokens(s))
			{
				if (m_swl == null || !m_swl.IsStopWord(sTok))
				{
					liTokens.Add(m_vocab[sTok]);
				}
			}

			int iTokenCount = liTokens.Count;
			if (iTokenCount == 0)
			{
				return null;
			}
			// Sorting puts repeats next to each other so one pass can count them. Example: ids [5,
			// 3, 3] become [3, 3, 5], giving scores 2 and 1, or 2/3 and 1/3 under TF_IDF.
			liTokens.Sort();

			int iTerms = 1;
			for (int i = 1; i < iTokenCount; i++)
			{
				if (liTokens[i] != liTokens[i-1])
				{
					iTerms++;
				}
			}

			TermInfo[] rgTermInfos = new TermInfo[iTerms];

			float fTotalTerms = iTokenCount;
			int iCurTerm = 0;
			rgTermInfos[iCurTerm] = new TermInfo();
			rgTermInfos[iCurTerm].Tag = liTokens[0];
			rgTermInfos[iCurTerm].Score = 1;
			for (int i = 1; i < iTokenCount; i++)
			{
				if (liTokens[i] == liTokens[i - 1])
				{
					rgTermInfos[iCurTerm].Score += 1;
				}
				else
				{
					if (m_rf == RankingFunction.TF_IDF)
					{
						rgTermInfos[iCurTerm].Score /= fTotalTerms;
					}
					rgTermInfos[++iCurTerm] = new TermInfo();
					rgTermInfos[iCurTerm].Tag = liTokens[i];
					rgTermInfos[iCurTerm].Score = 1;
				}
			}
			// The loop divides a term only when the next term starts, so the last term is divided
			// here.
			if (m_rf == RankingFunction.TF_IDF)
			{
				rgTermInfos[iCurTerm].Score /= fTotalTerms;
			}
			return rgTermInfos;
		}

		public int DocCount { get { return m_ltDocNames.Count; } }
		public int TermCount { get { return m_iTermCount; } }
    }

	/// <summary>
	/// Tag is a term id in freshly tokenized arrays and a document number in postings and queue
	/// items; CompareTo orders by Score alone.
	/// </summary>
	public class TermInfo : IComparable<TermInfo>
	{
		public int Tag = -1;
		public float Score;
		public TermInfo Next;

		public int CompareTo(TermInfo other)
		{
			return Math.Sign(Score - other.Score);
		}
	}
}
