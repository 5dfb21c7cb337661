/*
 * Keeps Feature and weight pairs in insertion order, duplicates included, without summing values
 * as IntFeatureVector does.
 */
using System.Collections.Generic;
using Common.Collections;

namespace Common.PerceptronUtil
{
    public class IntFeatureList
    {
        List<Pair<Feature, double>> m_featList;
        public IntFeatureList()
        {
            m_featList = new List<Pair<Feature, double>>();
        }

        public void Add(Feature f)
        {
            Add(f, 1.0);
        }

        public void Add(Feature f, double val)
        {
            m_featList.Add(new Pair<Feature, double>(f, val));
        }

        public IEnumerable<Pair<Feature, double>> FeatVals()
        {
            return m_featList;
        }
    }
}
