/*
 * Builds a compact training set of events whose features are all binary, and exposes it as a
 * differentiable objective for a multi-class log-linear model. The constructor maps feature and
 * target strings to integer ids and keeps each event's feature ids in one flat array. It also
 * writes every feature–target pair to a temporary file, sorts and deduplicates it, and learns from
 * it which targets each feature occurs with. There is one parameter per distinct (feature, target)
 * pair, grouped by feature, and m_liTargetsForFeature holds where each feature's group starts.
 * LogLikelihood walks the events through these tables, and CreateClassifier hands the same tables
 * to a classifier.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Common.Collections;
using Common.Text;
using Common.Numeric;
using Common.Utils;
using Common.IO;

namespace Common.MachineLearning {
	/// <summary>
	/// This IDifferentiable function provides a log-conditional-likelihood for a Polychotomous classifier
	/// based only on binary features and target classes.
	/// 
	/// This hasn't been tested much, and so is labelled experimental.  The drawback in using this IDifferentiableFunction
	/// instead of PolychotClassifierDataset is flexibility.  The advantage of using this class is saving of memory.  Depending
	/// on the density of the features and classes, this one may require 5 to 10 times less memory and training speed at an
	/// order of magnitude faster.
	/// </summary>
	public class BinaryFeatureDataset : IDifferentiableFunction {
		/// <summary>
		/// A convenience constructor for experimental purposes.
		/// </summary>
		/// <param name="s">The simple file name to read the data from.</param>
		public BinaryFeatureDataset(string s) : this(SimpleFileReader.Events(s)) {
		}

		protected Vocab m_vocabFeatures = new Vocab();
		protected Vocab m_vocabTargets = new Vocab();
		/// <summary>
		/// One training event: its target id and the position in m_liFeatures where its feature ids
		/// begin; the event's features end where the next event's FirstFeature begins.
		/// </summary>
		protected class CompactEvent {
			public int FirstFeature; // pointer into m_liFeatures
			public int Target;
		}
		/// <summary>
		/// Events in input order, followed by one extra event with Target -1 whose FirstFeature
		/// marks the end of the last real event's features.
		/// </summary>
		protected ChunkedArray<CompactEvent> m_lce = new ChunkedArray<CompactEvent>(1000);
		/// <summary>
		/// Feature ids of all events, concatenated event after event.
		/// </summary>
		protected ChunkedArray<int> m_liFeatures = new ChunkedArray<int>(66560);
		/// <summary>
		/// Offsets into m_liTargets: the parameters of feature f occupy positions
		/// m_liTargetsForFeature[f] up to, but not including, m_liTargetsForFeature[f+1], so the
		/// list holds one more entry than there are features.
		/// </summary>
		protected ChunkedArray<int> m_liTargetsForFeature = new ChunkedArray<int>(66560);
		/// <summary>
		/// Target id of each parameter; a parameter's position here is also its index in the
		/// parameter and gradient arrays.
		/// </summary>
		protected ChunkedArray<int> m_liTargets = new ChunkedArray<int>(66560);

		public BinaryFeatureDataset(IEnumerable<IBinaryFeatureEvent> i) {
			string sInitialErrorFile = Shell.GetTempFile();
			string sTemp = sInitialErrorFile + ".sorted";
			try {
				using (StreamWriter sw = new StreamWriter(sInitialErrorFile)) {
					foreach (IBinaryFeatureEvent e in i) {
						CompactEvent ce = new CompactEvent();
						ce.Target = m_vocabTargets[e.Target];
						ce.FirstFeature = m_liFeatures.Count;

						foreach (string sFeature in e.Features) {
							int nFeature = m_vocabFeatures[sFeature];
							m_liFeatures.Add(nFeature);
							sw.WriteLine(nFeature + " " + ce.Target);
						}
						m_lce.Add(ce);
					}
					CompactEvent ceFinal = new CompactEvent();
					ceFinal.Target = -1;
					ceFinal.FirstFeature = m_liFeatures.Count;
					m_lce.Add(ceFinal);
				}
				// The loop below relies on the lines arriving grouped by ascending feature id, and
				// UniqEnum drops repeated pairs, so each (feature, target) pair yields exactly one
				// parameter.
				SortFile.Sort(sInitialErrorFile, sTemp, false, true, false);
				int iTemp = 0;
				m_liTargetsForFeature.Add(0);
				foreach (string sLine in UniqEnum<string>.E(FileEnum.GetLines(sTemp))) {
					int iFeat, iTarget;
					GetFeatureTarget(sLine, out iFeat, out iTarget);
					// Each time the feature id advances, this records the start offset of every
					// feature passed over. Example: the pairs (0,1), (0,3), (1,2), (2,0), (2,4)
					// give targets [1,3,2,0,4] and offsets [0,2,3], and the padding loop then
					// appends 5.
					while (iTemp < iFeat) {
						m_liTargetsForFeature.Add(m_liTargets.Count);
						iTemp++;
					}
					m_liTargets.Add(iTarget);
				}
				// Pads the offsets to vocabulary size plus one, so the lookup at nFeature + 1 is
				// in range even for the last feature.
				while (m_liTargetsForFeature.Count <= m_vocabFeatures.Count)
					m_liTargetsForFeature.Add(m_liTargets.Count);
			} finally {
				if (File.Exists(sInitialErrorFile)) File.Delete(sInitialErrorFile);
				if (File.Exists(sTemp)) File.Delete(sTemp);
			}
		}

		/// <summary>
		/// Number of parameters, which is one per distinct (feature, target) pair.
		/// </summary>
		public int Dimension { get { return m_liTargets.Count; } }

		public BinaryFeaturePolychotClassifier CreateClassifier(double[] rgdParams) {
			return new BinaryFeaturePolychotClassifier(
				m_vocabFeatures, m_vocabTargets, m_liTargetsForFeature, m_liTargets, rgdParams);
		}

		#region IDifferentiableFunction Members
		public double ValueAt(double[] rgdParams, double[] rgdGradient) {
			return LogLikelihood(rgdParams, rgdGradient);
		}
		#endregion

		/// <summary>
		/// Returns the negative log-likelihood summed over events, as dSoftMax minus the true
		/// target's score for each event. Values are added into rgdGradient and never reset here,
		/// so whatever it holds on entry stays in the sum.
		/// </summary>
		public double LogLikelihood(double[] rgdParams, double[] rgdGradient) {
			double dSum = 0.0;
			double[] rgdClassifications = new double[m_vocabTargets.Count];
			// Stops one short of the end because the final entry only marks where the last event's
			// features end.
			for (int iEvent = 0; iEvent < m_lce.Count - 1; iEvent++) {
				CompactEvent ce = m_lce[iEvent];
				CompactEvent ceLast = m_lce[iEvent + 1];
				Array.Clear(rgdClassifications, 0, rgdClassifications.Length);
				for (int iFeature = ce.FirstFeature; iFeature < ceLast.FirstFeature; iFeature++) {
					int nFeature = m_liFeatures[iFeature];
					for (int iTargets = m_liTargetsForFeature[nFeature];
						iTargets < m_liTargetsForFeature[nFeature + 1];
						iTargets++) {
						int iTarget = m_liTargets[iTargets];
						rgdClassifications[iTarget] += rgdParams[iTargets];
					}
				}
				dSum -= rgdClassifications[ce.Target];
				double dSoftMax = MyMath.SoftMax(rgdClassifications);
				// Turns the scores into exp(score - dSoftMax) so the gradient loop below can use
				// them as the model's probability of each target.
				for (int iTarget = 0; iTarget < rgdClassifications.Length; iTarget++)
					rgdClassifications[iTarget] = Math.Exp(rgdClassifications[iTarget] - dSoftMax);
				dSum += dSoftMax;

				for (int iFeature = ce.FirstFeature; iFeature < ceLast.FirstFeature; iFeature++) {
					int nFeature = m_liFeatures[iFeature];
					for (int iTargets = m_liTargetsForFeature[nFeature];
						iTargets < m_liTargetsForFeature[nFeature + 1];
						iTargets++) {
						int iTarget = m_liTargets[iTargets];
						// Each parameter's gradient is the model probability of its target minus 1
						// when that target is the event's true one; a feature listed twice in an
						// event contributes twice.
						rgdGradient[iTargets] += rgdClassifications[iTarget];
						if (iTarget == ce.Target) rgdGradient[iTargets] -= 1.0;
					}
				}
			}

			return dSum;
		}

		/// <summary>
		/// Maps a parameter index to its feature by binary search over the offsets, returning the
		/// last feature whose start is not past iIndex. Example: with offsets [0,2,3,5], index 4
		/// narrows to iLow 3 and returns 2, and index 3 hits the offset exactly and returns 2.
		/// </summary>
		public int FeatureFromIndex(int iIndex) {
			if (m_liTargetsForFeature.Count == 0)
				throw new Exception("Empty dataset!");
			int iLow = 0, iHigh = m_liTargetsForFeature.Count - 1;
			while (iLow <= iHigh) {
				int iMid = iLow + (iHigh - iLow) / 2;
				int iTemp = iIndex - m_liTargetsForFeature[iMid];
				if (iTemp == 0)
					return iMid;
				if (iTemp < 0)
					iHigh = iMid - 1;
				else
					iLow = iMid + 1;
			}
			return iLow - 1;
		}

		public int TargetFromIndex(int iIndex) {
			return m_liTargets[iIndex];
		}

		/// <summary>
		/// Parses one "feature target" line in the form the constructor writes.
		/// </summary>
		private void GetFeatureTarget(string sLine, out int iFeat, out int iTarget) {
			int i = sLine.IndexOf(' ');
			iFeat = Int32.Parse(sLine.Substring(0, i));
			iTarget = Int32.Parse(sLine.Substring(i + 1));
		}

	}
}
