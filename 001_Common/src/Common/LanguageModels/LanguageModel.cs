using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using Common.Text;
using Common.IO;
using Common.Collections;

namespace Common.LanguageModeling
{
	
	/// <summary>
	/// Trie-backed n-gram language model with absolute discounting and backoff.
	/// </summary>
	/// <remarks>
	///  usage:
	///  TrainFromFile() && handle the tokenmap write-out yourself
	///  SaveBinary()
	/// </remarks>
	public class LanguageModel : ILanguageModel, IDisposable
	{
		#region Internal Classes

		/// <summary>
		/// Per-node counters, indexed by trie node id. Num counts how often the node ended an added
		/// n-gram, Denom how often it served as the history of one, and Zero how many distinct
		/// children it has gained.
		/// </summary>
		private class Counts
		{
			public int Num;
			public int Denom;
			public int Zero;
			public Counts()
			{
			}
		};

		private struct NodeInfo : IComparable<NodeInfo>
		{
			public int ID;
			public int Parent;
			public int Depth;
			public int Label;
			public int[] Labels;
			public double Prob;
			public double Backoff;
			public static IVocab s_vocab;

			/// <summary>
			/// Orders shorter n-grams first, which the ARPA writer needs to emit one section per
			/// order. Within an order, token strings are compared ordinally; ids only detect where
			/// labels differ.
			/// </summary>
			public int CompareTo(NodeInfo other)
			{
				int diff = Depth - other.Depth;
				if (diff != 0)
				{
					return diff;
				}
				for (int i = 0; i < Depth; ++i)
				{
					diff = Labels[i] - other.Labels[i];
					if (diff != 0)
					{
						//return compare strings (using vocab index is useless)
						return string.CompareOrdinal(LanguageModel.NodeInfo.s_vocab[Labels[i]], LanguageModel.NodeInfo.s_vocab[other.Labels[i]]);
					}
				}
				return 0;
			}
		};

		#endregion
		/// <summary>
		/// if using word classes, tokens are converted to these
		/// </summary>
		public LMTokenType LMTokenType { get; set; }

		private string m_ContextId = "LanguageModel_CId";

		public string ContextId { get { return m_ContextId; } set { m_ContextId = value; } }

		protected int Pre;
		protected int Post;

		#region Protected Variables

		protected int m_Order = 3;
		protected double m_Discount = 0.7;
		protected string m_EndSentMarker = Common.Text.Vocab.EndSymbol;
		protected bool m_InterpolateWithUniform = false;

		#endregion

		#region Instance Variables

		private const double ZeroProb = 1e-99;
		private const double FloorProb = 1e-8;
		// root nodes default vocabulary index is 0
		private const int TrieRoot = 0;

		private double m_OOVPenalty = 1.0;
		private IVocab m_vocab = new Vocab(false); // writable
		private HashTrie m_ht = new HashTrie();
		private List<Counts> m_lc = new List<Counts>();

		#endregion

		#region Public Methods

		/// <summary>
		/// Boundary markers are encoded before any training so Pre and Post have ids. SetNext
		/// starts new node ids after the root id.
		/// </summary>
		public LanguageModel()
		{
			Pre = m_vocab.Encode(BeginBoundaryMarker);
			Post = m_vocab.Encode(EndBoundaryMarker);
			m_ht.SetNext(TrieRoot + 1);
		}
		public LanguageModel(IVocab voc, int order)
			: this(voc, order, null)
		{
		}
		public LanguageModel(IVocab v, int order, string sentEnd)
		{
			m_vocab = v;
			m_Order = order;
			if (!string.IsNullOrEmpty(sentEnd))
			{
				m_EndSentMarker = sentEnd;
			}
			Pre = m_vocab.Encode(BeginBoundaryMarker);
			Post = m_vocab.Encode(EndBoundaryMarker);
			m_ht.SetNext(TrieRoot + 1);

		}

		public LanguageModel(SerializationBuffer sb, IVocab v)
			: this(sb, v, null)
		{
		}
		/// <summary>
		/// Reads in the order SaveBinary writes: version, a length-prefixed byte block that is
		/// skipped, order, discount, trie, then the Num/Denom/Zero triples.
		/// </summary>
		public LanguageModel(SerializationBuffer sb, IVocab v, string sentEnd)
		{
			m_vocab = v;
			int nVersionNumber = sb.ReadInt();
			if (nVersionNumber != 1)
			{
				throw new Exception("bad version -- " + nVersionNumber);
			}

			int n = sb.ReadInt();
			for (int i = 0; i < n; ++i)
			{
				sb.ReadByte();
			}

			m_Order = sb.ReadInt();
			Discount = sb.ReadDouble();

			Pre = m_vocab[BeginBoundaryMarker];
			// The override must be set before Post is read, because EndBoundaryMarker returns
			// m_EndSentMarker.
			if (!string.IsNullOrEmpty(sentEnd))
			{
				m_EndSentMarker = sentEnd;
			}
			Post = m_vocab[EndBoundaryMarker];

			m_ht = new HashTrie();
			m_ht.LoadBinary(sb);

			int N = sb.ReadInt();
			m_lc = new List<Counts>(N);
			for (int i = 0; i < N; i++)
			{
				Counts c = new Counts();
				c.Num = sb.ReadInt();
				c.Denom = sb.ReadInt();
				c.Zero = sb.ReadInt();
				m_lc.Add(c);
			}
		}

		public void FlushVocabMap()
		{
		}

		public double UnkProb()
		{
			return NGramProbability(new int[] { m_vocab.Unk });
		}
        
		public bool HasUnk()
		{
			return (m_ht.Walk(TrieRoot, m_vocab.Unk) != m_ht.Nil);
		}

		public void DumpTrie(string outfile, bool fAppend)
		{
			using (StreamWriter sw = new StreamWriter(outfile, fAppend, Encoding.Unicode))
			{
				int N = m_ht.Max;
				for (int i = 0; i < N; ++i)
				{
					sw.WriteLine("({0})-{1}-({2}) {3},{4},{5}", m_ht.Parent(i), (i == TrieRoot) ? "root" : m_vocab[m_ht.Label(i)], i, m_lc[i].Num, m_lc[i].Denom, m_lc[i].Zero);
				}
				sw.WriteLine();
			}
		}

		/// <summary>
		/// if you can't see trained tokens in trie output, the language
		/// model isn't saved correctly.
		/// </summary>
		/// <returns></returns>
		public bool IsEmptyTrie()
		{
			//length of 1 is just the root node
			return (m_ht.Max <= 1 + TrieRoot);
		}

		public void AssertTrie()
		{
			if (IsEmptyTrie())
			{
				//empty lm can pass all of these
				return;
			}
			for (int i = 0; i < m_ht.Max; ++i)
			{
				int den = m_lc[i].Denom;
				int zero = m_lc[i].Zero;
				int num = m_lc[i].Num;
			}
		}

		public void ToCounts(string filename)
		{
			ToArpaTextFile(filename, ArpaFormat.count, Encoding.UTF8);
		}
        
		public void ToArpa(string filename)
		{
			ToArpaTextFile(filename, ArpaFormat.log10, Encoding.UTF8);
		}

		/// <summary>
		/// creates files readable by SRI toolkit
		/// </summary>
		/// <param name="sFilename"></param>
		/// <param name="fToCount">count:  write to "count cutoff format"
		/// otherwise:  write to "arpa format"
		/// </param>
		public void ToArpaTextFile(string sFilename, ArpaFormat fToCount, Encoding ec)
		{
			if (IsEmptyTrie())
			{
				//no ngrams trained; nothing to write
                return;
            }

            // ensure oovpenalty isn't applied to unigram counts
            double oovpenalty = m_OOVPenalty;
			m_OOVPenalty = 1.0;

			//count the number of ngrams for each order_n == levels
			int[] ngram_counts = new int[m_Order + 1];
			//1 per node, plus root node
			NodeInfo[] rgtoSort = new NodeInfo[m_ht.Max];
			// CompareTo reads this static vocabulary, so it must be set before Array.Sort.
			NodeInfo.s_vocab = m_vocab;
			for (int i = 0; i < m_ht.Max; ++i)
			{
				rgtoSort[i].ID = i;
				rgtoSort[i].Parent = m_ht.Parent(i);
				rgtoSort[i].Label = m_ht.Label(i);
				rgtoSort[i].Labels = GetLabels(i);
				int depth = rgtoSort[i].Labels.Length;
				rgtoSort[i].Depth = depth;
				// Index 0 counts the root. Only orders 1..m_Order appear in the header.
				++ngram_counts[depth];
				if (depth < m_Order)
				{
					rgtoSort[i].Backoff = NodeComputeBackoff(i);
				}
				double prob;
				if (fToCount == ArpaFormat.count)
				{
					prob = (double)m_lc[i].Num;
				}
				else
				{
					prob = NGramProbability(rgtoSort[i].Labels, 0,
								rgtoSort[i].Labels.Length);
				}
				rgtoSort[i].Prob = prob;
			}
			//rgtoSort has been initialized with root node & all nodes.  sort for print
			Array.Sort(rgtoSort);

			#region "write output"
			using (StreamWriter sw = new StreamWriter(sFilename, false, ec))
			{
				sw.WriteLine("\\data\\");
				for (int i = 1; i <= m_Order; ++i)
				{
					sw.WriteLine("ngram {0}={1}", i, ngram_counts[i]);
				}
				sw.WriteLine();
				// Count output starts at level 0 so the root is printed. Probability output starts
				// at 1.
				int level = (fToCount == ArpaFormat.count) ? 0 : 1;
				sw.WriteLine("\\{0}-grams:", level);
				for (int i = 0; i < rgtoSort.Length; ++i)
				{
					// Depth 0 is the root, whose depth equals TrieRoot.
					if (rgtoSort[i].Depth == TrieRoot && fToCount != ArpaFormat.count)
					{
						//only write 0-grams for count output
						continue;
					}
					while (level < rgtoSort[i].Depth)
					{
						++level;
						sw.WriteLine();
						sw.WriteLine("\\{0}-grams:", level);
					}
										
					sw.Write("{0}\t{1}", PrintProb(rgtoSort[i].Prob, fToCount), VocabUtils.Untokenize(rgtoSort[i].Labels, m_vocab));
					// Highest-order n-grams carry no backoff column.
					if (fToCount != ArpaFormat.count && level < m_Order)
					{
						sw.Write("\t{0}", PrintProb(rgtoSort[i].Backoff, fToCount));
					}
					sw.WriteLine();
				}
				sw.WriteLine();
				sw.WriteLine("\\end\\");
			}
			#endregion

			m_OOVPenalty = oovpenalty;
		}

		public void SaveBinary(SerializationBuffer sb)
		{
			//changelog
			//1.  self-version 
			int nVersionNumber = 1;
			sb.WriteInt(nVersionNumber);

			// Length of an empty extra byte block. The reader skips exactly this many bytes.
			int n = 0;
			sb.WriteInt(n);
			sb.WriteInt(m_Order);
			sb.WriteDouble(Discount);
			m_ht.SaveBinary(sb);
			//write out count array
			sb.WriteInt(m_lc.Count);
			for (int i = 0; i < m_lc.Count; i++)
			{
				sb.WriteInt(m_lc[i].Num);
				sb.WriteInt(m_lc[i].Denom);
				sb.WriteInt(m_lc[i].Zero);
			}
		}

		/// <summary>
		/// Trains from a file, assumes sentencized & tokenized input.
		/// </summary>
		/// <param name="sFilename"></param>
		public void TrainFromFile(string sFilename)
		{
            Encoding ec = FileTest.IsUnicode(sFilename) ? Encoding.Unicode : Encoding.UTF8;
            foreach (string line in FileEnum.GetLines(sFilename, ec))
            {
                AddSentence(WhitespaceTokenize.Tokens(line));
            }
   		}

		/// <summary>
		/// Train with an enumerable of utterances. Each utterance should be an enumerable of tokens.
		/// </summary>
		public void Train(IEnumerable<IEnumerable<string>> lls)
		{
			foreach (var ls in lls)
			{
				AddSentence(ls);
			}
		}

		/// <param name="ls"></param>
		public void AddSentence(IEnumerable<string> ls)
		{
			// The history starts filled with Pre, so the first tokens of a sentence are stored
			// with begin-marker context.
			int[] rgi = new int[m_Order];
			for (int i = 0; i < m_Order; ++i)
			{
				rgi[i] = Pre;
			}
			bool fContains = false;
			foreach (string s in ls)
			{
				Push(rgi, m_vocab[s]);
				AddNGram(rgi, 0, m_Order);
				fContains = true;
			}
			// An empty sentence adds nothing, not even the end marker.
			if (fContains)
			{
				Push(rgi, Post);
				AddNGram(rgi, 0, m_Order);
			}
		}

		public void AddNGram(int[] rgi)
		{
			AddNGram(rgi, 0, rgi.Length);
		}

		public void AddNGram(int[] rgi, int startIndex, int ORDER)
		{
			AddNGram(rgi, startIndex, ORDER, true);
		}

		/// <summary>
		/// Adds every suffix of rgi[startIndex..startIndex+ORDER-1], longest first. For order 3 and
		/// window [Pre, a, b], it adds "Pre a b", then "a b", then "b".
		/// </summary>
		public void AddNGram(int[] rgi, int startIndex, int ORDER, bool kn)
		{
			// Ensure that there'll be at least one element for the root node
			while (m_lc.Count <= TrieRoot)
			{
				m_lc.Add(new Counts());
			}
			int end_ngram = startIndex + ORDER - 1;
			for (int i = startIndex; i <= end_ngram; ++i)
			{
				int parent = TrieRoot;
				for (int j = i; j < end_ngram; ++j)
				{
					parent = m_ht.Add(parent, rgi[j]);
				}
				int child = m_ht.Add(parent, rgi[end_ngram]);
				while (m_lc.Count <= child)
				{
					m_lc.Add(new Counts());
				}
				++m_lc[parent].Denom;
				// Num is 1 only on the first sighting of this n-gram under this parent. That is
				// when the parent gains a new distinct child in Zero.
				int ifFirst = ++m_lc[child].Num;

				//conditions that should exist solely due to kn_smoothing
				//(or just an empty language model where number of children == 0)
				if (ifFirst != 1 && kn == true)
				{
					//if it is not the 1st instance of 
					//this ngram, it must have existed 
					//in the model at the previous ngram level
					break;
				}
				if (ifFirst == 1)
				{
					++m_lc[parent].Zero;
				}
			}
		}

		/// <param name="isToks">tokens hist</param>
		/// <returns>Returns the Katz model's backoff for the supplied sequence: b/w(w_{i-1}|w_i-n ... w_{i-2}) = zero(w_i-n ... w_{i-1}) * D / denom(w_i-n ... w_{i-1})</returns>
		public double ComputeBackoff(ICollection<string> isToks)
		{
			int[] rgi = new int[isToks.Count];
			int j = 0;
			foreach (string s in isToks)
			{
				rgi[j++] = m_vocab.Lookup(s);
			}
			return ComputeBackoff(rgi, 0, rgi.Length);
		}

		/// <summary>
		/// number of nodes (ngram occurrences) in the trie
		/// </summary>
		public int Size { get { return m_lc.Count; } }

		/// <summary>
		/// Returns the Katz model's backoff for the supplied sequence: b/w(w_{i-1}|w_i-n ... w_{i-2}) = zero(w_i-n ... w_{i-1}) * D / denom(w_i-n ... w_{i-1})
		/// </summary>
		/// <param name="rgi">Sequence whose backoff weight you would like to know</param>
		/// <param name="iOffset">Starting index in rgi</param>
		/// <param name="iLength">Length of sequence whose actual indices are from [iOffset, iOffset + iLength)</param>
		/// <returns>Returns the backoff weight</returns>
		public double ComputeBackoff(int[] rgi, int iOffset, int iLength)
		{
			if (iLength < 0 || iOffset < 0)
			{
				return -1.0;
			}
			// A history of m_Order or more tokens is cut to its last m_Order-1. For order 3,
			// offset 0 and length 5, this keeps indices 3 and 4.
			int end = iOffset + iLength - 1;
			//if our history, includes our label, it's too long
			//so use only last "m_order" tokens to get bo().
			if (iLength >= m_Order)
			{
				iLength = m_Order - 1;
				iOffset = end - (iLength - 1);
			}
			int parent = TrieRoot;
			for (int i = iOffset; i <= end; ++i)
			{
				parent = m_ht.Walk(parent, rgi[i]);
				if (parent == m_ht.Nil)
				{
					/* This sequence is longer than sequences used in training, so just ignore it. */
					return 1.0;
				}
			}
			return NodeComputeBackoff(parent);
		}

		public string PrintTokens(int[] rgi, int iStart, int iLength)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < iLength; ++i)
			{
				if (i > 0)
				{
					sb.Append(' ');
				}
				sb.Append(m_vocab[rgi[iStart + i]]);
			}
			return sb.ToString();
		}

		#endregion
		#region ILM functions not implemented

		public void Dispose()
		{
		}

		#endregion

		#region ILanguageModel Components

		public string BeginBoundaryMarker { get { return Common.Text.Vocab.BeginSymbol; } }

		public int BeginBoundaryMarkerID { get { return Pre; } }

		public string EndBoundaryMarker { get { return m_EndSentMarker; } }

		public int EndBoundaryMarkerID { get { return Post; } }

		public double OOVPenalty { get { return m_OOVPenalty; } set { m_OOVPenalty = value; } }

		public int NGramOrder { get { return m_Order; } }

		public bool IsTokenOOV(string s)
		{
			return !m_vocab.IsInVocab(s);
		}

		/// <summary>
		/// returns length of longest ngram-context this lm can evaluate, up to N
		/// this isn't just N-1, because the first n-grams of a corpus will have no context
		/// </summary>
		/// <param name="rgi"></param>
		/// <returns></returns>
		public int LongestKnownContextSuffix(int[] rgi)
		{
			return (LongestKnownContextSuffix(rgi, 0, rgi.Length));
		}

		/// <summary>
		/// Tries suffixes from longest to shortest, clipped to the last m_Order tokens. For [a b
		/// c], it returns 3 if "a b c" is in the trie, else 2 for "b c", 1 for "c", or 0. A length
		/// of zero or less is returned as is.
		/// </summary>
		public int LongestKnownContextSuffix(int[] rgi, int iOffset, int iLength)
		{
			if (iLength <= 0)
			{
				return iLength;
			}

			int iEnd = iOffset + iLength;
			if (iLength > m_Order)
			{
				iOffset = iEnd - m_Order;
				iLength = m_Order;
			}
			for (int i = iOffset; i < iEnd; ++i)
			{
				int parent = TrieRoot;
				for (int j = i; j < iEnd; ++j)
				{
					parent = m_ht.Walk(parent, rgi[j]);
					if (parent == m_ht.Nil)
					{
						break;
					}
				}
				if (parent != m_ht.Nil)
				{
					return (iEnd - i);
				}
			}
			return 0; /* Matches nothing, so length 0. */
		}

		public double NGramLogprob(int[] rgi)
		{
			return System.Math.Log(NGramProbability(rgi, 0, rgi.Length));
		}

		public double NGramLogprob(int[] rgi, int iOffset, int iLength)
		{
			return System.Math.Log(NGramProbability(rgi, iOffset, iLength));
		}

		public double NGramLogprob(ICollection<string> isToks)
		{
			return System.Math.Log(NGramProbability(isToks));
		}

		public double NGramProbability(ICollection<string> isToks)
		{
			int[] rgi = new int[isToks.Count];
			int j = 0;
			foreach (string s in isToks)
			{
				rgi[j++] = m_vocab.Lookup(s);
			}
			return NGramProbability(rgi, 0, rgi.Length);
		}

		public double NGramProbability(int[] rgi)
		{
			return NGramProbability(rgi, 0, rgi.Length);
		}

		public double NGramProbability(int[] rgi, int iOffset, int iLength)
		{
			string temp;
			return NGramProbability(rgi, iOffset, iLength, false, out temp);
		}

		public double NGramProbability(int[] rgi, int iOffset, int iLength, bool fVerbose, out string outstr)
		{
			outstr = null;
			if (iLength < 0 || iOffset < 0)
			{
				return -1;
			}
			StringBuilder sbVerbose = fVerbose ? new StringBuilder() : null;
			int end = iOffset + iLength - 1;
			double prob = 0.0;
			// The base value before any trie level is applied. An unknown token that was never
			// trained gets ZeroProb. Otherwise the base is a uniform 1/(distinct unigrams), or
			// FloorProb.
			if (iLength >= 1 && rgi[end] == m_vocab.Unk && !HasUnk())
			{
				prob = ZeroProb;
			}
			else
			{
				prob = m_InterpolateWithUniform ? 1 / (double)m_lc[TrieRoot].Zero : FloorProb;
			}
			if (fVerbose)
			{
				sbVerbose.Append("\tP() = ");
				if (m_InterpolateWithUniform && prob > ZeroProb)
				{
					sbVerbose.Append(string.Format("1/{0} = {1}\n", m_lc[TrieRoot].Zero, prob));
				}
				else
				{
					sbVerbose.Append(string.Format("{0:0.000}\n", prob));
				}
            }
            
			if (iLength == 0)
			{
                // ngram contains no tokens
                if (fVerbose)
				{
					sbVerbose.Append("\n");
					outstr = sbVerbose.ToString();
				}
				return prob;
			}

			int l = -1;
			// Walks from the unigram (i = end, l = 1) up to longer histories. Each level mixes its
			// discounted estimate with the result of the level below.
			for (int i = end; i >= iOffset; --i)
			{
				l = end - i + 1;
				if (l > m_Order)
				{
					--l;
					break;
				}
				int parent = TrieRoot;
				for (int j = i; j < end; ++j)
				{
					parent = m_ht.Walk(parent, rgi[j]);
				}
				// A missing history, or one that was never a parent, ends the recursion. l is
				// stepped back so it counts only the levels actually used.
				if (parent == m_ht.Nil || m_lc[parent].Denom == 0)
				{
					if (fVerbose)
					{
						string sHistory = PrintTokens(rgi, i, l - 1);
						sbVerbose.Append(string.Format("\tCouldn't find history ({0}); exiting loop.\n", sHistory));
					}
					--l;
					break;
				}
				double bo = NodeComputeBackoff(parent);
				int child = m_ht.Walk(parent, rgi[end]);
				double q = 0.0;
				if (child != m_ht.Nil && m_lc[child].Num > 0)
				{
					// For example, Num 3, Denom 10 and discount 0.7 give q = 0.23. With Zero 4, bo
					// = 0.28, and prob = 0.23 + 0.28 * lower.
					q = (m_lc[child].Num - Discount) / m_lc[parent].Denom;
				}
				double old_prob = prob;
				prob = q + bo * prob;
				if (fVerbose)
				{
					string lastWord = m_vocab[rgi[i + l - 1]];
					string sHist = PrintTokens(rgi, i, l - 1);
					sbVerbose.Append(string.Format("\tp({0}|{1}) = {2:0.000} + {3:0.000} * {4:0.000} = {5:0.000}\n",
							lastWord, sHist, q, bo, old_prob, prob));
					sbVerbose.Append(string.Format("\t\tq({0}|{1}) = (N({0}) - d)/D({1}) = ({2:0.000} - {3:0.000}) / {4:0.000} = {5:0.000}\n",
						lastWord, sHist, (child != m_ht.Nil) ? m_lc[child].Num : 0, Discount, m_lc[parent].Denom, q));
					sbVerbose.Append(string.Format("\t\tbo({0}) = (Z({0}) * d) / D({0}) = ({1:0.000} * {2:0.000}) / {3:0.000} = {4:0.000}\n",
						sHist, m_lc[parent].Zero, Discount, m_lc[parent].Denom, bo));
				}
			}
			if (rgi[end] == m_vocab.Unk)
			{
				prob *= OOVPenalty;
				if (fVerbose)
				{
					sbVerbose.Append(string.Format("\tOOVPenalty = {0}\n", OOVPenalty));
				}
			}
			// The floor keeps NGramLogprob finite.
			if (prob < ZeroProb)
			{
				prob = ZeroProb;
			}
			if (fVerbose)
			{
				string sHist = PrintTokens(rgi, end - l + 1, l - 1);
				string lastWord = m_vocab[rgi[end]];
				sbVerbose.Append(string.Format("Final P({0}|{1}) = {2}\n", lastWord, sHist, prob));
				outstr = sbVerbose.ToString();
			}
			return prob;
		}

		public bool canBulk { get { return false; } }

		public void bulkLoad(ICollection<int[]> ngramList, out double[] probs)
		{
			throw new Exception("not implemented");
		}

		public void bulkLoad(ICollection<string[]> ngramList, out double[] probs)
		{
			throw new Exception("not implemented");
		}

		public void FlushCache()
		{
			/* NOOP */
		}

		public IVocab Vocab { get { return m_vocab; } }

        #endregion
        #region Private Methods

        /// <summary>
        /// This is the mass freed by discounting: each of Zero distinct children gave up Discount.
        /// For example, Zero 2, Denom 5 and discount 0.7 give 0.28. A node with Denom 0 returns
        /// 1.0, and an id outside the trie returns -1.0.
        /// </summary>
        private double NodeComputeBackoff(int nodeId)
		{
			if (nodeId >= TrieRoot && nodeId < m_ht.Max)
			{
				if (m_lc[nodeId].Denom == 0)
				{
					return 1.0;
				}
				return (double)(m_lc[nodeId].Zero) * Discount / m_lc[nodeId].Denom;
			}
			return -1.0;
		}

		private int GetDepth(int i)
		{
			int count = 0;
			while (i != TrieRoot)
			{
				i = m_ht.Parent(i);
				++count;
			}
			return count;
		}

		private int[] GetLabels(int i)
		{
			List<int> r = new List<int>();
			while (i != TrieRoot)
			{
				r.Add(m_ht.Label(i));
				i = m_ht.Parent(i);
			}
			r.Reverse();
			return r.ToArray();
		}

		/// <summary>
		/// Shifts left and drops the oldest token, so rgi always holds the last rgi.Length tokens.
		/// </summary>
		private void Push(int[] rgi, int iNew)
		{
			for (int i = 0; i < rgi.Length - 1; ++i)
			{
				rgi[i] = rgi[i + 1];
			}
			rgi[rgi.Length - 1] = iNew;
		}

		private string PrintProb(double p, ArpaFormat f)
		{
			string s = "";
			if (f == ArpaFormat.prob)
			{
				if (p < ZeroProb)
				{
					p = ZeroProb;
				}
				// InvariantCulture keeps '.' as the decimal separator whatever the machine locale.
				s = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.00000000}", p);
			}
			else if (f == ArpaFormat.log10)
			{
				// Probabilities at or below ZeroProb are printed as the fixed -99 rather than
				// their computed log.
				if (p <= ZeroProb)
				{
					s = "-99       ";
				}
				else
				{
					s = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.00000000}", System.Math.Log10(p));
				}
			}
			else
			{
				s = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", p);
			}
			return s;
		}

		#endregion

		/// <summary>
		/// absolute discount subtracted from each observed count
		/// </summary>
		public double Discount { get{ return m_Discount;} set { m_Discount = value; } }

		public bool InterpolateWithUniform { get{ return m_InterpolateWithUniform;} set { m_InterpolateWithUniform = value; } }

		/// <summary>
		/// set if we want to re-trace probability steps from log dump
		/// </summary>
		public string DebugString { get; set; }

		#region Tokenmap Exceptions
		/// <summary>
		/// Builds the tokenmap file name belonging to a language model file.
		/// </summary>
		/// <param name="lmFile"></param>
		/// <param name="tokmapFile"></param>
		public static void GetTokCodeFileName(string lmFile, out string tokmapFile)
		{
			tokmapFile = lmFile;
			//append the tokenmap extension
			tokmapFile = tokmapFile + ".mmtmcb";
		}
		public static string GetTokCodeFilePath(string lmFile, List<string> searchPaths, out bool fLocal)
		{
			fLocal = true;
			string temp = lmFile;
			// A name with '@' after its first character is cut at the last '@' and marked
			// non-local before the extension is added.
			int atPos = temp.LastIndexOf('@');
			if (atPos > 0)
			{
				temp = temp.Remove(atPos);
				fLocal = false;
			}
			temp = temp + ".mmtmcb";
			return FileMisc.FindPathToFile(searchPaths, temp);
		}
		#endregion
	}
}
