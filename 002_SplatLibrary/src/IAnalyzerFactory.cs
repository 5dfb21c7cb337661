using System;
using System.Collections.Generic;

namespace Microsoft.Research.Nlp {
	/// <summary>
	/// A factory to create IAnalyzers
	/// </summary>
	public interface IAnalyzerFactory {
		/// <summary>
		/// A list of the possible language/type of analysis pairs that this factory can produce
		/// </summary>
		IEnumerable<Tuple<string, AnalysisName>> Analyses { get; }
		/// <summary>
		/// Create an analyzer
		/// </summary>
		/// <param name="langauge">Language code of the language involved in analysis</param>
		/// <param name="modelDir">location of model files</param>
		/// <returns>The created analyzer</returns>
		IAnalyzer CreateAnalyzer(string langauge, string modelDir);
	}
}
