/*
 * Declares a parser over a token lexer that steps forward, reports its position and can seek back
 * to an earlier one, plus debug event flags.
 */
using System;

namespace Common.ParserGenerator
{
    /// <summary>
    /// The values are distinct powers of two, so Entered, Succeeded and Failed can be combined
    /// bitwise.
    /// </summary>
    [Flags]
    public enum DebugEvents
    {
        Entered = 1,
        Succeeded = 2,
        Failed = 4
    }

    public interface ILexer<T>
    {
        T Current { get; }
        bool MoveNext();
        bool EndOfStream { get; }
        long Position { get; }
        void Seek(long position);
        string DebugInfo();
    }

    public interface IParser<I, O> where I : IEquatable<I>
    {
        bool Parse(ILexer<I> l, out O o);
    }
}
