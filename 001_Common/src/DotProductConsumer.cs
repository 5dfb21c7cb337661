/*
 * Provides three feature consumers that map each hashed id onto a weight array by taking the id as
 * unsigned modulo the array length. One adds weights into a score, one adds a fixed step to each
 * weight it touches, and one does the same while keeping a running per-timestep sum of weights for
 * averaging. They hold the caller's arrays rather than copies, so updates show up wherever those
 * arrays are used.
 */
using System;

namespace Common.DependencyParsing.DependencyLabeling
{
    // An IFeatureConsumer that computes a dot-product with a weight vector
    public class DotProductConsumer : IFeatureConsumer
    {
        private int Len;
        public double[] Weights;
        public double Score;

        public DotProductConsumer(double[] weights)
        {
            this.Weights = weights;
            Len = weights.Length;
            Score = 0.0;
        }

        public void AddBinaryFeature(int featureId)
        {
            // The uint cast maps negative ids into range: -1 becomes 4294967295, which lands on
            // index 295 with 1000 weights. A zero-length array makes the modulo throw
            // DivideByZeroException. Score only accumulates, so callers reset it between items.
            Score += Weights[((uint)featureId) % Len];
        }

        public void AddRealFeature(int featureId, double value)
        {
            Score += Weights[((uint)featureId) % Len] * value;
        }
    }

    // An IFeatureConsumer that increments weight vector
    public class UpdateConsumer : IFeatureConsumer
    {
        private int Len;
        public double[] Weights;
        public double UpdateStrength;

        public UpdateConsumer(double[] weights)
        {
            this.Weights = weights;
            Len = weights.Length;
            // With a strength of 0, every update is a no-op until the caller sets UpdateStrength.
            UpdateStrength = 0.0;
        }

        public void AddBinaryFeature(int featureId)
        {
            Weights[((uint)featureId) % Len] += UpdateStrength;
        }

        public void AddRealFeature(int featureId, double value)
        {
            Weights[((uint)featureId) % Len] += UpdateStrength * value;
        }
    }

    // An IFeatureConsumer that increments weight vector and makes sure that the
    // summed weight vector is maintained appropriately
    public class AveragingUpdateConsumer : IFeatureConsumer
    {
        private int Len;
        /// <summary>
        /// The caller advances this counter; each weight contributes to SummedWeights once per
        /// timestep it was held.
        /// </summary>
        public int Timestep;
        public double[] Weights;
        public double[] SummedWeights;
        public int[] LastUpdate;
        public double UpdateStrength;

        public AveragingUpdateConsumer(double[] weights, double[] summedWeights)
        {
            this.Weights = weights;
            Len = weights.Length;
            UpdateStrength = 0.0;
            this.SummedWeights = summedWeights;

            LastUpdate = new int[Len];
            Array.Clear(LastUpdate, 0, Len);
        }

        public void AddBinaryFeature(int featureId)
        {
            AddRealFeature(featureId, 1.0);
        }

        public void AddRealFeature(int featureId, double value)
        {
            long fid = ((uint)featureId) % Len;

            // Lazy catch-up before the weight changes. Example: a weight of 0.5 last touched at
            // timestep 3, now touched at 7, adds 4*0.5 = 2.0 for the steps it held that value.
            if(LastUpdate[fid] < Timestep) {
                this.SummedWeights[fid] += (Timestep - LastUpdate[fid]) * Weights[fid];
                LastUpdate[fid] = Timestep;
            }

            this.Weights[fid] += UpdateStrength * value;
        }

        /// <summary>
        /// Brings every untouched entry up to the current Timestep. Call it before reading
        /// SummedWeights, since entries not updated recently lag behind.
        /// </summary>
        public void CompleteSummation()
        {
            for(int i=0; i<Len; i++)
            {
                if(LastUpdate[i] < Timestep) {
                    SummedWeights[i] += (Timestep - LastUpdate[i]) * Weights[i];
                    LastUpdate[i] = Timestep;
                }
            }
        }
    }
}
