/*
 * Collects raw double samples alongside running OneVarStats and renders text histograms from them.
 * ToString draws 20 equal-width ranges straight from the sorted sample list. CreateHistogram fixes
 * a bucket count through SetNBuckets and counts samples with FindBucket, and ToString2 prints
 * those counts using Bounds. Bucket widths come from the stats' Min and Max, so samples must be
 * added before buckets are set.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Common.Collections;

namespace Common.Numeric
{
    public class Histogram
    {
        protected int[] m_nSamples;
        protected double m_stepsize;
        protected List<double> m_ld = new List<double>();
        protected OneVarStats m_ovs = new OneVarStats();
        protected int m_nbuckets = -1;

        public Histogram()
        {
        }
        public Histogram(List<double> data)
        {
            // The caller's list is kept by reference, not copied, so later AddItem calls and the
            // sort in ToString act on that list.
            this.m_ld = data;
            this.m_ovs = new OneVarStats();
            foreach (double d in m_ld)
            {
                m_ovs.AddItem(d);
            }
        }

        public void AddItem(double d)
        {
            m_ld.Add(d);
            m_ovs.AddItem(d);
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            double min = Stats.Min;
            double max = Stats.Max;
            int nbucket = 20;
            double range = (max - min) / nbucket;
            int idx = 0;
            m_ld.Sort();
            // Bars are scaled so that a range holding every sample would draw 60 stars.
            double rat = 60.0 / m_ld.Count;
            double maxv = min;
            // Runs 21 times (j = 0..20), so one range beyond Max is also printed; each range
            // includes its upper bound.
            for (int j = 0; j <= nbucket; j++)
            {
                maxv = maxv + range;
                int c = 0;
                while (idx < m_ld.Count)
                {
                    if (m_ld[idx] <= maxv)
                    {
                        c++; idx++;
                    }
                    else break;
                }
                sb.AppendFormat("({0,10:0.00},{1,10:0.00})  {2,10}  ", maxv - range, maxv, c);
                for (int k = 0; k < rat * c; k++)
                    sb.Append('*');
                sb.AppendLine();
            }
            return sb.ToString();
        }

        public string ToString2()
        {
            if (m_nbuckets <= 0) return "";
            StringBuilder sb = new StringBuilder();
            double rat = 60.0 / m_ld.Count;
            for (int i = 0; i < m_nbuckets; i++)
            {
                Pair<double, double> b = Bounds(i);
                int n = m_nSamples[i];
                sb.AppendFormat("[{0,10:0.00},{1,10:0.00})  {2,10}  ", b.First, b.Second, n);
                for (int k = 0; k < rat * n; k++)
                    sb.Append('*');
                sb.AppendLine();
            }

            return sb.ToString();
        }

        public bool CreateHistogram(int nBuckets)
        {
            if (false == SetNBuckets(nBuckets)) return false;
            m_nSamples = new int[m_nbuckets];

            foreach (double d in m_ld)
            {
                int b = FindBucket(d);
                m_nSamples[b]++;
            }
            return true;
        }

        //Assumes buckets are in increasing order.
        public int FindBucket(double d)
        {
            if (m_nbuckets <= 0) return -1;
            if (d <= m_ovs.Min) return 0;
            if (d >= m_ovs.Max) return m_nbuckets - 1;

            // Example: Min 0, Max 10 and 5 buckets give step 2, so 3 falls in bucket 1 and 10 in
            // bucket 4. When Min equals Max, every value hits the first check and lands in bucket
            // 0, so the zero step is never divided by.
            return (int)((d - m_ovs.Min) / m_stepsize);
        }

        public bool SetNBuckets(int n)
        {
            if (n <= 0) return false;
            m_nbuckets = n;
            m_stepsize = (m_ovs.Max - m_ovs.Min) / n;
            return true;
        }

        public Pair<double, double> Bounds(int bucket)
        {
            // Before any SetNBuckets call the bucket count is -1 and (0,0) is returned. Indices
            // outside the range get open-ended bounds below Min or above Max.
            if (m_nbuckets < 0) return new Pair<double, double>(0, 0);
            double v1, v2;
            if (bucket < 0)
            {
                v1 = double.MinValue;
                v2 = m_ovs.Min;
            }
            else if (bucket >= m_nbuckets)
            {
                v1 = m_ovs.Max;
                v2 = double.MaxValue;
            }
            else
            {
                v1 = bucket * m_stepsize + m_ovs.Min;
                v2 = v1 + m_stepsize;
            }
            return new Pair<double, double>(v1, v2);
        }

        #region properties

        public OneVarStats Stats { get { return m_ovs; } }

        #endregion
    }
}
