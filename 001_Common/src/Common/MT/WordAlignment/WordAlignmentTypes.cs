/*
 * Declares the shared types of word-alignment training. Enums name how alignments are produced and
 * how counts are updated. Interfaces cover a fertility model, a sentence pair given as sequences
 * of int pairs, translation-table storage for counts and normalizers, normalization from counts,
 * and a read-only translation model. A last enum holds numbered alignment errors.
 */
using System.Collections.Generic;
using Common.Collections;
using Common.IO;
using Common.Text;

namespace Common.MT.WordAlignment
{
    public enum AlignmentType
    {
        Viterbi = 0,
        PosteriorThreshold = 1,
        MPM = 2,
        GibbsMPM = 3,
        DualDecomposition = 4
    }

    public interface IFertilityModel
    {
        void SaveBinary(SerializationBuffer sb);
        double FertilityProb(int iWord, int iFertility);
        void AddToFractionalCount(int iWord, int iFertility, double fracCount);
        void RecomputeProbs();
        void WriteModel(IVocab v, string sOutfile);
    }

    public interface IModelOneSentencePair
    {
        IEnumerable<Pair<int, int>> Source();
        IEnumerable<Pair<int, int>> Target();
    }

    /// <summary>
    /// C is keyed by a source and target pair, while lambda is keyed by target alone; both hold
    /// floats, as do the probabilities set per key pair.
    /// </summary>
    public interface ITTableStorage
    {
        void ClearLambdaC();
        void AddToC(int iSource, int iTarget, float dVal);
        float GetC(int iSource, int iTarget);
        void AddToLambda(int iTarget, float dVal);
        float GetLambda(int iTarget);
        IEnumerable<Pair<int, int>> Keys();
        void ClearProbs();
        void SetProb(Pair<int, int> p, float dVal);
    }

    public interface ITTableStorage2
    {
        void ComputeNormalizedProbsFromCounts(double addLambdaSmoothing, int outcomes);
    }

    public interface IWordTranslationModel
    {
        /// <summary>
        /// Returns float, matching the float values held by ITTableStorage.
        /// </summary>
        float Prob(int iSource, int iTarget);
        IEnumerable<Pair<int, int>> Keys();
    }

    public enum UpdateType
    {
        Exact = 0,
        Viterbi = 1,
        Gibbs = 2,
        DualDecompositionMax = 3
    }

    /// <summary>
    /// Values start at 1, so 0 is not a named member, and a default-initialized value matches none
    /// of them.
    /// </summary>
    public enum WordAlignmentErrors
    {
        ERROR_zero_length_sentence_on_one_side = 1,
        ERROR_ratio_is_beyond_fertility_limit = 2,
        ERROR_target_sentence_is_too_long = 3,
        ERROR_source_sentence_is_too_long = 4
    }
}
