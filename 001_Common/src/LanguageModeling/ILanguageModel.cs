using System;
using System.Collections.Generic;
using Common.Text;

namespace Common.LanguageModeling
{
    /// <summary>
    /// Interface for language model implementation.
    /// </summary>
    public interface ILanguageModel : IDisposable
    {
        /// <summary>
        /// String to use in language model query logging as debugging information
        /// </summary>
        string DebugString { get; set; }

        /// <summary>
        /// Context identifier
        /// </summary>
        string ContextId { get; set; }

        /// <summary>
        /// Flushes the vocabulary mapping.
        /// </summary>
        void FlushVocabMap();

        /// <summary>
        /// Queries the begin boundary marker token.
        /// </summary>
        string BeginBoundaryMarker { get; }

        /// <summary>
        /// Integer id of BeginBoundaryMarker, used to build the int[] queries taken by
        /// NGramProbability, NGramLogprob, LongestKnownContextSuffix and the int form of bulkLoad.
        /// Ids only have meaning in this model's own id space, tied to its Vocab, so an id taken
        /// from one model must not be passed to another.
        /// </summary>
        int BeginBoundaryMarkerID { get; }

        /// <summary>
        /// Queries the end boundary marker token.
        /// </summary>
        string EndBoundaryMarker { get; }

        /// <summary>
        /// Integer id of EndBoundaryMarker. Like the begin id it belongs to this model's id space;
        /// append it to an int[] query to score the end of a sentence.
        /// </summary>
        int EndBoundaryMarkerID { get; }

        /// <summary>
        /// Property holding the n-gram order the model has been built with.
        /// </summary>
        int NGramOrder { get; }

        /// <summary>
        /// Penalty applied when a token in a query is OOV.
        /// </summary>
        double OOVPenalty { get; set; }

        /// <summary>
        /// Methods to determine whether a token in an n-gram query is OOV.
        /// </summary>
        /// <param name="sToken">Token to query</param>
        /// <returns>True if the symbol is OOV, false otherwise.</returns>
        bool IsTokenOOV(String sToken);

        /// <summary>
        /// Computes the probability of a string of tokens as a query.
        /// </summary>
        /// <param name="isToks">Token sequence</param>
        /// <returns>The probability of the query</returns>
        double NGramProbability(ICollection<String> isToks);

        /// <summary>
        /// Computes probability from integer token id sequence
        /// </summary>
        /// <param name="iiToks">Token id sequence</param>
        /// <returns>The probability of the token sequence</returns>
        double NGramProbability(int[] iiToks);


        /// <summary>
        /// Computes probability from integer token id sequence
        /// </summary>
        /// <param name="iiToks">Token id sequence</param>
        /// <param name="iOffset">Offset in the array to start retrieval from</param>
        /// <param name="iLength">How long a sequence of token ids to retrieve</param>
        /// <returns>The probability of the token sequence</returns>
        double NGramProbability(int[] iiToks, int iOffset, int iLength);

        /// <summary>
        /// Same as the 1 above, but works in log mode. saves an op in translation.
        /// </summary>
        /// <param name="isToks"></param>
        /// <returns></returns>
        double NGramLogprob(ICollection<String> isToks);
     
        /// <summary>
        /// Same as the 2 above, but works in log mode. saves an op in translation.
        /// </summary>
        /// <param name="iiToks"></param>
        /// <returns></returns>
        double NGramLogprob(int[] iiToks);
     
        /// <summary>
        /// Same as the 3 above, but works in log mode.  saves an op in translation.
        /// </summary>
        /// <param name="iiToks"></param>
        /// <param name="iOffset"></param>
        /// <param name="iLength"></param>
        /// <returns></returns>
        double NGramLogprob(int[] iiToks, int iOffset, int iLength);

        /// <summary>
        /// This method extends a suffix context for a sequence of tokens as much as possible given that
        /// an n-gram has been seen at least. The result of this query is not defined if the entire
        /// token sequence is unknown to the model.
        /// </summary>
        /// <param name="rgi">Token sequence context</param>
        /// <returns>Index of the last known suffix of rgi right-aligned with rgi</returns>
        int LongestKnownContextSuffix(int[] rgi);

        /// <summary>
        /// This method extends a suffix context for a sequence of tokens as much as possible given that
        /// an n-gram has been seen at least. The result of this query is not defined if the entire
        /// token sequence is unknown to the model.
        /// </summary>
        /// <param name="rgi">Token sequence context</param>
        /// <param name="iStart">Start position to processing as a suffix from</param>
        /// <param name="iLen">Length of suffix to retrieve.</param>
        /// <returns>Index of the last known suffix of rgi right-aligned with rgi</returns>
        int LongestKnownContextSuffix(int[] rgi, int iStart, int iLen);

        /// <summary>
        /// This properity indicates whether a LM can do the bulk loading of the ngrams or not.
        /// </summary>
        bool canBulk { get; }

        /// <summary>
        /// This method does the bulk loading of the ngrams.
        /// </summary>
        /// <param name="ngramList"></param>
        /// <param name="logprobs"></param>
        void bulkLoad(ICollection<String[]> ngramList, out double[] logprobs);

        /// <summary>
        /// Int-id form of bulkLoad; call it only when canBulk is true. logprobs is an out
        /// parameter, so every implementation must assign it before returning, even when it has no
        /// bulk support. The offset overloads above read iLength ids starting at iOffset rather
        /// than the whole array.
        /// </summary>
        void bulkLoad(ICollection<int[]> ngramList, out double[] logprobs);

        /// <summary>
        /// Operation for the Library to flush its cache, and it does not need
        /// to be implemented unless the LM has local cache
        /// </summary>
        void FlushCache();

        /// <summary>
        /// Vocabulary of the model.
        /// </summary>
        IVocab Vocab { get; }

        /// <summary>
        /// Kind of tokens the model is built over.
        /// </summary>
        LMTokenType LMTokenType { get; set; }
    }
}
