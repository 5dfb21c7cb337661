using System;

namespace Common.FiniteStateAutomata
{
    /// <summary>
    /// Thrown when a TextAutomaton file does not follow its format (e.g. a state made final twice).
    /// </summary>
    public class InvalidTransducerFileFormatException : Exception
    {
        public InvalidTransducerFileFormatException()
            : base("Invalid transducer file format")
        {
        }
    }
}
