/*
 * Declares a perceptron weight vector that reads, sets and truncates per-feature weights, applies
 * feature vectors with optional averaging, and returns its averaged vector.
 */
namespace Common.PerceptronUtil
{
    public interface IWeightVector
    {
        int Count();
        int NumUpdates();
        double FWeight(int f);
        double TWeight(int f);
        bool Truncate(int f, int K, double G);
        int LastUpdated(int i);
        void UpdateWeight(int f, double d);
        void Update(FeatureVector fv, bool bUpdateAverage);
        void AddWeightedFeat(int f, double w);
        void Clear(int f);
        void IncrementAvg(FeatureVector fv);
        IWeightVector GetAverageWV();
    }
}
