/*
 * Reads a model config file line by line, keeping every trimmed line in order and tagging
 * recognised parameter lines with a key that m_param maps back to the line's position. Recognised
 * lines also set model paths such as Map1, Map2, MMPhrase, LMs, TCM and OtherModels.
 * InsertFullPath later rewrites model names inside the stored lines. ToArgs turns the lines back
 * into an argument array, substituting replacement values by key.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Common.MT
{
    public class TreeletArgs : AModel
    {
        /// <summary>
        /// Maps each key to its index in m_input_lines. Add throws on a repeated key, so two lines
        /// that yield the same key make the constructor fail.
        /// </summary>
        protected Dictionary<string, Int32> m_param = new Dictionary<string, Int32>();
        /// <summary>
        /// Returns the current text of the line registered under key, or null when the key is
        /// unknown.
        /// </summary>
        public string InputLine(string key)
        {
			int index;
			return m_param.TryGetValue(key, out index) ? m_input_lines[index].Item1 : null;
        }
        public TreeletArgs(string inConfigFile)
        {
			Engine = AModel.EngineType.treelet;
			m_input_lines = new List<Tuple<string, string>>();
			LMs = new List<String>();
			OtherModels = new List<String>();
            foreach (string sLine in File.ReadAllLines(inConfigFile))
            {
				int iInputLine = m_input_lines.Count;
				Tuple<string, string> line = new Tuple<string,string>(sLine.Trim(), null);
				// A line mentioning t2s_model_debug is stored only as //, so it passes through as
				// a comment and is never parsed.
				if (line.Item1.Contains("t2s_model_debug"))
				{
					line = Tuple.Create("//", line.Item2);
				}

				m_input_lines.Add(line); // implicit comments, model parameters and defaults
				String s = line.Item1;
				if (!s.StartsWith("//") && s.Length != 0)
				{
					String[] rgs = s.Split(space, StringSplitOptions.RemoveEmptyEntries);
					if (rgs.Length >= 3 && (rgs[0] == "remotemappings" || (rgs[0] == "mappingtable")))
					{
						int iFrom;
						// A last token that is not an integer counts as 0, and then the last token
						// itself is the Map1 path. Otherwise, Map2 is the token just before that
						// number.
						if (!Int32.TryParse(rgs[rgs.Length - 1], out iFrom))
						{
							iFrom = 0;
						}
						if (iFrom == 0)
						{
							Map1 = rgs[rgs.Length - 1];
							line = Tuple.Create(line.Item1, "Map1");
						}
						else
						{
							Map2 = rgs[rgs.Length - 2];
							line = Tuple.Create(line.Item1, "Map2");
						}
						m_param.Add(line.Item2, iInputLine);
					}
					else if (rgs.Length >= 3 && rgs[0] == "phrasetable")
					{
						MMPhrase = rgs[rgs.Length - 1];
						line = Tuple.Create(line.Item1, "MapPhrase");
						m_param.Add(line.Item2, iInputLine);
					}
					else if (rgs.Length >= 5 && rgs[0] == "t2s_lm" && rgs[2].StartsWith("target"))
					{
						int iLM = int.Parse(rgs[2].Substring("target".Length));
						// The suffix after "target" is the LM index, and int.Parse throws if it is
						// not numeric. Lower slots not yet set are padded with null so LMs[iLM]
						// exists.
						while (LMs.Count <= iLM) // pad with empty LMs
						{
							LMs.Add(null);
						}
						LMs[iLM] = rgs[4];
						line = Tuple.Create(line.Item1, rgs[2]);
						m_param.Add(line.Item2, iInputLine);
					}
					else if (rgs.Length >= 4 && rgs[0] == "truecase")
					{
						TCM = rgs[rgs.Length - 1];
						line = Tuple.Create(line.Item1, rgs[0]);
						m_param.Add(line.Item2, iInputLine);
					}
					else if (rgs.Length >= 4 && rgs[0] == "verbatim")
					{
						OtherModels.Add(rgs[3]);
						// A fifth token is a second model file named on the same line.
						if (rgs.Length == 5)
						{
							OtherModels.Add(rgs[4]);
						}
						line = Tuple.Create(line.Item1, rgs[2]);
						m_param.Add(line.Item2, iInputLine);
					}
					else if (rgs.Length >= 3
						  && (rgs[0] == "templates" || rgs[0] == "disclex" || rgs[0] == "t2s_defaultmappings" || rgs[0] == "t2s_unbreaker"))
					{
						// These lines add model names for path rewriting but get no key, so ToArgs
						// cannot replace them.
						OtherModels.Add(rgs[2]);
					}
					else if (rgs.Length >= 2 && rgs[0] == "process")
					{
						OtherModels.Add(rgs[1]);
					}
					// Writes back the tagged tuple; lines that match no rule keep a null key.
					m_input_lines[iInputLine] = line; // keep the key with the line, for ToArgs
				}
            }
        }

        /// <summary>
        /// Applies plain substring replacement of each OtherModels name on every line, in list
        /// order. Names ending in .lambdas.cmn (in any case) become the given full path; others are
        /// joined onto modelDIR.
        /// </summary>
        public void InsertFullPath(string modelDIR, string lambdas_cmn_fullpath)
        {
			for (int i = 0; i < m_input_lines.Count; i++)
			{
				Tuple<string, string> t = m_input_lines[i];
				string s = t.Item1;
				foreach (string model in OtherModels)
				{
					if (model.ToLower().EndsWith(".lambdas.cmn")) // hack job
					{
						s = s.Replace(model, lambdas_cmn_fullpath);
					}
					else
					{
						s = s.Replace(model, Path.Combine(modelDIR, model));
					}
				}
				m_input_lines[i] = Tuple.Create(s, t.Item2);
			}
        }

        /// <summary>
        /// Emits new_param[key] in place of any stored line whose key it contains, and every other
        /// line as stored. Entries whose keys m_param does not know are appended after all lines.
        /// </summary>
        public override string[] ToArgs(Dictionary<string, string> new_param)
        {
			List<string> rgs = new List<string>(); ;
			for (int i = 0; i < m_input_lines.Count; i++)
			{
				Tuple<string, string> t = m_input_lines[i];
				string key = t.Item2;
				string val;
				if (!string.IsNullOrEmpty(key) && new_param != null && new_param.TryGetValue(key, out val))
				{
					rgs.Add(val);
				}
				else
				{
					rgs.Add(t.Item1);
				}
			}
			if (new_param != null)
			{
				foreach (String key in new_param.Keys)
				{
					Int32 j;
					if (!m_param.TryGetValue(key, out j))
					{
						rgs.Add(new_param[key]);
					}
				}
			}
			return rgs.ToArray();
        }
    }
}
