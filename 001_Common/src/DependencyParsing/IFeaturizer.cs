namespace Common.DependencyParsing
{
    /// <summary>
    /// This interface describes the features used to support decoding. 
    /// Features are passed to an instance of the interface IFeatureConsumer.
    /// </summary>
    public interface IFeaturizer
    {
        /// <summary>
        /// Notify featurization that a new sentence has been read.  Read time / preprocessing.
        /// </summary>
        /// <param name="s"></param>
        void NewSentence(Sentence s);

        /// <summary>
        /// Generates the features for a parent-child pair and passes them to the feature consumer.
        /// </summary>
        /// <param name="parent">Parent entity in parent-child pair</param>
        /// <param name="child">Child entity in parent-child pair</param>
        /// <param name="fc">Feature consumer to accept the features</param>
        void GetFeatures (int parent, int child, IFeatureConsumer fc);
    }
}
