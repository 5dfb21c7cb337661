/*
 * Scores the targets for a set of binary feature strings, using the dataset's parameter layout:
 * one weight per (feature, target) pair, with feature f's pairs at positions
 * m_liTargetsForFeature[f] up to m_liTargetsForFeature[f+1]. The constructor copies each argument
 * into its own collections, so later changes to the caller's vocabularies and lists do not reach
 * this object.
 */
using System;
using System.Collections.Generic;
using Common.Text;
using Common.Numeric;
using System.IO;

namespace Common.MachineLearning {
	public class BinaryFeaturePolychotClassifier {

		protected Vocab m_vocabFeatures;
		protected Vocab m_vocabTargets;
		protected List<int> m_liTargetsForFeature;
		protected List<int> m_liTargets;
		protected List<double> m_ldParams;
		public BinaryFeaturePolychotClassifier(
			Vocab vocabFeatures,
			Vocab vocabTargets,
			IEnumerable<int> iiTargetsForFeature,
			IEnumerable<int> iiTargets,
			IEnumerable<double> idParams) {
			m_vocabFeatures = new Vocab(vocabFeatures);
			m_vocabTargets = new Vocab(vocabTargets);
			m_liTargetsForFeature = new List<int>(iiTargetsForFeature);
			m_liTargets = new List<int>(iiTargets);
			m_ldParams = new List<double>(idParams);
		}
		public BinaryFeaturePolychotClassifier(TextReader tr) {
			throw new Exception("NYI");
		}
		public void Save(TextWriter tw) {
			throw new Exception("NYI");
		}

		/// <summary>
		/// Reuses the caller's list: every existing entry is zeroed and the list is grown to the
		/// number of targets before weights are summed into it.
		/// </summary>
		public void ComputeDistribution(IEnumerable<string> isFeats, List<double> ldProbs) {
			for (int i = 0; i < ldProbs.Count; i++)
				ldProbs[i] = 0.0;
			while (ldProbs.Count < m_vocabTargets.Count)
				ldProbs.Add(0.0);
			foreach (string sFeat in isFeats) {
				int iFeat = m_vocabFeatures[sFeat];
				// Adds the weight of every (feature, target) pair of this feature to that target's
				// score.
				for (int iTargetForFeat = m_liTargetsForFeature[iFeat];
					iTargetForFeat < m_liTargetsForFeature[iFeat + 1];
					iTargetForFeat++) {
					int iTarget = m_liTargets[iTargetForFeat];
					ldProbs[iTarget] += m_ldParams[iTargetForFeat];
				}
			}
			// Each score becomes exp(score - dSoftMax), the same normalisation that the dataset's
			// LogLikelihood applies.
			double dSoftMax = MyMath.SoftMax(ldProbs);
			for (int i = 0; i < ldProbs.Count; i++)
				ldProbs[i] = Math.Exp(ldProbs[i] - dSoftMax);
		}

		public Vocab TargetVocab {
			get {
				return m_vocabTargets;
			}
		}
	}
}
