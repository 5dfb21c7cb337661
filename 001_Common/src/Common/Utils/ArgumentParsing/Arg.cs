namespace Common.Utils.ArgumentParsing
{
    /// <summary>
    /// A command-line argument; only named as the type of IInternalArg.Arg, whose parser is not in the library.
    /// </summary>
    public class Arg
    {
    }
}
