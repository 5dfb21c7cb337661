using System;

namespace Common.Indexing
{
    /// <summary>
    /// Interface for tokenizers for the full-text indices
    /// </summary>
    public interface ITokenizer
    {
        /// <summary>
        /// Operation to perform tokenization on the input string
        /// </summary>
        /// <param name="s">The input string to tokenize</param>
        /// <returns>Copy of the input with tokenization affixed thereto</returns>
        string Tokenize(String s);
    }
}
