/*
 * Parses one line of the form 'source ||| target ||| scores' into word-id arrays and a float score
 * array, and prints it back with its exact and estimated scores.
 */
namespace Common.MT.DiscPhrases
{
  using System;

  using Common.Collections;
  using Common.LinearAlgebra;
  using Common.Text;
  using Common.MT;
  using Common.MT.WordAlignment;
  
  /// <summary>
  /// Parsing of a discontinuous phrase. Note that gaps must always be at least X, i.e. of form: [der X Mann]
  /// </summary>
  public class DiscPhrase
  {
    public string Source;
    public string Target;
    public string Alignment;
    public int Denominator;

    public static IVocab s_vocab;

    public float[] Probs;
    public int ID;
    public float ExactScore;
    public float EstimatedScore;

    public int[] SourceWords;
    public int[] TargetWords;

    public DiscPhrase(string s, IVocab v)
    {
      // Splits on ' ||| ' including the spaces; anything other than exactly three fields throws.
      string[] tmp = s.Split(new string[] { " ||| " }, StringSplitOptions.None);

      if (tmp.Length != 3)
      {
        throw new Exception("Failed to parse discontinous phrase: " + s);
      }

      SourceWords = VocabUtils.TokenizeToArray(tmp[0], v);
      TargetWords = VocabUtils.TokenizeToArray(tmp[1], v);

      // Scores are split on single spaces and parsed with the invariant culture, so each field
      // must be a plain float such as 0.25.
      string[] probs = tmp[2].Split(new char[] { ' ' });
      Probs = new float[probs.Length];

      for (int i = 0; i < probs.Length; i++)
      {
        Probs[i] = float.Parse(probs[i], System.Globalization.CultureInfo.InvariantCulture);
      }

      ExactScore = 0;
      EstimatedScore = 0;
    }

    public override string ToString()
    {
      // Ids are turned back into words with the static s_vocab, not the vocabulary passed to the
      // constructor, so s_vocab must be set first.
      return string.Format("{0} ||| {1} ||| {2}+{3}", VocabUtils.Untokenize(SourceWords, s_vocab),
      VocabUtils.Untokenize(TargetWords, s_vocab), ExactScore, EstimatedScore);
    }    
  }
}
