/*
 * Holds the source and target word positions of one discontinuous phrase pair, as built by
 * DiscPhraseExtractor.
 */
namespace Common.MT.DiscPhrases
{
  using System.Collections.Generic;

  using Common.Collections;
  using Common.LinearAlgebra;
  using Common.MT;
  using Common.MT.WordAlignment;

  /// <summary>
  /// Structure to store Phrase
  /// </summary>
  public class PhraseStructure
  {
    public List<int> Tgt;
    public List<int> Src;

    public PhraseStructure()
    {
    }
  }
}
