using System;

namespace Microsoft.MT
{
    /// <summary>
    /// Thrown when no server of a model-server pool is active to answer a request.
    /// </summary>
    public class NoActiveServerInPoolException : Exception
    {
        /// <summary>
        /// Carries only a message, no TranslationErrorCode like ModelException.
        /// </summary>
        public NoActiveServerInPoolException(string message)
            : base(message)
        {
        }
    }
}
