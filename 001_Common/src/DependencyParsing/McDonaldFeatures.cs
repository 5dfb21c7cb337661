/*
 * Turns a head–child pair into hashed integer feature ids for an IFeatureConsumer. NewSentence
 * must run first for each sentence. It fills a padded list of word, stem and tag hashes, plus
 * tables of the distinct tags found between any two positions. GetFeatures reads those tables to
 * emit lexical, stem, context-tag and between-tag templates. It runs them twice: once with a
 * bucketed distance and once with distance 0. The buffers are reused from sentence to sentence and
 * grow as needed.
 */
using System;
using System.Collections.Generic;
using Common.Collections;
using Common.LinearAlgebra;
using Common.Numeric;

namespace Common.DependencyParsing
{
	/// <summary>
	/// Features from Factored Dependency Parsing Models
	/// These are specific to the modified algorithms in Eisner and McDonald,
	/// but are general enough for greedy parsing.
	/// </summary>
	public class McDonaldFeatures : IFeaturizer
	{
		private const int P1 = 6079;
		private const int P2 = 36954241;
		private const int P3 = 1306531647;
		private const int P4 = 1011351809;
		private const int P5 = 1909446335;
		private const int P6 = -1772330623;

		private enum T
		{
			Bias,
			ParentWordPOS, ParentWord, ParentPOS,
			ChildWordPOS, ChildWord, ChildPOS,
			ParentChildWord, ParentChildPOS, ParentChildWordPOS,
			PosWordPos, WordWordPos, WordPosPos, WordPosWord,
			ParentStemPOS, ParentStem, ChildStemPOS, ChildStem,
			ParentChildStem, ParentChildStemPOS,
			PosStemPos, StemStemPos, StemPosPos, StemPosStem,
			PosInner, PosOuter, PosRight, PosLeft, PosBetween
		}

	// description of a token abstracted from its Sentence.Token
		public class DigestedToken
		{
			public int Word;
			public int Stem;
			public int PartOfSpeech;

			public DigestedToken() { }
			/// <summary>
			/// Sets Word and PartOfSpeech only, leaving Stem unset.
			/// </summary>
			public DigestedToken(Sentence.Token t)
			{
				Word = DependencyLabeling.PreppedSentence.Hash(t.Word);
				PartOfSpeech = DependencyLabeling.PreppedSentence.Hash(t.PartOfSpeech);
			}

			/// <summary>
			/// The padding markers get the same hash in all three fields, so their stem always
			/// equals their word.
			/// </summary>
			internal void SetToPre() { Stem = PartOfSpeech = Word = DependencyLabeling.PreppedSentence.Hash("<S>"); }
			internal void SetToRoot() { Stem = PartOfSpeech = Word = DependencyLabeling.PreppedSentence.Hash("__ROOT__"); }
			internal void SetToPost() { Stem = PartOfSpeech = Word = DependencyLabeling.PreppedSentence.Hash("</S>"); }

			internal void SetToToken(Sentence.Token t)
			{
				Word = DependencyLabeling.PreppedSentence.Hash(t.Word);
				// The stem is the first five characters, lowercased: "Running" gives "runni".
				Stem = DependencyLabeling.PreppedSentence.Hash((t.Word.Length > 5 ? t.Word.Substring(0, 5) : t.Word).ToLowerInvariant());
				PartOfSpeech = DependencyLabeling.PreppedSentence.Hash(t.PartOfSpeech);
			}
		}

		protected Sentence m_sent;
		/// <summary>
		/// The layout is 0 = sentence start, 1 = root, i+1 = token i, and Count+2 = sentence end.
		/// </summary>
		protected List<DigestedToken> m_tokens = new List<DigestedToken>();
		protected Matrix<int> m_tagCountBetween;
		protected List<XList<int>> m_tagListsByStart = new List<XList<int>>();
		protected HashSet<int> m_tags = new HashSet<int>();

		public void NewSentence(Sentence s)
		{
			m_sent = s;

			// fill the token array and array of tokens-in-windows
			while (m_tokens.Count < m_sent.Count + 3)
				m_tokens.Add(new DigestedToken());

			// Entries beyond Count+2 keep old data, but no lookup reaches them for this sentence.
			m_tokens[0].SetToPre();
			m_tokens[1].SetToRoot();
			var index = 2;
			foreach (var t in m_sent)
				m_tokens[index++].SetToToken(t);
			m_tokens[index].SetToPost();

			// build a tag count between N x N matrix
			var cols = s.Count + 2;
			// The matrix is replaced only when it is too small, so it keeps entries from earlier
			// sentences.
			if (m_tagCountBetween == null || m_tagCountBetween.Cols < cols)
				m_tagCountBetween = new Matrix<int>(cols, cols);
			while (m_tagListsByStart.Count < cols)
				m_tagListsByStart.Add(new XList<int>());
			var tagSet = m_tags;
			// For each start i, tagList collects distinct tags in order of first appearance. [i,j]
			// records how many distinct tags lie strictly between positions i and j.
			for (int i = 1; i < cols; i++)
			{
				var tagList = m_tagListsByStart[i];
				tagList.Clear();
				tagSet.Clear();

				var tag = m_tokens[i + 1].PartOfSpeech;
				tagList.Add(tag);
				tagSet.Add(tag);

				// The count is stored before j's own tag is added. Example: i=1, j=4 covers
				// m_tokens 2 and 3; if both have tag NN, the count is 1.
				for (int j = i + 2; j < cols; j++)
				{
					m_tagCountBetween[i, j] = tagList.Count;
					tag = m_tokens[j].PartOfSpeech;
					// The HashSet drops repeats, so the first count entries of the list are
					// exactly the distinct tags in between.
					if (tagSet.Add(tag))
						tagList.Add(tag);
				}
			}
		}

		public void GetFeatures(int parent, int child, IFeatureConsumer fc)
		{
			#region setup

			// correct for padding the sentence with extra 'words'
			parent++;
			// Moves both indexes into the padded layout; the root parent 0 becomes 1.
			child++;

			// dist is positive when the child is left of the parent. Magnitudes 1–5 are kept, 6–10
			// become 5 and anything over 10 becomes 10, with the sign kept: −7 becomes −5.
			var dist = parent - child;

			// flatten distance
			if (dist > 10)
				dist = 10;
			else if (dist > 5)
				dist = 5;
			if (dist < -10)
				dist = -10;
			else if (dist < -5)
				dist = -5;

			// The padding guarantees that parent−1 ≥ 0 and child+1 ≤ Count+2.
			var ph = m_tokens[parent];
			var pc = m_tokens[parent - 1];
			var pn = m_tokens[parent + 1];
			var ch = m_tokens[child];
			var cc = m_tokens[child - 1];
			var cn = m_tokens[child + 1];

			// Stem templates fire only when the stem hash differs from the word hash; "dog" has
			// stem "dog" and gets none.
			var oksp = ph.Stem != ph.Word;
			var okcp = ch.Stem != ch.Word;

			// distance, tags between
			var start = Math.Min(parent, child);
			var end = Math.Max(parent, child);
			// Both lookups are keyed by the left end, matching how NewSentence filled them.
			var betweens = m_tagCountBetween[start, end];
			var tagsBetween = m_tagListsByStart[start];

			#endregion

			for (int i = 0; i < 2; i++)
			{
				fc.AddBinaryFeature(GetFeatureId(dist, T.Bias));

				fc.AddBinaryFeature(GetFeatureId(dist, T.ParentWordPOS, ph.Word, ph.PartOfSpeech));
				fc.AddBinaryFeature(GetFeatureId(dist, T.ParentWord, ph.Word));
				fc.AddBinaryFeature(GetFeatureId(dist, T.ParentPOS, ph.PartOfSpeech));
				fc.AddBinaryFeature(GetFeatureId(dist, T.ChildWordPOS, ch.Word, ch.PartOfSpeech));
				fc.AddBinaryFeature(GetFeatureId(dist, T.ChildWord, ch.Word));
				fc.AddBinaryFeature(GetFeatureId(dist, T.ChildPOS, ch.PartOfSpeech));

				fc.AddBinaryFeature(GetFeatureId(dist, T.ParentChildWord, ph.Word, ch.Word));
				fc.AddBinaryFeature(GetFeatureId(dist, T.ParentChildPOS, ph.PartOfSpeech, ch.PartOfSpeech));
				fc.AddBinaryFeature(GetFeatureId(dist, T.ParentChildWordPOS, ph.Word, ch.Word, ph.PartOfSpeech,
					ch.PartOfSpeech));

				fc.AddBinaryFeature(GetFeatureId(dist, T.PosWordPos, ph.PartOfSpeech, ch.Word, ch.PartOfSpeech));
				fc.AddBinaryFeature(GetFeatureId(dist, T.WordWordPos, ph.Word, ch.Word, ch.PartOfSpeech));
				fc.AddBinaryFeature(GetFeatureId(dist, T.WordPosPos, ph.Word, ph.PartOfSpeech, ch.PartOfSpeech));
				fc.AddBinaryFeature(GetFeatureId(dist, T.WordPosWord, ph.Word, ph.PartOfSpeech, ch.Word));

				if (oksp)
				{
					fc.AddBinaryFeature(GetFeatureId(dist, T.ParentStemPOS, ph.Stem, ph.PartOfSpeech));
					fc.AddBinaryFeature(GetFeatureId(dist, T.ParentStem, ph.Stem));
					fc.AddBinaryFeature(GetFeatureId(dist, T.StemPosPos, ph.Stem, ph.PartOfSpeech, ch.PartOfSpeech));
				}
				if (okcp)
				{
					fc.AddBinaryFeature(GetFeatureId(dist, T.ChildStemPOS, ch.Stem, ch.PartOfSpeech));
					fc.AddBinaryFeature(GetFeatureId(dist, T.ChildStem, ch.Stem));
					fc.AddBinaryFeature(GetFeatureId(dist, T.PosStemPos, ph.PartOfSpeech, ch.Stem, ch.PartOfSpeech));
				}
				if (oksp || okcp)
				{
					fc.AddBinaryFeature(GetFeatureId(dist, T.ParentChildStem, ph.Stem, ch.Stem));
					fc.AddBinaryFeature(GetFeatureId(dist, T.ParentChildStemPOS, ph.Stem, ch.Stem, ph.PartOfSpeech,
						ch.PartOfSpeech));
					fc.AddBinaryFeature(GetFeatureId(dist, T.StemStemPos, ph.Stem, ch.Stem, ch.PartOfSpeech));
					fc.AddBinaryFeature(GetFeatureId(dist, T.StemPosStem, ph.Stem, ph.PartOfSpeech, ch.Stem));
				}

				fc.AddBinaryFeature(GetFeatureId(dist, T.PosInner, ph.PartOfSpeech,
					pn.PartOfSpeech, cc.PartOfSpeech, ch.PartOfSpeech));
				fc.AddBinaryFeature(GetFeatureId(dist, T.PosOuter, ph.PartOfSpeech,
					pc.PartOfSpeech, cn.PartOfSpeech, ch.PartOfSpeech));
				fc.AddBinaryFeature(GetFeatureId(dist, T.PosRight, ph.PartOfSpeech,
					pn.PartOfSpeech, cn.PartOfSpeech, ch.PartOfSpeech));
				fc.AddBinaryFeature(GetFeatureId(dist, T.PosLeft, ph.PartOfSpeech,
					pc.PartOfSpeech, cc.PartOfSpeech, ch.PartOfSpeech));

				// Emits one PosBetween feature for each distinct tag strictly between parent and
				// child.
				for (int j = betweens - 1; j >= 0; j--)
					fc.AddBinaryFeature(GetFeatureId(dist, T.PosBetween,
						ph.PartOfSpeech, ch.PartOfSpeech, tagsBetween[j]));

				// second pass repeats the features without distance
				dist = 0;
			}
		}

		#region Feature Hash

		/// <summary>
		/// Each part is multiplied by its own constant and the products are summed, wrapping in
		/// C#'s default unchecked int arithmetic. Because multipliers differ by position, (a,b) and
		/// (b,a) usually give different ids. Distinct features can still collide.
		/// </summary>
		private int GetFeatureId(int dist, T template)
		{
			return dist * P1 +
				P2 * (int) template;
		}

		private int GetFeatureId(int dist, T template, int a)
		{
			return dist * P1 +
				P2 * (int) template +
				a * P3;
		}

		private int GetFeatureId(int dist, T template, int a, int b)
		{
			return dist * P1 +
				P2 * (int) template +
				a * P3 +
				b * P4;
		}

		private int GetFeatureId(int dist, T template, int a, int b, int c)
		{
			return dist * P1 +
				P2 * (int) template +
				a * P3 +
				b * P4 +
				c * P5;
		}

		private int GetFeatureId(int dist, T template, int a, int b, int c, int d)
		{
			return dist * P1 +
				P2 * (int) template +
				a * P3 +
				b * P4 +
				c * P5 +
				d * P6;
		}

		#endregion
	}
}
