namespace Common.DependencyParsing.DependencyLabeling
{
    /// <summary>
    /// The classifier labels sequences with labels of type O.  After initial greedy classification,
    /// features are extracted based on the output labels.  This is the interface those output
    /// labels implement to be (thought of) as strings suitable for representation as
    /// features.
    /// </summary>
    public interface IOutputView<O>
    {
        /// <summary>
        /// Indexed by sequence position, the same positions as the input array given to the
        /// featurizer.
        /// </summary>
        O this[int i] { get;}
    }
}
