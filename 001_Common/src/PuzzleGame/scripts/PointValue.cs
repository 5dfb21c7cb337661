using System;
using Common.Numeric;

namespace Common.Optimization
{
    // An ordered pair of Point and its value on an objective function.
    public class PointValue : IComparable<PointValue> {
        public Point Point;
        public double Value;
        public PointValue(PointValue pv) : this(pv.Point, pv.Value) { }
        /// <summary>
        /// Stores a copy of p, so callers may keep mutating their own point.
        /// </summary>
        public PointValue(Point p, double d) { this.Point = new Point(p); Value = d; }

        /// <summary>
        /// Writes into the existing Point without resizing it.
        /// </summary>
        public void Assign(PointValue pv) {
            this.Point.Assign(pv.Point);
            Value = pv.Value;
        }

        // Hack for sorting.
        public int CompareTo(PointValue other) { return Math.Sign(this.Value - other.Value); }
        public override string ToString() { return Value.ToString() + "  " + Point.ToString(); }
    }
}
