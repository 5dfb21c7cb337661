/*
 * Checks two model-based analyzers of a host built on the repository's model folder. The Stemmer
 * gives stems per sentence, and the semantic role analysis gives labels with parallel score lists,
 * both demanded from one analysis.
 */
using System.Collections.Generic;
using Microsoft.Research.Nlp;
using Xunit;

namespace Tests.StandIns
{
    public class StemmerAndSemanticRolesTests
    {
        static readonly AnalysisHost Host = HostFactory.CreateHost(TestPaths.ModelDir);

        [Fact]
        public void StemmerGivesPorterStems()
        {
            var stems = StringSerialization.Deserialize<List<List<string>>>(
                Host.CreateAnalysis("en", "running runners ran easily").Demand(new AnalysisName("Stemmer")));
            // One sentence gives exactly one list. Porter stemming only strips suffixes, so ran
            // stays ran and easily becomes easili.
            Assert.Equal(new[] { "run", "runner", "ran", "easili" }, Assert.Single(stems));
        }

        [Fact]
        public void SemanticRolesLabelEachVerbOfEachSentenceWithItsScore()
        {
            var bag = Host.CreateAnalysis("en", "The dog saw a cat. He went home.");
            // Each label reads predicate span/word, then the arguments as role=span/words. Spans
            // are inclusive word indices within the sentence, and multiword arguments are joined
            // by underscores.
            var roles = StringSerialization.Deserialize<List<List<string>>>(bag.Demand(new AnalysisName("Semantic_Roles")));
            var scores = StringSerialization.Deserialize<List<List<double>>>(bag.Demand(new AnalysisName("Semantic_Roles_Scores")));
            Assert.Equal(new[] { "2-2/saw[A0=0-1/The_dog, A1=3-4/a_cat]" }, roles[0]);
            Assert.Equal(new[] { "1-1/went[A0=0-0/He]" }, roles[1]);
            // Scores parallel the labels: one list per sentence and one value per labelled verb.
            Assert.Equal(new[] { new List<double> { 1.0 }, new List<double> { 0.5 } }, scores);
        }
    }
}
