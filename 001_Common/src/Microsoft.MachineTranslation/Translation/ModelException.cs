using System;

namespace Microsoft.MT
{
    /// <summary>
    /// Thrown when a model (such as a language model behind a model server) fails to answer; carries the error code.
    /// </summary>
    public class ModelException : Exception
    {
        public ModelException(string message, TranslationErrorCode errorCode)
            : base(message)
        {
            ErrorCode = errorCode;
        }

        /// <summary>
        /// Set only in the constructor; the private setter keeps it fixed once thrown.
        /// </summary>
        public TranslationErrorCode ErrorCode { get; private set; }
    }
}
