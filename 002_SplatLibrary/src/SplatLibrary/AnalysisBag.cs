/*
 * Holds the analyses computed for one input string and fills them in on demand. A request first
 * scans what has been provided; on a miss it asks the language's AnalysisMediator to run a
 * matching analyzer, which must call Provide on this same bag before the scan repeats.
 */
using System;
using System.Collections.Generic;


namespace Microsoft.Research.Nlp
{
    internal class AnalysisBag : IAnalysisBag
    {
        internal List<KeyValuePair<AnalysisName, string>> m_analyses;
        internal AnalysisMediator m_med;
        public string Input { get; set; }

        public string Demand(AnalysisName n)
        {
            AnalysisName ignore;
            return Demand(n, out ignore);
        }

        public string Demand(AnalysisName n, out AnalysisName implementation)
        {
            for (int i = 0; i < m_analyses.Count; i++)
            {
                if (m_analyses[i].Key.IsInstantiationOf(n))
                {
                    implementation = m_analyses[i].Key;
                    return m_analyses[i].Value;
                }
            }
            // Runs a matching analyzer against this bag. The mediator throws if no analyzer or
            // factory matches n, so the exception below covers only an analyzer that ran without
            // providing a matching name.
            m_med.Demand(this, n);
            for (int i = 0; i < m_analyses.Count; i++)
            {
                if (m_analyses[i].Key.IsInstantiationOf(n))
                {
                    implementation = m_analyses[i].Key;
                    return m_analyses[i].Value;
                }
            }
            throw new InvalidOperationException("Failed to provide instantiation!");
        }

        public void Provide(AnalysisName n, string value)
        {
            // Appends without checking for duplicates, and Demand returns the earliest matching
            // entry.
            m_analyses.Add(new KeyValuePair<AnalysisName, string>(n, value));
        }

        internal AnalysisBag(string input, AnalysisMediator med)
        {
            Input = input;
            m_med = med;
            m_analyses = new List<KeyValuePair<AnalysisName, string>>();
        }
    }
}
