/*
 * Declares the contracts and enums used in phrase extraction. An extractor yields phrase bounds
 * for a word-aligned pair, using the size checker passed to it, which is handed each alignment and
 * tests either source spans or whole bounds. A scorer rates phrase-pair info, and a lexicon gives
 * word translation probabilities in both directions. The enums name the reordering models,
 * orientation classes, discounting schemes, phrase edges and a pruning choice.
 */
using System;
using System.Collections.Generic;
using Common.MT.WordAlignment;

namespace Common.MT.PhraseExtraction
{
    public interface IPhraseExtractor
    {
        IEnumerable<PhraseBound> Phrases(WordAlignedPair a, ISizeChecker isc, bool fIncludeBoundaryUnaligned);
    }

    public interface IPhraseScorer
    {
        double ScorePhrase(PhrasePairInfo ppi);
    }

    public interface ISizeChecker
    {
        void NewAlignment(WordAlignedPair a);
        bool SourceFitsWithinLimits(WordAlignedPair a, int iSourceStart, int iSourceEnd);
        bool FitsWithinLimits(WordAlignedPair a, PhraseBound pb);
    }

    public interface IWordTranslationLexicon
    {
        double ProbTargetGivenSource(string sSrc, string sTgt);
        double ProbSourceGivenTarget(string sSrc, string sTgt);
        /// <summary>
        /// Unlike the two probability lookups, which take words as strings, this member is an int.
        /// </summary>
        int NULL { get; }
    }

    public enum LexReorderingType
    {
        None = 0,
        FullyLexicalized = 1,
        MultiFeatures3FullyLexicalized = 2,
        MultiFeaturesFullyLexicalized = 3,
        Hierarchical = 4
    }

    public enum Orientation : byte
    {
        ForwardAdjacent = 0,
        ForwardJumpAligned = 1,
        ForwardJumpWillBeAligned = 2,
        BackwardAdjacent = 3,
        BackwardJumpAligned = 4,
        BackwardJumpWillBeAligned = 5,
        Monotone = 6,
        MonotoneGlobal = 7,
        Swap = 8,
        DiscontinuousForward = 9,
        DiscontinuousBackward = 10,
        Other = 11,
        /// <summary>
        /// Max is 12, one past the last real orientation Other (11), and still fits the byte base
        /// type.
        /// </summary>
        Max = 12
    }

    [Serializable]
    public enum PhraseDiscountingType
    {
        None = 0,
        AbsoluteDiscount = 1,
        GTDiscount = 2,
        ModifiedGTDiscount = 3
    }

    public enum PhraseEdge
    {
        bottom = 0,
        top = 1,
        /// <summary>
        /// Ending and Starting are aliases: Ending equals bottom (0) and Starting equals top (1). A
        /// switch therefore cannot use both names of the same value as case labels.
        /// </summary>
        Ending = bottom,
        Starting = top
    }

    public enum equal_wt_pruning
    {
        allchans = 0,
        none = 1,
        p13 = 2,
        p24 = 3
    }
}
