using System;

using System.Text;
using Common.Text;

namespace Common.Parsing.SplitMerge
{
    /// <summary>
    /// Class representing a subproduction in a split grammar.  A subproduction is
    /// a mapping from split numbers within a parent label to split numbers within
    /// the left and right children (if applicable).  Each subproduction has a
    /// count or log probability that the subproduction will be chosen.
    /// </summary>
    public class SubProd : IComparable<SubProd>
    {
        /// <summary>
        /// Split indices within the parent, left and right labels. iRight is 0 when the production
        /// has no right child.
        /// </summary>
        public int iParent;
        public int iLeft;
        public int iRight;
        public double dVal;
        public SubProd(int p, int l, int r, double v)
        {
            iParent = p;
            iLeft = l;
            iRight = r;
            dVal = v;
        }
        public SubProd(SubProd sp)
        {
            iParent = sp.iParent;
            iLeft = sp.iLeft;
            iRight = sp.iRight;
            dVal = sp.dVal;
        }
        public SubProd()
        {
            iParent = 0;
            iLeft = 0;
            iRight = 0;
            dVal = 0;
        }
        /// <summary>
        /// Formats as "parent,left,right:value", for example "1,0,2:-0.5".
        /// </summary>
        public override string ToString()
        {
            StringBuilder s = new StringBuilder();
            s.Append(iParent);
            s.Append(",");
            s.Append(iLeft);
            s.Append(",");
            s.Append(iRight);
            s.Append(":");
            s.Append(dVal);
            return s.ToString();
        }


        #region IComparable<SubProd> Members

        /// <summary>
        /// Orders by parent, then left, then right split index. dVal is ignored, so two
        /// subproductions with the same indices compare equal whatever their values.
        /// </summary>
        public int CompareTo(SubProd other)
        {
            if (iParent != other.iParent) return iParent.CompareTo(other.iParent);
            if (iLeft != other.iLeft) return iLeft.CompareTo(other.iLeft);
            if (iRight != other.iRight) return iRight.CompareTo(other.iRight);
            return 0;
        }
        #endregion
    }
}
