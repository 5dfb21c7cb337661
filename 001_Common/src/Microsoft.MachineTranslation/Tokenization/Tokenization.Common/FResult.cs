namespace Microsoft.MT.Common.Tokenization
{
    /// <summary>
    /// How factoids appear in the strings the decoder sees, and the bracket symbols whose parity
    /// must agree on both sides of a phrase pair.
    /// </summary>
    public class FResult
    {
        /// <summary>
        /// None: factoids are left as their text; Full: each factoid is its class token (Factoid.FClassName).
        /// </summary>
        public enum representation
        {
            None = 0,
            Full = 1
        }

        /// <summary>
        /// The representations under the names callers compare with
        /// </summary>
        public static class Symbols
        {
            public const representation None = representation.None;
            public const representation Full = representation.Full;
        }

        /// <summary>
        /// The two strings pair by index: '(' at 0 closes with ')' at 0. Keep their orders matched.
        /// </summary>
        const string BeginSymbols = "([{";
        const string EndSymbols = ")]}";

        /// <summary>
        /// Length of each bracket string; IsBeginSymbol and IsEndSymbol return indexes from 0 to
        /// NumSyms-1, or -1.
        /// </summary>
        public const int NumSyms = 3;

        /// <summary>The index of c among the opening brackets, or -1.</summary>
        public static int IsBeginSymbol(char c)
        {
            return BeginSymbols.IndexOf(c);
        }

        /// <summary>The index of c among the closing brackets, or -1.</summary>
        public static int IsEndSymbol(char c)
        {
            return EndSymbols.IndexOf(c);
        }
    }
}
