using System.Collections.Generic;

namespace Microsoft.Research.Nlp
{
    /// <summary>
    /// Finds the analyzers and creates analyses of texts.
    /// </summary>
    public interface IAnalysisHost
    {
        IEnumerable<string> Languages { get; }

        IEnumerable<string> Analyzers(string language);

        IAnalysisBag CreateAnalysis(string language, string input);

        void RegisterAnalyzerFactory(string language, AnalysisName name, IAnalyzerFactory a);
    }
}
