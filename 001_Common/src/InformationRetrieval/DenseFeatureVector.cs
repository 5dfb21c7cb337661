/*
 * Feature vector backed by a plain double array, implementing FeatureVector's arithmetic element
 * by element. Operations that take a second vector cast it to DenseFeatureVector and loop over
 * this vector's length, so the other must be dense and at least as long.
 */
using System;
using System.Text;

namespace Common.MachineLearning
{
	[System.Serializable]
	public class DenseFeatureVector : FeatureVector
	{
		public double[] m_values;

		/// <summary>
		/// Leaves m_values null, so Dimensions and the arithmetic throw until m_values is assigned.
		/// </summary>
		public DenseFeatureVector()
		{
			m_values = null;
		}

		public DenseFeatureVector(int dimension)
		{
			m_values = new double[dimension];
		}

		/// <summary>
		/// Copies rgd, so later changes to the caller's array do not affect this vector.
		/// </summary>
		public DenseFeatureVector(double[] rgd)
		{
			m_values = new double[rgd.Length];
			Array.Copy(rgd, m_values, m_values.Length);
		}

		public override FeatureVector Copy()
		{
			DenseFeatureVector d = new DenseFeatureVector(Dimensions);
			Array.Copy(m_values, d.m_values, m_values.Length);
			return d;
		}

		public int Dimensions
		{
			get { return m_values.Length; }
		}

		public double this[int i]
		{
			get
			{
				return m_values[i];
			}
			set
			{
				m_values[i] = value;
			}
		}

		/// <summary>
		/// Returns a scaled copy and leaves this vector unchanged.
		/// </summary>
		public override FeatureVector Scale(double c)
		{
			DenseFeatureVector ret = (DenseFeatureVector)Copy();
			ret.ScaleInPlace(c);
			return ret;
		}

		public override void ScaleInPlace(double c)
		{
			for (int i = 0; i < m_values.Length; i++ )
				m_values[i] *= c;
		}

		/// <summary>
		/// Returns a new vector with this[k] * dScalar1 + fv[k] * dScalar2. Example: [1,2] with
		/// scalar 1 and [3,4] with scalar -1 gives [-2,-2].
		/// </summary>
		public override FeatureVector AffineUpdate(double dScalar1, FeatureVector fv, double dScalar2)
		{
			DenseFeatureVector dfv1 = this;
			DenseFeatureVector dfv2 = (DenseFeatureVector)fv;
			DenseFeatureVector dfv = new DenseFeatureVector(dfv1.m_values.Length);
			for (int k = 0; k < dfv1.m_values.Length; k++)
				dfv.m_values[k] = dfv1.m_values[k] * dScalar1 + dfv2.m_values[k] * dScalar2;
			return dfv;
		}

		/// <summary>
		/// Same combination as AffineUpdate, but written into this vector's own array.
		/// </summary>
		public override void AffineUpdateInPlace(double dScalar1, FeatureVector fv, double dScalar2)
		{
			DenseFeatureVector dfv1 = this;
			DenseFeatureVector dfv2 = (DenseFeatureVector)fv;
			for (int k = 0; k < dfv1.m_values.Length; k++)
				dfv1.m_values[k] = dfv1.m_values[k] * dScalar1 + dfv2.m_values[k] * dScalar2;
		}


		public override double Dot(FeatureVector f)
		{
			DenseFeatureVector x = this;
			DenseFeatureVector y = (DenseFeatureVector)f;
			double dTotal = 0.0;
			for (int i = 0; i < x.m_values.Length; i++)
				dTotal += x.m_values[i] * y.m_values[i];
			return dTotal;
		}

		/// <summary>
		/// Dot product with a raw array, bounded by this vector's length.
		/// </summary>
		public static double operator *(DenseFeatureVector a, double[] b)
		{
			double dTotal = 0.0;
			for (int i = 0; i < a.m_values.Length; i++)
				dTotal += a.m_values[i] * b[i];
			return dTotal;
		}
		/// <summary>
		/// Each value is padded to width 6 with four significant digits, e.g. [1, 2.5] prints as "[
		/// 1,    2.5]".
		/// </summary>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("[");
			for (int i = 0; i < m_values.Length; i++) {
				if (i != 0)
					sb.Append(", ");
				sb.AppendFormat("{0,6:g4}", m_values[i]);
			}
			sb.Append("]");
			return sb.ToString();
		}

	}
}
