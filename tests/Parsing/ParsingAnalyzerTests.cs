/*
 * Tests the parse-based analyzers through an AnalysisHost: constituency trees and their scores,
 * dependency trees, triples and coreference chains. It also calls the Resolver's apposition and
 * predicate-nominative passes and the coordination check directly. The Demand helper asks the bag
 * for an analysis by name and deserializes the string it returns.
 */
using System.Collections.Generic;
using System.Linq;
using Common.CoReference;
using Common.Parsing;
using Microsoft.Research.Nlp;
using Xunit;

namespace Tests.Parsing
{
    /// <summary>
    /// xUnit does not run tests in one collection in parallel, and this collection is shared with
    /// ParsingTests.
    /// </summary>
    [Collection("Parsing")]
    public class ParsingAnalyzerTests
    {
        static readonly AnalysisHost Host = HostFactory.CreateHost(TestPaths.ModelDir);

        static T Demand<T>(IAnalysisBag bag, string type)
        {
            return StringSerialization.Deserialize<T>(bag.Demand(new AnalysisName(type)));
        }

        [Fact]
        public void ConstituencyTreeAndScoreGiveOneTreeAndOneScorePerSentence()
        {
            // A host of its own means the score demand below is the first request this host
            // receives.
            var bag = HostFactory.CreateHost(TestPaths.ModelDir).CreateAnalysis("en", "The dog saw a cat. John Smith went home.");
            // the score can be asked for first: the factory makes the analyzer for either name
            var scores = Demand<List<double>>(bag, "Constituency_Tree_Score");
            Assert.Equal(new[] {
                "(TOP (S (NP (DT The) (NN dog)) (VP (VBD saw) (NP (DT a) (NN cat))) (. .)))",
                "(TOP (S (NP (NNP John) (NNP Smith)) (VP (VBD went) (ADVP (RB home))) (. .)))" }, Demand<List<string>>(bag, "Constituency_Tree"));
            Assert.Equal(2, scores.Count);
            // Each sentence's score must lie between -1 and 0 inclusive.
            Assert.All(scores, s => Assert.InRange(s, -1.0, 0.0));
        }

        [Fact]
        public void ASentenceTheGrammarCannotParseIsFittedTogether()
        {
            var bag = Host.CreateAnalysis("en", "42 cats walked.");
            // FITTED nodes join the pieces from left to right: the NP with the verb, then that
            // with the period.
            Assert.Equal(new[] { "(TOP (FITTED (FITTED (NP (CD 42) (NNS cats)) (VBD walked)) (. .)))" }, Demand<List<string>>(bag, "Constituency_Tree"));
            Assert.False(double.IsNaN(Demand<List<double>>(bag, "Constituency_Tree_Score").Single()));
        }

        [Fact]
        public void DependencyTreeAndTriplesComeFromTheConstituencyTree()
        {
            var bag = Host.CreateAnalysis("en", "The dog saw a cat. John Smith went home.");
            var deps = Demand<List<DependencyTree>>(bag, "Dependency_Tree");
            // Parents are 1-based with 0 for the root. "saw" (position 3) is the root, "The"
            // attaches to "dog" (2) and "a" to "cat" (5).
            Assert.Equal(new[] { "The DT 2", "dog NN 3", "saw VBD 0", "a DT 5", "cat NN 3", ". . 3" }, deps[0].Select(n => n.Word + " " + n.Tag + " " + n.Parent));
            Assert.Equal(5, deps[1].Count);
            var triples = Demand<List<List<string>>>(bag, "Triples");
            // A triple reads verb(subject, object). The second sentence has only an adverb after
            // its verb, so it gives no triple.
            Assert.Equal(new[] { "saw(dog, cat)" }, triples[0]);
            Assert.Empty(triples[1]);
        }

        [Fact]
        public void CoRefChainsAPronounToTheNameBeforeIt()
        {
            var bag = Host.CreateAnalysis("en", "John Smith went home. He was tired.");
            var chains = Demand<List<CoReferenceChain>>(bag, "CoRef");
            var chain = Assert.Single(chains);
            // Each mention reads "sentence start length": "John Smith" is sentence 0, token 0, two
            // tokens; "He" is sentence 1, token 0, one token.
            Assert.Equal(new[] { "0 0 2", "1 0 1" }, chain.Select(n => n.Sentence + " " + n.StartTokenOffset + " " + n.LengthInTokens));

            // an apposition and a predicate nominative of the same mention make one chain
            var nps = new List<NP> { new NP { id = 0, appositionTo = 1, PrednomTo = 2 }, new NP { id = 1 }, new NP { id = 2 } };
            var sets = new List<List<NP>>();
            var map = new Dictionary<int, List<NP>>();
            var assigned = new HashSet<int>();
            var id2NP = nps.ToDictionary(n => n.id);
            var resolver = new Resolver();
            // Both passes share assigned, sets and map, so the predicate-nominative pass adds NP 2
            // to the set the apposition pass made for NPs 0 and 1.
            resolver.AssignAppositionCoref(nps, assigned, sets, map, id2NP);
            resolver.AssignPredNomCoref(nps, assigned, sets, map, id2NP);
            Assert.Equal(new[] { 0, 1, 2 }, Assert.Single(sets).Select(n => n.id).OrderBy(i => i));

            var coordinated = new ParseTree("(TOP (NP (NNP John) (CC and) (NNP Mary)))");
            // A word reads in under its own preterminal, so collapsing first leaves the NP's
            // children as plain NNP, CC and NNP nodes.
            coordinated.CollapsePreTerminals();
            Assert.True(tools.IsCoord((ParseTree.Nonterminal)coordinated.Root.Children[0]));
        }
    }
}
