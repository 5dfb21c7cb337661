/*
 * Collects weighted groups of candidate events, each described by sparse binary and real-valued
 * features, and computes the weighted negative log likelihood and gradient of a softmax model over
 * them. Data is loaded in a fixed order: BeginTraining once; then BeginGroup for each group; then
 * BeginExample, feature adds and EndExample for each candidate; then EndGroup; and finally
 * EndTraining, which closes the data and sizes the weight space. Features sit in flat stores. Each
 * example keeps only its start offsets into those stores, and each group keeps only the index of
 * its first example, so every range ends where the next entry begins. ValueAt splits the groups
 * across threads, which add into one shared gradient through a compare-and-swap loop. It can also
 * add an extra penalty term from ApproxL0.
 */
namespace Common.MachineLearning
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    using Common.Collections;
    using Common.Numeric;
    using Common.Utils;

    /// <summary>
    /// Weight vectors given to ValueAt hold the binary feature weights first, at their feature
    /// index. The real-valued feature weights follow, at their index plus BinaryFeatures, so the
    /// vectors need length Dimension.
    /// </summary>
    public class FeaturizedEMDataset : IDifferentiableFunction
    {
        /// <summary>
        /// When set, ValueAt adds the ApproxL0 term, using L0Alpha and L0Beta.
        /// </summary>
        public bool AddL0 = false;
        protected int m_iMaxBinaryFeature = 0;
        protected int m_iMaxRealFeature = 0;
        /// <summary>
        /// Largest number of examples seen in any group, kept across groups by EndGroup. The
        /// per-group scratch arrays get twice this length, so any group's scores fit in them.
        /// </summary>
        protected int m_iMaxOutcomes = 0;
        /// <summary>
        /// Counters for the group being loaded. BeginGroup resets them and EndGroup checks them.
        /// </summary>
        protected int m_iCurrentOutcomes = 0;
        protected double m_dCorrect;

        //start index of first correct event for each group.
        protected List<int> m_liGroups;

        //weights for each group.
        protected List<double> m_ldGroupWeights;

        //index for start of description of each possible event for each group.
        protected ChunkedArray<Pair<int, int>> m_lpExamples;
        
        //weights for correct events
        protected ChunkedArray<double> m_ldExampleCorrect;
        /// <summary>
        /// Binary feature indices of all examples, stored back to back. Example j owns the entries
        /// from m_lpExamples[j].First up to m_lpExamples[j + 1].First.
        /// </summary>
        protected ChunkedArray<int> m_liBinaryFeatures;
        /// <summary>
        /// (feature index, value) pairs of all examples, stored back to back. Example j owns the
        /// entries from m_lpExamples[j].Second up to m_lpExamples[j + 1].Second.
        /// </summary>
        protected ChunkedArray<Pair<int, double>> m_lpRealFeatures;


        protected double[] m_probs;

        //------------------------------------------------------------
        // training methods
        //------------------------------------------------------------

        public void BeginTraining()
        {
            // Replaces every store, so calling this again starts loading from an empty dataset.
            m_liGroups = new List<int>();
            m_ldGroupWeights = new List<double>();
            m_ldExampleCorrect = new ChunkedArray<double>(1048576);
            m_lpExamples = new ChunkedArray<Pair<int, int>>(1048576);
            m_liBinaryFeatures = new ChunkedArray<int>(1048576);
            m_lpRealFeatures = new ChunkedArray<Pair<int, double>>(1048576);
        }

        public void EndTraining()
        {
            // end data at the last example (for incorrect events just after last correct event)
            m_liGroups.Add(m_lpExamples.Count);
            // These end markers let the last example's feature range end at the store's current
            // length, and the last group's example range end after its last example, just as every
            // other range ends at its successor's start. Without them the scoring loops, which
            // read entry j + 1 and i + 1, would index past the end.
            m_lpExamples.Add(new Pair<int, int>(m_liBinaryFeatures.Count, m_lpRealFeatures.Count));

            // Each feature count is one more than the largest index seen. For example, binary
            // indices 3 and 7 give 8, so real feature 2 lands at weight index 10.
            m_iMaxBinaryFeature = 0;
            for (int i = 0; i < m_liBinaryFeatures.Count; i++)
            {
                if (m_liBinaryFeatures[i] >= m_iMaxBinaryFeature)
                {
                    m_iMaxBinaryFeature = m_liBinaryFeatures[i] + 1;
                }
            }
            m_iMaxRealFeature = 0;
            for (int i = 0; i < m_lpRealFeatures.Count; i++)
            {
                if (m_lpRealFeatures[i].First >= m_iMaxRealFeature)
                {
                    m_iMaxRealFeature = m_lpRealFeatures[i].First + 1;
                }
            }
            m_probs = new double[m_iMaxOutcomes * 2];

            // Subtracts one to leave out the end markers added above.
            Logger.WriteLine("groups               : " + (m_liGroups.Count - 1));
            Logger.WriteLine("examples             : " + (m_lpExamples.Count - 1));
            Logger.WriteLine("binary features      : " + m_iMaxBinaryFeature);
            Logger.WriteLine("real-valued features : " + m_iMaxRealFeature);
        }

        public void BeginGroup(double dWeight)
        {
            // The group starts at the next example to be added, so its range runs up to the next
            // group's start.
            m_liGroups.Add(m_lpExamples.Count);
            m_ldGroupWeights.Add(dWeight);
            m_iCurrentOutcomes = 0;
            m_dCorrect = 0;
        }

        public void EndGroup()
        {
            // The correct weights of a group's examples must add up, within AlmostEqual's
            // tolerance, to the group weight, or loading stops with an exception. A group weight
            // of 1 with correct weights 0.5, 0.5 and 0 passes.
            if (!BRARATIA.Numeric.MathUtil.AlmostEqual(m_dCorrect, m_ldGroupWeights[m_ldGroupWeights.Count - 1]))
                throw new Exception("invalid group -- correct answer weight does " +
                                    "not sum to total group weight!" + m_dCorrect.ToString()
                                    + " ... " + m_ldGroupWeights[m_ldGroupWeights.Count-1].ToString());

            m_iMaxOutcomes = Math.Max(m_iMaxOutcomes, m_iCurrentOutcomes);
        }

        public void BeginExample(double correctWeight)
        {
            // Records where this example's features start. Features added from now until the next
            // BeginExample or EndTraining belong to it.
            m_lpExamples.Add(new Pair<int, int>(m_liBinaryFeatures.Count, m_lpRealFeatures.Count));
            m_ldExampleCorrect.Add(correctWeight);
            m_dCorrect += correctWeight;
        }

        public void EndExample()
        {
            // Only counts outcomes; the example's feature range is closed by the next offset
            // entry, not here.
            m_iCurrentOutcomes++;
        }

        /// <summary>
        /// The feature-adding methods append to whichever example was begun last and do not check
        /// that one is open.
        /// </summary>
        public void AddBinaryFeature(int f)
        {
            m_liBinaryFeatures.Add(f);
        }

        public void AddBinaryFeatures(IEnumerable<int> e)
        {
            foreach (int i in e)
            {
                m_liBinaryFeatures.Add(i);
            }
        }

        public void AddRealFeatures(IEnumerable<Pair<int, double>> pe)
        {
            foreach (Pair<int, double> f in pe)
            {
                m_lpRealFeatures.Add(f);
            }
        }

        public void AddRealFeature(int f, double v)
        {
            m_lpRealFeatures.Add(new Pair<int, double>(f, v));
        }

        public int BinaryFeatures
        {
            get
            {
                return m_iMaxBinaryFeature;
            }
        }

        public int RealFeatures
        {
            get
            {
                return m_iMaxRealFeature;
            }
        }

        /// <summary>
        /// Length the weight and gradient vectors must have: binary weights first, then real ones.
        /// </summary>
        public int Dimension
        {
            get { return m_iMaxRealFeature + m_iMaxBinaryFeature; }
        }
        
        #region logging methods

        public void LogStatistics()
        {
            Logger.WriteLine("Binary feature types  : {0}", m_iMaxBinaryFeature);
            Logger.WriteLine("Real feature types    : {0}", m_iMaxRealFeature);
            // Like the log in EndTraining, this subtracts the end markers, so the counts are right
            // only after EndTraining.
            Logger.WriteLine("Example groups        : {0}", m_liGroups.Count - 1);
            Logger.WriteLine("Examples              : {0}", m_lpExamples.Count - 1);
            Logger.WriteLine("Binary feature tokens : {0}", m_liBinaryFeatures.Count);
            Logger.WriteLine("Real feature tokens   : {0}", m_lpRealFeatures.Count);
            Logger.WriteLine("Max examples per group: {0}", m_iMaxOutcomes);
        }

        #endregion

        #region IDifferentiableFunction Members

        /// <summary>
        /// Scores each group's examples with T in the same way as the likelihood, then turns the
        /// scores into probabilities using the log partition from MathExt.SoftMax. It returns alpha
        /// times the summed term and adds alpha-scaled contributions into G. It runs on the calling
        /// thread after the likelihood threads have joined, so it writes to G directly.
        /// </summary>
        public double ApproxL0(double[] T, double[] G, double alpha, double beta)
        {
            double[] scores = new double[m_iMaxOutcomes * 2];
            double[] probs = new double[m_iMaxOutcomes * 2];
            double[] correctExpects = new double[m_iMaxOutcomes * 2];
            double value = 0.0;
            // Stops one short because the last group entry is the end marker from EndTraining.
            for (int i = 0; i < m_liGroups.Count - 1; i++)
            {
                int localindex = 0;
                for (int j = m_liGroups[i]; j < m_liGroups[i + 1]; j++)
                {
                    double x = 0;

                    //iterate over binary features
                    Pair<int, int> start = m_lpExamples[j];
                    Pair<int, int> end = m_lpExamples[j + 1];
                    for (int k = start.First; k < end.First; k++)
                    {
                        x += T[m_liBinaryFeatures[k]];
                    }
                    for (int k = start.Second; k < end.Second; k++)
                    {
                        // Real-valued weights sit after all binary weights, hence the
                        // m_iMaxBinaryFeature offset.
                        x += T[m_lpRealFeatures[k].First + m_iMaxBinaryFeature] * m_lpRealFeatures[k].Second;
                    }
                    scores[localindex++] = x;
                }
                int N = localindex;
                double Z = MathExt.SoftMax(scores, N);
                double Ez = 0;
                localindex = 0;
                for (; localindex < N; localindex++)
                {
                    probs[localindex] = Math.Exp(scores[localindex] - Z);
                    double densityatzero = (-probs[N / 2]) / beta;
                    double iprod = Math.Exp(densityatzero);
                    value += iprod;
                    double lE = densityatzero * iprod;
                    correctExpects[localindex] = lE;
                    Ez += lE;
                }
                localindex = 0;
                for (int j = m_liGroups[i]; j < m_liGroups[i + 1]; j++)
                {
                    // Each example's contribution is alpha times its own term minus the group
                    // total Ez weighted by its probability. It is applied to every feature of the
                    // example, scaled by the value for real features.
                    double lEi = alpha * (correctExpects[localindex] - (Ez * probs[localindex]));
                    localindex++;
                    Pair<int, int> start = m_lpExamples[j];
                    Pair<int, int> end = m_lpExamples[j + 1];
                    for (int k = start.First; k < end.First; k++)
                    {
                        G[m_liBinaryFeatures[k]] += lEi;
                    }
                    for (int k = start.Second; k < end.Second; k++)
                    {
                        G[m_lpRealFeatures[k].First + m_iMaxBinaryFeature] += m_lpRealFeatures[k].Second * lEi;
                    }
                }
            }
            return value * alpha;
        }
        public double ValueAt(double[] weights, double[] gradient)
        {
            // A negative ThreadCount means one thread per processor. Zero starts no threads, so
            // the likelihood part is then 0 and nothing is added to the gradient.
            int threadCount = ThreadCount < 0 ? Environment.ProcessorCount : ThreadCount;
            double nll = NegativeLogLikelihood(weights, gradient, threadCount);
            // Both terms add into gradient rather than overwrite it, so values already in it stay
            // in the sum.
            return nll + (this.AddL0 ? ApproxL0(weights, gradient, L0Alpha, L0Beta) : 0);
        }

        /// <summary>
        /// Number of worker threads for the likelihood; see ValueAt for negative and zero.
        /// </summary>
        public int ThreadCount = 1;

        public double NegativeLogLikelihood(double[] weights, double[] gradient, int nThreads)
        {
            double nll = 0;
            Thread[] threads = new Thread[nThreads];
            LogLikelihoodHelper[] helpers = new LogLikelihoodHelper[nThreads];

            for (int i = 0; i < nThreads; i++)
            {
                // All helpers share the same weights and gradient arrays and differ only in rank
                // and partial results. The lambda captures ll, which is declared inside the loop,
                // so each thread gets its own helper and not the last one created.
                LogLikelihoodHelper ll = helpers[i] = new LogLikelihoodHelper(weights, nThreads, i, gradient);

                threads[i] = new Thread(() => this.GroupNegativeLogLikelihood(ll));
                threads[i].Start();
            }

            // Every thread is joined before any helper is read, so all partial values and gradient
            // updates are finished.
            foreach (Thread thread in threads)
            {
                thread.Join();
            }

            // Re-throw any exceptions which were caught when computing the gradient
            for (int i = 0; i < helpers.Length; i++)
            {
                // Helpers are checked in rank order, and the first stored exception is rethrown
                // wrapped. By then every thread has already added its gradient updates.
                LogLikelihoodHelper helper = helpers[i];
                if (helper.InnerException != null)
                    throw new Exception(
                        string.Format("Caught exception during computation of gradient from thread rank {0}", i),
                        helper.InnerException);


                nll += helper.dValue;
            }

            return nll;
        }

        /// <summary>
        /// Handles each group whose index modulo ThreadCount equals Rank; with 3 threads, rank 1
        /// takes groups 1, 4, 7 and so on. Each group's value goes into the helper's dValue, and
        /// its gradient into the shared gradient.
        /// </summary>
        public void GroupNegativeLogLikelihood(LogLikelihoodHelper llHelper)
        {
            try
            {
                // Scratch space is allocated per call, so threads never share it.
                double[] probs = new double[m_iMaxOutcomes * 2];
                for (int i = 0; i < m_liGroups.Count - 1; i++)
                {
                    if (i % llHelper.ThreadCount == llHelper.Rank)
                    {
                        double dGroupWeight = m_ldGroupWeights[i];
                        int localindex = 0;
                        double iell = 0; //negative log likelihood
                        for (int j = m_liGroups[i]; j < m_liGroups[i + 1]; j++)
                        {
                            double dScore = 0;

                            //iterate over binary features
                            Pair<int, int> start = m_lpExamples[j];
                            Pair<int, int> end = m_lpExamples[j + 1];
                            for (int k = start.First; k < end.First; k++)
                            {
                                dScore += llHelper.weights[m_liBinaryFeatures[k]];
                            }
                            for (int k = start.Second; k < end.Second; k++)
                            {
                                dScore += llHelper.weights[m_lpRealFeatures[k].First + m_iMaxBinaryFeature] * m_lpRealFeatures[k].Second;
                            }
                            // The group value collects minus each score times its correct weight.
                            // The group weight times the log partition is added below.
                            iell -= dScore * m_ldExampleCorrect[j];
                            probs[localindex++] = dScore;
                        }
                        // normalize likelihood (and obtain log partition)
                        double dLogPartition = MathExt.SoftMax(probs, localindex);

                        // compute negative log likelyhood
                        iell += dLogPartition * dGroupWeight;
                        // Example: a group of weight 1 with two examples, scored 0 (correct weight
                        // 1) and ln 3 (correct weight 0). The log partition is ln 4, so the group
                        // adds ln 4, about 1.386.
                        llHelper.dValue += iell;

                        // convert scores to probabilities
                        int iOutcomes = localindex;
                        localindex = 0;
                        for (; localindex < iOutcomes; localindex++)
                        {
                            // Relies on probs still holding the raw scores, and turns each into
                            // exp(score − log partition). In the example above this gives 0.25 and
                            // 0.75.
                            probs[localindex] = Math.Exp(probs[localindex] - dLogPartition);
                        }

                        // update gradient
                        localindex = 0;
                        for (int j = m_liGroups[i]; j < m_liGroups[i + 1]; j++)
                        {
                            double dLocalCorrect = m_ldExampleCorrect[j];
                            double dProb = probs[localindex++];
                            Pair<int, int> start = m_lpExamples[j];
                            Pair<int, int> end = m_lpExamples[j + 1];
                            // Each feature receives the group weight times the probability, minus
                            // the correct weight, scaled by the value for real features. In the
                            // example above, the first example's features get 0.25 − 1 = −0.75 and
                            // the second's get 0.75.
                            for (int k = start.First; k < end.First; k++)
                            {
                                GradientSafeAdd(ref llHelper.gradient[m_liBinaryFeatures[k]], dProb * dGroupWeight);
                            }
                            for (int k = start.Second; k < end.Second; k++)
                            {
                                GradientSafeAdd(ref llHelper.gradient[m_lpRealFeatures[k].First + m_iMaxBinaryFeature], dProb * m_lpRealFeatures[k].Second * dGroupWeight);
                            }
                            for (int k = start.First; k < end.First; k++)
                            {
                                GradientSafeAdd(ref llHelper.gradient[m_liBinaryFeatures[k]], -dLocalCorrect);
                            }
                            for (int k = start.Second; k < end.Second; k++)
                            {
                                GradientSafeAdd(ref llHelper.gradient[m_lpRealFeatures[k].First + m_iMaxBinaryFeature], -m_lpRealFeatures[k].Second * dLocalCorrect);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catching here keeps an exception on a worker thread from ending the process.
                // NegativeLogLikelihood rethrows it after all threads have joined.
                llHelper.InnerException = ex;
            }
        }

        /// <summary>
        /// Addes a value to a field in a thread-safe manner (does not suffer from potential lost updates)
        /// </summary>
        /// <param name="addend">The addend to increment. This is a reference parameter.</param>
        /// <param name="incrementValue">The value by which to increment the addend</param>
        private void GradientSafeAdd(ref double addend, double incrementValue)
        {
            double currentValue;
            double newValue;

            // Comparing bit patterns instead of using == lets the loop end even when the addend
            // holds NaN, which never equals itself under ==.
            do
            {
                // Get the current value of the addend. Store that value for future comparison. 
                currentValue = addend;

                // Compute the new value for addend by adding incrementValue.
                newValue = currentValue + incrementValue;

                // addend could be changed by a different thread after the value of currentValue was 
                // obtained, but before CompareExchange occurs.  
                // If addend has changed, CompareExchange does not change it, and the method returns the 
                // new value of addend.  Loop until CompareExchange returns currentValue, implying currentValue is
                // actuall the value (before the add operation) of addend, implying that addend was successfully
                // updated.                
            } while (BitConverter.DoubleToInt64Bits(currentValue) != BitConverter.DoubleToInt64Bits(Interlocked.CompareExchange(ref addend, newValue, currentValue)));
        }

        /// <summary>
        /// Work item for one thread: the shared weights and gradient, the thread's rank among
        /// ThreadCount, its partial value, and any exception it caught.
        /// </summary>
        public class LogLikelihoodHelper
        {
            public double[] weights;
            public double[] gradient;
            public int ThreadCount;
            public int Rank;
            /// <summary>
            /// Written only by its own thread and read only after that thread has joined.
            /// </summary>
            public double dValue;
            public Exception InnerException;

            public LogLikelihoodHelper(double[] theta, int threadCount, int rank, double[] delta)
            {
                this.weights = theta;
                this.gradient = delta;
                this.ThreadCount = threadCount;
                this.Rank = rank;
            }
        }

        /// <summary>
        /// Passed to ApproxL0 as alpha and beta, and only when AddL0 is set.
        /// </summary>
        public double L0Alpha = -0.3;
        public double L0Beta = 0.05;

        #endregion
    }
}
