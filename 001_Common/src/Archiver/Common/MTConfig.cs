/*
 * Reads an INI-style model configuration into ModelsDefined, a map from model alias to ModelInfo.
 * Lines under [Models] define aliases, and under [Virtual_Model_Types_Definition] each line names
 * a server and the aliases it serves. Aliases are looked up as each server line is read, so a
 * model must be defined earlier in the file than any server line that names it. Undefined aliases
 * are logged, and the constructor throws only after the whole file has been read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.RegularExpressions;
using Common.MT;
using Common.Utils;

namespace Common.MT
{
    public class MTConfigIni
    {
        /// <summary>
        /// Keyed by the trimmed alias from the [Models] section and filled only by the constructor.
        /// </summary>
        public Dictionary<string, ModelInfo> ModelsDefined = new Dictionary<string, ModelInfo>();

        /// <summary>
        /// One model definition; server_name collects each server line that listed this alias, in
        /// file order, and holds a server twice if its line repeats the alias.
        /// </summary>
        public class ModelInfo
        {
            public string filename;
            public Modelserver.model_type model_type;
            public List<string> server_name = new List<string>();
            public ModelInfo(string name, Modelserver.model_type type)
            {
                model_type = type;
                filename = name;
            }
        }

        public MTConfigIni(string iniFile)
        {
            bool bError = false;
            string line;
            bool bModelDefinition = false;
            bool bServerDefinition = false;
            ModelInfo mInfo = null;

            using (StreamReader sr = new StreamReader(iniFile))
            {
                while ((line = sr.ReadLine()) != null)
                {
                    string sTrimLine = line.Trim();
                    // Blank lines and lines starting with ';' are comments and never change the
                    // current section.
                    if (sTrimLine.Length == 0 || sTrimLine[0] == ';')
                        continue;
                    if (sTrimLine == "[Models]")
                    {
                        bModelDefinition = true;
                        bServerDefinition = false;
                        continue;
                    }
                    if (sTrimLine == "[Virtual_Model_Types_Definition]")
                    {
                        bServerDefinition = true;
                        bModelDefinition = false;
                        continue;
                    }

                    // Any other bracketed header ends both sections, so its entries are ignored
                    // until one of the two known headers appears again.
                    if (sTrimLine[0] == '[' && sTrimLine[sTrimLine.Length - 1] == ']')
                    {
                        if (bServerDefinition) bServerDefinition = false;
                        if (bModelDefinition) bModelDefinition = false;
                    }

                    if (bModelDefinition)
                    {
                        Match m = DecoderArgs.rAssignment.Match(sTrimLine);
                        if (m.Success)
                        {
                            string alias = m.Groups[1].Value.Trim();
                            // Fields are split on commas without trimming, so type and file must
                            // match exactly, and fewer than eight fields makes the indexing throw.
                            // Example: "a,b,c,lm,e,f,g,x.lm" gives type "lm" and file "x.lm".
                            string[] splits = m.Groups[2].Value.Trim().Split(',');
                            string type = splits[3];
                            string file = splits[7];

                            Modelserver.model_type vt = Modelserver.model_type.none;
                            // Any type other than phrases, mappingtable, lm or truecase keeps
                            // model_type.none.
                            if (type == "phrases" || type == "mappingtable")
                                vt = Modelserver.model_type.map;
                            else if (type == "lm")
                                vt = Modelserver.model_type.lm;
                            else if (type == "truecase")
                                vt = Modelserver.model_type.tcm;
                            mInfo = new ModelInfo(file, vt);
                            // Dictionary.Add throws on a repeated alias, which stops parsing.
                            ModelsDefined.Add(alias, mInfo);
                        }
                        continue;
                    }

                    if (bServerDefinition)
                    {
                        Match m = DecoderArgs.rAssignment.Match(sTrimLine);
                        if (m.Success)
                        {
                            string server = m.Groups[1].Value;
                            // The server name is used untrimmed while each alias is trimmed, and
                            // empty entries between commas are dropped.
                            string[] model_aliases = m.Groups[2].Value.Split(new char[]{','}, 
                                StringSplitOptions.RemoveEmptyEntries);
                            foreach (string s in model_aliases)
                            {
                                string alias = s.Trim();
                                if (alias.Length == 0) continue;
                                if (!ModelsDefined.TryGetValue(alias, out mInfo))
                                {
                                    bError = true;
                                    Logger.WriteLine("Alias {0} served by {1} not defined", alias, server);
                                }
                                else
                                    mInfo.server_name.Add(server);
                            }
                        }
                    }
                }
            }
            if (bError)
                throw new Exception("");
        }
    }
}
