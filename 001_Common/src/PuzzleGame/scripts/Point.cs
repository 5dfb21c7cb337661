/*
 * A vector of doubles built on List<double>, with arithmetic done in one place through
 * AffineUpdate. The operators copy their left operand before updating it, so their inputs are left
 * unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common.Numeric;

namespace Common.Optimization
{
    public class Point : List<double> {
        public Point() { }
        public Point(IEnumerable<double> e) : base(e) { }

        /// <summary>
        /// Sets each element to dScale*this[i] + dWeight*p[i] + dConst. For example, scale 1,
        /// weight -1 and const 0 gives this - p. The loop runs over this vector's length, so p must
        /// have at least that many elements. A null p drops the middle term.
        /// </summary>
        public void AffineUpdate(double dScale, Point p, double dWeight, double dConst) {
            for (int i = 0; i < Count; i++)
                this[i] = (dScale * this[i]) + (p != null ? dWeight * p[i] : 0) + dConst;                
        }

        /// <summary>
        /// Copies element by element for this vector's length only; it neither grows nor shrinks
        /// the list.
        /// </summary>
        public void Assign(Point p) {
            for (int i = 0; i < Count; i++) {
                this[i] = p[i];
            }
        }

        public double Norm() {
            return Common.Numeric.MyMath.Norm(ToArray());
        }

        public static Point operator +(Point pt1, Point pt2) {
            Point ptRes = new Point(pt1);
            ptRes.AffineUpdate(1, pt2, 1, 0);
            return ptRes;
        }

        public static Point operator -(Point pt1, Point pt2) {
            Point ptRes = new Point(pt1);
            ptRes.AffineUpdate(1, pt2, -1, 0);
            return ptRes;
        }

        public static Point operator *(double dScale, Point pt) {
            Point ptRes = new Point(pt);
            ptRes.AffineUpdate(dScale, null, 0, 0);
            return ptRes;
        }

        /// <summary>
        /// Formats as &lt;1, 2, 3&gt;; an empty point gives &lt;&gt;.
        /// </summary>
        public override string ToString() {
            StringBuilder sb = new StringBuilder();
            sb.Append('<');

            bool bFirst = true;
            foreach(var x in this) {
                if (bFirst) bFirst = false;
                else sb.Append(", ");
                sb.Append(x);
            }
            sb.Append('>');
            return sb.ToString();
        }

        public double Distance(Point pt) {
            // Works on a copy, so this point is left unchanged.
            Point ptDiff = new Point(this);
            ptDiff.AffineUpdate(1, pt, -1, 0);
            return Common.Numeric.MyMath.Norm(ptDiff.ToArray());
        }
    }
}
