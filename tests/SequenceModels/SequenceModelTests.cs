/*
 * Trains, saves, reloads and runs sequence taggers, clusterers and trainable datasets on tiny
 * files, and checks exact tags, scores and codebooks. The temporary folder is created when the
 * instance is constructed and deleted recursively in Dispose; xUnit builds a new instance for each
 * test, so every test starts with an empty folder. When TestPaths.RemakeModels is set, trained
 * models overwrite the files in the shared model folder instead of going to the temporary folder.
 * Helpers parse "word|TAG" lines, write a small part-of-speech corpus and compare objective
 * gradients against central differences.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Common.Collections;
using Common.IO;
using Common.MachineLearning;
using Common.MachineLearning.ConditionalRandomField;
using Common.MachineLearning.SemiMarkovConditionalRandomField;
using Common.NamedEntityRecognition;
using Common.Numeric;
using Common.Optimization;
using Common.Tagging;
using Common.Utils;
using Microsoft.Research.Nlp;
using Xunit;

namespace Tests.SequenceModels
{
    public class SequenceModelTests : IDisposable
    {
        readonly string m_dir = Directory.CreateTempSubdirectory("seqmodels").FullName;

        public void Dispose()
        {
            // The recursive delete also removes the model, dump and tagged files that the tests
            // write inside this folder.
            Directory.Delete(m_dir, true);
        }

        static string NerDir { get { return Path.Combine(TestPaths.ModelDir, "en", "NamedEntities"); } }

        // "word|TAG word|TAG" lines
        static List<List<Pair<string, string>>> TaggedLines(string file)
        {
            // Tokens are split on single spaces and then on '|', and only the first two pieces are
            // used. "the|DT dog|NN" gives (the, DT), (dog, NN), while a token without '|' throws
            // at p[1].
            return File.ReadLines(file).Select(line => line.Split(' ').Select(wt => wt.Split('|'))
                .Select(p => new Pair<string, string>(p[0], p[1])).ToList()).ToList();
        }

        [Fact]
        public void NerModelTrainsFromItsFileAndTagsASentence()
        {
            var tagger = new NamedEntityTagger();
            // Only training runs inside the hold. The model path below is absolute, so
            // serialization does not depend on the current folder.
            using (new DirectoryHold(m_dir))   // the state space writes its dumps into the current folder
                tagger.Train(TaggedLines(Path.Combine(NerDir, "train.txt")));
            string model = Path.Combine(TestPaths.RemakeModels ? NerDir : m_dir, "NER.model");
            Serialization.Serialize(model, tagger);
            // The assertions check the deserialized tagger, so they also cover what the model file
            // keeps.
            var loaded = Serialization.Deserialize<NamedEntityTagger>(model);
            var words = "Mary Jones joined Intel in Paris .".Split(' ').ToList();
            // There is one tag per input word, and NONE also covers the final period.
            Assert.Equal(new[] { "PERS", "PERS", "NONE", "ORG", "NONE", "LOC", "NONE" }, loaded.GetNamedEntityTags(words).Select(t => t.ToString()));
            // Adjacent words with the same tag come back as one chunk, so the two PERS words form
            // a single span and NONE words give no chunk.
            Assert.Equal(new[] { "Mary Jones/PERS", "Intel/ORG", "Paris/LOC" },
                loaded.ExtractNamedEntityChunks(words).Select(c => c.First + "/" + c.Second));
            Assert.Equal(new[] { "Sony/ORG", "Tokyo/LOC" }, loaded.ExtractNamedEntityChunks("Sony Tokyo .".Split(' ').ToList(),
                new List<NamedEntityType> { NamedEntityType.ORG, NamedEntityType.LOC, NamedEntityType.NONE }).Select(c => c.First + "/" + c.Second));
        }

        [Fact]
        public void NamedEntitiesGivesSpansOverTheNamesInTheInput()
        {
            const string input = "John Smith works for Microsoft in Seattle.";
            var host = HostFactory.CreateHost(TestPaths.ModelDir);
            // The analysis result is a string that deserializes into tokenizations, and Single
            // requires exactly one of them.
            var ner = StringSerialization.Deserialize<Tokenization>(host.CreateAnalysis("en", input).Demand(new AnalysisName("Named_Entities")));
            // Offset and Len index characters of the input, so the span for the last name stops
            // before the period.
            Assert.Equal(new[] { "PERS John Smith", "ORG Microsoft", "LOC Seattle" },
                ner.Single().Tokens.Select(t => t.NormalizedToken + " " + input.Substring(t.Offset, t.Len)));
        }

        static string SemiCrfDir { get { return Path.Combine(TestPaths.ModelDir, "en", "SemiCRFNER", "en"); } }

        // SemiCRFNER's example factory, feature extractors and Sentence are internal to Common: reached by reflection
        static Type SemiCrfType(string name)
        {
            // The final true makes GetType throw for an unknown name, so the test fails at this
            // point instead of carrying on with a null type.
            return typeof(SemiCRFNER).Assembly.GetType("Common.MachineLearning.SemiMarkovConditionalRandomField." + name, true);
        }

        static object MakeInternal(string name, params object[] args)
        {
            // NonPublic lets Activator reach internal constructors, and the constructor is chosen
            // by the runtime types of args.
            return Activator.CreateInstance(SemiCrfType(name), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, args, null);
        }

        [Fact]
        public void SemiCrfModelTrainsSavesReadsAndTagsItsSentences()
        {
            var tagger = new GlobalTagger("en", Path.Combine(SemiCrfDir, "titles.dict"), Path.Combine(SemiCrfDir, "phrases.dict"));
            // The third type argument is an internal type, so the closed SemiCRF type can only be
            // built at run time.
            var crfType = typeof(SemiCRF<,,>).MakeGenericType(typeof(string), typeof(string), SemiCrfType("Sentence"));
            // built as SemiCRFNER builds it
            Func<object> newCrf = () => Activator.CreateInstance(crfType,
                MakeInternal("EmissionMonoFeatureExtractor", Path.Combine(SemiCrfDir, "en.vocab.classes"), "en", tagger),
                MakeInternal("TransitionMonoFeatureExtractor", false),
                MakeInternal("SimpleNERMonoExampleFactory", 4, new List<string> { "GPE", "ORG", "PER", "DATE" }, new List<string> { "O" }),
                "<sos>");
            string[] lines = File.ReadAllLines(Path.Combine(SemiCrfDir, "train.txt"));
            // Array.CreateInstance gives a real Sentence[], which a Sentence[] parameter accepts
            // through reflection; an object[] would not.
            var sentences = Array.CreateInstance(SemiCrfType("Sentence"), lines.Length);
            for (int i = 0; i < lines.Length; i++)
                sentences.SetValue(MakeInternal("Sentence", lines[i], null, tagger), i);
            // Data is an instance method, so a SemiCRFMonolingual is constructed only to call it.
            object data = SemiCrfType("SemiCRFMonolingual").GetMethod("Data").Invoke(MakeInternal("SemiCRFMonolingual"), new object[] { sentences });

            object crf = newCrf();
            crfType.GetMethod("Train").Invoke(crf, new[] { data });
            string model = Path.Combine(TestPaths.RemakeModels ? SemiCrfDir : m_dir, "model.txt");
            crfType.GetMethod("SaveModel").Invoke(crf, new object[] { model });
            object read = newCrf();
            // The model is read into a fresh instance, so Test runs only on the weights that
            // SaveModel wrote.
            crfType.GetMethod("ReadModel").Invoke(read, new object[] { model });
            // If the old content survived past the new output, the line comparison below would see
            // extra x's and fail.
            File.WriteAllText(Path.Combine(m_dir, "tagged.txt"), new string('x', 5000));   // an older, longer output is replaced
            // The three zeros sit in the slots of out or ref parameters, and Invoke writes the
            // final values back into args.
            var args = new object[] { data, 0.0, 0.0, 0.0, Path.Combine(m_dir, "tagged.txt") };
            crfType.GetMethod("Test").Invoke(read, args);
            // Skip(1) passes over the data argument, so all three returned scores must be 22.
            Assert.Equal(new object[] { 22.0, 22.0, 22.0 }, args.Skip(1).Take(3));
            // The expected output is the training lines with spaces turned into tabs, so the
            // reloaded model must reproduce its training labels exactly.
            Assert.Equal(lines.Select(l => l.Replace(' ', '\t')), File.ReadAllLines(Path.Combine(m_dir, "tagged.txt")));
            Assert.Equal(0.5, new Segment<string>(2, 3, "PER").PartiallyMatched(new Segment<string>(1, 4, "PER")));   // inside a longer gold entity
        }

        [Fact]
        public void NamedEntitiesWikiGivesTheSemiCrfEntityChunks()
        {
            const string input = "John Smith works for Microsoft in Seattle.";
            var host = HostFactory.CreateHost(TestPaths.ModelDir);
            var culture = CultureInfo.CurrentCulture;
            // de-DE writes decimals with a comma, so the weights must be parsed the same way under
            // a culture that differs from the invariant one.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");   // model.txt's weights are read the same everywhere
            try
            {
                var ner = StringSerialization.Deserialize<Tokenization>(host.CreateAnalysis("en", input).Demand(new AnalysisName("Named_Entities_Wiki")));
                // The labels PER and GPE match the label list that the SemiCRF example factory
                // above is built with.
                Assert.Equal(new[] { "PER John Smith", "ORG Microsoft", "GPE Seattle" },
                    ner.Single().Tokens.Select(t => t.NormalizedToken + " " + input.Substring(t.Offset, t.Len)));
            }
            finally
            {
                // The restore runs in finally, so later tests keep the original culture even when
                // the assertion fails.
                CultureInfo.CurrentCulture = culture;
            }
        }

        // the caller's predicates: the word at each inner position, a bias on every edge
        class WordPredicates : IPredicateExtractor<string>
        {
            public void ExtractPredicates(List<string> input, out List<string>[] nodePredicates, out List<string>[] edgePredicates)
            {
                // The first and last positions get empty lists and every inner position gets its
                // lowercased word. For four inputs, only positions 1 and 2 carry "w=" predicates.
                nodePredicates = input.Select((w, i) => i == 0 || i + 1 == input.Count ? new List<string>() : new List<string> { "w=" + w.ToLower() }).ToArray();
                // Every position, the boundaries included, gets the single edge predicate BIAS.
                edgePredicates = input.Select(w => new List<string> { "BIAS" }).ToArray();
            }
        }

        // predicates at every position, the stop position too
        class AllPositionPredicates : IPredicateExtractor<string>
        {
            public void ExtractPredicates(List<string> input, out List<string>[] nodePredicates, out List<string>[] edgePredicates)
            {
                // Unlike WordPredicates, the boundary positions also get word and NBIAS
                // predicates, so training must cope with features at every position.
                nodePredicates = input.Select(w => new List<string> { "w=" + w.ToLower(), "NBIAS" }).ToArray();
                edgePredicates = input.Select(w => new List<string> { "BIAS" }).ToArray();
            }
        }

        // a "word|TAG" training file
        string PosFile()
        {
            string file = Path.Combine(m_dir, "pos.txt");
            // "run" is VBP once and NN once, while "ended" is VBD twice. The file is rewritten on
            // every call, so several calls in one test leave the same content.
            File.WriteAllLines(file, new[] { "the|DT dog|NN runs|VBZ .|.", "a|DT cat|NN sleeps|VBZ .|.", "dogs|NNS run|VBP .|.",
                "the|DT run|NN ended|VBD .|.", "cats|NNS sleep|VBP .|.", "a|DT walk|NN ended|VBD .|." });
            return file;
        }

        [Fact]
        public void CrfPosTaggerTrainsAnNgramCrfAndTagsBySequence()
        {
            var tagger = new CRFPosTagger();
            tagger.Train(PosFile(), 2, new WordPredicates());
            // TagSentence splits on spaces and joins each word to its tag with the given
            // separator.
            Assert.Equal("a/DT dog/NN sleeps/VBZ ./.", tagger.TagSentence("a dog sleeps .", "/"));
            // "run" is a noun after a determiner and a verb after a plural noun
            Assert.Equal(new[] { "DT", "NN", "VBD", "." }, tagger.TagSequence("a run ended .".Split(' ')));
            Assert.Equal(new[] { "NNS", "VBP", "." }, tagger.TagSequence("cats run .".Split(' ')));
            // A sentence that is only a space gives the empty string.
            Assert.Equal("", tagger.TagSentence(" ", "/"));
            var all = new CRFPosTagger();
            all.Train(PosFile(), 2, new AllPositionPredicates());
            Assert.Equal(new[] { "DT", "NN", "VBZ", "." }, all.TagSequence("a dog sleeps .".Split(' ')));
        }

        [Fact]
        public void HmmTaggerFindsTheViterbiPathAndTheMostProbableTagPerWord()
        {
            // The "R" format under the invariant culture writes each log so that it parses back to
            // exactly Math.Log(p) under any current culture.
            Func<double, string> log = p => Math.Log(p).ToString("R", CultureInfo.InvariantCulture);
            string emis = Path.Combine(m_dir, "emis.matrix"), trans = Path.Combine(m_dir, "trans.matrix");
            // Each emission row is a word followed by tab-separated TAG|logprob entries. "<UNK>"
            // has its own row, and "cats", used below, has none.
            File.WriteAllLines(emis, new[] { "fish\tN|" + log(0.1) + "\tV|" + log(0.3), "swim\tN|" + log(0.2) + "\tV|" + log(0.5),
                "dogs\tN|" + log(0.4) + "\tV|" + log(0.3), "<UNK>\tN|" + log(0.5) + "\tV|" + log(0.5) });
            // The header lists the columns as V then N, so the row "N\t0.9\t0.1" gives N→V 0.9 and
            // N→N 0.1. These values are plain probabilities, unlike the emission logs.
            File.WriteAllLines(trans, new[] { "\tV\tN", "N\t0.9\t0.1", "V\t0.4\t0.6" });
            var hmm = new HMMTagger(trans, emis);
            var words = new List<string> { "Dogs", "fish", "fish", "swim" };
            double joint, data, posterior;
            // by enumerating the 16 paths (uniform initial and final probabilities; the header swaps the columns)
            Assert.Equal(new[] { "N", "V", "N", "V" }, hmm.ViterbiTags(words, out joint, out data));
            // joint is the log score of the returned path and data the log total over all paths,
            // which is why data is larger.
            Assert.Equal(-7.223837, joint, 5);
            Assert.Equal(-5.843510, data, 5);
            // The most probable tag per word can differ from the best path: the third "fish" is V
            // here but N on the Viterbi path.
            Assert.Equal(new[] { "N", "V", "V", "V" }, hmm.MPMTags(words, out joint, out data, out posterior));
            Assert.Equal(-1.357954, posterior, 5);
            Assert.Equal(new[] { "N", "V" }, hmm.ViterbiTags(new List<string> { "cats", "swim" }, out joint, out data));
            hmm.ViterbiTags(Enumerable.Repeat("fish", 600).ToList(), out joint, out data);
            // The total over all paths can never be below the best path's score, and a finite
            // negative value shows that the long product did not collapse to zero.
            Assert.True(data >= joint && data < 0, data + " " + joint);   // summed in the log domain, no underflow
        }

        [Fact]
        public void TagDictionaryKeepsTheTagsOfFrequentWordsAndPoolsTheRestForUnknownOnes()
        {
            var dict = TagDictionary.Train(PosFile(), 2, 0);
            string saved = Path.Combine(m_dir, "tags.dict");
            // The assertions use the dictionary parsed back from the saved file, so they check the
            // file format as well as training.
            dict.Save(saved);
            TagDictionary loaded;
            using (var reader = new StreamReader(saved))
                loaded = new TagDictionary(reader);
            // "run" was seen once as VBP and once as NN, and the tags come back in that order.
            Assert.Equal(new[] { "VBP", "NN" }, loaded.TagPossibilities("run"));
            Assert.Equal(new[] { "VBD" }, loaded.TagPossibilities("ended"));
            // the words seen once: dog, runs, cat, sleeps, dogs, cats, sleep, walk
            Assert.Equal(new[] { "NN", "VBZ", "NNS", "VBP" }, loaded.TagPossibilities("zebra"));
            // "[PRE]" is not pooled with unknown words: it gets itself as its only tag.
            Assert.Equal(new[] { "[PRE]" }, loaded.TagPossibilities("[PRE]"));
            // Assert.Throws matches the exact type, so the parser must throw a plain Exception and
            // not a subclass.
            Assert.Throws<Exception>(() => new TagDictionary(new StringReader("BEGIN_TAGDICT\n1\nx\tNN\nEND_TAGDICT")));
        }

        [Fact]
        public void DatasetBuilderMakesATrainableDatasetOfTaggingEvents()
        {
            var fe = new FeatureExtractor(new StringReader("BEGIN_FEATURES\n\tAdjacentWords = true\n\tLeftTagContext = 1\nEND_FEATURES"));
            var dataset = DatasetBuilder.CreateDataset(PosFile(), fe, 2);
            // The optimizer starts from a weight array sized to dataset.Dimension, and its result
            // becomes the classifier's weights.
            var classifier = dataset.CreateClassifier(new Optimizer().Minimize(dataset, 1e-6, new double[dataset.Dimension]));
            var probs = new List<double>();
            // "ended" after "run", an NN: features kept at the cutoff of 2
            classifier.ComputeDistribution(new[] { "w+0|ended", "w-1|run", "t-1|NN" }, probs);
            // Indices in probs line up with TargetVocab, so the argmax position names the
            // predicted tag.
            Assert.Equal("VBD", classifier.TargetVocab[probs.IndexOf(probs.Max())]);
            Assert.True(probs.Max() > 0.9);
            Assert.Equal(new[] { "s|w", "s|A", "s|a", "s|L", "s|wAaL" }, fe.Signature("John", "s|"));
        }

        // central differences against the objective's gradient
        static void AssertGradient(IDifferentiableFunction f, double[] x)
        {
            var gradient = new double[x.Length];
            f.ValueAt(x, gradient);
            for (int i = 0; i < x.Length; i++)
            {
                // Each probe uses copies of x, so the point that the analytic gradient was taken
                // at stays unchanged.
                double[] up = (double[])x.Clone(), down = (double[])x.Clone();
                up[i] += 1e-5;
                down[i] -= 1e-5;
                // This is (f(x+h) − f(x−h)) / 2h with h = 1e-5. Fresh gradient arrays keep the
                // probe calls from overwriting the analytic gradient.
                Assert.Equal((f.ValueAt(up, new double[x.Length]) - f.ValueAt(down, new double[x.Length])) / 2e-5, gradient[i], 5);
            }
        }

        [Fact]
        public void BinaryAndSoftTargetDatasetsGiveTheGradientsOfTheirLikelihoods()
        {
            string events = Path.Combine(m_dir, "events.txt");
            File.WriteAllLines(events, new[] { "pos 1 good fun", "neg 1 bad dull", "pos 1 good", "neg 1 fun bad" });
            var binary = new BinaryFeatureDataset(events);
            // The pairs seen together are pos with good, pos with fun, neg with bad, neg with dull
            // and neg with fun. pos with good occurs twice but counts once, so there are 5
            // weights.
            Assert.Equal(5, binary.Dimension);   // one weight per (feature, target) seen together
            AssertGradient(binary, new[] { 0.3, -0.2, 0.5, 0.1, -0.4 });

            var soft = new FeaturizedEMDataset();
            soft.BeginTraining();
            soft.BeginGroup(1.0);
            // The example weights 0.75 + 0.25 + 0.0 add up to the group weight of 1.0.
            foreach (var ex in new[] { Tuple.Create(0.75, 0, 1.5), Tuple.Create(0.25, 1, -0.5), Tuple.Create(0.0, 2, 2.0) })
            {
                soft.BeginExample(ex.Item1);
                soft.AddBinaryFeature(ex.Item2);
                soft.AddRealFeature(0, ex.Item3);
                soft.EndExample();
            }
            soft.EndGroup();
            soft.BeginGroup(2.0);
            // The example weights 2.0 + 0.0 match the group weight of 2.0.
            soft.BeginExample(2.0);
            soft.AddBinaryFeatures(new[] { 0, 2 });
            soft.EndExample();
            soft.BeginExample(0.0);
            soft.AddBinaryFeature(1);
            soft.EndExample();
            soft.EndGroup();
            soft.EndTraining();
            Assert.Equal(4, soft.Dimension);
            AssertGradient(soft, new[] { 0.2, -0.1, 0.4, 0.3 });
            // A group of 1.0 holding a single 0.5 example does not balance, and EndGroup throws.
            Assert.Throws<Exception>(() => { soft.BeginGroup(1.0); soft.BeginExample(0.5); soft.EndGroup(); });
            var tenths = new FeaturizedEMDataset();   // ten correct examples of 0.1 make the group's 1.0 only up to rounding
            tenths.BeginTraining();
            tenths.BeginGroup(1.0);
            for (int i = 0; i < 10; i++)
                tenths.BeginExample(0.1);
            // Ten additions of 0.1 give slightly less than 1.0 in doubles, and EndGroup must still
            // accept the group. Nothing more is needed, since the test only requires that no
            // exception is thrown.
            tenths.EndGroup();
        }

        /// <summary>
        /// There are three groups of three values around 1, 5 and 10, each spread by 0.2 or 0.3.
        /// </summary>
        static readonly double[] Values = { 1, 1.2, 0.8, 5, 5.3, 4.7, 10, 10.2, 9.8 };

        [Fact]
        public void VectorQuantizersFindTheThreeGroupsAndKeepThemThroughTheirFiles()
        {
            var vq0 = new VQ0(Values.ToList());
            // The squared distances are 0.04 + 0.04 for the group at 1, 0.09 + 0.09 for the group
            // at 5 and 0.04 + 0.04 for the group at 10, which total 0.34.
            Assert.Equal(0.34, vq0.BuildCodebook(3), 9);   // the squared distances to the means
            var chunked = new ChunkedList<double>(4);
            foreach (double v in Values.Reverse())
                chunked.Add(v);
            var chunkVq = new ChunkVQ(chunked, false);
            // ChunkVQ reports the root mean squared distance over the nine values, sqrt(0.34 / 9)
            // ≈ 0.194.
            Assert.Equal(Math.Sqrt(0.34 / 9), chunkVq.BuildCodebook(3), 9);
            Assert.Equal(Math.Sqrt(0.34 / 9), chunkVq.BuildCodebook(3), 9);   // a second call reads the same data again
            var vq1 = new VQ1(Values.ToList());
            vq1.BuildCodebook(3);
            // new VQ1(vq1) is a copy, so this check covers the copy constructor as well.
            foreach (double[] codebook in new[] { vq0.CODEBOOK, chunkVq.CODEBOOK, new VQ1(vq1).CODEBOOK })
                Assert.Equal(new[] { 1.0, 5.0, 10.0 }, codebook.Select(c => Math.Round(c, 9)));

            string file0 = Path.Combine(m_dir, "vq0.txt"), fileChunk = Path.Combine(m_dir, "chunkvq.txt");
            vq0.WriteCodebook(file0, true);
            chunkVq.WriteCodebook(fileChunk, true);
            var read0 = new VQ0();
            var readChunk = new ChunkVQ();
            Assert.Equal(3, read0.ReadCodebook(file0));
            Assert.Equal(3, readChunk.ReadCodebook(fileChunk));
            // The comment states that a read codebook has no clusters, yet WriteCodebook still
            // returns true, and the rewritten file reads back with 3 codewords.
            Assert.True(readChunk.WriteCodebook(fileChunk, true));   // a read codebook has no clusters to write verbosely
            Assert.Equal(3, new ChunkVQ().ReadCodebook(fileChunk));
            var heavy = new ChunkedList<double>(4);
            foreach (double v in new[] { 1.0 }.Concat(Enumerable.Repeat(2.0, 10)).Concat(new[] { 3.0 }))
                heavy.Add(v);
            var uniform = new ChunkVQ(heavy, false);
            // The data is 1, ten 2s and 3, so most of the mass sits on one value. The codebook
            // must have no NaN, and a second call must give the same distortion and codewords.
            double distortion = uniform.UniformlyFilledCodebook(3);
            Assert.DoesNotContain(uniform.CODEBOOK, double.IsNaN);
            double[] first = uniform.CODEBOOK;
            Assert.Equal(distortion, uniform.UniformlyFilledCodebook(3));
            Assert.Equal(first, uniform.CODEBOOK);
            foreach (Func<double, int> vq in new Func<double, int>[] { read0.ComputeVQ, readChunk.ComputeVQ, new VQ1(vq1).ComputeVQ })
                Assert.Equal(new[] { 0, 0, 1, 1, 2, 2 }, new[] { -3, 2.9, 3.1, 7.4, 7.6, 100 }.Select(vq));
        }

        [Fact]
        public void ChunkVqGivesEachRepeatedValueItsOwnCodewordWhenAskedForMore()
        {
            // 0.1 * 3 / 3 is not 0.1 in floating point: a run of one value used to look splittable
            var data = new ChunkedList<double>(1000);
            foreach (int i in Enumerable.Range(0, 58))
                data.Add((i % 19 + 1) / 10.0);
            var vq = new ChunkVQ(data, false);
            vq.BuildCodebook(32);
            // Asking for 32 codewords still yields exactly the 19 distinct values, each in its own
            // cluster.
            Assert.Equal(Enumerable.Range(1, 19).Select(i => i / 10.0), vq.CODEBOOK.Select(c => Math.Round(c, 9)));
        }

        class AbsoluteDifference : KMedioids<double>.IMetric
        {
            public double Distance(double a, double b) { return Math.Abs(a - b); }
        }

        [Fact]
        public void KMedioidsClustersPointsAroundTheirMedioids()
        {
            // Each point is a value with weight 1.
            var points = new[] { 1, 1.5, 2, 10, 11, 30, 31 }.Select(x => new Pair<double, double>(x, 1)).ToList();
            var km = new KMedioids<double>(points, new AbsoluteDifference(), 3);
            Assert.Equal(3, km.Cost);   // |1-1.5| + |2-1.5| + |11-10| + |31-30|
            Assert.Equal(new[] { "1.5: 1 1.5 2", "10: 10 11", "30: 30 31" },
                km.Classes.Select((c, k) => points[km.Reps[k]].First + ": " + string.Join(" ", c.Select(i => points[i].First))).OrderBy(s => s, StringComparer.Ordinal));
        }
    }
}
