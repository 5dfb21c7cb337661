/*
 * Declares a feature handler that scores translation operations and derivations over int-coded
 * source sentences. It exposes sentence boundary symbols, feature and symbol vocabularies, and
 * saving. A table lists the translations of a source phrase.
 */
using System.Collections.Generic;
using Common.Collections;

namespace Common.Morph
{
    public interface IFeatureHandler
    {
        int TgtGramSize { get; }
        int BeginOfSentence { get; }
        int EndOfSentence { get; }
        void PrepForSentence(IList<int> liSource);
        void Clear();
        double Score(TransOp tOp);
        double Score(Derivation d);
        IEnumerable<Pair<int, double>> GetFeatures(TransOp tOp);
        Common.PerceptronUtil.FeatVoc FeatVoc { get; }
        int Walk(int iIndex, Phrase phr);
        Common.Text.IVocab SymbolVoc { get; }
        void Save(string sSaveFile);
    }

    public interface ITranslationTable
    {
        IEnumerable<Phrase> GetTranslations(Phrase pSrc);
    }
}
