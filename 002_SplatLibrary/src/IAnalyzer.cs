using System.Collections.Generic;

namespace Microsoft.Research.Nlp {
	/// <summary>
	/// The primitive analysis unit
	/// </summary>
	public interface IAnalyzer {
		/// <summary>
		/// Setting of which language IDs are supported by this analysis tool
		/// </summary>
		IEnumerable<string> Languages { get; }
		/// <summary>
		/// The type of analysis that this analyzer does.  Used as a key in the dictionaries of analyzers
		/// </summary>
		IEnumerable<AnalysisName> Name { get; }

		/// <summary>
		/// The code to actually perform the analysis, and output and add new keys to the bag
		/// </summary>
		void Analyze(IAnalysisBag b);
	}
}
