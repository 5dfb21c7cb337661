/*
 * Exercises the analysis host end to end. One shared host is asked for analyzer names, for
 * analyses of text by language, and for named results whose serialized strings are turned back
 * into objects. The checks cover refusal of an unknown language or analyzer, sentence and token
 * offsets into the input, matching and ordering of analysis names, and the sentence summarizer.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Research.Nlp;
using Microsoft.Research.Nlp.Analyzers;
using Xunit;

namespace Tests.Splat
{
    public class HostTests
    {
        /// <summary>
        /// Static, so every fact in the class shares one host instance and it is built only once.
        /// </summary>
        static readonly AnalysisHost Host = HostFactory.CreateHost("models-not-needed");

        [Fact]
        public void HostFindsAnalyzersThroughMefAndRefusesUnknownRequests()
        {
            // Analyzers returns full slash-separated names; shorter requests such as Tokens are
            // matched against names of this form, as the name-matching fact shows.
            Assert.Contains("Tokens/PennTreebank3/regexes", Host.Analyzers("en"));
            // An unsupported language already fails at CreateAnalysis, and the message must name
            // the language code.
            var lang = Assert.Throws<UnsupportedLanguageException>(() => Host.CreateAnalysis("xx", "text"));
            Assert.Contains("xx", lang.Message);
            // An unknown analyzer is only caught when Demand is called on an otherwise valid
            // analysis.
            var undefined = Assert.Throws<UndefinedAnalyzerException>(() => Host.CreateAnalysis("en", "text").Demand(new AnalysisName("Nothing")));
            Assert.Contains("Nothing", undefined.Message);
        }

        [Fact]
        public void TokensSplitsSentencesAndPointsIntoTheInput()
        {
            const string input = "Mr. Smith said \"hi\" (twice) in Washington. He arrived at 5 p.m. on Monday.";
            // Demand returns a serialized string; Tokenization deserializes to a list of
            // sentences, each with its own Offset and Len and its tokens.
            var tokens = StringSerialization.Deserialize<Tokenization>(Host.CreateAnalysis("en", input).Demand(new AnalysisName("Tokens")));
            Assert.Equal(2, tokens.Count);
            // Offsets are character positions in the original input. The first sentence runs past
            // the period of Mr. and the second past that of p.m., so these abbreviations don't
            // close a sentence.
            Assert.StartsWith("Mr. Smith", input.Substring(tokens[0].Offset, tokens[0].Len));
            Assert.StartsWith("He arrived", input.Substring(tokens[1].Offset, tokens[1].Len));
            foreach (var token in tokens.SelectMany(s => s.Tokens))
                Assert.Equal(input.Substring(token.Offset, token.Len), token.RawToken);
            var normalized = tokens.SelectMany(s => s.Tokens).Select(t => t.NormalizedToken).ToList();
            // NormalizedToken follows Penn Treebank conventions: straight double quotes become ``
            // or '' by position, and parentheses become -LRB- and -RRB-.
            Assert.Equal(new[] { "Mr.", "Smith", "said", "``", "hi", "''", "-LRB-", "twice", "-RRB-" }, normalized.Take(9));
            Assert.Contains("p.m.", normalized);
            // Empty input yields no sentences rather than one empty sentence.
            Assert.Empty(StringSerialization.Deserialize<Tokenization>(Host.CreateAnalysis("en", "").Demand(new AnalysisName("Tokens"))));
        }

        [Fact]
        public void NamesMatchRequestsAndTheMostSpecificSortsFirst()
        {
            var full = new AnalysisName("Tokens", "PennTreebank3", "regexes");
            // A full name instantiates any request made of its leading parts. A differing second
            // part, a differing last part, or a request longer than the name fails.
            Assert.True(full.IsInstantiationOf(new AnalysisName("Tokens")));
            Assert.True(full.IsInstantiationOf(new AnalysisName("Tokens", "PennTreebank3")));
            Assert.False(full.IsInstantiationOf(new AnalysisName("Tokens", "NLPWIN")));
            Assert.False(full.IsInstantiationOf(new AnalysisName("Tokens", "PennTreebank3", "other")));
            Assert.False(new AnalysisName("Tokens").IsInstantiationOf(full));
            var names = new List<AnalysisName> { new AnalysisName("B"), new AnalysisName("A", "x"), full, new AnalysisName("A") };
            names.Sort((a, b) => a.CompareTo(b));
            // More parts sort first, so the three-part name leads despite starting with T; names
            // with equal part counts come out alphabetical.
            Assert.Equal(new[] { "Tokens/PennTreebank3/regexes", "A/x", "A", "B" }, names.Select(n => n.ToString()));
        }

        [Fact]
        public void SummarizerReturnsTheBestSentencesAndAvoidsRepeatingTheirWords()
        {
            var sentences = new List<string> { "the cat sat", "cats and dogs play", "the cat and the dog sat with a cat", "rain fell" };
            var summary = new SBSummarizer(2, 0.5, new[] { "the", "a", "and", "with" }).Summarize(sentences);
            // Two sentences come back, the longest first. The cat sat is left out, since both of
            // its content words already occur in the first pick, while cats and dogs play shares
            // no word form with it.
            Assert.Equal(new[] { "the cat and the dog sat with a cat", "cats and dogs play" }, summary);
        }
    }
}
