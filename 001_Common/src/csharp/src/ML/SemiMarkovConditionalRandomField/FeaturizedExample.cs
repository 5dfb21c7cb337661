/*
 * Stores the feature indices of one labelled segment and scores it against a weight vector in
 * which the real-feature weights follow the boolean ones.
 */
using System.Collections.Generic;
using Common.Collections;

namespace Common.MachineLearning.SemiMarkovConditionalRandomField
{
	public class FeaturizedExample
	{
        public int startPosition;
        public int endPosition;
        public int labelId;

		public List<int> boolFeatures;
		public List<int> realFeatureIndices;
		public List<double> realFeatureValues;

		private double m_score = 0;

		public FeaturizedExample(int start, int end, int label, List<int> boolFeats,
			List<int> realFeatIndices, List<double> realFeatsValues)
		{
			startPosition = start;
			endPosition = end;
			labelId = label;
			boolFeatures = boolFeats;
			realFeatureIndices = realFeatIndices;
			realFeatureValues = realFeatsValues;
		}

		public double Score
		{
			get { return m_score; }
			set { m_score = value; }
		}

		/// <summary>
		/// Adds weights[f] for each boolean feature and value times weights[index + nBoolFeatures]
		/// for each real feature, pairing values with indices by position. For example, bools [0,
		/// 3] plus real index 1 with value 0.5 and nBoolFeatures 10 give w[0]+w[3]+0.5*w[11]. The
		/// result also replaces Score.
		/// </summary>
		public double ScoreExample(double[] weights, int nBoolFeatures)
		{
			m_score = 0.0;
			foreach (int f in boolFeatures)
			{
				m_score += weights[f];
			}
			int i = 0;
			foreach (int rf in realFeatureIndices)
			{
				m_score += (realFeatureValues[i] * weights[rf + nBoolFeatures]);
				i++;
			}
			return m_score;
		}
	}
}
