using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Common.Numeric {
	/// <summary>
	/// A point in space, represented as a list of coordinates.
	/// </summary>
    public class Point: List<double> {
		public Point() : base() {
		}

		public Point(IEnumerable<double> e) : base(e) {
		}
	

		/// <summary>
		/// Each coordinate becomes dScale * this[i] + dWeight * p[i] + dConst. A null p drops the
		/// middle term. The loop runs over this point's length, so p needs at least that many
		/// coordinates.
		/// </summary>
		public void AffineUpdate(double dScale, Point p, double dWeight, double dConst) {
			for( int i = 0; i < Count; i++ )
				this[i] = dScale * this[i] + (p != null ? dWeight * p[i] : 0) + dConst;
		}

		/// <summary>
		/// Copies only as many coordinates as this point already has. It never resizes.
		/// </summary>
		public void Assign(Point p) {
			for( int i = 0; i < Count; i++ )
				this[i] = p[i];
		}

		public double Norm() {
			return MyMath.Norm(ToArray());
		}
		
		/// <summary>
		/// Assumes points are the same length.
		/// </summary>
		public static Point operator+(Point pt1, Point pt2) {
			Point pt = new Point(pt1);
			pt.AffineUpdate(1, pt2, 1, 0);
			return pt;
		}
		
		/// <summary>
		/// Assumes points are the same length.
		/// </summary>
		public static Point operator-(Point pt1, Point pt2) {
			Point pt = new Point(pt1);
			pt.AffineUpdate(1, pt2, -1, 0);
			return pt;
		}

		public static Point operator*(double dScale, Point pt) {
			Point ptTemp = new Point(pt);
			ptTemp.AffineUpdate(dScale, null, 0, 0);
			return ptTemp;
		}

		/// <summary>
		/// Example output: &lt;1, 2.5&gt;.
		/// </summary>
		public override string ToString() {
			StringBuilder bldr = new StringBuilder();
			bldr.Append("<");
			bool fIsFirst = true;
			foreach( double o in this ) {
				if( fIsFirst )
					fIsFirst = false;
				else
					bldr.Append(", "); 
				bldr.Append(o);
			}
			bldr.Append(">");
			
			return bldr.ToString();
		}

		public double Distance(Point pt) {
			Point d = new Point(this);
            d.AffineUpdate(1, pt, -1, 0);
            return MyMath.Norm(d.ToArray());
		}
	}

	/// <summary>
	/// Represents an example being maximized along with its location.
	/// So a subproblem to maximization routines which find a point *AND* the value.
	/// </summary>
	public class PointValue : IComparable<PointValue> {
		/// <summary>
		/// The point is copied into a new Point, so later changes to the source do not affect this
		/// one.
		/// </summary>
		public PointValue(PointValue pv) : this(pv.Point, pv.Value) {}

		public PointValue(Point p, double d) {
			Point = new Point(p);
			Value = d;
		}
		public Point Point;
		public double Value;

		public void Assign(PointValue pv) {
			Point.Assign(pv.Point);
			Value = pv.Value;
		}

		/// <summary>
		/// Orders by Value alone. Math.Sign throws ArithmeticException when the difference is NaN.
		/// </summary>
		public int CompareTo(PointValue other) {
			return Math.Sign(Value-other.Value);
		}

		public override string ToString() {
			return Value + "  " + Point.ToString();
		}
	}
}
