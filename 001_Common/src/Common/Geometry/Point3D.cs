using System;

namespace Common.Geometry
{
    /// <summary>
    /// A point (or vector) in three dimensions.
    /// </summary>
    public class Point3D
    {
        public float X;
        public float Y;
        public float Z;

        public Point3D(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>
        /// The normal of the plane through a, b and c: (b - a) x (c - a).
        /// </summary>
        public static Point3D Normal(Point3D a, Point3D b, Point3D c)
        {
            float ux = b.X - a.X, uy = b.Y - a.Y, uz = b.Z - a.Z;
            float vx = c.X - a.X, vy = c.Y - a.Y, vz = c.Z - a.Z;
            // Cross product, not normalized: its length is twice the area of triangle abc, and it
            // is the zero vector when the points are collinear.
            return new Point3D(uy * vz - uz * vy, uz * vx - ux * vz, ux * vy - uy * vx);
        }

        public Point3D Scale(float f)
        {
            return new Point3D(X * f, Y * f, Z * f);
        }

        public float Dot(Point3D p)
        {
            return X * p.X + Y * p.Y + Z * p.Z;
        }

        public float L2Norm
        {
            get { return (float)Math.Sqrt(Dot(this)); }
        }
    }
}
