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
				Normal = Point3D.Normal(lp[i], lp[j], lp[k]);
				Normal = Normal.Scale(1 / Normal.L2Norm);
				Base = Normal.Dot(lp[i]);
				float fSecond = Normal.Dot(lp[j]);
				float fThird = Normal.Dot(lp[k]);
			}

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
			else if (m_lp.Count == 3)
			{
				// Get normal of 2 -> 1
				m_lt.Add(new Triangle(m_lp, 0, 1, 2));
				m_lt.Add(new Triangle(m_lp, 0, 2, 1));
				m_liRefcount.Add(2);
				m_liRefcount.Add(2);
				m_liRefcount.Add(2);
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
                if (m_liRefcount[t.t.Second] == 0 || m_liRefcount[t.t.Third] == 0)
                {
                    continue;
                }

                bool fContainsReverse = false;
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


                m_lt.Add(t);
                m_liRefcount[iIndexNewPoint]++;
                m_liRefcount[t.t.Second]++;
                m_liRefcount[t.t.Third]++;
            }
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
