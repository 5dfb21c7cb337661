/*
 * Sparse vector keyed by Feature content, so equal token sequences share one entry and their
 * values add up. It supports adding, subtracting, computing the Euclidean norm and scaling to unit
 * length.
 */
using System;
using System.Collections.Generic;
using Common.Collections;

namespace Common.PerceptronUtil
{
    public class IntFeatureVector
    {
        Dictionary<Feature, double> m_featVals;
        public IntFeatureVector()
        {
            m_featVals = new Dictionary<Feature,double>();
        }

        public IntFeatureVector(IntFeatureVector fv)
        {
            m_featVals = new Dictionary<Feature,double>();
            foreach (var kv in fv.m_featVals) {
                m_featVals.Add(kv.Key, kv.Value);
            }
        }

        public void Add(Feature f)
        {
            Add(f, 1.0);
        }

        public void Add(Feature f, double val)
        {
            double d;
            if (m_featVals.TryGetValue(f, out d))
            {
                m_featVals[f] = d + val;
            }
            else
            {
                m_featVals.Add(f, val);
            }
        }

        public void Add(IntFeatureVector fv)
        {
            foreach (var kv in fv.m_featVals)
            {
                Add(kv.Key, kv.Value);
            }
        }

        public void Subtract(IntFeatureVector fv)
        {
            foreach (var kv in fv.m_featVals)
            {
                Add(kv.Key, -1 * kv.Value);
            }
        }

        public IEnumerable<Pair<Feature, double>> FeatVals()
        {
            foreach (Feature key in m_featVals.Keys)
            {
                yield return new Pair<Feature, double>(key, m_featVals[key]);
            }
        }

        /// <summary>
        /// Square root of the sum of squared values; an empty vector gives 0.
        /// </summary>
        public double L2Norm() {
            double d = 0.0;
            foreach (var i in m_featVals.Values) {
                d += i * i;
            }
            return Math.Sqrt(d);
        }

        /// <summary>
        /// Returns a new vector divided by the norm; e.g. {a:3, b:4} has norm 5 and becomes {a:0.6,
        /// b:0.8}. An all-zero vector divides by 0 and yields NaN values.
        /// </summary>
        public IntFeatureVector Normalize() {
            IntFeatureVector ifvNorm = new IntFeatureVector();
            double dNorm = L2Norm();
            foreach (var kv in m_featVals) {
                ifvNorm.Add(kv.Key, kv.Value / dNorm);
            }
            return ifvNorm;
        }
    }
}
