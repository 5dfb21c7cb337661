using System;
using System.Collections.Generic;

using Common.Utils;

namespace Common.ParserGenerator {
    // The combinators behind the X helpers (scripts/ParserGenerator.cs). A lexer's Position is the index of the last
    // token consumed (-1 before the first); a parser that fails seeks back to where it started.

    /// <summary>An optional value, the output of OptionalParser.</summary>
    public class Option<T> {
        public bool HasValue;
        public T Value;
    }

    /// <summary>Matches each parser in turn; outputs their outputs as a tuple.</summary>
    public class SequenceParser<I, O1, O2> : IParser<I, Tuple<O1, O2>> where I : IEquatable<I> {
        public Tuple<IParser<I, O1>, IParser<I, O2>> Parsers;

        public bool Parse(ILexer<I> l, out Tuple<O1, O2> o) {
            O1 x1;
            O2 x2;

            long prevPosition = l.Position;
            if (!Parsers.Item1.Parse(l, out x1)
                || !Parsers.Item2.Parse(l, out x2)) {
                l.Seek(prevPosition);
                o = null;
                return false;
            } else {
                o = Tuple.Create(x1, x2);
                return true;
            }
        }
    }

    /// <summary>Matches each parser in turn; outputs their outputs as a tuple.</summary>
    public class SequenceParser<I, O1, O2, O3> : IParser<I, Tuple<O1, O2, O3>> where I : IEquatable<I> {
        public Tuple<IParser<I, O1>, IParser<I, O2>, IParser<I, O3>> Parsers;

        public bool Parse(ILexer<I> l, out Tuple<O1, O2, O3> o) {
            O1 x1;
            O2 x2;
            O3 x3;

            long prevPosition = l.Position;
            if (!Parsers.Item1.Parse(l, out x1)
                || !Parsers.Item2.Parse(l, out x2)
                || !Parsers.Item3.Parse(l, out x3)) {
                l.Seek(prevPosition);
                o = null;
                return false;
            } else {
                o = Tuple.Create(x1, x2, x3);
                return true;
            }
        }
    }

    /// <summary>Matches each parser in turn; outputs their outputs as a tuple.</summary>
    public class SequenceParser<I, O1, O2, O3, O4> : IParser<I, Tuple<O1, O2, O3, O4>> where I : IEquatable<I> {
        public Tuple<IParser<I, O1>, IParser<I, O2>, IParser<I, O3>, IParser<I, O4>> Parsers;

        public bool Parse(ILexer<I> l, out Tuple<O1, O2, O3, O4> o) {
            O1 x1;
            O2 x2;
            O3 x3;
            O4 x4;

            long prevPosition = l.Position;
            if (!Parsers.Item1.Parse(l, out x1)
                || !Parsers.Item2.Parse(l, out x2)
                || !Parsers.Item3.Parse(l, out x3)
                || !Parsers.Item4.Parse(l, out x4)) {
                l.Seek(prevPosition);
                o = null;
                return false;
            } else {
                o = Tuple.Create(x1, x2, x3, x4);
                return true;
            }
        }
    }

    /// <summary>Matches each parser in turn; outputs their outputs as a tuple.</summary>
    public class SequenceParser<I, O1, O2, O3, O4, O5> : IParser<I, Tuple<O1, O2, O3, O4, O5>> where I : IEquatable<I> {
        public Tuple<IParser<I, O1>, IParser<I, O2>, IParser<I, O3>, IParser<I, O4>, IParser<I, O5>> Parsers;

        public bool Parse(ILexer<I> l, out Tuple<O1, O2, O3, O4, O5> o) {
            O1 x1;
            O2 x2;
            O3 x3;
            O4 x4;
            O5 x5;

            long prevPosition = l.Position;
            if (!Parsers.Item1.Parse(l, out x1)
                || !Parsers.Item2.Parse(l, out x2)
                || !Parsers.Item3.Parse(l, out x3)
                || !Parsers.Item4.Parse(l, out x4)
                || !Parsers.Item5.Parse(l, out x5)) {
                l.Seek(prevPosition);
                o = null;
                return false;
            } else {
                o = Tuple.Create(x1, x2, x3, x4, x5);
                return true;
            }
        }
    }

    /// <summary>Matches each parser in turn; outputs their outputs as a tuple.</summary>
    public class SequenceParser<I, O1, O2, O3, O4, O5, O6> : IParser<I, Tuple<O1, O2, O3, O4, O5, O6>> where I : IEquatable<I> {
        public Tuple<IParser<I, O1>, IParser<I, O2>, IParser<I, O3>, IParser<I, O4>, IParser<I, O5>, IParser<I, O6>> Parsers;

        public bool Parse(ILexer<I> l, out Tuple<O1, O2, O3, O4, O5, O6> o) {
            O1 x1;
            O2 x2;
            O3 x3;
            O4 x4;
            O5 x5;
            O6 x6;

            long prevPosition = l.Position;
            if (!Parsers.Item1.Parse(l, out x1)
                || !Parsers.Item2.Parse(l, out x2)
                || !Parsers.Item3.Parse(l, out x3)
                || !Parsers.Item4.Parse(l, out x4)
                || !Parsers.Item5.Parse(l, out x5)
                || !Parsers.Item6.Parse(l, out x6)) {
                l.Seek(prevPosition);
                o = null;
                return false;
            } else {
                o = Tuple.Create(x1, x2, x3, x4, x5, x6);
                return true;
            }
        }
    }

    /// <summary>
    /// Matches Parser between MinOccurrences and MaxOccurrences times (as often as it can); outputs the list of its
    /// outputs. A match that consumes nothing ends the repetition.
    /// </summary>
    public class KleeneStarParser<I, O> : IParser<I, List<O>> where I : IEquatable<I> {
        public IParser<I, O> Parser;
        public int MinOccurrences = 0;
        public int MaxOccurrences = int.MaxValue;

        public bool Parse(ILexer<I> l, out List<O> o) {
            long prevPosition = l.Position;
            o = new List<O>();
            while (o.Count < MaxOccurrences) {
                long position = l.Position;
                O x;
                if (!Parser.Parse(l, out x) || l.Position == position)
                    break;
                o.Add(x);
            }
            if (o.Count < MinOccurrences) {
                l.Seek(prevPosition);
                o = null;
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// KleeneStarParser that folds the outputs: starts from Initial, combines each output in with Accum, and outputs
    /// Result of the total.
    /// </summary>
    public class KleeneStarParser2<I, Osource, Oaccum, Oresult> : IParser<I, Oresult> where I : IEquatable<I> {
        public IParser<I, Osource> Parser;
        public int MinOccurrences = 0;
        public int MaxOccurrences = int.MaxValue;
        public Func<Oaccum, Osource, Oaccum> Accum;
        public Oaccum Initial;
        public Func<Oaccum, Oresult> Result;

        public bool Parse(ILexer<I> l, out Oresult o) {
            List<Osource> xs;
            if (!new KleeneStarParser<I, Osource>() { Parser = Parser, MinOccurrences = MinOccurrences, MaxOccurrences = MaxOccurrences }.Parse(l, out xs)) {
                o = default(Oresult);
                return false;
            }
            Oaccum a = Initial;
            foreach (Osource x in xs)
                a = Accum(a, x);
            o = Result(a);
            return true;
        }
    }

    /// <summary>Matches Parser or nothing; always succeeds.</summary>
    public class OptionalParser<I, O> : IParser<I, Option<O>> where I : IEquatable<I> {
        public IParser<I, O> Parser;

        public bool Parse(ILexer<I> l, out Option<O> o) {
            o = new Option<O>();
            o.HasValue = Parser.Parse(l, out o.Value);
            return true;
        }
    }

    /// <summary>Matches P and outputs F of its output.</summary>
    public class ApplyParser<I, O1, O2> : IParser<I, O2> where I : IEquatable<I> {
        public IParser<I, O1> P;
        public Func<O1, O2> F;

        public bool Parse(ILexer<I> l, out O2 o) {
            O1 x;
            if (!P.Parse(l, out x)) {
                o = default(O2);
                return false;
            }
            o = F(x);
            return true;
        }
    }

    /// <summary>Tries the parsers in order; the first that matches wins.</summary>
    public class AlternationParser<I, O> : IParser<I, O> where I : IEquatable<I> {
        public List<IParser<I, O>> Parsers;

        public bool Parse(ILexer<I> l, out O o) {
            foreach (IParser<I, O> p in Parsers) {
                if (p.Parse(l, out o))
                    return true;
            }
            o = default(O);
            return false;
        }
    }

    /// <summary>Matches a fixed sequence of tokens; outputs a fixed value.</summary>
    public class LiteralParser<I, O> : IParser<I, O> where I : IEquatable<I> {
        private I[] m_seq;
        private O m_value;

        public LiteralParser(I[] seq, O value) {
            m_seq = seq;
            m_value = value;
        }

        public bool Parse(ILexer<I> l, out O o) {
            long prevPosition = l.Position;
            foreach (I t in m_seq) {
                if (!l.MoveNext() || !l.Current.Equals(t)) {
                    l.Seek(prevPosition);
                    o = default(O);
                    return false;
                }
            }
            o = m_value;
            return true;
        }
    }

    /// <summary>Matches one token in Literals (or, with Negate, not in them); outputs Output of it.</summary>
    public class LiteralClassParser<I, O> : IParser<I, O> where I : IEquatable<I> {
        public HashSet<I> Literals;
        public Func<I, O> Output;
        public bool Negate;

        public bool Parse(ILexer<I> l, out O o) {
            long prevPosition = l.Position;
            if (!l.MoveNext() || Literals.Contains(l.Current) == Negate) {
                l.Seek(prevPosition);
                o = default(O);
                return false;
            }
            o = Output(l.Current);
            return true;
        }
    }

    /// <summary>Matches one token for which Predicate holds; outputs Output of it.</summary>
    public class LiteralPredicateParser<I, O> : IParser<I, O> where I : IEquatable<I> {
        public Func<I, bool> Predicate;
        public Func<I, O> Output;

        public bool Parse(ILexer<I> l, out O o) {
            long prevPosition = l.Position;
            if (!l.MoveNext() || !Predicate(l.Current)) {
                l.Seek(prevPosition);
                o = default(O);
                return false;
            }
            o = Output(l.Current);
            return true;
        }
    }

    /// <summary>Matches the end of the input (consuming nothing); outputs Value.</summary>
    public class EndParser<I, O> : IParser<I, O> where I : IEquatable<I> {
        public O Value;

        public bool Parse(ILexer<I> l, out O o) {
            long prevPosition = l.Position;
            bool end = !l.MoveNext();
            l.Seek(prevPosition);
            o = end ? Value : default(O);
            return end;
        }
    }

    /// <summary>Runs Parser, logging when it is entered and whether it succeeded, with the input read so far.</summary>
    public class DebugParser<I, O> : IParser<I, O> where I : IEquatable<I> {
        public IParser<I, O> Parser;
        public string Name;

        public bool Parse(ILexer<I> l, out O o) {
            Logger.WriteLine("{0} {1}: {2}", Name, DebugEvents.Entered, l.DebugInfo());
            bool ok = Parser.Parse(l, out o);
            Logger.WriteLine("{0} {1}: {2}", Name, ok ? DebugEvents.Succeeded : DebugEvents.Failed, l.DebugInfo());
            return ok;
        }
    }
}
