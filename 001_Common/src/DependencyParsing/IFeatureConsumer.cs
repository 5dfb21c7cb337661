namespace Common.DependencyParsing
{
    /// <summary>
    /// This is the interface exposed by the feature cache to the feature generator.
    /// </summary>
    public interface IFeatureConsumer
    {
        /// <summary>
        /// Operation to support adding binary features.
        /// </summary>
        /// <param name="featureId">Feature id to add.</param>
        void AddBinaryFeature(int featureId);

        /// <summary>
        /// Operation to support adding real valued features.
        /// </summary>
        /// <param name="featureId">Feature to add</param>
        /// <param name="value">Real-valued feature</param>
        void AddRealFeature(int featureId, double value);
    }
}
