/*
 * Holds a sparse vector as a list of (index, value) pairs kept in ascending index order, with each
 * index at most once. The indexer, Dot and both affine updates depend on that order and keep it:
 * lookups scan to the insertion point, and the binary operations walk both lists in a single merge
 * pass. Operations that take another FeatureVector cast it to SparseFeatureVector.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common.Collections;

namespace Common.MachineLearning
{
    [Serializable]
    public class SparseFeatureVector : FeatureVector
    {

        /// <summary>
        /// Sorted by index, with no duplicates; absent indices read as 0.
        /// </summary>
        private List<Pair<int, double>> values = new List<Pair<int, double>>();

        public SparseFeatureVector() { }

        public override FeatureVector Copy()
        {
            SparseFeatureVector fvClone = new SparseFeatureVector();
            // A new list is built, so adding to or removing from the clone leaves this vector's
            // list unchanged.
            fvClone.values = new List<Pair<int, double>>(this.values);
            return fvClone;
        }

        /// <summary>
        /// Linear scan that returns the first position whose index is at least i, which is where i
        /// is found or where it must be inserted to keep the order. The cost is proportional to the
        /// number of stored entries.
        /// </summary>
        protected int Find(int i)
        {
            int k = 0;
            while (k < this.values.Count && this.values[k].First < i) { k++; }
            return k;
        }

        public double this[int i]
        {
            get
            {
                int k = this.Find(i);
                if (k < this.values.Count && this.values[k].First == i) { return this.values[k].Second; }
                return 0;
            }
            set
            {
                int k = this.Find(i);
                // Appends past the end, replaces an existing index, or inserts before the first
                // larger index; setting 0 stores an explicit zero entry.
                if (k == this.values.Count)
                {
                    this.values.Add(new Pair<int, double>(i, value));
                }
                else if (this.values[k].First == i)
                {
                    this.values[k] = new Pair<int, double>(i, value);
                }
                else
                {
                    this.values.Insert(k, new Pair<int, double>(i, value));
                }
            }
        }

        /// <summary>
        /// Returns a new vector and leaves this one unchanged; the index order carries over as is.
        /// </summary>
        public override FeatureVector Scale(double c)
        {
            SparseFeatureVector fv = new SparseFeatureVector();
            fv.values = new List<Pair<int, double>>(this.values.Count);
            foreach (Pair<int, double> p in this.values)
            {
                fv.values.Add(new Pair<int, double>(p.First, p.Second * c));
            }
            return fv;
        }

        public override void ScaleInPlace(double c)
        {
            for (int i = 0; i < this.values.Count; i++)
            {
                this.values[i] = new Pair<int, double>(this.values[i].First, this.values[i].Second * c);
            }
        }

        /// <summary>
        /// Merge join over the two sorted lists that multiplies only indices present in both:
        /// {(1,2),(4,3)} · {(4,5),(7,1)} = 3*5 = 15. The cast throws InvalidCastException for any
        /// other FeatureVector type.
        /// </summary>
        public override double Dot(FeatureVector f)
        {
            SparseFeatureVector sf1 = this;
            SparseFeatureVector sf2 = (SparseFeatureVector)f;
            int i = 0; int j = 0;
            double count = 0;
            while (i < sf1.values.Count && j < sf2.values.Count)
            {
                Pair<int, double> p1 = sf1.values[i];
                Pair<int, double> p2 = sf2.values[j];
                if (p1.First < p2.First)
                {
                    i++;
                }
                else if (p2.First < p1.First)
                {
                    j++;
                }
                else
                {
                    count += p1.Second * p2.Second;
                    i++; j++;
                }
            }
            return count;
        }

        /// <summary>
        /// Returns dScalar1*this + dScalar2*f as a new sorted vector by merging both lists. With
        /// this {(1,2)}, f {(1,1),(3,4)}, dScalar1 2 and dScalar2 0.5, the result is
        /// {(1,4.5),(3,2)}.
        /// </summary>
        public override FeatureVector AffineUpdate(double dScalar1, FeatureVector f, double dScalar2)
        {
            SparseFeatureVector sf1 = this;
            SparseFeatureVector sf2 = (SparseFeatureVector)f;
            SparseFeatureVector sfNew = new SparseFeatureVector();
            sfNew.values = new List<Pair<int,double>>(Math.Max(sf1.values.Count, sf2.values.Count));
            int i = 0, j = 0;
            while (i < sf1.values.Count && j < sf2.values.Count)
            {
                Pair<int, double> p1 = sf1.values[i];
                Pair<int, double> p2 = sf2.values[j];
                if (p1.First < p2.First)
                {
                    sfNew.values.Add(new Pair<int,double>(p1.First, p1.Second * dScalar1));
                    i++;
                }
                else if (p2.First < p1.First)
                {
                    sfNew.values.Add(new Pair<int, double>(p2.First, p2.Second * dScalar2));
                    j++;
                }
                else
                {
                    sfNew.values.Add(new Pair<int, double>(p1.First, p1.Second * dScalar1 + p2.Second * dScalar2));
                    i++; j++;
                }
            }
            // Once one list runs out, the rest of the other is copied and scaled by its own
            // factor.
            while (i < sf1.values.Count)
            {
                Pair<int, double> p1 = sf1.values[i];
                sfNew.values.Add(new Pair<int, double>(p1.First, p1.Second * dScalar1));
                i++;
            }
            while (j < sf2.values.Count)
            {
                Pair<int, double> p2 = sf2.values[j];
                sfNew.values.Add(new Pair<int, double>(p2.First, p2.Second * dScalar2));
                j++;
            }
            return sfNew;
            
        }

        /// <summary>
        /// Same merge as AffineUpdate, but it rewrites this vector's list instead of building a new
        /// one.
        /// </summary>
        public override void AffineUpdateInPlace(double dScalar1, FeatureVector f, double dScalar2)
        {
            SparseFeatureVector sf1 = this;
            SparseFeatureVector sf2 = (SparseFeatureVector)f;
            int i = 0, j = 0;
            while (i < sf1.values.Count && j < sf2.values.Count)
            {
                Pair<int, double> p1 = sf1.values[i];
                Pair<int, double> p2 = sf2.values[j];
                if (p1.First < p2.First)
                {
                    sf1.values[i] = new Pair<int, double>(p1.First, p1.Second * dScalar1);
                    i++;
                }
                else if (p2.First < p1.First)
                {
                    // Inserting at i moves the current entry to i+1, so i++ keeps i on that same
                    // entry for the next comparison while j moves on.
                    sf1.values.Insert(i, new Pair<int, double>(p2.First, p2.Second * dScalar2));
                    i++; j++;
                }
                else
                {
                    sf1.values[i] = new Pair<int, double>(p1.First, p1.Second * dScalar1 + p2.Second * dScalar2);
                    i++; j++;
                }
            }
            while (i < sf1.values.Count)
            {
                Pair<int, double> p1 = sf1.values[i];
                sf1.values[i] = new Pair<int, double>(p1.First, p1.Second * dScalar1);
                i++;
            }
            // Indices of f beyond this vector's last index are appended in order, which keeps the
            // list sorted.
            while (j < sf2.values.Count)
            {
                Pair<int, double> p2 = sf2.values[j];
                sf1.values.Add(new Pair<int, double>(p2.First, p2.Second * dScalar2));
                j++;
            }
        }

        /// <summary>
        /// Prints the pairs in index order, separated by spaces inside brackets, each in Pair's own
        /// text form.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append('[');
            bool fFirst = true;
            foreach (Pair<int, double> kvp in this.values)
            {
                if (fFirst) { fFirst = false; }
                else { sb.Append(' '); }
                sb.Append(kvp.ToString());
            }
            sb.Append(']');
            return sb.ToString();
        }
    }
}
