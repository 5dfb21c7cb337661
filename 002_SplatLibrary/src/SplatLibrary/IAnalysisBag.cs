namespace Microsoft.Research.Nlp
{
    /// <summary>
    /// Holds the input text and every analysis made of it so far, each under its name.
    /// </summary>
    public interface IAnalysisBag
    {
        string Input { get; }

        /// <summary>
        /// The analysis that matches the name, made (with what it depends on) when it is not there yet.
        /// </summary>
        string Demand(AnalysisName name);

        string Demand(AnalysisName name, out AnalysisName implementation);

        void Provide(AnalysisName name, string value);
    }
}
