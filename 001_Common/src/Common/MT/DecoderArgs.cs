using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Common.Collections;
using Common.Collections.Extensions;
using Common.Text;
using Common.Utils;

namespace Common.MT
{
  public class DecoderArgs : AModel
  {
    /// <summary>
    /// Upper bound on ConfusionNetwork weights accepted by ReadPDWeights.
    /// </summary>
    public const int MAX_CN_FEATURES = 4;
    // provides a full list of files depended on by a given config file,
    // which should match what's in the same-named file as the index file.
    //
    // Assumes both the Hiero and Phrasal decoder arg files have the 
    // list of other files in the fourth token of each selected line. 
    public static List<string> AllFilesInSearchgold(string config_file, bool fTreelet)
    {
      // build lm meta-file name
      //
      var iRunIndex = config_file.IndexOf('.');
      // Finds the third dot, and the prefix is everything before it. Example: "a.b.c.config" gives
      // "a.b.c". With fewer than three dots the prefix stays empty.
      if (iRunIndex > 0) iRunIndex = config_file.IndexOf('.', iRunIndex + 1);
      if (iRunIndex > 0) iRunIndex = config_file.IndexOf('.', iRunIndex + 1);
      string runsys_prefix = string.Empty;
      if (iRunIndex > 0)
        runsys_prefix = config_file.Substring(0, iRunIndex);

      AModel model;
      if (fTreelet)
        model = new TreeletArgs(config_file);
      else
        model = new DecoderArgs(config_file);
      
      var files = new List<string>();
      files.Add(config_file);
      files.Add("TextNormalization.filters");

      files.Add(runsys_prefix + ".translated_gold.txt"); // for some reason, this isn't a model dependency in the pl
      if (!fTreelet) files.Add(runsys_prefix + ".lambdas.cmn"); // for some reason, this isn't a model dependency in the pl
      
      // For a HieroTable this already holds its .dat64, .idx64 and .mmlexmap64 names.
      files.AddRange(model.OtherModels);
      
      if (!string.IsNullOrEmpty(model.TCM)) files.Add(model.TCM);
      if (!string.IsNullOrEmpty(model.Map1)) 
      { 
        files.Add(model.Map1 + ".dat64");
        files.Add(model.Map1 + ".idx64");
        files.Add(model.Map1 + ".mmlexmap64");
      }
      if (!string.IsNullOrEmpty(model.Map2))
      {
        files.Add(model.Map2 + ".dat64");
        files.Add(model.Map2 + ".idx64");
        files.Add(model.Map2 + ".mmlexmap64");
      }
      // The token map replaces the extension, while the other companion file appends to the full
      // name.
      foreach (string lm in model.LMs)
      {
        files.Add(lm);
        files.Add(lm + ".mmtmcb");
        files.Add(Path.ChangeExtension(lm, ".mmtokmap64"));
      }
      return files;
    }
    // Return the list of all models and their base name and model type.  What
    // needs to be added are: weAlignPriors, hlFDM, vlFDM, and syntax models.
    //
    public static List<Pair<string, string>> GetModelBaseNameAndType(string config_file)
    {
      var result = new List<Pair<string, string>>();
      AModel model;
      string htype;
      // A .cmn extension selects the treelet reader; anything else is read as a phrasal or hiero
      // file.
      if (Path.GetExtension(config_file) == ".cmn")
      {
        model = new TreeletArgs(config_file);
        htype = "mappingtable";
      }
      else
      {
        model = new DecoderArgs(config_file);
        htype = "phrases";
      }
      // Truecase and language models are reported without directory or extension; phrase tables
      // keep their value as written.
      if (!string.IsNullOrEmpty(model.TCM))
        result.Add(new Pair<string, string>(Path.GetFileNameWithoutExtension(model.TCM),
                                            "truecase"));
      if (!string.IsNullOrEmpty(model.Map1))
        result.Add(new Pair<string, string>(model.Map1, htype));
      if (!string.IsNullOrEmpty(model.Map2))
        result.Add(new Pair<string, string>(model.Map2, htype));
      foreach (string lm in model.LMs)
        result.Add(new Pair<string, string>(Path.GetFileNameWithoutExtension(lm), "lm"));
      return result;
    }

    #region - Parameter hash -
    public Dictionary<string, string> m_param = new Dictionary<string, string>();
     #endregion


    #region - constructors -
    
    /// <summary>
    /// Reads "key = value" lines, keeping every line in order so ToArgs can write the file back. A
    /// later assignment of the same key overwrites the earlier one in m_param.
    /// </summary>
    public DecoderArgs(string inConfigFile)
    {
      m_input_lines = new List<Tuple<string, string>>();
      Engine = EngineType.phrasal;
      LMs = new List<string>();
      OtherModels = new List<string>();
      bool fUseLexReordering = false;
      bool fUseSyntaxModel = false;
      string sLexReordering = null;
      string sSyntaxNGram = null;

      string[] lines = File.ReadAllLines(inConfigFile);
      foreach (string line0 in lines)
      {
        var tuple = new Tuple<string, string>(line0.Trim(), null);
        m_input_lines.Add(tuple);
        // Comment and blank lines are kept for ToArgs but never parsed.
        if (tuple.Item1.StartsWith("//") || tuple.Item1.Length == 0) continue;
        var m = rAssignment.Match(tuple.Item1);
        if (!m.Success) continue;
        string sKey = m.Groups[1].Value.Trim();
        string sValue = m.Groups[2].Value.Trim();
        m_param[sKey] = sValue;
        // Recording the key lets ToArgs replace this line's value.
        tuple = Tuple.Create(tuple.Item1, sKey);
        m_input_lines[m_input_lines.Count - 1] = tuple;

        if (sKey == "PhraseFixPrefix") OtherModels.Add(sValue);
        else if (sKey == "SentFixPrefix") OtherModels.Add(sValue);
        else if (sKey == "LexicalizedReorderingParameters") sLexReordering = sValue;
        else if (sKey == "SyntaxNGramModelWrap") sSyntaxNGram = sValue;
        else if (sKey == "LexicalizedReordering") fUseLexReordering = (string.Compare(sValue, "true", true) == 0);
        else if (sKey == "UseSyntaxNGramModel") fUseSyntaxModel = (string.Compare(sValue, "true", true) == 0);
        else if (sKey == "BeltatecH_NEFile")
          OtherModels.Add(sValue); // make sure that the NE file is included here
        else if (sKey == "HieroTable")
        {
          OtherModels.Add(sValue + ".dat64");
          OtherModels.Add(sValue + ".idx64");
          OtherModels.Add(sValue + ".mmlexmap64");
          Engine = EngineType.hiero;
        }
        else if (sKey == "TruecaseModel") TCM = sValue;
        else if (sKey == "PhraseTable") Map1 = sValue;
        else if (sKey == "SecondaryPhraseTable") Map2 = sValue;
        else if (sKey == "ModelWrapLanguageModels") LMs = sValue.Split(space, StringSplitOptions.RemoveEmptyEntries).ToList();
      }
      // Applied after all lines, so a flag and its path may appear in either order.
      if (fUseLexReordering) OtherModels.Add(sLexReordering);
      if (fUseSyntaxModel)
      {
        OtherModels.Add(sSyntaxNGram);
        SyntaxLM = sSyntaxNGram;
      }
    } // constructor
    #endregion
    /// <summary>
    /// Returns null when the option is absent.
    /// </summary>
    public string GetOptionValue(string option) { string val; return m_param.TryGetValue(option, out val) ? val : null; }
    public IEnumerable<string> GetVariables() { foreach (string key in m_param.Keys) yield return key; }
    /// <summary>
    /// Lines whose key is in new_param are rewritten as "key = value" and the rest are kept
    /// verbatim. Keys the file never set are appended at the end. A null new_param returns the
    /// lines unchanged.
    /// </summary>
    public override string[] ToArgs(Dictionary<String, String> new_param)
    {
      var lines = new List<string>();
      for (int i = 0; i < m_input_lines.Count; ++i)
      {
        Tuple<string, string> tuple = m_input_lines[i];
        string sValue;
        if (tuple.Item2 == null || new_param == null || !new_param.TryGetValue(tuple.Item2, out sValue))
          lines.Add(tuple.Item1);
        else
        {
          string sLine = string.Format("{0} = {1}", tuple.Item2, sValue);
          lines.Add(sLine);
        }
      }
      if (new_param != null)
        foreach (string key in new_param.Keys)
        {
          string temp;
          // Keys already in the file were replaced in place above.
          if (m_param.TryGetValue(key, out temp)) continue;
          string line = string.Format("{0} = {1}", key, new_param[key]);
          lines.Add(line);
        }
      return lines.ToArray();
    }

    /// <summary>
    /// Appends to the key's list, creating the list on first use.
    /// </summary>
    private static void AddEntry(Dictionary<string, List<string>> d, string sKey, string sValue)
    {
      if (d.ContainsKey(sKey)) d[sKey].Add(sValue);
      else (d[sKey] = new List<string>()).Add(sValue);
    }
    // Read the MSRAH lambdas from a config file
    //
    public static string ReadBELTATECHieroLambdas(string sFilename)
    {
      var lsWeights = new List<string>();
      var lines = File.ReadAllLines(sFilename);
      foreach (var sLine in lines)
      {
        string s = sLine.Trim();
        if (string.IsNullOrEmpty(s)) continue;
        if (s.StartsWith("//")) continue;

        var spl = Common.Text.WhitespaceTokenize.TokenizeToArray(sLine);
        if (spl.Length >= 4) lsWeights.Add(spl[3]);
        else lsWeights.Add("0");
      }
      return string.Join(" ", lsWeights.ToArray());
    }
    /// <summary>
    /// Reads "s v key weight" lines into decoder parameter strings. With fNorm and a positive
    /// total, every weight is divided by the sum of absolute weights.
    /// </summary>
    public static Dictionary<string, string> ReadPDWeights(string pd_lambdas, bool fNorm)
    {
      Dictionary<string, List<string>> d = new Dictionary<string, List<string>>();
      var lsChannelWeights = new List<string>();
      var lsSecondaryChannelWeights = new List<string>();
      var lsLanguageModelWeights = new List<string>();
      var lsLanguageModelOOVCountWeights = new List<string>();
      var lsLexicalizedReorderingWeights = new List<string>();
      var lsConfusionNetworks = new List<string>();

      string[] lines = File.ReadAllLines(pd_lambdas);
      foreach (string line in lines)
      {
        if (line.StartsWith("//")) continue;
        if (!line.StartsWith("s v ")) continue;
        string[] spl = line.Split(space, StringSplitOptions.RemoveEmptyEntries);
        // spl = [s, v, key, weight]
        if (spl.Length < 4) continue;

        // weights are specified by index, not in sequential order.  We need to add
        // to the return list and put them back into the correct index.  The interior
        // entries will be the default (0) in this case, but should always actually
        // be specified in the lambdas.cmn
        //
        if (ParseWeights(pd_lambdas, "LexicalizedReordering", spl, ref lsLexicalizedReorderingWeights, "0.0")) continue;
        // Labels must be followed only by digits, so LanguageModel3 never matches
        // LanguageModelOOVCount3.
        if (ParseWeights(pd_lambdas, "ChannelModel.1.", spl, ref lsSecondaryChannelWeights)) continue;
        if (ParseWeights(pd_lambdas, "ChannelModel", spl, ref lsChannelWeights)) continue;
        if (ParseWeights(pd_lambdas, "ConfusionNetwork", spl, ref lsConfusionNetworks)) continue;
        if (ParseWeights(pd_lambdas, "LanguageModel", spl, ref lsLanguageModelWeights)) continue;
        if (ParseWeights(pd_lambdas, "LanguageModelOOVCount", spl, ref lsLanguageModelOOVCountWeights)) continue;

        // Any other key becomes key + "Weight", except DistortionPenalty. A repeated key adds to
        // one space-separated list.
        string first = spl[2];
        string last = spl[3];

        string label = first + "Weight";
        if (first == "DistortionPenalty") label = "DistortionModelWeight";
        AddEntry(d, label, last);
      }
      // Counted as highest index + 1, so ConfusionNetwork4 alone already gives 5 and exceeds the
      // limit.
      if (lsConfusionNetworks.Count > MAX_CN_FEATURES)
        throw new ArgumentOutOfRangeException
          (string.Format("Maximum Number of supported confusion network features is {0}. Invalid number of weights {1}",
                         MAX_CN_FEATURES, lsConfusionNetworks.Count));
      // Lists are in index order, so position i holds the weight for index i.
      foreach (string weight in lsConfusionNetworks)
        AddEntry(d, "ConfusionNetworkWeights", weight);
      foreach (string weight in lsChannelWeights)
        AddEntry(d, "ChannelModelWeights", weight);
      foreach (string weight in lsLanguageModelWeights)
        AddEntry(d, "LanguageModelWeights", weight);
      foreach (string weight in lsLanguageModelOOVCountWeights)
        AddEntry(d, "LanguageModelOOVCountWeights", weight);
      foreach (string weight in lsLexicalizedReorderingWeights)
        AddEntry(d, "LexicalizedReorderingWeight", weight);
      foreach (string weight in lsSecondaryChannelWeights)
        AddEntry(d, "SecondaryChannelModelWeights", weight);

      var rval = new Dictionary<string, string>();
      double total = 0;
      foreach (KeyValuePair<string, List<string>> kvp in d)
      {
        string s = string.Join(" ", kvp.Value.ToArray());
        rval[kvp.Key] = s;
        // Example: weights 1 and -3 give a total of 4 and become 0.25 and -0.75.
        if (fNorm)
          foreach (string sLambda in kvp.Value)
            total += Math.Abs(sLambda.ParseDoubleOrThrow("Invalid feature weight for parameter " + kvp.Key + " in file " + pd_lambdas));
      }
      // We support backward compatible options to run with a list of CN scores: -cn_lambdas file1,file2, etc.
      // If the lambda files already specify the CN weights, then each of those weights should be equal to what
      // is specified in the per-model CN lambda file.  In other words, the CN score weights are just duplicated
      // as lambda score for the CN feature in the overall LambdaFiles. (see loadLambda_Single in HypothesisCombo.cpp)
      // So, our best approach is to skip the normalization code when all the weights are 0.
      //
      // Normalize if possible
      if (fNorm && total > 0)
      {
        foreach (KeyValuePair<string, List<string>> kvp in d)
        {
          var weights = new string[kvp.Value.Count];
          for (int i = 0; i < weights.Length; ++i)
          {
            double temp = kvp.Value[i].ParseDoubleOrThrow("Invalid feature weight for parameter " + kvp.Key + " in file " + pd_lambdas) / total;
            // double.ToString uses the current culture's number format.
            weights[i] = temp.ToString();
          }
          rval[kvp.Key] = string.Join(" ", weights);
        }
      }
      return rval;
    }

    /// <summary>
    /// Matches a label followed only by digits and stores the weight at that index. Example:
    /// ChannelModel3 with an empty list pads indexes 0 to 2 with defaultValue and puts the weight
    /// at 3. A repeated index overwrites. Returns false so the caller can try the next label.
    /// </summary>
    private static bool ParseWeights(string filename, string label, string[] spl,
                                     ref List<string> lsWeights, string defaultValue = null)
    {
      string first = spl[2];
      string last = spl[3];

      string sPattern = "^" + label + "[0-9]+$";
        
      if (Regex.IsMatch(first, sPattern))
      {
        string temp = first.Substring(label.Length);
        if (temp.Length > 0)
        {
          var idx = temp.ParseIntOrThrow("Invalid integer sCount for " + label + " feature in file "
                                         + filename + ": " + temp);
          while (lsWeights.Count <= idx)
            lsWeights.Add(defaultValue);
          lsWeights[idx] = last;
          return true;
        }
      }
      return false;
    }
    /// <summary>
    /// The key is a run of word characters directly before optional whitespace and '='. The value
    /// is the rest and may be empty.
    /// </summary>
    public static Regex rAssignment = new Regex(@"^(\w+?)\s*=(.*)$", RegexOptions.Compiled);
  } // DecoderArgs
}
