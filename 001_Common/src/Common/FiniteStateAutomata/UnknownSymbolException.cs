using System;

namespace Common.FiniteStateAutomata
{
    /// <summary>
    /// Thrown when an alphabet is asked to look up a symbol it does not hold.
    /// </summary>
    public class UnknownSymbolException : Exception
    {
        public UnknownSymbolException()
            : base("Unknown symbol")
        {
        }
    }
}
