/*
 * Keeps a sparse vector as a dictionary from int feature id to value. Adding to a feature that is
 * already present accumulates its value, and any absent feature reads as 0. The vectors can be
 * combined by adding, subtracting or soft-maxing, exponentiated in place and printed against a
 * vocabulary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common.Collections;
using Common.Text;

namespace Common.PerceptronUtil
{
    public class FeatureVector
    {
        private Dictionary<int, double> m_featVals;
        public FeatureVector()
        {
            m_featVals = new Dictionary<int, double>();
        }

        public FeatureVector(FeatureVector fv)
        {
            m_featVals = new Dictionary<int, double>();
            foreach(var kv in fv.m_featVals) {
                m_featVals.Add(kv.Key, kv.Value);
            }
        }
        public void Add(int f)
        {
            Add(f, 1.0);
        }

        public void Add(int f, double val)
        {
            double d;
            if (m_featVals.TryGetValue(f, out d)) {
                m_featVals[f] = d + val;
            } else {
                m_featVals.Add(f, val);
            }
        }

        /// <summary>
        /// Combines an existing value with val through MyMath.SoftMax; a feature that is not yet
        /// present just stores val.
        /// </summary>
        public void SoftMax(int f, double val) {
            double d;
            if (m_featVals.TryGetValue(f, out d)) {
                m_featVals[f] = Numeric.MyMath.SoftMax(d, val);
            } else {
                m_featVals.Add(f, val);
            }
        }

        /// <summary>
        /// Copies the keys first so that the dictionary is not written while its key collection is
        /// enumerated. Absent features still read as 0 afterwards, not exp(0) = 1.
        /// </summary>
        public void Exponentiate() {
            int[] keys = new int[m_featVals.Count];
            m_featVals.Keys.CopyTo(keys, 0);
            foreach (var k in keys) {
                double v = m_featVals[k];
                m_featVals[k] = Math.Exp(v);
            }
        }

        public int Count
        {
            get
            {
                return m_featVals.Count;
            }
        }

        public IEnumerable<int> Feats()
        {
            return m_featVals.Keys;
        }


        public void Add(FeatureVector fv)
        {
            foreach (var kv in fv.m_featVals)
            {
                Add(kv.Key, kv.Value);
            }
        }

        /// <summary>
        /// Adds the negated values, so entries that cancel to 0 stay as keys and are still counted
        /// by Count and Feats.
        /// </summary>
        public void Subtract(FeatureVector fv)
        {
            foreach (var kv in fv.m_featVals)
            {
                Add(kv.Key, -1*kv.Value);
            }
        }

        public IEnumerable<Pair<int, double>> FeatVals()
        {
            foreach (var kv in m_featVals)
            {
                yield return new Pair<int, double>(kv.Key, kv.Value);
            }
        }


        /// <summary>
        /// Wraps any vocabulary lookup failure in an exception naming the feature id that caused
        /// it.
        /// </summary>
        public string PrettyPrint(IVocab m_featVoc)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var p in FeatVals())
            {
                try
                {
                    sb.Append(m_featVoc[p.First]);
                }
                catch (Exception e)
                {
                    throw new Exception(string.Format("Problem with {0}", p.First), e);
                }
                sb.Append(" : ");
                sb.Append(p.Second);
                sb.Append(Environment.NewLine);
            }
            return sb.ToString();
        }


        public bool ContainsFeat(int f)
        {
            return m_featVals.ContainsKey(f);
        }

        /// <summary>
        /// Returns 0 for a missing feature, so absent and explicitly zero entries look the same
        /// here.
        /// </summary>
        public double FeatVal(int f)
        {
            double d = 0.0d;
            if (m_featVals.TryGetValue(f, out d))
            {
                return d;
            }
            return 0.0d;
        }
    }
}
