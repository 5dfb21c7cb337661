/*
 * Trains, saves and runs the dependency parsers on the committed English training file, and checks
 * the decoders against a hand-made table of arc scores. TrainingSet reads that CoNLL file into
 * tuples of a sentence, a head array and a label array, indexed from 1 with slot 0 for the root;
 * the training tests and TrainingFileTagger all draw on it. The host test registers that tagger so
 * the Labeled_Dependency_Tree analysis can get its POS_Tags. Files a test writes go to m_dir,
 * which xUnit's per-test instance removes in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common.DependencyParsing;
using Microsoft.Research.Nlp;
using Xunit;

namespace Tests.DependencyParsing
{
    public class DependencyParsingTests : IDisposable
    {
        /// <summary>
        /// Created fresh for each test instance.
        /// </summary>
        readonly string m_dir = Directory.CreateTempSubdirectory("depparse").FullName;

        public void Dispose()
        {
            Directory.Delete(m_dir, true);
        }

        static string ParserDir { get { return Path.Combine(TestPaths.ModelDir, "en", "DependencyParser"); } }

        // the committed training file: 8 sentences, repeated (the labeler holds out the first 250)
        static List<Tuple<Sentence, int[], string[]>> TrainingSet()
        {
            return ConllSerializer.SentencesFromConllStream(File.ReadLines(Path.Combine(ParserDir, "train.conll"))).ToList();
        }

        [Fact]
        public void ParserModelTrainsSavesAndLoadsIntoTheSameParses()
        {
            var data = TrainingSet();
            var trained = LabeledDependencyParser.Train(data);
            // With RemakeModels set, the saved model replaces the committed one; otherwise it goes
            // to the temporary folder.
            string dir = TestPaths.RemakeModels ? ParserDir : m_dir;
            trained.Save(Path.Combine(dir, "parser.model"));
            var loaded = new LabeledDependencyParser(Path.Combine(dir, "parser.model"));
            // the committed model was made by another process: its features hash alike
            var committed = new LabeledDependencyParser(Path.Combine(ParserDir, "parser.model"));
            // The file repeats its 8 sentences, so the first 8 cover each distinct one.
            foreach (var gold in data.Take(8))
            {
                var parse = trained.Parse(gold.Item1);
                Assert.Equal(gold.Item2, parse.Item1);
                // Slot 0 belongs to the root and is left out of the label comparison.
                Assert.Equal(gold.Item3.Skip(1), parse.Item2.Skip(1));
                // Parse returns a tuple of heads and labels, so equality checks both.
                Assert.Equal(parse, loaded.Parse(gold.Item1));
                Assert.Equal(parse, committed.Parse(gold.Item1));
            }
        }

        // POS_Tags until the tagger lands: each token's tag in the training file
        class TrainingFileTagger : IAnalyzerFactory, IAnalyzer
        {
            static readonly AnalysisName name = new AnalysisName("POS_Tags", "PennTreebank3", "TrainingFile");
            public IEnumerable<Tuple<string, AnalysisName>> Analyses { get { yield return Tuple.Create("en", name); } }
            /// <summary>
            /// The same object serves as factory and analyzer; language and modelDir are not used.
            /// </summary>
            public IAnalyzer CreateAnalyzer(string language, string modelDir) { return this; }
            public IEnumerable<string> Languages { get { yield return "en"; } }
            public IEnumerable<AnalysisName> Name { get { yield return name; } }

            public void Analyze(IAnalysisBag b)
            {
                // Each word maps to the tag of its first occurrence in the training file; a token
                // absent from that file makes the dictionary lookup throw, so the analyzed text
                // must use training words only.
                var tags = TrainingSet().SelectMany(s => s.Item1).GroupBy(t => t.Word).ToDictionary(g => g.Key, g => g.First().PartOfSpeech);
                var tokens = StringSerialization.Deserialize<Tokenization>(b.Demand(new AnalysisName("Tokens", "PennTreebank3")));
                // One tag list per sentence, in token order, matching the Tokens analysis it
                // demanded.
                b.Provide(name, StringSerialization.Serialize(tokens.Select(s => s.Tokens.Select(t => tags[t.RawToken]).ToList()).ToList()));
            }
        }

        [Fact]
        public void LabeledDependencyTreeGivesAHeadAndLabelPerToken()
        {
            var host = HostFactory.CreateHost(TestPaths.ModelDir);
            var tagger = new TrainingFileTagger();
            // Registering under the POS_Tags name lets the host satisfy that dependency when the
            // tree is demanded.
            host.RegisterAnalyzerFactory("en", tagger.Analyses.First().Item2, tagger);
            string conll = StringSerialization.Deserialize<string>(
                host.CreateAnalysis("en", "The dog chased a cat. She reads books.").Demand(new AnalysisName("Labeled_Dependency_Tree")));
            // word, head and label of each CoNLL line, sentence by sentence
            var sentences = conll.Split("\n\n", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(block => block.Split('\n').Select(l => l.Split('\t')).Select(f => f[1] + " " + f[6] + " " + f[7]));
            Assert.Equal(new[] {
                new[] { "The 2 det", "dog 3 nsubj", "chased 0 root", "a 5 det", "cat 3 dobj", ". 3 punct" },
                new[] { "She 2 nsubj", "reads 0 root", "books 2 dobj", ". 2 punct" } }, sentences);
        }

        // arc scores given by the test: parent -> child gets Scores[parent, child]
        static readonly double[,] Scores = { { 1, 3, 1, 5, 0 }, { 4, 0, 4, 3, 3 }, { 0, 2, 5, 3, 0 }, { 3, 0, 5, 1, 3 }, { 0, 1, 3, 2, 5 } };

        /// <summary>
        /// Gives each parent-child pair its own feature ID parent * 5 + child, so the arc score is
        /// the weight stored for that ID.
        /// </summary>
        class KnownScores : IFeaturizer
        {
            public void NewSentence(Sentence s) { }
            public void GetFeatures(int parent, int child, IFeatureConsumer fc) { fc.AddBinaryFeature(parent * 5 + child); }
        }

        [Fact]
        public void EisnerFindsTheBestProjectiveTreeAndMaxPosteriorTheMostProbableArcs()
        {
            var ids = new CompactRangeMap(0);
            for (int id = 0; id < 25; id++)
                ids.AddElement(id);
            ids.Complete();
            var weights = new double[ids.Count];
            for (int id = 0; id < 25; id++)
                weights[ids.Lookup(id)] = Scores[id / 5, id % 5];
            var parser = new WeightedFeaturizedParser(() => new KnownScores(), new CompactParamVector(ids, weights));
            var s = new Sentence();
            // Tokens are numbered 1 to 4 so that position 0 is left for the root.
            s.AddRange("a b c d".Split(' ').Select((w, i) => new Sentence.Token { Index = i + 1, Word = w, PartOfSpeech = "X" }));

            // found by enumerating the 30 projective trees with one root arc: the best scores 15, the best
            // sum of arc posteriors is another tree (scoring 14)
            Assert.Equal(new[] { -1, 2, 3, 0, 3 }, parser.Parse(s));
            // Slot 0 holds -1 for the root. Best tree: 2→1 (2) + 3→2 (5) + 0→3 (5) + 3→4 (3) = 15.
            // Max-posterior tree: 0→1 (3) + 3→2 (5) + 1→3 (3) + 3→4 (3) = 14.
            Assert.Equal(new[] { -1, 0, 3, 1, 3 }, parser.MaxPosteriorParse(s));
            var posterior = parser.GetPosteriorMatrix(s, convertLogprobsToProbs: true);
            Assert.Equal(0.562389, posterior[0, 1], 6);
            Assert.Equal(0.735207, posterior[3, 2], 6);
            // Each child has exactly one parent, so its posteriors over all parents sum to 1.
            for (int child = 1; child <= 4; child++)
                Assert.Equal(1.0, Enumerable.Range(0, 5).Sum(parent => posterior[parent, child]), 9);
        }

        [Fact]
        public void TrainedArcScorerParsesItsSetAndConllFilesRoundTripIntoDepAccuracy()
        {
            var data = TrainingSet();
            var distinct = data.Take(8).ToList();
            var scorer = new WeightedFeaturizedParser(() => new McDonaldFeatures(), DepParseTrainer.Train(distinct, () => new McDonaldFeatures()));

            File.WriteAllLines(Path.Combine(m_dir, "gold.conll"), distinct.SelectMany(g => ConllSerializer.ConllLinesFromSentence(g.Item1, g.Item2, g.Item3)));
            // Predicted lines carry heads only, so their labels read back as "_".
            File.WriteAllLines(Path.Combine(m_dir, "pred.conll"), distinct.SelectMany(g => ConllSerializer.ConllLinesFromSentence(g.Item1, scorer.Parse(g.Item1))));
            var gold = ConllSerializer.SentencesFromConllStream(File.ReadLines(Path.Combine(m_dir, "gold.conll"))).ToList();
            var pred = ConllSerializer.SentencesFromConllStream(File.ReadLines(Path.Combine(m_dir, "pred.conll"))).ToList();

            Func<Tuple<Sentence, int[], string[]>, string> fields = g =>
                string.Join(" ", g.Item1.Select((t, i) => t.Index + t.Word + t.PartOfSpeech + g.Item2[i + 1] + g.Item3[i + 1]));
            Assert.Equal(distinct.Select(fields), gold.Select(fields));
            Assert.All(pred.SelectMany(p => p.Item3.Skip(1)), label => Assert.Equal("_", label));

            var accuracy = new DepAccuracy();
            for (int i = 0; i < gold.Count; i++)
                accuracy.Add(gold[i].Item2, pred[i].Item2, (a, b) => a == b);
            // An extra sentence whose 2 heads are both wrong: 9 sentences, 8 exact, 51 + 2 = 53
            // tokens, 51 matched, so the scorer got every head of the 8 training sentences right.
            accuracy.Add(new[] { -1, 2, 0 }, new[] { -1, 0, 1 }, (a, b) => a == b);
            Assert.Equal(new[] { 9, 8, 53, 51 }, new[] { accuracy.Sentences, accuracy.ExactMatch, accuracy.Tokens, accuracy.TokenMatch });
            // ToString reports token accuracy as a percentage.
            Assert.Contains((51.0 / 53).ToString("p"), accuracy.ToString());
            // Gold and predicted arrays of different lengths are refused.
            Assert.Throws<ArgumentException>(() => accuracy.Add(new[] { -1, 0 }, new[] { -1, 0, 1 }, (a, b) => a == b));

            // blank lines before a sentence and between two are skipped
            var spaced = ConllSerializer.SentencesFromConllStream(new[] { "", "1\tA\t_\tDT\tDT\t_\t0\troot\t_\t_", "", "", "1\tB\t_\tNN\tNN\t_\t0\troot\t_\t_", "" });
            Assert.Equal(new[] { "A", "B" }, spaced.Select(s => s.Item1.Single().Word));
        }
    }
}
