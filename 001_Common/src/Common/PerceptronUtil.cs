namespace Common.PerceptronUtil
{
    using System;
    using System.Collections.Generic;
    using Collections;

    /////////////////////////////////////////////////
    // StrFeatureVector

    /// <summary>
    /// Feature vector with string names in place of feature indexes
    /// </summary>
    public class StrFeatureVector
    {
        //Where a feature is given a string name
        Dictionary<string, double> m_featVals;

        public StrFeatureVector() { m_featVals = new Dictionary<string, double>(); }

        /// <summary>
        /// Copies entries into a new dictionary, so later changes to either vector do not affect
        /// the other.
        /// </summary>
        public StrFeatureVector(StrFeatureVector fv)
        {
            m_featVals = new Dictionary<string, double>();
            foreach (KeyValuePair<string, double> kp in fv.m_featVals)
                m_featVals.Add(kp.Key, kp.Value);
        }

        /// <summary>
        /// Adds a feature to this feature vector.  Any existing value is incremented.
        /// </summary>
        /// <param name="f">A feature</param>
        public void Add(string f) { Add(f, 1.0); }

        /// <summary>
        /// Adds a feature to this feature vector.  Any existing value is incremented.
        /// </summary>
        /// <param name="f">A feature</param>
        public void Add(string f, double val)
        {
            // Accumulates rather than replaces. Adding "a" with 1 twice leaves "a" at 2.
            double dVal;
            if (m_featVals.TryGetValue(f, out dVal))
                m_featVals[f] = dVal + val;
            else
                m_featVals.Add(f, val);
        }

        /// <summary>
        /// Adds the feature values from another vector to this one.
        /// </summary>
        /// <param name="fv"></param>
        public void Add(StrFeatureVector fv)
        {
            foreach (KeyValuePair<string, double> kp in fv.m_featVals)
                Add(kp.Key, kp.Value);
        }

        /// <summary>
        /// Substracts the feature values from another vector to this one.
        /// </summary>
        /// <param name="fv"></param>
        public void Subtract(StrFeatureVector fv)
        {
            foreach (KeyValuePair<string, double> kp in fv.m_featVals)
                Add(kp.Key, -1.0 * kp.Value);
        }

        /// <summary>
        /// Iterates over the feature-value pairs in this feature vector
        /// </summary>
        /// <returns>An enumerator of integer/double pairs</returns>
        public IEnumerable<Pair<string, double>> FeatVals()
        {
            foreach (KeyValuePair<string, double> kp in m_featVals)
                yield return new Pair<string, double>(kp.Key, kp.Value);
        }

        /// <summary>
        /// Gets the L^2 norm of the vector
        /// </summary>
        /// <returns>Norm</returns>
        public double L2Norm()
        {
            double dSum = 0.0;
            foreach (double dVal in m_featVals.Values)
                dSum += (dVal * dVal);
            return Math.Sqrt(dSum);
        }

        /// <summary>
        /// Gets a new, normalized copy of this feature vector
        /// </summary>
        /// <returns>A new vector</returns>
        public StrFeatureVector Normalize()
        {
            // Example: {a: 3, b: 4} has norm 5 and normalizes to {a: 0.6, b: 0.8}. Do not call on
            // a vector with norm 0.
            StrFeatureVector fv = new StrFeatureVector();
            double dNorm = L2Norm();
            foreach (KeyValuePair<string, double> kp in m_featVals)
                fv.Add(kp.Key, kp.Value / dNorm);
            return fv;
        }
    }   //end StrFeatureVector


    /////////////////////////////////////////////////
    // DynamicWeightVector
   
    /// <summary>
    /// A weight vector that can grow. Allows setting of old
    /// weights to 0 through use of the lastUpdated iterator
    /// </summary>
    public class DynamicWeightVector : IWeightVector
    {
        private List<double> m_featureWeights;
        private List<double> m_totalFeatWeights;
        private List<int> m_lastUpdated;
        private List<int> m_lastTruncated;
        private int m_iNumUpdates;
        /// <summary>
        /// 10e-7 is 1e-6.
        /// </summary>
        private const double Tol = 10e-7;         //Error tolerance for comparisons

        /// <summary>
        /// Creates a new weight vector
        /// </summary>
        public DynamicWeightVector()
        {
            m_featureWeights = new List<double>();
            m_totalFeatWeights = new List<double>();
            m_lastUpdated = new List<int>();
            m_lastTruncated = new List<int>();
            m_iNumUpdates = 0;
        }
        
        /// <summary>
        /// Gets the number of weights defined in this vector
        /// </summary>
        /// <returns></returns>
        public int Count() { return m_featureWeights.Count; }

        /// <summary>
        /// Gets the number of update opperations performed.
        /// </summary>
        /// <returns>Number of updates.</returns>
        public int NumUpdates() { return m_iNumUpdates; }

        /// <summary>
        /// Gets the weight for a given feature.
        /// </summary>
        /// <param name="f">A feature index.</param>
        /// <returns>Weight value.</returns>
        public double FWeight(int f)
        {
            if (f < 0)                          return 0.0;
            if (f >= m_featureWeights.Count)    return 0.0;
            return m_featureWeights[f];
        }
            
        /// <summary>
        /// Performs truncation on a given feature.
        /// </summary>
        /// <param name="f">A feature index.</param>
        /// <param name="K">Number of updates between truncations.</param>
        /// <param name="G">Truncation value.</param>
        /// <returns>True if the feature was truncated.</returns>
        public bool Truncate(int f, int K, double G)
        {
            // Only acts when the update count is a multiple of K, so K must be non-zero.
            if (f < 0 || f >= m_featureWeights.Count)
                return false;
            if (m_iNumUpdates % K != 0)
                return false;

            int q = 1;
            bool trunc = false;
            // Zeroes a weight within K·G (plus Tol) of zero. With K = 10 and G = 0.01, a weight of
            // 0.05 is zeroed while 0.2 is kept. A weight already at exactly 0 also counts as
            // truncated.
            if (q > 0)
            {
                //Get the value to truncate
                if (m_featureWeights[f] > 0.0)
                {
                    //If the value is less than limit, truncate
                    if (m_featureWeights[f] - (q * K * G) <= Tol)
                        trunc = true;
                }
                else if (m_featureWeights[f] < 0.0)
                {
                    //If the value is greater than the limit, truncate
                    if (m_featureWeights[f] + (q * K * G) > -Tol)
                        trunc = true;
                }
                else
                    trunc = true;
            }

            // Also resets the running total and last-update index, so averaging restarts from zero
            // for this feature.
            if (trunc)
            {
                m_featureWeights[f] = 0.0;
                if (f < m_totalFeatWeights.Count)
                    m_totalFeatWeights[f] = 0.0;
                if (f < m_lastUpdated.Count)
                    m_lastUpdated[f] = 0;
            }

            return trunc;
        }

        ///<summary>
        ///Gets the last update that did a truncation procedure.
        ///</summary>
        ///<param name="f">The feature index.</param>
        ///<param name="K">Number of updates between truncations.</param>
        ///<param name="G">Truncation value.</param>
        ///<returns>The last update number at which the feature was touched.</returns>
        public int LastTruncated(int f, int K, int G)
        {
            // The list grows with −1 marking features never queried.
            int NOT_TRUNCATED = -1;
            while (m_lastTruncated.Count <= f)
                m_lastTruncated.Add(NOT_TRUNCATED);
            // The first query records the latest multiple of K at or below the update count. For
            // example, 23 updates with K = 10 give 20. Later calls return the stored value.
            if (m_lastTruncated[f] == NOT_TRUNCATED)
                m_lastTruncated[f] = (m_iNumUpdates / K) * K;
            return m_lastTruncated[f];
        }

        /// <summary>
        /// Gets the cumulative average feature value for
        /// a given feature
        /// </summary>
        /// <param name="f">Feature index</param>
        /// <returns>Cumulative average weight.</returns>
        public double TWeight(int f)
        {
            if (f >= m_totalFeatWeights.Count)
                return 0.0;
            return m_totalFeatWeights[f];
        }

        /// <summary>
        /// Gets the last update number for which a feature had
        /// a non-zero value.
        /// </summary>
        /// <param name="i">Feature index</param>
        /// <returns>Last update</returns>
        public int LastUpdated(int i)
        {
            if (i >= m_lastUpdated.Count)
                return 0;
            return m_lastUpdated[i];
        }

        /// <summary>
        /// Updates a single feature weight, by adding
        /// a given value to the current weight.
        /// </summary>
        /// <param name="f">Feature index</param>
        /// <param name="d">New weight value</param>
        public void UpdateWeight(int f, double d)
        {
            // f must be non-negative. The averaging lists are not grown here; only IncrementAvg
            // grows them.
            while (m_featureWeights.Count <= f)
                m_featureWeights.Add(0.0);
            m_featureWeights[f] += d;
        }

        /// <summary>
        /// Adds a weighted feature to the weight vector, essentially updating
        /// the feature value regardless of current value.
        /// </summary>
        /// <param name="f">Feature index</param>
        /// <param name="w">New weight value</param>
        public void AddWeightedFeat(int f, double w)
        {
            while (m_featureWeights.Count <= f)
                m_featureWeights.Add(0.0);
            m_featureWeights[f] = w;
        }

        /// <summary>
        /// Updates the weight vector given a new example.
        /// </summary>
        /// <param name="fv">Feature vector of new example</param>
        /// <param name="bUpdateAverage">True to increment the average feature weights</param>
        public void Update(FeatureVector fv, bool bUpdateAverage)
        {
            // Must run before the weights change, so the lag term in IncrementAvg uses the weight
            // that held during the skipped updates.
            if (bUpdateAverage)
                IncrementAvg(fv);
            foreach (Pair<int, double> fd in fv.FeatVals())
                UpdateWeight(fd.First, fd.Second);
        }

        /// <summary>
        /// Resets a weight value to 0.
        /// </summary>
        /// <param name="f">Feature index</param>
        public void Clear(int f)
        {
            if (f >= 0 && f < m_featureWeights.Count)
                m_featureWeights[f] = 0.0;
        }

        /// <summary>
        /// Increments the cumulative average feature value using
        /// a given feature vector.
        /// </summary>
        /// <param name="fv">Feature vector</param>
        public void IncrementAvg(FeatureVector fv)
        {
            // need to verify that we don't ask about a feature fv that doesn't exist yet. This can
            // happen because we allow for the introduction of new features mid-run.

            // find max feature number
            int iMaxFIndex = 0;
            foreach (Pair<int, double> fd in fv.FeatVals())
            {
                if (fd.First > iMaxFIndex) iMaxFIndex = fd.First;
            }

            // expand features to make sure all features in the example
            // have a place in weightsAvg
            int iEnlargeCount = iMaxFIndex + 1 - m_totalFeatWeights.Count;
            // Both lists grow together, so m_lastUpdated always has an entry for every total.
            for (int i = 0; i < iEnlargeCount; ++i)
                m_totalFeatWeights.Add(0.0);    // update totalWeight length
            for (int i = 0; i < iEnlargeCount; ++i)
                m_lastUpdated.Add(0);    // update lastUpdated length

            // update the weightsAvg using the current example
            foreach (Pair<int, double> fd in fv.FeatVals())
            {
                // the current feature
                if (fd.Second != 0)
                {
                    int iLag = m_iNumUpdates - m_lastUpdated[fd.First];
                    // Example: touched at update 0 with value 1, then at update 3 with value 2.
                    // Weights for steps 0..3 are 1, 1, 1, 3, so the total is 1 + 3·1 + 2 = 6.
                    m_totalFeatWeights[fd.First] += ((iLag) * FWeight(fd.First)) + fd.Second;
                    m_lastUpdated[fd.First] = m_iNumUpdates;
                }
            }
            ++m_iNumUpdates; 	// increment the number of updates we've made
        }

        /// <summary>
        /// Gets the cumulative average weights.
        /// </summary>
        /// <returns>Weight vector of cumulative average weights.</returns>
        public IWeightVector GetAverageWV()
        {
            // Needs at least one IncrementAvg, or the division by m_iNumUpdates is by zero.
            // m_featureWeights must be at least as long as the totals, which holds when features
            // enter through Update.
            IWeightVector wv = new StaticWeightVector(m_totalFeatWeights.Count);
            for (int i = 0; i < m_totalFeatWeights.Count; ++i)
            {
                // Adds the steps since the last touch through the final update. Continuing the
                // example with 5 updates: 6 + 1·3 = 9, and 9 / 5 = 1.8. Both the totals and
                // lastUpdated are brought up to date, so calling this again adds nothing further.
                int iLagI = ((m_iNumUpdates - m_lastUpdated[i]) - 1);

                if (iLagI > 0)
                    m_totalFeatWeights[i] += (iLagI) * m_featureWeights[i];
                m_lastUpdated[i] = (m_iNumUpdates - 1);
                wv.AddWeightedFeat(i, m_totalFeatWeights[i] / m_iNumUpdates);
            }
            return wv;
        }
    }   //End DynamicWeightVector


    /////////////////////////////////////////////////
    // PegasosWeightVector

    public class PegasosWeightVector : IWeightVector
    {

        private List<double> m_featureWeights;
        private int m_iNumUpdates;
        private double m_dLambda;

        /// <summary>
        /// The actual weight is the stored entry times m_dScale, so the per-step shrink multiplies
        /// one scalar instead of every entry. m_dL2Norm is the sum of squares of the stored
        /// entries, so the actual squared norm is m_dL2Norm·scale².
        /// </summary>
        private double m_dScale;    //Non-negative real, with default value = 1.0
        private double m_dL2Norm;       //Non-negative real, with default value = 0.0

        private const double Tol = 10e-7;         //Error tolerance for comparisons

        private FeatVoc m_featVoc;

        public PegasosWeightVector(double dLambda, FeatVoc fvoc)
	    {
            m_dLambda = dLambda;
            m_featureWeights = new List<double>();
            // Starts at 1 so the step size 1/(t·λ) never divides by zero.
            m_iNumUpdates = 1;
            m_dScale = 1.0;
            m_dL2Norm = 0.0;

            m_featVoc = fvoc;
	    }

        /// <summary>
        /// Gets the number of weights defined in this vector
        /// </summary>
        /// <returns></returns>
        public int Count() { return m_featureWeights.Count; }

        /// <summary>
        /// Gets the number of update opperations performed.
        /// </summary>
        /// <returns>Number of updates.</returns>
        public int NumUpdates() { return m_iNumUpdates; }

        /// <summary>
        /// Gets the weight for a given feature.
        /// </summary>
        /// <param name="f">A feature index.</param>
        /// <returns>Weight value.</returns>
        public double FWeight(int f)
        {
            if (f < 0)                          return 0.0;
            if (f >= m_featureWeights.Count)    return 0.0;
            return m_featureWeights[f] * m_dScale;
        }

        /// <summary>
        /// Gets the weight for a given feature without the normalization factor.
        /// </summary>
        /// <param name="f">A feature index.</param>
        /// <returns>Weight value.</returns>
        private double UnscaledFWeight(int f)
        {
            if (f < 0) return 0.0;
            if (f >= m_featureWeights.Count) return 0.0;
            return m_featureWeights[f];
        }

        public double TWeight(int f)
        {
            return FWeight(f);
        }

        /// <summary>
        /// A copy made through StaticWeightVector(IWeightVector) therefore gets −1 for every
        /// last-update index.
        /// </summary>
        public int LastUpdated(int i)
        {
            return -1;
        }

        /// <summary>
        /// Updates a single feature weight, by adding
        /// a given value to the current weight.
        /// </summary>
        /// <param name="f">Feature index</param>
        /// <param name="d">New weight value</param>
        public void UpdateWeight(int f, double d)
        {
            throw new NotImplementedException("Pegasos shouldn't update individual weights");
        }

        /// <summary>
        /// Updates a single feature weight, by adding
        /// a given value to the current weight.
        /// </summary>
        /// <param name="f">Feature index</param>
        /// <param name="d">New weight value</param>
        private void UpdateW(int f, double d)
        {
            while (m_featureWeights.Count <= f)
                m_featureWeights.Add(0.0);
            m_featureWeights[f] += d;       //NOTE: Don't scale the unnormalized feature weight
        }


        /// <summary>
        /// Resets a weight value to 0.
        /// </summary>
        /// <param name="f">Feature index</param>
        public void Clear(int f)
        {
            throw new NotImplementedException("If you're reseting weight values extenerally, you probably aren't using Pegasos");
        }

        /// <summary>
        /// Adds a weighted feature to the weight vector, essentially updating
        /// the feature value regardless of current value.
        /// </summary>
        /// <param name="f">Feature index</param>
        /// <param name="w">New weight value</param>
        public void AddWeightedFeat(int f, double w)
        {
            // Read before the list grows, so a new index counts as 0 in the norm update.
            double oldW = UnscaledFWeight(f);
            while (m_featureWeights.Count <= f)
                m_featureWeights.Add(0.0);
            // Stored divided by the scale so FWeight returns exactly w.
            double newW = m_featureWeights[f] = w / m_dScale;       //NOTE: Don't scale the unnormalized feature weight
            m_dL2Norm += newW * newW;
            m_dL2Norm -= oldW * oldW;
        }


        public bool Truncate(int f, int K, double G)
        {
            return false;       //Not implemented in Pegasos
        }

        //Encourages sparsity
        private void L1UpdateW(int i, double reg)
        {
            // The sign test uses the scaled weight. The entry is clamped at zero instead of
            // crossing sign, and m_featVoc.Release is called when that happens.
            double w_i = FWeight(i);
            //Shrink towards zero
            if (w_i > 1e-12)
            {
                UpdateW(i, -1.0 * reg);
                if (m_featureWeights[i] < 0.0)
                {
                    m_featureWeights[i] = 0.0;
                    //if the weight vector is zero, the feature can be disregarded until next learning cycle
                    m_featVoc.Release(i);
                }
            }
            //Expand towards zero
            else if (w_i < -1e-12)
            {
                UpdateW(i, 1.0 * reg);
                if (m_featureWeights[i] > 0.0)
                {
                    m_featureWeights[i] = 0.0;
                    //if the weight vector is zero, the feature can be disregarded until next learning cycle
                    m_featVoc.Release(i);
                }
            }
        }

        /// <summary>
        /// Updates the weight vector given a new example.
        /// </summary>
        /// <param name="fv">Feature vector of new example</param>
        /// <param name="bUpdateAverage">True to increment the average feature weights</param>
        public void Update(FeatureVector fv, bool bUpdateAverage)
        {
            // Step size 1/(t·λ). With λ = 0.1 and t = 2 it is 5.
            double reg = (1.0 / (m_iNumUpdates * m_dLambda));

            // On the first update the shrink factor 1 − 1/t would be 0, which would zero the
            // scale. The first example is therefore added directly with no shrink.
            if (m_iNumUpdates == 1)
            {
                foreach (Pair<int, double> fd in fv.FeatVals())
                {
                    UpdateW(fd.First, reg * (fd.Second));
                    m_dL2Norm += (m_featureWeights[fd.First] * m_featureWeights[fd.First]);
                }
            }
            else
            {
                // Multiplies the scale by 1 − 1/t. At t = 2 it halves.
                m_dScale *= (1.0 - (reg * m_dLambda));

                foreach (Pair<int, double> fd in fv.FeatVals())
                {
                    double oldW = UnscaledFWeight(fd.First);   
                    // Divided by the new scale so the actual weight moves by exactly reg·value.
                    UpdateW(fd.First, reg * (fd.Second) / m_dScale);
                    double newW = UnscaledFWeight(fd.First);   
                    m_dL2Norm += ((newW * newW) - (oldW * oldW));
                }
            }

            //Scale the weights appropriately
            double l2Norm = Math.Sqrt(m_dL2Norm * m_dScale * m_dScale);    //sqrt of sum of squares
            // Projection onto radius 1/√λ. With λ = 0.01 the radius is 10, so a norm of 20 gives
            // adjust 0.5. A zero norm gives +∞, which fails the test below, so the scale is left
            // unchanged.
            double adjust = 1.0 / Math.Sqrt(m_dLambda) / l2Norm;
            if (adjust < 1.0)
                m_dScale *= adjust;

            //Error Check
            l2Norm = Math.Sqrt(m_dL2Norm * m_dScale * m_dScale);    //sqrt of sum of squares
            // Throws if the projection still leaves the norm above the radius plus Tol.
            if (l2Norm > (1.0 / Math.Sqrt(m_dLambda)) + Tol)
                throw new Exception("Adjust didn't work");

            //Rescale the weight vector to save memory
            if (m_dScale < 1.0e-12)     
            {
                // Folding the scale into the entries leaves every actual weight unchanged while
                // resetting the scale to 1, so later divisions by m_dScale stay finite.
                for (int i = 0; i < m_featureWeights.Count; i++)
                {
                    m_featureWeights[i] *= m_dScale;
                }
                m_dL2Norm *= (m_dScale * m_dScale);
                m_dScale = 1.0;
            }

            // Advanced last so the next call's step size uses t + 1.
            m_iNumUpdates++;

            return;
        }

        /// <summary>
        /// Increments the cumulative average feature value using
        /// a given feature vector.
        /// </summary>
        /// <param name="fv">Feature vector</param>
        public void IncrementAvg(FeatureVector fv)
        {
            return;     //Not implemented for Pegasos
        }

        /// <summary>
        /// Gets the cumulative average weights.
        /// </summary>
        /// <returns>Weight vector of cumulative average weights.</returns>
        public IWeightVector GetAverageWV()
        {
            //We will just return the current weight vector as a static vector
            IWeightVector wv = new StaticWeightVector(m_featureWeights.Count);

            for (int i = 0; i < m_featureWeights.Count; ++i)
            {
                // No averaging is done here; the result holds the current scaled weights.
                wv.AddWeightedFeat(i, FWeight(i));
            }

            return wv;
        }

    }   //end PegasosWeightVector

    /////////////////////////////////////////////////
    // StaticWeightVector
    
    /// <summary>
    /// A weight vector intended to have a feature space that
    /// is pre-defined. Set only to handle cases where all 
    /// feature values are known a priori.
    /// </summary>
    public class StaticWeightVector : IWeightVector
    {
        private double[] m_featureWeights;
        private double[] m_totalFeatWeights;
        private int[] m_lastUpdated;
        private int m_iNumUpdates;
        
        /// <summary>
        /// Creates a new weight vector with a specified capacity.
        /// </summary>
        /// <param name="iSize">Maximum legal feature index</param>
        public StaticWeightVector(int iSize)
        {
            // Fixed size. Indexes at or beyond iSize throw in UpdateWeight, AddWeightedFeat,
            // TWeight, LastUpdated and the averaging methods. Only FWeight and Clear tolerate
            // them.
            m_featureWeights = new double[iSize];
            m_totalFeatWeights = new double[iSize];
            m_lastUpdated = new int[iSize];
            m_iNumUpdates = 0;
        }

        /// <summary>
        /// Create a new weight vector from an IweightVector.
        /// Basically used to take in a DynamicWeightVector and
        /// compute a static one (for average).
        /// </summary>
        /// <param name="wv">Input vector</param>
        public StaticWeightVector(IWeightVector wv)
        {
            // Copies weights, totals, last-update indices and the update count, so lazy averaging
            // can continue from where the source left off.
            int iSize = wv.Count();
            m_iNumUpdates = wv.NumUpdates();

            m_featureWeights = new double[iSize];
            m_totalFeatWeights = new double[iSize];
            m_lastUpdated = new int[iSize];
            
            for (int i = 0; i < iSize; ++i)
            {
                AddWeightedFeat(i, wv.FWeight(i));
            }
            for (int i = 0; i < iSize; ++i)
            {
                m_totalFeatWeights[i] = wv.TWeight(i);
            }
            for (int i = 0; i < iSize; ++i)
            {
                m_lastUpdated[i] = wv.LastUpdated(i);
            }
        }


        /// <summary>
        /// Gets the number of weights defined in this vector
        /// </summary>
        /// <returns></returns>
        public int Count() { return m_featureWeights.Length; }

        /// <summary>
        /// Gets the number of update opperations performed.
        /// </summary>
        /// <returns>Number of updates.</returns>
        public int NumUpdates() { return m_iNumUpdates; }

        /// <summary>
        /// Gets the weight for a given feature.
        /// </summary>
        /// <param name="f">A feature index.</param>
        /// <returns>Weight value.</returns>
        public double FWeight(int f)
        {
            if (f < 0)          return 0.0;
            if (f >= this.Count())      return 0.0;
            return m_featureWeights[f];
        }
        
        /// <summary>
        /// Performs truncation on a given feature.
        /// For static weights, does nothing and 
        /// always returns false.
        /// </summary>
        /// <param name="f">A feature index.</param>
        /// <param name="K">Number of updates between truncations.</param>
        /// <param name="G">Truncation value.</param>
        /// <returns>False</returns>
        public bool Truncate(int f, int K, double G)
        {
            return false;
        }

        /// <summary>
        /// Gets the cumulative average feature value for
        /// a given feature
        /// </summary>
        /// <param name="f">Feature index</param>
        /// <returns>Cumulative average weight.</returns>
        public double TWeight(int f)
        {
            return m_totalFeatWeights[f];
        }

        /// <summary>
        /// Gets the last update number for which a feature had
        /// a non-zero value.
        /// </summary>
        /// <param name="i">Feature index</param>
        /// <returns>Last update</returns>
        public int LastUpdated(int i)
        {
            return m_lastUpdated[i];
        }

        /// <summary>
        /// Updates a single feature weight, by adding
        /// a given value to the current weight.
        /// </summary>
        /// <param name="f">Feature index</param>
        /// <param name="d">New weight value</param>
        public void UpdateWeight(int f, double d)
        {
            m_featureWeights[f] += d;
        }

        /// <summary>
        /// Adds a weighted feature to the weight vector, essentially updating
        /// the feature value regardless of current value.
        /// </summary>
        /// <param name="f">Feature index</param>
        /// <param name="w">New weight value</param>
        public void AddWeightedFeat(int f, double w)
        {
            m_featureWeights[f] = w;
        }

        /// <summary>
        /// Resets a weight value to 0.
        /// </summary>
        /// <param name="f">Feature index</param>
        public void Clear(int f)
        {
            if (f >= 0 && f < m_featureWeights.Length)
                m_featureWeights[f] = 0.0;
        }


        /// <summary>
        /// Updates the weight vector given a new example.
        /// </summary>
        /// <param name="fv">Feature vector of new example</param>
        /// <param name="bUpdateAverage">True to increment the average feature weights</param>
        public void Update(FeatureVector fv, bool bUpdateAverage)
        {
            if (bUpdateAverage)
                IncrementAvg(fv);
            foreach (Pair<int, double> fd in fv.FeatVals())
                UpdateWeight(fd.First, fd.Second);
        }

        /// <summary>
        /// Increments the cumulative average feature value using
        /// a given feature vector.
        /// </summary>
        /// <param name="fv">Feature vector</param>
        public void IncrementAvg(FeatureVector fv)
        {
            foreach (Pair<int, double> fd in fv.FeatVals())
            {
                // the current feature
                if (fd.Second != 0)
                {
                    // Same lazy averaging as DynamicWeightVector. The vector never grows, so every
                    // feature index must be below Count.
                    int iLag = m_iNumUpdates - m_lastUpdated[fd.First];
                    m_totalFeatWeights[fd.First] += ((iLag) * m_featureWeights[fd.First]) + fd.Second;
                    m_lastUpdated[fd.First] = m_iNumUpdates;
                }
            }
            ++m_iNumUpdates; 	// increment the number of updates we've made
        }

        /// <summary>
        /// Gets the cumulative average weights.
        /// </summary>
        /// <returns>Weight vector of cumulative average weights.</returns>
        public IWeightVector GetAverageWV()
        {
            IWeightVector wv = new StaticWeightVector(m_totalFeatWeights.Length);
            for (int i = 0; i < m_totalFeatWeights.Length; ++i)
            {
                // Like DynamicWeightVector, this mutates the totals and lastUpdated to cover all
                // updates, and needs m_iNumUpdates > 0 to avoid dividing by zero.
                int iLagI = ((m_iNumUpdates - m_lastUpdated[i]) - 1);

                if (iLagI > 0)
                    m_totalFeatWeights[i] += (iLagI) * m_featureWeights[i];
                m_lastUpdated[i] = (m_iNumUpdates - 1);
                wv.AddWeightedFeat(i, m_totalFeatWeights[i] / m_iNumUpdates);
            }
            return wv;
        }
    }
}
