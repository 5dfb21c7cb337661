/*
 * Abstract base for decoder model configurations: subclasses set the model-file properties and
 * keep the parsed input lines, so that ToArgs can rebuild the configuration with parameters
 * replaced or added.
 */
using System;
using System.Collections.Generic;

namespace Common.MT
{
  public abstract class AModel
  {
    #region - definitions -
    public enum EngineType
    {
      treelet,
      phrasal,
      hiero
    }
    /// <summary>
    /// Whitespace characters used as separators when configuration values are split into tokens.
    /// </summary>
    public static char[] space = new[] { ' ', '\t', '\r', '\n' };
    #endregion
    #region - properties -
    public string TCM { get; protected set; }
    public string Map1 { get; protected set; }
    public string Map2 { get; protected set; }
    public string MMPhrase { get; protected set; }
    public List<string> LMs { get; protected set; }
    public List<string> OtherModels { get; protected set; }
    public string SyntaxLM { get; protected set; }
    public EngineType Engine { get; protected set; }
    #endregion
    #region - constructor -
    protected AModel() { }
    #endregion
    protected List<Tuple<string, string>> m_input_lines;
    
    public abstract String[] ToArgs(Dictionary<String, String> new_param);
  }
}
