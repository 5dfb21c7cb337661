/*
 * Maps each token to its base forms using a derivation table loaded once from a tab-separated
 * model file. The constructor fills a dictionary from lowercased left-hand words to sets of forms.
 * Analyze then demands a tokenization from the bag, looks up every lowercased raw token, and
 * provides one list of index-tagged forms per sentence. The nested factory, found through its
 * Export attribute, registers this analyzer for English and builds it from the BaseForms subfolder
 * of the language's model directory.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using Microsoft.Research.Nlp.SplatInterfaces;
using Common.IO;

namespace Microsoft.Research.Nlp.Analyzers
{
    public class BaseFormsAnalyzer : IAnalyzer
    {
        Dictionary<string, HashSet<string>> m_derivDict;
        string m_derivFile = "deriv-forms-LDC-GW.txt";
        static readonly AnalysisName name = new AnalysisName("Base Forms", "LexToDeriv", "DerivFormsC#");

        public BaseFormsAnalyzer(string langauge, string modelDir)
        {
            m_derivDict = new Dictionary<string, HashSet<string>>();
            LoadFile(Path.Combine(modelDir, m_derivFile));
        }

        private void LoadFile(string derivFile)
        {
            foreach (var line in FileEnum.GetLines(derivFile))
            {
                var fields = line.Split(new char[] { '\t' });
                // Only lines with exactly one tab are used; all others, blank ones included, are
                // skipped. A repeated pair adds nothing new to the set.
                if (fields.Length == 2)
                {
                    var lhs = fields[0].ToLower();
                    var rhs = fields[1].ToLower();
                    HashSet<string> set;
                    if (!m_derivDict.TryGetValue(lhs, out set))
                        m_derivDict[lhs] = new HashSet<string>();
                    m_derivDict[lhs].Add(rhs);
                }
            }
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
            // Accepts any analysis matching the one-part name Tokens.
            var input = b.Demand(new AnalysisName("Tokens"));
            Tokenization toks = StringSerialization.Deserialize<Tokenization>(input);
            var ret = new List<List<string>>();
            for (int i = 0; i < toks.Count; i++)
            {
                var outt = new List<string>();
                for (int j = 0; j < toks[i].Tokens.Count; j++)
                {
                    var currToken = toks[i].Tokens[j].RawToken.ToLower();
                    HashSet<string> derivForms;
                    if (m_derivDict.TryGetValue(currToken, out derivForms))
                    {
                        foreach (var s in derivForms)
                        {
                            // Each entry is prefixed with the token's index within its sentence,
                            // so a token at index 3 with two listed forms yields two entries
                            // starting with "3-". The forms come out in the set's enumeration
                            // order.
                            outt.Add(string.Format("{0}-{1}", j, s));
                        }
                    }
                    else //there are no derivational forms: the word is its own base form
                        outt.Add(string.Format("{0}-{1}", j, currToken));
                }
                ret.Add(outt);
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
                get { yield return Tuple.Create<string, AnalysisName>("en", name); }
            }

            public IAnalyzer CreateAnalyzer(string language, string modelDir)
            {
                // The mediator already passes the model root joined with the language, so the
                // table is read from that folder's BaseForms subfolder.
                return new BaseFormsAnalyzer(language, Path.Combine(modelDir, "BaseForms"));
            }

            #endregion
        }

        #endregion
    }
}
