using System;

namespace Common.FiniteStateAutomata
{
    /// <summary>
    /// Thrown when an alphabet is asked for the symbol of a label id it never gave out.
    /// </summary>
    public class UnknownLabelIdException : Exception
    {
        public UnknownLabelIdException(string message)
            : base(message)
        {
        }
    }
}
