/*
 * Wraps a native chunker library called through P/Invoke with BSTR strings. The constructor
 * initializes the library from the Chunker model folder. Analyze demands the Penn Treebank
 * tokenization, sends each sentence as one space-joined string of normalized tokens, and provides
 * the list of returned outputs, one string per sentence when tagging succeeds. The nested exported
 * factory registers it for English.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Research.Nlp.SplatInterfaces;

namespace Microsoft.Research.Nlp.Analyzers
{
    public class ChunkerAnalyzer : IAnalyzer
    {
        [DllImport("chunker.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool Init([MarshalAs(UnmanagedType.BStr)] string dataFolder);

        [DllImport("chunker.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool TagSentenceBSTR([MarshalAs(UnmanagedType.BStr)] string inputstr, [MarshalAs(UnmanagedType.BStr)] out string outputstr, int option);

        static readonly AnalysisName name = new AnalysisName("Chunker", "SpecializedChunks", "ChunkerC++");

        ///<summary>
        /// Initialization for the Chunker.
        /// </summary>
        public ChunkerAnalyzer(string language, string modelDir)
        {
            // Runs once per instance, when the mediator first creates this analyzer from its
            // factory.
            Init(modelDir);
        }

        #region IAnalyzer Members

        public IEnumerable<string> Languages
        {
            get { yield return "en"; }
        }

        public IEnumerable<AnalysisName> Name
        {
            get { yield return name; }
        }

        public void Analyze(IAnalysisBag b)
        {
            var tok = b.Demand(new AnalysisName("Tokens", "PennTreebank3"));
            var toks = StringSerialization.Deserialize<Tokenization>(tok);
            List<string> ret = new List<string>();
            foreach (var sent in toks)
            {
                try
                {
                    // Aggregate throws on a sentence with no tokens, and the catch below handles
                    // that case.
                    var senStr = sent.Tokens.Select(ti => ti.NormalizedToken).Aggregate((x, y) => x + " " + y);
                    string outputstr;
                    if (TagSentenceBSTR(senStr, out outputstr, 0))
                    {
                        ret.Add(outputstr);
                    }
                    else
                    {
                        Common.Utils.Logger.WriteLine("Error occurred when getting chunks for sentence: " + senStr);
                        // An empty string keeps output positions aligned with sentence positions
                        // when the native call reports failure.
                        ret.Add(string.Empty);
                    }
                }
                catch (Exception e)
                {
                    // The exception is only logged, and no entry is added for that sentence.
                    Common.Utils.Logger.WriteLine(e.Message);
                }
            }
            b.Provide(name, StringSerialization.Serialize(ret));
        }

        #endregion

        #region IAnalyzerFactory Export
        [Export(typeof(IAnalyzerFactory))]
        class Factory : IAnalyzerFactory
        {
            #region IAnalyzerFactory Members

            public IEnumerable<Tuple<string, AnalysisName>> Analyses
            {
                get { yield return Tuple.Create("en", name); }
            }

            public IAnalyzer CreateAnalyzer(string language, string modelDir)
            {
                // The model path is the language folder plus Chunker.
                return new ChunkerAnalyzer(language, Path.Combine(modelDir, "Chunker"));
            }

            #endregion
        }

        #endregion
    }
}
