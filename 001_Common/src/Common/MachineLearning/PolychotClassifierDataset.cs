/*
 * Collects training data for a grouped log-linear classifier, in which each group holds several
 * candidate examples and one of them is marked correct. It then computes the weighted negative
 * log-likelihood and its gradient for a parameter vector. Callers run BeginTraining first. For
 * each group they call BeginGroup, then BeginExample, the feature adds and EndExample for each
 * candidate, then EndGroup. EndTraining must run before any evaluation. Examples store the offsets
 * where their binary and real feature runs start in flat chunked arrays, so an example's features
 * span from its offsets up to the next example's. Evaluation splits groups across threads; each
 * thread sums its own value but adds into one shared gradient array with compare-and-swap.
 */
using System;
using System.Collections.Generic;
using System.Threading;


using Common.Collections;
using Common.Numeric;
using Common.Xml;
using Common.Utils;

namespace Common.MachineLearning
{
	/// <summary>
	///
	/// </summary>
	public class PolychotClassifierDataset : IDifferentiableFunction
	{
		/// <summary>
		/// One past the largest binary feature index, set by EndTraining; real features use
		/// parameter slots starting at this offset.
		/// </summary>
		protected int m_iMaxBinaryFeature = 0;
		protected int m_iMaxRealFeature = 0;
		/// <summary>
		/// Largest number of EndExample calls in any finished group; sizes the per-thread score
		/// buffers.
		/// </summary>
		protected int m_iMaxOutcomes = 0;
		/// <summary>
		/// Per-group counter and flag, reset by BeginGroup and checked by EndGroup.
		/// </summary>
		protected int m_iCurrentOutcomes = 0;
		protected bool m_fSawCorrect = false;

		/// <summary>
		/// Index into m_lpExamples of each group's first example. EndTraining appends one more
		/// entry, so group g spans [m_liGroups[g], m_liGroups[g+1]).
		/// </summary>
		protected List<int> m_liGroups;
		/// <summary>
		/// One weight per group, aligned with m_liGroups but without its final sentinel.
		/// </summary>
		protected List<double> m_ldGroupWeights;
		/// <summary>
		/// For each example, the counts of binary and real features already stored when it began,
		/// which is where its feature runs start. EndTraining adds a sentinel pair so the last
		/// example has an end.
		/// </summary>
		protected ChunkedArray<Pair<int, int>> m_lpExamples;
		/// <summary>
		/// Whether each example is its group's correct answer; it has no sentinel entry.
		/// </summary>
		protected ChunkedArray<bool> m_lbExampleCorrect;

		protected ChunkedArray<int> m_liBinaryFeatures;
		/// <summary>
		/// Feature index and value pairs; the index is shifted by m_iMaxBinaryFeature when
		/// parameters are looked up.
		/// </summary>
		protected ChunkedArray<Pair<int, double>> m_lpRealFeatures;

		protected double[] m_probs;

		/// <summary>
		///
		/// </summary>
		public void BeginTraining()
		{
			// Must run before any group is added; calling it again discards everything collected.
			m_liGroups = new List<int>();
			m_ldGroupWeights = new List<double>();

			m_lbExampleCorrect = new ChunkedArray<bool>(1 << 20);
			m_lpExamples = new ChunkedArray<Pair<int, int>>(1 << 20);
			m_liBinaryFeatures = new ChunkedArray<int>(1 << 20);
			m_lpRealFeatures = new ChunkedArray<Pair<int, double>>(1 << 20);
		}

		/// <summary>
		///
		/// </summary>
		public void EndTraining()
		{
			// Sentinels: a closing group boundary and a closing example offset, so the likelihood
			// loops can always read index + 1. Both counts are logged minus one for this reason.
			m_liGroups.Add(m_lpExamples.Count);
			m_lpExamples.Add(new Pair<int, int>(m_liBinaryFeatures.Count, m_lpRealFeatures.Count));

			// Counts are one past the highest index. For example, binary features 3, 0 and 7 give
			// 8, so slots 0..7 are binary and real feature 2 maps to parameter slot 10.
			m_iMaxBinaryFeature = 0;
			for (int i = 0; i < m_liBinaryFeatures.Count; i++)
			{
				if (m_liBinaryFeatures[i] >= m_iMaxBinaryFeature)
					m_iMaxBinaryFeature = m_liBinaryFeatures[i] + 1;
			}

			m_iMaxRealFeature = 0;
			for (int i = 0; i < m_lpRealFeatures.Count; i++)
			{
				if (m_lpRealFeatures[i].First >= m_iMaxRealFeature)
					m_iMaxRealFeature = m_lpRealFeatures[i].First + 1;
			}

			m_probs = new double[m_iMaxOutcomes * 2];

			Logger.WriteLine("groups               : {0}", m_liGroups.Count - 1);
			Logger.WriteLine("examples             : {0}", m_lpExamples.Count - 1);
			Logger.WriteLine("binary features      : {0}", m_iMaxBinaryFeature);
			Logger.WriteLine("real-valued features : {0}", m_iMaxRealFeature);
		}

		/// <summary>
		///
		/// </summary>
		/// <param name="dWeight"></param>
		public void BeginGroup(double dWeight)
		{
			// The group ends where the next BeginGroup, or the sentinel from EndTraining, starts.
			m_liGroups.Add(m_lpExamples.Count);
			m_ldGroupWeights.Add(dWeight);

			m_iCurrentOutcomes = 0;
			m_fSawCorrect = false;
		}

		/// <summary>
		///
		/// </summary>
		public void EndGroup()
		{
			// Together with the check in BeginExample, this leaves one correct example per
			// finished group, which the likelihood's single subtracted score relies on.
			if (!m_fSawCorrect)
				throw new Exception("invalid group -- no correct answer!");

			m_iMaxOutcomes = Math.Max(m_iMaxOutcomes, m_iCurrentOutcomes);
		}

		/// <summary>
		///
		/// </summary>
		/// <param name="fCorrect"></param>
		public void BeginExample(bool fCorrect)
		{
			if (fCorrect)
			{
				if (m_fSawCorrect)
					throw new Exception("invalid group -- multiple correct answers!");

				m_fSawCorrect = true;
			}

			// Offsets are taken before the example's features arrive, so features must be added
			// after this call and before the next BeginExample.
			m_lpExamples.Add(new Pair<int, int>(m_liBinaryFeatures.Count, m_lpRealFeatures.Count));
			m_lbExampleCorrect.Add(fCorrect);
		}

		/// <summary>
		///
		/// </summary>
		public void EndExample()
		{
			// Feeds m_iMaxOutcomes; the score buffers in GroupNegativeLogLikelihood are sized from
			// that.
			m_iCurrentOutcomes++;
		}

		/// <summary>
		///
		/// </summary>
		/// <param name="f"></param>
		public void AddBinaryFeature(int f)
		{
			m_liBinaryFeatures.Add(f);
		}

		/// <summary>
		///
		/// </summary>
		/// <param name="e"></param>
		public void AddBinaryFeatures(IEnumerable<int> e)
		{
			foreach (int f in e)
				m_liBinaryFeatures.Add(f);
		}

		/// <summary>
		///
		/// </summary>
		/// <param name="pe"></param>
		public void AddRealFeatures(IEnumerable<Pair<int, double>> pe)
		{
			foreach (Pair<int, double> p in pe)
				m_lpRealFeatures.Add(p);
		}

		/// <summary>
		///
		/// </summary>
		/// <param name="f"></param>
		/// <param name="v"></param>
		public void AddRealFeature(int f, double v)
		{
			m_lpRealFeatures.Add(new Pair<int, double>(f, v));
		}

		public int BinaryFeatures
		{
			get { return m_iMaxBinaryFeature; }
		}

		public int RealFeatures
		{
			get { return m_iMaxRealFeature; }
		}

		public int Dimension
		{
			// Length of theta and delta: binary slots first, then real slots.
			get { return m_iMaxRealFeature + m_iMaxBinaryFeature; }
		}

		/// <summary>
		///
		/// </summary>
		public void LogStatistics()
		{
			Logger.WriteLine("Binary feature types  : {0}", m_iMaxBinaryFeature);
			Logger.WriteLine("Real feature types    : {0}", m_iMaxRealFeature);

			Logger.WriteLine("Example groups        : {0}", m_liGroups.Count - 1);
			Logger.WriteLine("Examples              : {0}", m_lpExamples.Count - 1);

			Logger.WriteLine("Binary feature tokens : {0}", m_liBinaryFeatures.Count);
			Logger.WriteLine("Real feature tokens   : {0}", m_lpRealFeatures.Count);

			Logger.WriteLine("Max examples per group: {0}", m_iMaxOutcomes);
		}
        //  WRAPPER NEEDED FOR COMPATIBILITY WITH NUMERIC.IDIFFERENTIABLEFUNCTION
        public double ValueAt(double[] theta, double[] delta)
        {
            // A negative ThreadCount means one thread per processor.
            int nThreads = ThreadCount < 0 ? Environment.ProcessorCount : ThreadCount;
            return NegativeLogLikelihood(theta, delta, nThreads);
        }


        /// <summary>
        ///
        /// </summary>
        /// <param name="theta"></param>
        /// <param name="delta"></param>
        /// <returns></returns>
        public double NegativeLogLikelihood(double[] theta, double[] delta, int nThreads)
        {
            double dValue = 0;

            Thread[] threads = new Thread[nThreads];
            // Each helper holds one rank and a private value sum; theta and delta are the same
            // arrays for all threads.
            LogLikelihoodHelper[] hhh = new LogLikelihoodHelper[nThreads];
            for (int i = 0; i < nThreads; i++)
            {
                // h is declared inside the loop so each lambda captures its own helper rather than
                // a shared variable.
                LogLikelihoodHelper h = hhh[i] = new LogLikelihoodHelper(theta, nThreads, i, delta);
                threads[i] = new Thread(new ThreadStart(() => GroupNegativeLogLikelihood(h)));
                threads[i].Start();
            }
            // All threads are joined before results are read, so every partial value and gradient
            // add is complete.
            foreach (Thread thread in threads)
                thread.Join();


            for (int i = 0; i < hhh.Length; i++)
            {
                LogLikelihoodHelper h = hhh[i];
                // Worker exceptions are caught inside the thread; the lowest failing rank's
                // exception is rethrown here, wrapped.
                if (h.InnerException != null)
                {
                    throw new Exception(
                        string.Format("Caught exception during computation of gradient from thread rank {0}", i),
                        h.InnerException);
                }
                dValue += h.dValue;
            }

            return dValue;
        }

        /// <summary>
        ///
        /// </summary>
        /// <param name="llHelper"></param>
        public void GroupNegativeLogLikelihood(LogLikelihoodHelper llHelper)
        {
            try
            {
                // A private buffer for each call, so threads share no scratch space; it holds
                // scores, then probabilities, for the current group.
                double[] probs = new double[m_iMaxOutcomes * 2];

                for(int iGroup = 0; iGroup < m_liGroups.Count-1; iGroup++)
                {
                    // Round-robin split. With 2 threads, rank 0 takes groups 0, 2, 4 and rank 1
                    // takes groups 1, 3, 5.
                    if (iGroup% llHelper.ThreadCount != llHelper.Rank) continue;
                    {
                        double dWeight = m_ldGroupWeights[iGroup];
                        int iOutcomes = 0;
                        double dGroupValue = 0;

                        // Each example's score is its dot product with theta: binary features add
                        // their slot's weight, and real features add weight times value.
                        for (int iExample = m_liGroups[iGroup]; iExample < m_liGroups[iGroup+1]; iExample++)
                        {
                            double dValue = 0;
                            Pair<int, int> pFirstFeat = m_lpExamples[iExample];
                            Pair<int, int> pLastFeat = m_lpExamples[iExample+1];

                            for (int i = pFirstFeat.First; i < pLastFeat.First; i++)
                                dValue += llHelper.theta[m_liBinaryFeatures[i]];

                            for (int i = pFirstFeat.Second; i < pLastFeat.Second; i++)
                                dValue += llHelper.theta[m_lpRealFeatures[i].First + m_iMaxBinaryFeature] * m_lpRealFeatures[i].Second;

                            // The group value starts at minus the correct example's score.
                            if (m_lbExampleCorrect[iExample])
                                dGroupValue -= dValue;

                            probs[iOutcomes++] = dValue;
                        }

                        // The result is used as the log of the summed exponentiated scores, so the
                        // group value is log-sum-exp minus the correct score. For example, scores
                        // 1 (correct) and 0 give ln(e + 1) ≈ 1.313 and a group value of 0.313.
                        double dLogGroupSum = MathExt.SoftMax(probs, iOutcomes);
                        dGroupValue += dLogGroupSum;
                        llHelper.dValue += dGroupValue * dWeight;

                        int iOutcomeCurr = 0;
                        // Turns scores into softmax probabilities in place; in the example above
                        // these are 0.731 and 0.269.
                        for (; iOutcomeCurr < iOutcomes; iOutcomeCurr++)
                            probs[iOutcomeCurr] = Math.Exp(probs[iOutcomeCurr] - dLogGroupSum);

                        iOutcomeCurr = 0;
                        {
                            for (int iExample = m_liGroups[iGroup]; iExample < m_liGroups[iGroup+1]; iExample++)
                            {
                                // Despite its name, this holds the probability, not its log.
                                double dLogProb = probs[iOutcomeCurr++];

                                Pair<int, int> pFirstFeat = m_lpExamples[iExample];
                                Pair<int, int> pLastFeat = m_lpExamples[iExample+1];

                                // Every example's features receive probability times value times
                                // weight. The correct example's features then lose value times
                                // weight, so their net is (p − 1), e.g. 0.731 − 1 = −0.269 above.
                                // Values are added to delta, not assigned.
                                for (int i = pFirstFeat.First; i < pLastFeat.First; i++)
                                    GradientSafeAdd(ref llHelper.delta[m_liBinaryFeatures[i]], dLogProb * dWeight);

                                for (int i = pFirstFeat.Second; i < pLastFeat.Second; i++)
                                    GradientSafeAdd(ref llHelper.delta[m_lpRealFeatures[i].First + m_iMaxBinaryFeature],
                                        dLogProb * m_lpRealFeatures[i].Second * dWeight);

                                if (m_lbExampleCorrect[iExample])
                                {
                                    for (int i = pFirstFeat.First; i < pLastFeat.First; i++)
                                        GradientSafeAdd(ref llHelper.delta[m_liBinaryFeatures[i]], -dWeight);

                                    for (int i = pFirstFeat.Second; i < pLastFeat.Second; i++)
                                        GradientSafeAdd(ref llHelper.delta[m_lpRealFeatures[i].First + m_iMaxBinaryFeature],
                                            -(m_lpRealFeatures[i].Second * dWeight));
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception e)
            {
                // Stored rather than thrown, so the thread ends normally and NegativeLogLikelihood
                // can report it after Join.
                llHelper.InnerException = e;
            }
        }

        /// <summary>
        ///
        /// </summary>
        /// <param name="addend"></param>
        /// <param name="incrementValue"></param>
        private void GradientSafeAdd(ref double addend, double incrementValue)
        {
            // Lock-free add: it reads the slot, computes the sum and retries if another thread
            // changed the slot in between. The values are compared by bits because == never
            // matches a NaN.
            double primer, replaceValue;
            do
            {
                primer = addend;
                replaceValue = primer + incrementValue;
            }
            while (BitConverter.DoubleToInt64Bits(primer) != BitConverter.DoubleToInt64Bits(Interlocked.CompareExchange(ref addend, replaceValue, primer)));
        }

        /// <summary>
        /// Number of threads used by ValueAt; a negative value selects the processor count.
        /// </summary>
        public int ThreadCount = 1;
        /// <summary>
        ///
        /// </summary>
        public class LogLikelihoodHelper
        {
            /// <summary>
            /// theta and delta are the caller's arrays and are shared across helpers; dValue and
            /// InnerException belong to one thread.
            /// </summary>
            public double[] theta, delta;
            public int ThreadCount, Rank;
            public double dValue;
            public Exception InnerException;

            public LogLikelihoodHelper(double[] thetaValues, int threadCount, int rank, double[] deltaValues)
            {
                theta = thetaValues;
                delta = deltaValues;
                ThreadCount = threadCount;
                Rank = rank;
            }
        }
    }
}
