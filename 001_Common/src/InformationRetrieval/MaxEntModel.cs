/*
 * Maximum-entropy classifier over inputs of type T; a generator supplies candidate classes, and a
 * feature source supplies binary and real-valued features for each (input, class) pair. Training
 * builds a PolychotClassifierDataset with one group per event: the correct class is added as a
 * marked example, and every other candidate as an unmarked one. It then minimises that dataset's
 * function, optionally with a Gaussian prior. Parameters hold the binary feature weights first and
 * the real feature weights after them, offset by m_iBinaryFeats, and Score, Label and Distribution
 * read them in that layout.
 */
using System;
using System.Collections.Generic;
using Common.Optimization;
using Common.Numeric;
using Common.Collections;
using Common.Utils;

namespace Common.MachineLearning
{
	public class MaxEntModel<T>
	{
		protected IPolychotFeatures<T> m_features;
		protected IPolychotGenerator<T> m_gen;
		/// <summary>
		/// Null until Train runs or parameters are passed in, so the scoring methods cannot be used
		/// before then.
		/// </summary>
		protected double[] m_rgdParams;
		protected int m_iBinaryFeats;
		public MaxEntModel(IPolychotFeatures<T> features, IPolychotGenerator<T> gen)
			: this(features, gen, null, 0)
		{
		}

		public MaxEntModel(IPolychotFeatures<T> features, IPolychotGenerator<T> gen, double[] rgdParams, int iBinaryFeats)
		{
			m_features = features;
			m_gen = gen;
			m_rgdParams = rgdParams;
			m_iBinaryFeats = iBinaryFeats;
		}

		/// <summary>
		/// Feature extraction here passes false as the last argument, whereas the scoring methods
		/// pass true.
		/// </summary>
		public void Train(IEnumerable<Pair<T, int>> e, double dPriorWeight)
		{
			PolychotClassifierDataset train = new PolychotClassifierDataset();
			using (Timer lt = new Timer("Extracting features"))
			{
				train.BeginTraining();
				foreach (Pair<T, int> trainingEvent in e)
				{
					T x = trainingEvent.First;
					int iCorrectClass = trainingEvent.Second;
					train.BeginGroup(1.0);
					train.BeginExample(true);
					train.AddBinaryFeatures(m_features.BinaryFeatures(x, iCorrectClass, false));
					train.AddRealFeatures(m_features.RealFeatures(x, iCorrectClass, false));
					train.EndExample();
					foreach (int iOtherClass in m_gen.Candidates(x))
					{
						// Skips the correct class so it is not added a second time as an unmarked
						// example.
						if (iOtherClass != iCorrectClass)
						{
							train.BeginExample(false);
							train.AddBinaryFeatures(m_features.BinaryFeatures(x, iOtherClass, false));
							train.AddRealFeatures(m_features.RealFeatures(x, iOtherClass, false));
							train.EndExample();
						}
					}
					train.EndGroup();
				}
				train.EndTraining();
			}
			train.LogStatistics();
			Train(train, dPriorWeight);
		}

		public void Train(PolychotClassifierDataset trainingset, double dPriorWeight)
		{
			using (Timer lt = new Timer("Optimizing parameters"))
			{
				// Optimisation starts from all-zero parameters sized to the dataset.
				double[] rgdInput = new double[trainingset.Dimension];
				IDifferentiableFunction f = trainingset;
				// A weight of 0 means no prior; any other value is passed to the wrapper as its
				// dVariance, so each parameter x adds x²/(2w²) to the objective.
				if (dPriorWeight != 0.0)
					f = new LogGaussianPriorWrapper(f, dPriorWeight);
				Optimizer optimizer = new Optimizer();
				m_rgdParams = optimizer.Minimize(f, 1.0e-5, rgdInput);
				m_iBinaryFeats = trainingset.BinaryFeatures;
			}
		}

		/// <summary>
		/// Returns the candidate with the highest Score.
		/// </summary>
		public int Label(T X)
		{
			Argmax<double, int> a = new Argmax<double, int>();
			foreach (int iCandidate in m_gen.Candidates(X))
			{
				double d = Score(X, iCandidate);
				a.Update(d, iCandidate);
			}
			return a.Backtrace;
		}
		public List<KeyValuePair<int, double>> BinaryFeatureContributions(T X, int Y)
		{
			List<KeyValuePair<int, double>> ret = new List<KeyValuePair<int, double>>();
			foreach (int nFeat in m_features.BinaryFeatures(X, Y, true))
				ret.Add(new KeyValuePair<int, double>(nFeat, m_rgdParams[nFeat]));
			return ret;
		}

		/// <summary>
		/// Each real feature's contribution is its weight, found at index First + m_iBinaryFeats,
		/// times the feature's strength.
		/// </summary>
		public List<KeyValuePair<int, double>> RealFeatureContributions(T X, int Y)
		{
			List<KeyValuePair<int, double>> ret = new List<KeyValuePair<int, double>>();
			foreach (Pair<int, double> ffStrength in m_features.RealFeatures(X, Y, true))
				ret.Add(new KeyValuePair<int, double>(ffStrength.First,
					m_rgdParams[ffStrength.First + m_iBinaryFeats] * ffStrength.Second));
			return ret;
		}

		/// <summary>
		/// Sums the binary feature weights, then the weighted real features. Example: binary
		/// features {3,5}, real feature (0, 2.0) and m_iBinaryFeats 10 give params[3] + params[5] +
		/// params[10]*2.0.
		/// </summary>
		public double Score(T X, int Y)
		{
			double dSum = 0.0;
			foreach (int nFeat in m_features.BinaryFeatures(X, Y, true))
				dSum += m_rgdParams[nFeat];
			foreach (Pair<int, double> ffStrength in m_features.RealFeatures(X, Y, true))
				dSum += m_rgdParams[ffStrength.First + m_iBinaryFeats] * ffStrength.Second;
			return dSum;
		}

		/// <summary>
		/// Normalises the candidate scores to exp(score - dNorm), keeping them in the generator's
		/// candidate order.
		/// </summary>
		public List<Pair<int, double>> Distribution(T X)
		{
			List<Pair<int, double>> dist = new List<Pair<int, double>>();
			List<double> stuff = new List<double>();
			foreach (int iCandidate in m_gen.Candidates(X))
			{
				double d = Score(X, iCandidate);
				dist.Add(new Pair<int, double>(iCandidate, d));
				stuff.Add(d);
			}
			double dNorm = MathExt.SoftMax(stuff);
			for (int i = 0; i < dist.Count; i++)
				dist[i] = new Pair<int, double>(dist[i].First, Math.Exp(dist[i].Second - dNorm));
			return dist;
		}

		public double[] Params { get { return m_rgdParams; } }
		public int BinaryFeats { get { return m_iBinaryFeats; } }
	}
}
