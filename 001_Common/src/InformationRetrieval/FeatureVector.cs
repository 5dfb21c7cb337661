/*
 * Declares the arithmetic that each concrete vector supplies (copy, scaling, the affine
 * combination x*s1 + y*s2, and the dot product) and defines the +, - and * operators on top of it.
 */
using System;

namespace Common.MachineLearning
{
	[System.Serializable]
	public abstract class FeatureVector
	{
		public abstract FeatureVector Copy();

		public abstract FeatureVector Scale(double c);
		public abstract void ScaleInPlace(double c);

		public abstract FeatureVector AffineUpdate(double dScalar1, FeatureVector fv, double dScalar2);
		public abstract void AffineUpdateInPlace(double dScalar1, FeatureVector fv, double dScalar2);

		public abstract double Dot(FeatureVector y);

		/// <summary>
		/// Returns a new vector; the subclasses in this document cast y to their own type, so both
		/// operands must be the same kind.
		/// </summary>
		public static FeatureVector operator+(FeatureVector x, FeatureVector y)
		{
			return x.AffineUpdate(1.0, y, 1.0);
		}

		public static FeatureVector operator-(FeatureVector x, FeatureVector y)
		{
			return x.AffineUpdate(1.0, y, -1.0);
		}

		/// <summary>
		/// Dot product, not element-wise multiplication.
		/// </summary>
		public static double operator*(FeatureVector x, FeatureVector y)
		{
			return x.Dot(y);
		}
	}
}
