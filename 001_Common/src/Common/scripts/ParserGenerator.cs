/*
 * Builds parsers by combining small parser pieces that read from a lexer with a movable position.
 * StringLexer steps through a string one char at a time. The X extension methods wrap parsers into
 * repetition, option, mapping, alternation, literal, character-class and sequence parsers. A
 * sequence parser runs its parts in order on one shared lexer; if any part fails, it seeks the
 * lexer back to where it started, so a failed sequence consumes no input. X.Parse ties a parser to
 * a new StringLexer for a single string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.ParserGenerator {
    /// <summary>
    /// Matches seven sub-parsers one after another and returns their outputs as one seven-item
    /// tuple, or fails as a whole.
    /// </summary>
    public class SequenceParser<I, O1, O2, O3, O4, O5, O6, O7> : IParser<I, Tuple<O1, O2, O3, O4, O5, O6, O7>> where I : IEquatable<I> {
        public Tuple<IParser<I, O1>, IParser<I, O2>, IParser<I, O3>, IParser<I, O4>, IParser<I, O5>, IParser<I, O6>, IParser<I, O7>> Parsers;

        public bool Parse(ILexer<I> l, out Tuple<O1, O2, O3, O4, O5, O6, O7> o) {
            O1 x1;
            O2 x2;
            O3 x3;
            O4 x4;
            O5 x5;
            O6 x6;
            O7 x7;

            // The start position is saved so a failure partway through, for example in the fifth
            // part after four parts have consumed input, can rewind all of it.
            long prevPosition = l.Position;
            // The || short-circuits, so parsers after the first failure never run and never move
            // the lexer.
            if (!Parsers.Item1.Parse(l, out x1)
                || !Parsers.Item2.Parse(l, out x2)
                || !Parsers.Item3.Parse(l, out x3)
                || !Parsers.Item4.Parse(l, out x4)
                || !Parsers.Item5.Parse(l, out x5)
                || !Parsers.Item6.Parse(l, out x6)
                || !Parsers.Item7.Parse(l, out x7)) {
                // The rewind is needed because Alternation or repetition callers retry from the
                // same spot; without it they would resume in the middle of the partial match.
                l.Seek(prevPosition);
                o = null;
                return false;
            } else {
                o = Tuple.Create(x1, x2, x3, x4, x5, x6, x7);
                return true;
            }
        }
    }

    /// <summary>
    /// Eight-part form: System.Tuple holds at most seven plain items, so the eighth parser and its
    /// output live in a nested one-item tuple in the Rest slot.
    /// </summary>
    public class SequenceParser<I, O1, O2, O3, O4, O5, O6, O7, O8> : IParser<I, Tuple<O1, O2, O3, O4, O5, O6, O7, Tuple<O8>>> where I : IEquatable<I> {
        public Tuple<IParser<I, O1>, IParser<I, O2>, IParser<I, O3>, IParser<I, O4>, IParser<I, O5>, IParser<I, O6>, IParser<I, O7>, Tuple<IParser<I, O8>>> Parsers;

        public bool Parse(ILexer<I> l, out Tuple<O1, O2, O3, O4, O5, O6, O7, Tuple<O8>> o) {
            O1 x1;
            O2 x2;
            O3 x3;
            O4 x4;
            O5 x5;
            O6 x6;
            O7 x7;
            O8 x8;

            long prevPosition = l.Position;
            // Parsers.Rest.Item1 is the eighth parser that Tuple.Create nested inside Rest.
            if (!Parsers.Item1.Parse(l, out x1)
                || !Parsers.Item2.Parse(l, out x2)
                || !Parsers.Item3.Parse(l, out x3)
                || !Parsers.Item4.Parse(l, out x4)
                || !Parsers.Item5.Parse(l, out x5)
                || !Parsers.Item6.Parse(l, out x6)
                || !Parsers.Item7.Parse(l, out x7)
                || !Parsers.Rest.Item1.Parse(l, out x8)) {
                l.Seek(prevPosition);
                o = null;
                return false;
            } else {
                // With eight arguments, Tuple.Create itself nests x8 as Tuple<O8>, which matches
                // the declared output type.
                o = Tuple.Create(x1, x2, x3, x4, x5, x6, x7, x8);
                return true;
            }
        }
    }

    public class StringLexer : ILexer<char> {
        private string m_input;
        /// <summary>
        /// -1 means "before the first char": Current is readable only after MoveNext has returned
        /// true.
        /// </summary>
        private long m_position = -1;

        public StringLexer(string s) {
            m_input = s;
            m_position = -1;
        }

        public char Current {
            get { return m_input[(int)m_position]; }
        }

        /// <summary>
        /// Advances first and then checks the end, so the first call moves from -1 onto index 0. On
        /// "ab", it returns true, true, then false.
        /// </summary>
        public bool MoveNext() {
            m_position++;
            return !EndOfStream;
        }

        public bool EndOfStream {
            get { return m_position >= m_input.Length; }
        }

        public long Position {
            get { return m_position; }
        }

        /// <summary>
        /// Sets the position with no bounds check; sequence parsers use it to rewind to a value
        /// they read earlier from Position.
        /// </summary>
        public void Seek(long position) {
            m_position = position;
        }

        public string DebugInfo() {
            // Returns the text consumed so far, including the current char. At position -1 the
            // length is 0, so the result is empty.
            return m_input.Substring(0, (int)m_position + 1);
        }
    }

    public static class X {
        public static IParser<I, List<O>> Rep<I, O>(this IParser<I, O> p, int min, int max) where I : IEquatable<I> {
            return new KleeneStarParser<I, O>() { Parser = p, MinOccurrences = min, MaxOccurrences = max };
        }

        public static IParser<I, List<O>> Star<I, O>(this IParser<I, O> p) where I : IEquatable<I> {
            return new KleeneStarParser<I, O>() { Parser = p };
        }

        /// <summary>
        /// Folds the matches instead of listing them. For example, a digit parser with initial 0
        /// and f = (acc, d) =&gt; acc * 10 + d turns the digits 4, 2 into 42. The identity Result
        /// passes the accumulator out unchanged.
        /// </summary>
        public static IParser<I, Oaccum> Star<I, Osource, Oaccum>(this IParser<I, Osource> p, Oaccum initial, Func<Oaccum, Osource, Oaccum> f) where I : IEquatable<I> {
            return new KleeneStarParser2<I, Osource, Oaccum, Oaccum>() { Parser = p, MinOccurrences = 0, MaxOccurrences = int.MaxValue, Accum = f, Initial = initial, Result = (i => i) };
        }

        /// <summary>
        /// Same as Star, but at least one match is required.
        /// </summary>
        public static IParser<I, List<O>> Plus<I, O>(this IParser<I, O> p) where I : IEquatable<I> {
            return new KleeneStarParser<I, O>() { Parser = p, MinOccurrences = 1 };
        }

        public static IParser<I, Option<O>> Opt<I, O>(this IParser<I, O> p) where I : IEquatable<I> {
            return new OptionalParser<I, O>() { Parser = p };
        }

        public static IParser<I, O2> Apply<I, O1, O2>(this IParser<I, O1> p, Func<O1, O2> f) where I : IEquatable<I> {
            return new ApplyParser<I, O1, O2>() { P = p, F = f };
        }

        /// <summary>
        /// Collects the alternatives into a list in the order given.
        /// </summary>
        public static AlternationParser<I, O> Or<I, O>(params IParser<I, O>[] p) where I : IEquatable<I> {
            return new AlternationParser<I, O>() { Parsers = p.ToList() };
        }

        /// <summary>
        /// Matches the exact char sequence of s, and its output is s itself.
        /// </summary>
        public static IParser<char, string> Literal(string s) {
            return new LiteralParser<char, string>(s.ToCharArray(), s);
        }

        public static IParser<char, O> Literal<O>(string s, O o) {
            return new LiteralParser<char, O>(s.ToCharArray(), o);
        }

        /// <summary>
        /// Matches one char that belongs to the set of chars in s. Order and duplicates in s do not
        /// matter, and every match yields the fixed value o.
        /// </summary>
        public static IParser<char, O> Range<O>(string s, O o) {
            return new LiteralClassParser<char, O>() {
                Literals = new HashSet<char>(s.ToCharArray()),
                Output = (ch => o)
            };
        }

        public static IParser<char, char> Range(string s) {
            return new LiteralClassParser<char, char>() {
                Literals = new HashSet<char>(s.ToCharArray()),
                Output = (ch => ch)
            };
        }

        /// <summary>
        /// Inverted character class: it matches one char that is not in s.
        /// </summary>
        public static IParser<char, O> NegRange<O>(string s, O o) {
            return new LiteralClassParser<char, O>() {
                Literals = new HashSet<char>(s.ToCharArray()),
                Output = (ch => o),
                Negate = true
            };
        }

        public static IParser<char, char> NegRange(string s) {
            return new LiteralClassParser<char, char>() {
                Literals = new HashSet<char>(s.ToCharArray()),
                Output = (ch => ch),
                Negate = true
            };
        }

        /// <summary>
        /// Matches one char for which f returns true.
        /// </summary>
        public static IParser<char, O> Pred<O>(Func<char, bool> f, O o) {
            return new LiteralPredicateParser<char, O>() {
                Predicate = f,
                Output = (ch => o)
            };
        }

        public static IParser<char, char> Pred(Func<char, bool> f) {
            return new LiteralPredicateParser<char, char>() {
                Predicate = f,
                Output = (ch => ch)
            };
        }

        public static IParser<I, O> End<I, O>(O o) where I : IEquatable<I> {
            return new EndParser<I, O>() { Value = o };
        }

        /// <summary>
        /// Produces the value true at end of input; the O type argument plays no part in the
        /// result.
        /// </summary>
        public static IParser<I, bool> End<I, O>() where I : IEquatable<I> {
            return new EndParser<I, bool>() { Value = true };
        }

        public static IParser<I, O> Debug<I, O>(this IParser<I, O> p, string name) where I : IEquatable<I> {
            return new DebugParser<I, O>() {
                Parser = p,
                Name = name
            };
        }

        /// <summary>
        /// Entry point for strings. A new StringLexer starts at -1, so the parser begins before the
        /// first char and has to call MoveNext itself.
        /// </summary>
        public static bool Parse<O>(this IParser<char, O> p, string s, out O o) {
            StringLexer l = new StringLexer(s);
            o = default(O);
            return p.Parse(l, out o);
        }

        public static IParser<I, Tuple<O1, O2>> Seq<I, O1, O2>(IParser<I, O1> p1, IParser<I, O2> p2) where I : IEquatable<I> {
            return new SequenceParser<I, O1, O2>() {
                Parsers = new Tuple<IParser<I, O1>, IParser<I, O2>>(p1, p2)
            };
        }

        public static IParser<I, Tuple<O1, O2, O3>> Seq<I, O1, O2, O3>(IParser<I, O1> p1, IParser<I, O2> p2, IParser<I, O3> p3) where I : IEquatable<I> {
            return new SequenceParser<I, O1, O2, O3>() {
                Parsers = new Tuple<IParser<I, O1>, IParser<I, O2>, IParser<I, O3>>(p1, p2, p3)
            };
        }

        public static IParser<I, Tuple<O1, O2, O3, O4>> Seq<I, O1, O2, O3, O4>(IParser<I, O1> p1, IParser<I, O2> p2, IParser<I, O3> p3, IParser<I, O4> p4) where I : IEquatable<I> {
            return new SequenceParser<I, O1, O2, O3, O4>() {
                Parsers = new Tuple<IParser<I, O1>, IParser<I, O2>, IParser<I, O3>, IParser<I, O4>>(p1, p2, p3, p4)
            };
        }

        public static IParser<I, Tuple<O1, O2, O3, O4, O5>> Seq<I, O1, O2, O3, O4, O5>(IParser<I, O1> p1, IParser<I, O2> p2, IParser<I, O3> p3, IParser<I, O4> p4, IParser<I, O5> p5) where I : IEquatable<I> {
            return new SequenceParser<I, O1, O2, O3, O4, O5>() {
                Parsers = new Tuple<IParser<I, O1>, IParser<I, O2>, IParser<I, O3>, IParser<I, O4>, IParser<I, O5>>(p1, p2, p3, p4, p5)
            };
        }

        public static IParser<I, Tuple<O1, O2, O3, O4, O5, O6>> Seq<I, O1, O2, O3, O4, O5, O6>(IParser<I, O1> p1, IParser<I, O2> p2, IParser<I, O3> p3, IParser<I, O4> p4, IParser<I, O5> p5, IParser<I, O6> p6) where I : IEquatable<I> {
            return new SequenceParser<I, O1, O2, O3, O4, O5, O6>() {
                Parsers = new Tuple<IParser<I, O1>, IParser<I, O2>, IParser<I, O3>, IParser<I, O4>, IParser<I, O5>, IParser<I, O6>>(p1, p2, p3, p4, p5, p6)
            };
        }

        public static IParser<I, Tuple<O1, O2, O3, O4, O5, O6, O7>> Seq<I, O1, O2, O3, O4, O5, O6, O7>(IParser<I, O1> p1, IParser<I, O2> p2, IParser<I, O3> p3, IParser<I, O4> p4, IParser<I, O5> p5, IParser<I, O6> p6, IParser<I, O7> p7) where I : IEquatable<I> {
            return new SequenceParser<I, O1, O2, O3, O4, O5, O6, O7>() {
                Parsers = new Tuple<IParser<I, O1>, IParser<I, O2>, IParser<I, O3>, IParser<I, O4>, IParser<I, O5>, IParser<I, O6>, IParser<I, O7>>(p1, p2, p3, p4, p5, p6, p7)
            };
        }

        public static IParser<I, Tuple<O1, O2, O3, O4, O5, O6, O7, Tuple<O8>>> Seq<I, O1, O2, O3, O4, O5, O6, O7, O8>(IParser<I, O1> p1, IParser<I, O2> p2, IParser<I, O3> p3, IParser<I, O4> p4, IParser<I, O5> p5, IParser<I, O6> p6, IParser<I, O7> p7, IParser<I, O8> p8) where I : IEquatable<I> {
            return new SequenceParser<I, O1, O2, O3, O4, O5, O6, O7, O8>() {
                Parsers = Tuple.Create(p1, p2, p3, p4, p5, p6, p7, p8)
            };
        }

        /// <summary>
        /// Parses p (pDelim p)* and flattens it to a list. For "a,b,c" the sequence gives ("a",
        /// ["b","c"]), and inserting Item1 at index 0 gives ["a","b","c"]. Delimiter outputs are
        /// dropped by the inner Apply, and at least one p is required.
        /// </summary>
        public static IParser<I, List<O>> DelimitedList<I, O, Odelim>(IParser<I, O> p, IParser<I, Odelim> pDelim) where I : IEquatable<I> {
            return Seq(p, Star(Seq(pDelim, p).Apply(t => t.Item2))).Apply(t => { t.Item2.Insert(0, t.Item1); return t.Item2; });
        }
    }
}
