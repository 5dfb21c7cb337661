namespace Common.DependencyParsing.DependencyLabeling
{
    /// <summary>
    /// Sequence classifier featurizer interface.  The interface is used by a sequence classifier
    /// to generate features to assist the classification task at each point in the sequence.
    /// This interface provides a stateless framework allowing the featurizer to evaluate the
    /// sequence at each point.
    /// </summary>
    /// <typeparam name="S">Side input type</typeparam>
    /// <typeparam name="I">Classifier input type</typeparam>
    /// <typeparam name="O">Classifier output type</typeparam>
    public interface ISequenceFeaturizer<S, I, O>
    {
        /// <summary>
        /// The radius of context reachable from a position in the input string.
        /// </summary>
        int ContextWidth { get; }

        /// <summary>
        /// Generates features for an input string, considering labels already assigned in
        /// the interface IOutputView object.
        /// </summary>
        /// <param name="sideInput">Additional side input, generic to the whole sequence, not
        /// relative to a single input or output</param>
        /// <param name="input">The input string from which to derive features</param>
        /// <param name="output">The output labels from which to derive features</param>
        /// <param name="pos">The position in the string of focus.  The complete label
        /// and input context is available, but this position is the one the classifier is currently
        /// considering attaching a new label to.</param>
        /// <param name="ifc">Feature consumer to accept the features</param>
        void GenerateFeatures(S sideInput, I [] input, IOutputView <O> output, int pos, IFeatureConsumer ifc);
    }
}
