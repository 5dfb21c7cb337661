/*
 * Holds one grammar rule as integer symbol codes for a parent and one or two children, plus a
 * finite weight and a flag for rules that rewrite to a word. Print renders the rule through a
 * vocabulary, while ToString shows raw codes and the ID. Equals and GetHashCode look only at the
 * three labels, whereas CompareTo orders by left child, right child, weight, parent and then ID.
 */
using System;
using System.Text;
using System.Linq;

using Common.IO;
using Common.Collections;
using Common.Text;

namespace Common.Parsing
{
    /// <summary>
    ///     Representation of production in the form X -> Y Z (w).
    /// </summary>
    public class Production : IComparable<Production>
    {
        /// <summary>
        /// Numerical code of this production
        /// </summary>
        public int ProductionID;

        public int ParentLabel;//parent
        public int LeftChildLabel;//left child
        /// <summary>
        /// -1 marks a rule with a single child; Print, ToString, CompareTo and EqualCheck test
        /// against -1, while GetHashCode adds the right child only when it is above zero.
        /// </summary>
        public int RightChildLabel;//right child, -1 indicates no right child
        public double Weight;//weight assigned to this production
        public bool IsTerminal;//indicates whether it's I->word

        public Production(int id, int parent, int left, int right, double weight, bool isTerminal)
        {
            ProductionID = id;
            ParentLabel = parent;
            LeftChildLabel = left;
            RightChildLabel = right;
            // The labels and ID are assigned before this check, but a NaN or infinite weight
            // throws, so no object is returned.
            if (double.IsNaN(weight) || double.IsInfinity(weight))
            {
                throw new ArgumentException("weight must be finite.");
            }
            Weight = weight;
            IsTerminal = isTerminal;


        }

        public string Print(IVocab v)
        {
            StringBuilder sb = new StringBuilder(v[ParentLabel]);
            sb.Append(" -> ");
            sb.Append(v[LeftChildLabel]);
            // A binary rule prints as e.g. "NP -> DT NN"; with no right child only the left label
            // follows the arrow.
            if (RightChildLabel != -1)
            {
                sb.Append(" ");
                sb.Append(v[RightChildLabel]);
            }
            return sb.ToString();
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(ParentLabel);
            sb.Append(" -> ");
            sb.Append(LeftChildLabel);
            if (RightChildLabel != -1)
            {
                sb.Append(" ");
                sb.Append(RightChildLabel);
            }
            sb.Append(" (");
            sb.Append(ProductionID);
            sb.Append(")");
            return sb.ToString();
        }

        /// <summary>
        /// Each key compares by sign only, and weight breaks ties before parent and ID. For
        /// example, two rules with the same children and weights 0.2 and 0.7 compare as -1.
        /// </summary>
        public int CompareTo(Production other)
        {
            int i = Math.Sign(this.LeftChildLabel - other.LeftChildLabel);
            if (i != 0)
                return i;

            i = Math.Sign(this.RightChildLabel - other.RightChildLabel);
            if (i != 0)
                return i;

            i = Math.Sign(this.Weight - other.Weight);
            if (i != 0)
                return i;

            i = Math.Sign(this.ParentLabel - other.ParentLabel);
            if (i != 0)
                return i;

            i = Math.Sign(this.ProductionID - other.ProductionID);
            return i;
        }

        /// <summary>
        /// Computes parent*37 + left, then *37 + right when right is positive. For example, parent
        /// 2, left 3 and right 5 give 2*37+3 = 77, then 77*37+5 = 2854.
        /// </summary>
        public override int GetHashCode()
        {
            int sum = ParentLabel;
            sum *= 37;
            sum += LeftChildLabel;
            if (RightChildLabel > 0)
            {
                sum *= 37;
                sum += RightChildLabel;
            }
            return sum;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is Production))
            {
                return false;
            }
            Production other = (Production)obj;
            return EqualCheck(other);
        }

        /// <summary>
        /// IDs, weights and IsTerminal are ignored here, so two rules with the same three labels
        /// but different weights are equal.
        /// </summary>
        public bool EqualCheck(Production p)
        {
            if (this.ParentLabel != p.ParentLabel) return false;
            if (this.LeftChildLabel != p.LeftChildLabel) return false;
            if (this.RightChildLabel != p.RightChildLabel) return false;
            return true;
        }
    }
}
