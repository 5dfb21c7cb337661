/*
 * Builds a convex hull in any dimension d of at least 2 by adding points one at a time, storing
 * the hull as oriented hyperplanes that each pass through exactly d point indices. Nothing is
 * built until d points exist, and the d-th point creates one plane twice with opposite
 * orientations. Each later point removes every plane that sees it and replaces each removed plane
 * with d candidates, each swapping one vertex for the new point. A candidate survives only if no
 * other removed plane produced it and its old vertices are still in use. m_liRefcount, kept
 * index-aligned with m_lp, counts the planes that use each point.
 */
using System;
using System.Collections.Generic;
using Common.LinearAlgebra;

namespace Common.Geometry
{
	public class ConvexHull
	{
		/// <summary>
		/// A plane Coeffs·x = Const through the points indexed by Point, with Mult (+1 or -1)
		/// choosing which side counts as outside.
		/// </summary>
		public class Hyperplane : IComparable<Hyperplane>
		{
			public double Const;
			public double Mult;
			public ColumnVector<double> Coeffs;
			public int[] Point;
			/// <summary>
			/// Sum and sum of squares of the 1-based indices, so index 0 still contributes;
			/// CompareTo tries these cheap keys before comparing PointsSorted.
			/// </summary>
			public int PointSum;
			public int PointSumSq;
			public int[] PointsSorted;

			// These points are the original points, the last one is the new point
			public Hyperplane(List<ColumnVector<double>> lp, int iDimension, bool fNegate)
			{
				Point = new int[iDimension];
				for (int i = 0; i < iDimension; i++)
				{
					Point[i] = i;
				}
				Mult = fNegate ? -1 : 1;
				FinishConstructor(lp);
			}
			// These points are the original points, the last one is the new point
			public Hyperplane(List<ColumnVector<double>> lp, Hyperplane h, int iDimToReplace, int iNewPoint)
			{
				Point = (int[])h.Point.Clone();
				int iDimVal = Point[iDimToReplace];
				Point[iDimToReplace] = iNewPoint;
				Mult = 1;
				FinishConstructor(lp);
				// Orients the plane so the dropped vertex lies on its inside; Inside accepts
				// points up to 1e-5 outside.
				if (!Inside(lp[iDimVal]))
				{
					Mult = -1;
				}
			}

			private void FinishConstructor(List<ColumnVector<double>> lp)
			{
				// FindCoeffs solves for c·x = 1, so Const should come out near 1; CheckHyperplane
				// throws if any vertex is more than 0.001 off the plane.
				Coeffs = FindCoeffs(lp, Point);
				Const = MatrixAlgorithms.Dot(Coeffs, lp[Point[0]]);

				CheckHyperplane(lp);

				PointSumSq = PointSum = 0;
				foreach (int i in Point)
				{
					int iVal = i + 1;
					PointSum += iVal;
					PointSumSq += iVal * iVal;
				}
				PointsSorted = (int[])Point.Clone();
				Array.Sort(PointsSorted);
			}

			private void CheckHyperplane(List<ColumnVector<double>> lp)
			{
				foreach (int i in Point)
				{
					if (Math.Abs(Dist(lp[i])) > 0.001)
					{
						throw new Exception("bad hyperplane!");
					}
				}
			}

			/// <summary>
			/// Row i of A holds the coordinates of vertex i, and solving A c = 1 gives c·x = 1 at
			/// every vertex; a plane through the origin has no such c.
			/// </summary>
			private ColumnVector<double> FindCoeffs(List<ColumnVector<double>> lp, int[] Points)
			{
				int iDim = Points.Length;
				Matrix<double> A = new Matrix<double>(iDim, iDim);
				for (int i = 0; i < iDim; i++)
				{
					for (int j = 0; j < iDim; j++)
					{
						A[i,j] = lp[Points[i]][j, 0];
					}
				}
				ColumnVector<double> cvOut = new ColumnVector<double>(iDim);
				ColumnVector<double> cvIn = new ColumnVector<double>(iDim);
				for (int i = 0; i < iDim; i++)
				{
					cvIn[i, 0] = 1;
				}
				LinearSolver.Solve(A, cvIn, cvOut);
				return cvOut;
			}

			public void FlipHyperplane()
			{
				Mult = -Mult;
			}

			/// <summary>
			/// The value is scaled by the length of Coeffs, so it is not a Euclidean distance; it
			/// is positive on the outside once Mult is applied.
			/// </summary>
			public double Dist(ColumnVector<double> p)
			{
				return Mult * (MatrixAlgorithms.Dot(Coeffs, p) - Const);
			}

			/// <summary>
			/// Outside and Inside overlap, so a point within 1e-5 of the plane passes both.
			/// </summary>
			public bool Outside(ColumnVector<double> p)
			{
				return Dist(p) >= -0.00001;
			}
			public bool Inside(ColumnVector<double> p)
			{
				return Dist(p) <= 0.00001;
			}

			public bool SamePoints(Hyperplane h)
			{
				return CompareTo(h) == 0;
			}

			/// <summary>
			/// Compares vertex sets without regard to order. Example: 0-based {0,3} and {1,2} both
			/// sum to 5 (1+4 and 2+3), but their squares, 17 and 13, differ.
			/// </summary>
			public int CompareTo(Hyperplane other)
			{
				int a = this.PointSum - other.PointSum;
				if (a != 0)
				{
					return a;
				}
				a = this.PointSumSq - other.PointSumSq;
				if (a != 0)
				{
					return a;
				}
				for(int i = 0; i < this.PointsSorted.Length; i++)
				{
					a = this.PointsSorted[i] - other.PointsSorted[i];
					if (a != 0)
					{
						return a;
					}
				}
				return 0;
			}
		}

		protected int m_iDimension;
		protected List<ColumnVector<double>> m_lp;
		protected List<Hyperplane> m_lh;
		protected List<int> m_liRefcount;

		public ConvexHull(int iDimension)
		{
			if (iDimension < 2)
			{
				throw new Exception("dimension must be >= 2");
			}
			m_iDimension = iDimension;
			m_lp = new List<ColumnVector<double>>();
			m_lh = new List<Hyperplane>();
			m_liRefcount = new List<int>();
		}
		public void AddPoint(ColumnVector<double> p)
		{
			m_lp.Add(p);

			if (m_lp.Count < m_iDimension)
			{
				// not enough points yet. (if the dimension is d, one has to add d points before
				// it can generate any hyperplanes.)
				return;
			}
			else if (m_lp.Count == m_iDimension)
			{
				// adding the first hyperplane, so flip the vector (equations are set equal to
				// zero later on, so need opposites)
				m_lh.Add(new Hyperplane(m_lp, m_iDimension, true));
				m_lh.Add(new Hyperplane(m_lp, m_iDimension, false));
				for (int i = 0; i < m_iDimension; i++)
				{
					m_liRefcount.Add(2);
				}
				return;
			}
			
			// Recalculate
			m_liRefcount.Add(0);
			// The refcount entry just added keeps m_liRefcount aligned with m_lp, even when the
			// point turns out to be inside and the method returns early.
			List<Hyperplane> lhNew = new List<Hyperplane>();
			List<Hyperplane> lhToDelete = new List<Hyperplane>();
			
			// the index of the new point
			int iIndexNewPoint = m_lp.Count - 1;

			foreach (Hyperplane h in m_lh)
			{
				// Each visible plane, including one the point lies on within 1e-5, is removed, and
				// its d vertices each lose one use.
				if (h.Outside(p))
				{
					lhToDelete.Add(h);
					// makes sense, for all hyperplanes that are outside of the hyperplane require updating
					// form new hyperplains
					for (int i = 0; i < m_iDimension; i++)
					{
						// one less turning hyperplane on this node
						m_liRefcount[h.Point[i]]--;
						lhNew.Add(new Hyperplane(m_lp, h, i, iIndexNewPoint));
					}
				}
			}
			// The point is inside every plane, so the hull is unchanged.
			if (lhNew.Count == 0)
			{
				return;
			}

			foreach (Hyperplane h in lhToDelete)
			{
				m_lh.Remove(h);
			}

			// Sorting puts candidates with equal vertex sets next to each other; a ridge shared by
			// two removed planes yields the same set twice, and the loop drops every copy.
			// Example: sorted [A, B, B, C] keeps only A and C.
			lhNew.Sort();

			int iPos = 0;
			while (iPos < lhNew.Count)
			{
				if (iPos + 1 < lhNew.Count)
				{
					int icResult = lhNew[iPos].CompareTo(lhNew[iPos+1]);
					if (icResult == 0)
					{
						while (icResult == 0)
						{
							iPos++;
							if (iPos + 1 >= lhNew.Count)
							{
								break;
							}
							icResult = lhNew[iPos].CompareTo(lhNew[iPos + 1]);
						}
						iPos++;
						continue;
					}
				}

				// A candidate stays only if each of its old vertices still has a nonzero refcount;
				// a kept plane adds one use to all d vertices.
				Hyperplane h = lhNew[iPos++];
				int count = 1;
				for (int i = 0; i < m_iDimension; i++)
				{
					if (iIndexNewPoint != h.Point[i])
					{
						if ((count = m_liRefcount[h.Point[i]]) == 0)
						{
							break;
						}
					}
				}
				if (count != 0)
				{
					m_lh.Add(h);
					for (int i = 0; i < m_iDimension; i++)
					{
						m_liRefcount[h.Point[i]]++;
					}
				}
			}

			// Check
			foreach (ColumnVector<double> pt in m_lp)
			{
				// Throws if any stored point lies more than 1e-5 outside any plane.
				foreach (Hyperplane h in m_lh)
				{
					if (!h.Inside(pt))
					{
						throw new Exception("bad hyperplane!");
					}
				}
			}
		}
	}
}
