/*
 * Sparse vector stored as a singly linked list of (index, value) nodes kept in ascending index
 * order, with an IVocab that maps names to indices and gives the dimension. Lookups and sets walk
 * the list, while AffineUpdateInPlace and Dot merge two sorted lists in a single pass, so every
 * change must keep the order ascending with no repeated index. Nodes are never removed, even when
 * their value becomes zero.
 */
using System;
using Common.Text;

namespace Common.MachineLearning
{
	public class NamedSparseFeatureVector : FeatureVector
	{
		protected IVocab m_vocab;
		protected Feat m_featFirst;

		public NamedSparseFeatureVector(IVocab iv)
		{
			m_vocab = iv;
			m_featFirst = null;
		}

		/// <summary>
		/// Copies only the nonzero entries of the dense vector; the list starts out empty.
		/// </summary>
		public NamedSparseFeatureVector(IVocab iv, DenseFeatureVector dfv)
		{
			m_vocab = iv;
			for (int i = 0; i < dfv.Dimensions; i++)
			{
				double d = dfv[i];
				if (d != 0.0)
					this[i] = d;
			}
		}

		/// <summary>
		/// The dense length comes from the vocabulary size, so a stored index at or above it would
		/// fall outside the array.
		/// </summary>
		public DenseFeatureVector ToDenseFeatureVector()
		{
			DenseFeatureVector ret = new DenseFeatureVector(Dimension);
			for (Feat f = m_featFirst; f != null; f = f.Next)
				ret[f.Index] = f.Value;
			return ret;
		}

		public int Dimension { get { return m_vocab.VocabSize; } }

		/// <summary>
		/// Converts the name to an index through the vocabulary and then uses the integer indexer.
		/// </summary>
		public double this[string s]
		{
			get { return this[m_vocab[s]]; }
			set { this[m_vocab[s]] = value; }
		}

		public double this[int index]
		{
			get
			{
				// Stops as soon as it passes the requested index, which relies on the ascending
				// order; an index with no node reads as 0.
				for (Feat f = m_featFirst; f != null && f.Index <= index; f = f.Next)
					if (f.Index == index)
						return f.Value;
				return 0.0;
			}
			// Inserts a new node before the first node with a larger index, or overwrites the node
			// with an equal index; assigning 0 still stores a node.
			set
			{
				Feat fPrev = null;
				Feat f = m_featFirst;
				while (true) {
					if (f == null || f.Index > index) {
						// We haven't got to this feature yet (or we're at the end of the list).
						// Make a new feature and insert it into the list
						Feat fNew = new Feat(index, value);
						fNew.Next = f;
						if (fPrev == null) {
							m_featFirst = fNew;
						} else {
							fPrev.Next = fNew;
						}
						break;
					} else if (f.Index == index) {
						f.Value = value;
						break;
					} else {
						fPrev = f;
						f = f.Next;
					}
				}
			}
		}

		/// <summary>
		/// The copy shares the vocabulary object but gets its own chain of nodes.
		/// </summary>
		public override FeatureVector Copy()
		{
			NamedSparseFeatureVector ret = new NamedSparseFeatureVector(m_vocab);
			ret.m_featFirst = Feat.DeepCopy(m_featFirst);
			return ret;
		}

		public override FeatureVector Scale (double c)
		{
			FeatureVector ret = Copy();
			ret.ScaleInPlace(c);
			return ret;
		}

		public override void ScaleInPlace(double c)
		{
			for (Feat f = m_featFirst; f != null; f = f.Next)
				f.Value *= c;
		}

		
		public override FeatureVector AffineUpdate(double dScalar1, FeatureVector fv, double dScalar2)
		{
			FeatureVector ret = Copy();
			ret.AffineUpdateInPlace(dScalar1, fv, dScalar2);
			return ret;
		}

		/// <summary>
		/// Merges fv's sorted list into this one: indices only here are scaled by dScalar1, and
		/// indices only in fv get new nodes holding fv's value times dScalar2. Indices in both get
		/// this*dScalar1 + fv*dScalar2. Example: {1:2, 4:1} with scalar 1 and {2:3, 4:5} with
		/// scalar 2 gives {1:2, 2:6, 4:11}.
		/// </summary>
		public override void AffineUpdateInPlace(double dScalar1, FeatureVector fv, double dScalar2)
		{
			Feat fPrev = null;
			Feat f = m_featFirst;
			Feat g = ((NamedSparseFeatureVector)fv).m_featFirst;
			while (f != null && g != null)
			{
				if (f.Index < g.Index)
				{
					f.Value *= dScalar1;
					fPrev = f;
					f = f.Next;
				}
				else if (g.Index < f.Index)
				{
					// Copies fv's node rather than linking it, so fv's own list is left untouched.
					Feat h = new Feat(g);
					h.Value *= dScalar2;
					h.Next = f;
					if (fPrev == null)
						m_featFirst = h;
					else
						fPrev.Next = h;
					fPrev = h;
					g = g.Next;
				}
				else
				{
					f.Value = f.Value * dScalar1 + g.Value * dScalar2;
					fPrev = f;
					f = f.Next;
					g = g.Next;
				}
			}
			// Once fv is exhausted, the remaining nodes here only need scaling.
			while (f != null)
			{
				f.Value *= dScalar1;
				f = f.Next;
			}
			// Once this list is exhausted, fPrev is its last node, so fv's remaining nodes are
			// appended after it in order.
			while (g != null)
			{
				Feat h = new Feat(g);
				h.Value *= dScalar2;
				if (fPrev == null)
					m_featFirst = h;
				else
					fPrev.Next = h;
				fPrev = h;
				g = g.Next;
			}
		}
		
		/// <summary>
		/// Walks both sorted lists together and multiplies only where the indices match.
		/// </summary>
		public override double Dot(FeatureVector y)
		{
			Feat x0 = m_featFirst;
			Feat y0 = ((NamedSparseFeatureVector)y).m_featFirst;
			double dSum = 0.0;
			while (x0 != null && y0 != null)
			{
				if (x0.Index < y0.Index)
					x0 = x0.Next;
				else if (y0.Index < x0.Index)
					y0 = y0.Next;
				else
				{
					dSum += x0.Value * y0.Value;
					x0 = x0.Next;
					y0 = y0.Next;
				}
			}
			return dSum;
		}

		/// <summary>
		/// One stored entry of the list.
		/// </summary>
		protected class Feat
		{
			public int Index;
			public double Value;
			public Feat Next;
			public Feat(int index, double value)
			{
				Index = index;
				Value = value;
				Next = null;
			}

			/// <summary>
			/// Copies the index and value but not the link, so the new node starts detached.
			/// </summary>
			public Feat(Feat i)
			{
				Index = i.Index;
				Value = i.Value;
				Next = null;
			}

			/// <summary>
			/// Rebuilds the whole chain from i in the same order; a null head gives null.
			/// </summary>
			public static Feat DeepCopy(Feat i)
			{
				Feat n1 = null;
				Feat n2 = null;
				Feat i1 = i;
				while (i1 != null)
				{
					Feat n = new Feat(i1);
					if (n2 != null)
						n2.Next = n;
					else
						n1 = n;
					i1 = i1.Next;
					n2 = n;
				}
				return n1;
			}
		}
	}
}
