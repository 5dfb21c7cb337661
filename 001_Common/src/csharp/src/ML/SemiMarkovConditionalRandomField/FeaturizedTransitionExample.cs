/*
 * Stores the feature indices of a move from prevLabelId to labelId at startPosition, and scores it
 * against one weight vector whose real weights are offset by the boolean count.
 */
using System.Collections.Generic;
using Common.Collections;

namespace Common.MachineLearning.SemiMarkovConditionalRandomField
{
	public class FeaturizedTransitionExample
	{
        public int startPosition;
        public int labelId;
        public int prevLabelId;

		public List<int> boolFeatures;
		public List<int> realFeatureIndices;
		public List<double> realFeatureValues;

		private double m_score = 0;

		public FeaturizedTransitionExample(int start, int prevLab, int lab, List<int> boolFts, List<int> realFts,
			List<double> realFtValues)
		{
			startPosition = start;
			this.labelId = lab;
			this.prevLabelId = prevLab;
			this.boolFeatures = boolFts;
			this.realFeatureIndices = realFts;
			this.realFeatureValues = realFtValues;
		}

		public double Score
		{
			get { return m_score; }
			set { m_score = value; }
		}

		/// <summary>
		/// Sums boolean weights plus each real value times its weight shifted by nBoolFeatures;
		/// realFeatureValues must have at least as many items as realFeatureIndices. The result
		/// overwrites Score.
		/// </summary>
		public double ScoreExample(double[] weights, int nBoolFeatures)
		{
			m_score = 0.0;
			foreach (int f in boolFeatures)
			{
				m_score += weights[f];
			}
			int i = 0;
			foreach (int rf in this.realFeatureIndices)
			{
				m_score += (this.realFeatureValues[i] * weights[rf + nBoolFeatures]);
				i++;
			}
			return m_score;
		}
	}
}
