/*
 * Builds a 3D convex hull incrementally, storing triangles as index triples with unit normals
 * whose order sets the facing. Nothing is built until three points exist and the newest lies off
 * the line through the farthest earlier pair; the hull then starts as two opposite-facing copies
 * of one triangle. Each later point removes every triangle that sees it and fans new triangles
 * from the point to the removed edges. Only fans on the boundary of the removed region are kept,
 * while m_liRefcount tracks how many stored triangles use each point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Collections;

namespace Common.Geometry
{
	public class ConvexHull3D
	{
		public class Triangle
		{
			public Triple<int, int, int> t;
			public float Base;
			public Point3D Normal;

			public Triangle(List<Point3D> lp, int i, int j, int k)
			{
				t = new Triple<int, int, int>(i, j, k);
				// The normal follows vertex order, so swapping two indices reverses the facing;
				// Base is normal·p at the first vertex.
				Normal = Point3D.Normal(lp[i], lp[j], lp[k]);
				Normal = Normal.Scale(1 / Normal.L2Norm);
				Base = Normal.Dot(lp[i]);
				float fSecond = Normal.Dot(lp[j]);
				float fThird = Normal.Dot(lp[k]);
			}

			/// <summary>
			/// There is no tolerance here, so a point exactly on the plane counts as outside, while
			/// Inside allows 1e-5.
			/// </summary>
			public bool Outside(Point3D p)
			{
				return Normal.Dot(p) - Base >= 0;
			}
			public bool Inside(Point3D p)
			{
				return Normal.Dot(p) - Base <= 0.00001;
			}
		}

		public ConvexHull3D()
		{
			m_lp = new List<Point3D>();
			m_lt = new List<Triangle>();
			m_liRefcount = new List<int>();
		}

		public void AddPoint(Point3D p)
		{
			m_lp.Add(p);

			// Handle first 3 points specially.
			if (m_lp.Count < 3)
			{
				return;
			}
			else if (m_lt.Count == 0)
			{
				// The points so far lie on one line: start from its two ends and the first point off it.
				int a = 0, b = 1, k = m_lp.Count - 1;
				// Keeps a and b as the farthest pair found so far by squared distance, extending
				// the segment from either end.
				for (int i = 2; i < k; i++)
				{
					if (Dist2(a, i) > Dist2(a, b) && Dist2(a, i) >= Dist2(b, i))
						b = i;
					else if (Dist2(b, i) > Dist2(a, b))
						a = i;
				}
				while (m_liRefcount.Count < m_lp.Count)
					m_liRefcount.Add(0);
				// A zero cross product means the new point is on the line through a and b, so no
				// triangle is built and the next point tries again.
				if (Point3D.Normal(m_lp[a], m_lp[b], p).L2Norm == 0)
					return;
				// Get normal of 2 -> 1
				m_lt.Add(new Triangle(m_lp, a, b, k));
				// Swapping b and k reverses the normal, so together the two triangles face both
				// sides.
				m_lt.Add(new Triangle(m_lp, a, k, b));
				m_liRefcount[a] = m_liRefcount[b] = m_liRefcount[k] = 2;
				return;
			}

			// Recalculate; Yay!
			m_liRefcount.Add(0);
			List<Triangle> ltNew = new List<Triangle>();
			List<Triangle> ltToDelete = new List<Triangle>();

			// the index of the new point
            int iIndexNewPoint = m_lp.Count - 1;

			foreach (Triangle t in m_lt)
			{
				if (!t.Outside(p))
				{
					continue;
				}
				// A visible triangle (a,b,c) yields (n,a,b), (n,b,c) and (n,c,a), keeping its edge
				// order, and each of its vertices loses one use.
				ltToDelete.Add(t);

                // makes sense, for all hyperplanes that are outside of the hyperplane require updating
                // form new hyperplains
                ltNew.Add(new Triangle(this.m_lp, iIndexNewPoint, t.t.First, t.t.Second));
                ltNew.Add(new Triangle(this.m_lp, iIndexNewPoint, t.t.Second, t.t.Third));
                ltNew.Add(new Triangle(this.m_lp, iIndexNewPoint, t.t.Third, t.t.First));

                this.m_liRefcount[t.t.First]--;
                this.m_liRefcount[t.t.Second]--;
                this.m_liRefcount[t.t.Third]--;
			}
			if (ltNew.Count == 0)
			{
				return;
			}

			foreach (Triangle t in ltToDelete)
			{
				m_lt.Remove(t);
			}

            foreach (Triangle t in ltNew)
            {
                // Skips fans onto a vertex with no remaining use; these counts include triangles
                // already added earlier in this loop.
                if (m_liRefcount[t.t.Second] == 0 || m_liRefcount[t.t.Third] == 0)
                {
                    continue;
                }

                bool fContainsReverse = false;
                // If another new triangle holds the same edge reversed, two visible triangles
                // shared that edge, so it lies inside the removed region. Example: (n,a,b) and
                // (n,b,a) are both skipped.
                foreach (Triangle t2 in ltNew)
                {
                    if (t == t2)
                    {
                        continue;
                    }
                    if (t.t.Second == t2.t.Third && t.t.Third == t2.t.Second)
                    {
                        fContainsReverse = true;
                        break;
                    }
                }
                if (fContainsReverse)
                {
                    continue;
                }


                // Each kept triangle adds one use to the new point and to both edge vertices.
                m_lt.Add(t);
                m_liRefcount[iIndexNewPoint]++;
                m_liRefcount[t.t.Second]++;
                m_liRefcount[t.t.Third]++;
            }
		}

		private float Dist2(int i, int j)
		{
			float x = m_lp[i].X - m_lp[j].X, y = m_lp[i].Y - m_lp[j].Y, z = m_lp[i].Z - m_lp[j].Z;
			return x * x + y * y + z * z;
		}

		private IEnumerable<Pair<int, int>> VisiblePairs(Triangle t)
		{
            yield return new Pair<int,int>(t.t.First, t.t.Second);
			yield return new Pair<int, int>(t.t.Second, t.t.Third);
			yield return new Pair<int, int>(t.t.Third, t.t.First);
		}

		protected List<Point3D> m_lp;
		protected List<Triangle> m_lt;
		public List<int> m_liRefcount;
	}
}
