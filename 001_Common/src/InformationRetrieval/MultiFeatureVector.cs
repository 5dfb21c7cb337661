/*
 * Vector made of an ordered list of component vectors of any FeatureVector type, with every
 * operation applied component by component. Operations that take a second vector pair component i
 * of each side, so both must have the same number of components, and each pair must be of
 * compatible types because each component casts its partner to its own type.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Common.MachineLearning
{
	[System.Serializable]
	public class MultiFeatureVector : FeatureVector
	{
		private List<FeatureVector> m_lfv = new List<FeatureVector>();
		public MultiFeatureVector()
		{
		}

		/// <summary>
		/// Deep copy, made through each component's own Copy.
		/// </summary>
		public override FeatureVector Copy()
		{
			MultiFeatureVector ret = new MultiFeatureVector();
			foreach (FeatureVector fv in m_lfv)
				ret.AddComponent(fv.Copy());
			return ret;
		}

		/// <summary>
		/// Stores the given vector itself, not a copy; components are paired by position, so the
		/// order in which they are added matters.
		/// </summary>
		public void AddComponent(FeatureVector f)
		{
			m_lfv.Add(f);
		}

		/// <summary>
		/// Returns the component itself, so changes made through it alter this vector.
		/// </summary>
		public FeatureVector this[int i]
		{
			get { return m_lfv[i]; }
			set { m_lfv[i] = value; }
		}

		/// <summary>
		/// Builds a new vector from each component's scaled copy and leaves this vector unchanged.
		/// </summary>
		public override FeatureVector Scale(double c)
		{
			MultiFeatureVector ret = new MultiFeatureVector();
			for (int i = 0; i < m_lfv.Count; i++)
				ret.AddComponent(m_lfv[i].Scale(c));
			return ret;
		}

		public override void ScaleInPlace(double c)
		{
			for (int i = 0; i < m_lfv.Count; i++)
				m_lfv[i].ScaleInPlace(c);
		}


		public override FeatureVector AffineUpdate(double dScalar1, FeatureVector fv, double dScalar2)
		{
			MultiFeatureVector fv1 = this;
			MultiFeatureVector fv2 = (MultiFeatureVector)fv;
			// The count check runs before any work, so a mismatch throws without building a
			// partial result.
			if (fv1.m_lfv.Count != fv2.m_lfv.Count)
				throw new Exception("Mismatched component count when adding MultiFeatureVectors");
			MultiFeatureVector ret = new MultiFeatureVector();
			for (int i = 0; i < fv1.m_lfv.Count; i++)
					ret.AddComponent(fv1.m_lfv[i].AffineUpdate(dScalar1, fv2.m_lfv[i], dScalar2));
			return ret;
		}

		public override void AffineUpdateInPlace(double dScalar1, FeatureVector fv, double dScalar2)
		{
			MultiFeatureVector fv1 = this;
			MultiFeatureVector fv2 = (MultiFeatureVector)fv;
			if (fv1.m_lfv.Count != fv2.m_lfv.Count)
				throw new Exception("Mismatched component count when adding MultiFeatureVectors");
			// Updates each component in place, so the components of this vector are modified
			// rather than replaced.
			for (int i = 0; i < fv1.m_lfv.Count; i++)
					fv1.m_lfv[i].AffineUpdateInPlace(dScalar1, fv2.m_lfv[i], dScalar2);
		}

		/// <summary>
		/// Sum of the component dot products. Example: components [1,2] and [3] dotted with [1,1]
		/// and [2] give 3 + 6 = 9.
		/// </summary>
		public override double Dot(FeatureVector f)
		{
			MultiFeatureVector fv1 = this;
			MultiFeatureVector fv2 = (MultiFeatureVector)f;
			if (fv1.m_lfv.Count != fv2.m_lfv.Count)
				throw new Exception("Mismatched component count when adding MultiFeatureVectors");
			double dTotal = 0.0;
			for (int i = 0; i < fv1.m_lfv.Count; i++)
				dTotal += fv1.m_lfv[i].Dot(fv2.m_lfv[i]);
			return dTotal;
		}

		/// <summary>
		/// Prints the components in order, e.g. "&lt;[     1],[     2]&gt;".
		/// </summary>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append('<');
			bool fFirst = true;
			foreach (FeatureVector fv in m_lfv)
			{
				if (fFirst)
					fFirst = false;
				else
					sb.Append(',');
				sb.Append(fv.ToString());
			}
			sb.Append('>');
			return sb.ToString();
		}
	}
}
