/*
 * Names three argument kinds and the internal contract for setting and validating an argument.
 */
namespace Common.Utils.ArgumentParsing
{
    public enum ArgType
    {
        Named = 0,
        Positional = 1,
        Leftover = 2
    }

    internal interface IInternalArg
    {
        void Set();
        void Set(string val);
        void Validate();
        Arg Arg { get; }
    }
}
