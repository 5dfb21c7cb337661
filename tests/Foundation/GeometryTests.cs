using System.Collections.Generic;
using System.Linq;
using Common.Geometry;
using Common.LinearAlgebra;
using Xunit;

namespace Tests.Foundation
{
    /// <summary>
    /// Geometry tests share s_points; each test copies before changing a point.
    /// </summary>
    public class GeometryTests
    {
        // The corners of the cube [1,2] x [3,4] x [5,6] (no face plane runs through the origin), then its centre.
        static readonly double[][] s_points = new[]
        {
            new double[] { 1, 3, 5 }, new double[] { 2, 3, 5 }, new double[] { 1, 4, 5 }, new double[] { 1, 3, 6 },
            new double[] { 2, 4, 5 }, new double[] { 2, 3, 6 }, new double[] { 1, 4, 6 }, new double[] { 2, 4, 6 },
            new double[] { 1.5, 3.5, 5.5 },
        };

        /// <summary>
        /// Exposes the hull's hyperplane list so the test can count the faces and read which points
        /// span them.
        /// </summary>
        class Hull : ConvexHull
        {
            public Hull() : base(3) { }
            public List<Hyperplane> Planes { get { return m_lh; } }
        }

        [Fact]
        public void ConvexHullOfACubeLeavesTheInsidePointOut()
        {
            // ConvexHull orients a new hyperplane by the point it replaces, so it needs points in general position:
            // corner k moves by (k*k/100, k/20, (k%3)/10), which leaves no four corners on one plane.
            Hull h = new Hull();
            for (int k = 0; k < s_points.Length; k++)
            {
                // A copy, so the shift below leaves s_points as the other test reads it.
                double[] p = (double[])s_points[k].Clone();
                if (k < 8)
                {
                    p[0] += k * k / 100.0;
                    p[1] += k / 20.0;
                    p[2] += (k % 3) / 10.0;
                }
                h.AddPoint(new ColumnVector<double>(p));
            }

            // Each of the six cube faces splits into two triangles: 12 planes.
            Assert.Equal(12, h.Planes.Count);
            HashSet<int> used = new HashSet<int>(h.Planes.SelectMany(pl => pl.Point));
            // All eight corners span some plane, and the centre, index 8, spans none.
            Assert.Equal(Enumerable.Range(0, 8), used.OrderBy(i => i));
            // A negative distance from every plane puts the centre inside.
            Assert.All(h.Planes, pl => Assert.True(pl.Dist(new ColumnVector<double>(new double[] { 1.5, 3.5, 5.5 })) < 0));
        }

        [Fact]
        public void ConvexHull3DOfACubeLeavesTheInsidePointOut()
        {
            ConvexHull3D h = new ConvexHull3D();
            foreach (double[] p in s_points)
                h.AddPoint(new Point3D((float)p[0], (float)p[1], (float)p[2]));

            // Each triangle holds three point references: 12 * 3 = 36.
            Assert.Equal(36, h.m_liRefcount.Sum());  // 12 triangles
            Assert.Equal(0, h.m_liRefcount[8]);
            Assert.All(h.m_liRefcount.Take(8), c => Assert.True(c > 0));

            // the first three points lie on one line: the hull starts from its two ends once a point lies off it
            ConvexHull3D line = new ConvexHull3D();
            foreach (Point3D p in new[] { new Point3D(0, 0, 0), new Point3D(1, 0, 0), new Point3D(2, 0, 0), new Point3D(0, 1, 0), new Point3D(0, 0, 1), new Point3D(1, 1, 1), new Point3D(0.6f, 0.4f, 0.4f) })
                line.AddPoint(p);
            Assert.Equal(18, line.m_liRefcount.Sum());  // 6 triangles
            // The middle point of the line, index 1, and the inside point, index 6, are no hull
            // vertices.
            Assert.Equal(new[] { 1, 6 }, Enumerable.Range(0, 7).Where(i => line.m_liRefcount[i] == 0));
        }
    }
}
