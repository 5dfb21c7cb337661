/*
 * Checks the finite-state library by turning strings into recognizers with
 * Operations.StringRecognizer, composing them with the automaton under test, and reading the one
 * output path back with PrintSinglePath. Apply and Accepted wrap that pipeline, so each test reads
 * as string in, string out. Tests cover text-file loading and saving, alphabets, composition, the
 * regular operations, determinizing and minimizing, priority union and global replace, arc sorting
 * and the semirings. Tests that write files use a fresh temporary folder or file and remove it in
 * a finally block.
 */
using System;
using System.IO;
using System.Linq;
using Common.FiniteStateAutomata;
using Xunit;

namespace Tests.Automata
{
    public class AutomataTests
    {
        // What the transducer t writes for the input string, or null when it rejects it (one letter a symbol).
        static string Apply(IAutomaton t, string input)
        {
            // The recognizer stands on the left, so its symbols meet t's input side and the
            // composed machine keeps t's outputs.
            return Operations.StringRecognizer(input).Compose(t).PrintSinglePath();
        }

        // The strings among the candidates that the automaton accepts (it is determinized first, which removes epsilons).
        static string[] Accepted(IAutomaton a, params string[] candidates)
        {
            var d = a.DeterminzeRecognizer();
            // Candidates keep their given order, which the expected arrays in the language tests
            // depend on.
            return candidates.Where(s => Apply(d, s) != null).ToArray();
        }

        /// <summary>
        /// The fixed candidate list for the language tests, with the empty string first; expected
        /// results are subsets listed in this order.
        /// </summary>
        static readonly string[] Words = { "", "a", "b", "ab", "ba", "aa", "abb", "aab" };

        static IAutomaton Str(string s)
        {
            return Operations.StringRecognizer(s);
        }

        [Fact]
        public void TextAutomatonSavesWhatItLoads()
        {
            // A unique folder per run keeps parallel or repeated runs from sharing files.
            string dir = Path.Combine(Path.GetTempPath(), "fsa-" + Guid.NewGuid());
            Directory.CreateDirectory(dir);
            try
            {
                string file = Path.Combine(dir, "t.txt"), copy = Path.Combine(dir, "copy.txt");
                // Arc lines are "source target input output [weight]" and final lines are "state
                // weight", with a leading '#' line as a comment; the <other> arc from state 0
                // copies any symbol not otherwise listed into state 2.
                File.WriteAllLines(file, new[] { "# a b* -> x y*, anything else copied", "0 1 a x 0.5", "1 1 b y", "0 2 <other> <other>", "1 0.25", "2 0", "" });
                var t = new TextAutomaton(file);
                t.Save(copy);
                var again = new TextAutomaton(copy);
                string stats = "state count       = 3\narc count         = 3\nfinal states      = 2\ninput vocab size  = 4\noutput vocab size = 4\n";
                Assert.Equal(stats, t.Statistics().Replace("\r", ""));
                Assert.Equal(t.Statistics(), again.Statistics());
                // Save writes arcs grouped by source state with a weight on every arc (0 where
                // none was given), then the final states, with the platform newline.
                Assert.Equal(string.Join(Environment.NewLine, "0 1 a x 0.5", "0 2 <other> <other> 0", "1 1 b y 0", "1 0.25", "2 0", ""), File.ReadAllText(copy));
                // Trace for "abb": a:x moves 0 to 1, each b:y loops on 1, and 1 is final, so the
                // output is "xyy".
                Assert.Equal("xyy", Apply(again, "abb"));
                // "c" is not in the alphabet, so it takes the <other> arc to state 2 and is
                // copied; a second symbol fails because state 2 has no arcs.
                Assert.Equal("c", Apply(again, "c"));
                Assert.Null(Apply(again, "cc"));

                File.WriteAllLines(file, new[] { "0 0 a x", "0 1 b y", "1 0" });   // a loop on the start state
                // The expected "y" shows the single path read here skips the a:x loop and takes
                // the b:y arc straight to the final state.
                Assert.Equal("y", new TextAutomaton(file).PrintSinglePath());

                // State 1 is given a final weight twice, and loading rejects the file.
                File.WriteAllLines(file, new[] { "0 1 a a", "1 0", "1 0" });
                Assert.Throws<InvalidTransducerFileFormatException>(() => new TextAutomaton(file));
            }
            finally
            {
                // Recursive delete clears both files even when an assertion failed.
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void AlphabetsKeepEpsilonAndOtherApartAndRejectUnknowns()
        {
            var alphabet = new SimpleAlphabet();
            // The first symbol encoded gets ID 2, so the IDs below it are kept for the reserved
            // labels.
            Assert.Equal(2, alphabet.Encode("a").ID);
            Assert.Equal(LabelId.Epsilon.ID, alphabet.Lookup("eps").ID);
            Assert.Equal("a", alphabet.GetSymbol(alphabet.Lookup("a")));
            // Lookup does not add a symbol as Encode does, so an unseen "b" throws.
            Assert.Throws<UnknownSymbolException>(() => alphabet.Lookup("b"));
            // Only ID 2 has been handed out, so ID 3 has no symbol.
            Assert.Throws<UnknownLabelIdException>(() => alphabet.GetSymbol(new LabelId(3)));
        }

        [Fact]
        public void ComposeDomainAndRangeMapStrings()
        {
            var t = new StringAutomaton("ab", "xy");
            Assert.Equal("pq", Apply(t.Compose(new StringAutomaton("xy", "pq")), "ab"));
            // Composition needs t's output "xy" to match the next input "xz", so no path survives.
            Assert.Null(Apply(t.Compose(new StringAutomaton("xz", "pq")), "ab"));
            // Domain keeps the input side and Range the output side, each as a recognizer, so
            // Range rejects "ab".
            Assert.Equal("ab", Apply(t.Domain(), "ab"));
            Assert.Equal("xy", Apply(t.Range(), "xy"));
            Assert.Null(Apply(t.Range(), "ab"));
        }

        [Fact]
        public void UnionConcatenateAndStarBuildTheirLanguages()
        {
            Assert.Equal(new[] { "a", "b" }, Accepted(Str("a").Union(Str("b")), Words));
            Assert.Equal(new[] { "ab" }, Accepted(Str("a").Concatenate(Str("b")), Words));
            Assert.Equal(new[] { "", "a", "aa" }, Accepted(Str("a").KleeneStar(), Words));
            Assert.Equal(new[] { "a", "b", "ab" }, Accepted(Operations.StringSetRecognizer("a", "b", "ab"), Words));
        }

        [Fact]
        public void ComplementIntersectionAndDifference()
        {
            var ab = Str("a").Concatenate(Str("b").KleeneStar());   // a b*
            var ba = Str("a").KleeneStar().Concatenate(Str("b"));   // a* b
            // Among the candidates, a b* accepts a, ab and abb; the complement keeps the other
            // five.
            Assert.Equal(new[] { "", "b", "ba", "aa", "aab" }, Accepted(ab.Complement(), Words));
            Assert.Equal(new[] { "ab" }, Accepted(ab.Intersection(ba), Words));
            // a and abb are in a b* but do not end a string of a's with one b.
            Assert.Equal(new[] { "a", "abb" }, Accepted(ab.Difference(ba), Words));
        }

        [Fact]
        public void DeterminizeAndMinimizeKeepTheLanguageWithFewestStates()
        {
            // The duplicate "ab" adds nothing; after minimizing, the states after "a" and after
            // "c" merge, leaving start, middle and final: 3 states.
            var m = Str("ab").Union(Str("cb")).Union(Str("ab")).DeterminizeMinimzerRecognizer();
            // Wrapping in TextAutomaton gives access to Statistics; only its first line is
            // compared.
            Assert.Equal("state count       = 3", new TextAutomaton(m).Statistics().Split('\n')[0].TrimEnd());
            Assert.Equal(new[] { "ab", "cb" }, Accepted(m, "ab", "cb", "a", "b", "cab"));
            // all states final: the minimizer must not make an empty class
            Assert.Equal(new[] { "", "a" }, Accepted(Operations.StringSetRecognizer("", "a").DeterminizeMinimzerRecognizer(), Words));
        }

        [Fact]
        public void PriorityUnionAndGlobalReplaceRewrite()
        {
            var second = new StringAutomaton("a", "y").Union(new StringAutomaton("b", "y")).DeterminzeRecognizer();
            // Where both sides accept an input, the first transducer's output wins.
            var p = new StringAutomaton("a", "x").PriorityUnion(second).DeterminzeRecognizer();
            Assert.Equal("x", Apply(p, "a"));
            Assert.Equal("y", Apply(p, "b"));
            // "c" is in neither domain, so no path is left.
            Assert.Null(Apply(p, "c"));

            var g = Operations.GlobalReplace("ab", "xy");
            Assert.Equal("cxyxy", Apply(g, "cabab"));
            // In "aabb" the match starts at the second a, so the first a and last b are copied
            // around "xy".
            Assert.Equal("axyb", Apply(g, "aabb"));
            Assert.Equal("ba", Apply(g, "ba"));
            var shorter = Operations.GlobalReplace("ab", "x");
            // A shorter replacement works the same way: each "ab" becomes "x" and the c's are
            // copied.
            Assert.Equal("cxcx", Apply(shorter, "cabcab"));
            Assert.Equal("x", Apply(shorter, "ab"));
            var g1 = Operations.GlobalReplace("a", "x");
            Assert.Equal("bxb", Apply(g1, "bab"));
            Assert.Null(Apply(g1.Compose(Str("bab")), "bab"));   // "a" is never copied
        }

        [Fact]
        public void StringAutomatonPadsTheShorterSideWithEpsilonAndPrintsItsPath()
        {
            var t = new StringAutomaton("abc", "xy");
            // The missing third output is printed as label 0 in c/0, and each arc carries weight
            // 0.
            Assert.Equal("State 0\n--a/x-->1 w=0\nState 1\n--b/y-->2 w=0\nState 2\n--c/0-->3 w=0\nState 3 = FINAL/0\n", t.PrettyPrint().Replace("\r", ""));
            Assert.Equal("xy", t.PrintSinglePath());
            Assert.Equal("xy", Apply(t, "abc"));
        }

        [Fact]
        public void SortAutomataOrderArcsByLabel()
        {
            string file = Path.GetTempFileName();
            try
            {
                // labels are numbered as first seen: c, a, b on the input side; z, y, x on the output side
                File.WriteAllLines(file, new[] { "0 1 c z", "1 2 a y", "0 2 b x", "0 1 a y", "2 0" });
                var t = new TextAutomaton(file);
                // Lists the start state's arcs as input then output symbol, in arc order; t's
                // alphabets serve the sorted views too, since sorting only reorders arcs.
                Func<IAutomaton, string> labels = a => string.Concat(a.GetState(a.InitialState).Arcs.Select(arc => t.InputAlphabet.GetSymbol(arc.Input) + t.OutputAlphabet.GetSymbol(arc.Output)));
                // Unsorted, the arcs keep file order: c:z, b:x, a:y.
                Assert.Equal("czbxay", labels(t));
                // Sorted by input ID, c (first seen) comes before a and b; sorting by output ID z,
                // y, x happens to give the same order.
                Assert.Equal("czaybx", labels(new SortInputAutomaton(t)));
                Assert.Equal("czaybx", labels(new SortOutputAutomaton(t)));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void SemiringsAddAndMultiplyWeights()
        {
            // In probability space 0.25 + 0.5 = 0.75, so log-adding the logs gives log 0.75.
            Assert.Equal(Math.Log(0.75), new ExactLogAdd().LogAdd(Math.Log(0.25), Math.Log(0.5)), 12);
            Assert.Equal(-1.0, new ExactLogAdd().LogAdd(double.NegativeInfinity, -1.0));
            // exp(-105) is far below double precision relative to 1, so 5.0 comes back unchanged.
            Assert.Equal(5.0, new ExactLogAdd().LogAdd(5.0, -100.0));
            Assert.Throws<ArgumentException>(() => new ExactLogAdd().LogAdd(double.NaN, 0));

            var prob = new ProbSemiring();
            // ProbSemiring adds plain probabilities: 0.2 + 0.3 = 0.5.
            Assert.Equal(0.5f, prob.Add(new Weight(0.2f), new Weight(0.3f)).Value, 6);
            string file = Path.GetTempFileName();
            try
            {
                File.WriteAllLines(file, new[] { "0 1 a a 0.5", "1 0.5" });
                var t = new TextAutomaton(file);
                // Composing the file automaton with itself under ProbSemiring multiplies weights,
                // 0.5 × 0.5 = 0.25 on the arc and on the final state.
                var c = t.Compose(t, prob);
                var s = c.GetState(c.InitialState);
                Assert.Equal(0.25f, s.Arcs.Single().Weight.Value);
                Assert.Equal(0.25f, c.GetState(s.Arcs.Single().Target).FinalWeight.Value);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
