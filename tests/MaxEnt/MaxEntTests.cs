/*
 * Tests for the maximum-entropy tagger, the lemma and sentiment analyses, and SimpleMaxent. Each
 * test gets its own temporary directory, which Dispose deletes. Committed models and training
 * files are read under TestPaths.ModelDir, and with TestPaths.RemakeModels the tagger and
 * sentiment tests write fresh models over the committed ones. Analyses are requested from one
 * shared AnalysisHost, and their serialized results are deserialized into the expected type. The
 * SimpleMaxent tests train on lines of a label, a number and features, then compare saved, loaded
 * and retrained models.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common.Collections;
using Common.MachineLearning;
using Common.MachineLearning.ConditionalMarkovModel;
using Common.Tagging;
using DataExtraction;
using Microsoft.Research.Nlp;
using Xunit;

namespace Tests.MaxEnt
{
    public class MaxEntTests : IDisposable
    {
        /// <summary>
        /// CreateTempSubdirectory adds a random suffix to the prefix, so each instance gets its own
        /// directory.
        /// </summary>
        readonly string m_dir = Directory.CreateTempSubdirectory("maxent").FullName;

        public void Dispose()
        {
            Directory.Delete(m_dir, true);
        }

        static string TaggerDir { get { return Path.Combine(TestPaths.ModelDir, "en", "CmmTagger"); } }

        static string SentimentDir { get { return Path.Combine(TestPaths.ModelDir, "en", "Sentiment"); } }

        /// <summary>
        /// Built once from the model directory and shared by every Demand call.
        /// </summary>
        static readonly AnalysisHost Host = HostFactory.CreateHost(TestPaths.ModelDir);

        static T Demand<T>(string text, string type)
        {
            // The analysis comes back serialized and is deserialized into T, so T must match its
            // shape.
            return StringSerialization.Deserialize<T>(Host.CreateAnalysis("en", text).Demand(new AnalysisName(type)));
        }

        // Train writes its featurized file beside the training file: train from a copy
        string TrainTagger(int order, string modelFile)
        {
            string train = Path.Combine(m_dir, "train.txt");
            // Overwrites any earlier copy, so each training run starts from the committed file.
            File.Copy(Path.Combine(TaggerDir, "train.txt"), train, true);
            CmmPosTagger.Train(train, order, 1.0, 2, modelFile, true);
            return train;
        }

        [Fact]
        public void TaggerModelTrainsFromItsFileAndTagsItBack()
        {
            // With RemakeModels the new model replaces the committed one; otherwise it stays in
            // the temporary directory.
            string model = Path.Combine(TestPaths.RemakeModels ? TaggerDir : m_dir, "tagger_model.gz");
            string train = TrainTagger(2, model);
            var tagger = new CmmPosTagger(model, true);
            double precision;
            int sentences;
            long tags, correct;
            tagger.MeasurePrecision(train, out precision, out sentences, out tags, out correct);
            // Tagging its own training file must be perfect: 9 sentences and 56 tags, all of them
            // correct.
            Assert.Equal(new object[] { 1.0, 9, 56L, 56L }, new object[] { precision, sentences, tags, correct });
            // cats, sleeping and quietly are not in the training file
            const string tagged = "The|DT cats|NNS were|VBD sleeping|VBG quietly|RB .|.";
            Assert.Equal(tagged, tagger.TagSentence("The cats were sleeping quietly .", "|"));
            // The committed model must tag the sentence the same way as the fresh one.
            Assert.Equal(tagged, new CmmPosTagger(Path.Combine(TaggerDir, "tagger_model.gz"), true).TagSentence("The cats were sleeping quietly .", "|"));
            var loaded = new SequenceModelData(Path.Combine(TaggerDir, "tagger_model.gz"), true);
            string copy = Path.Combine(m_dir, "copy.gz");
            loaded.WriteModel(copy, true);
            // A model that is written out and loaded again keeps its 16 outcomes.
            Assert.Equal(new[] { 16, 16 }, new[] { loaded.Outcomes, new SequenceModelData(copy, true).Outcomes });
        }

        [Fact]
        public void TaggerOfOrderOneHasNoMarkovWeightsAndStillTags()
        {
            string model = Path.Combine(m_dir, "order1.gz");
            TrainTagger(1, model);
            Assert.Equal("She|PRP reads|VBZ a|DT long|NN letter|NN .|.", new CmmPosTagger(model, true).TagSentence("She reads a long letter .", "|"));
        }

        [Fact]
        public void PosTagsGivesOnePennTagPerTokenAlsoForUnseenWords()
        {
            var tags = Demand<List<List<string>>>("The dog chased a cat. She reads letters.", "POS_Tags");
            // The text splits into two sentences at the periods, and every token, the period
            // included, gets one tag.
            Assert.Equal(new[] { "DT NN VBD DT NN .", "PRP VBZ NNS ." }, tags.Select(s => string.Join(" ", s)));
        }

        [Fact]
        public void LemmasComeFromTheListByWordAndTagElseTheWordItself()
        {
            var lemmas = Demand<List<List<string>>>("The dogs were running.", "Lemmas");
            // dogs, were and running map to dog, be and run, while The keeps its capital.
            Assert.Equal(new[] { "The dog be run ." }, lemmas.Select(s => string.Join(" ", s)));
        }

        // the features SentimentAnalyzer makes of a text, through its own extractor
        static string SentimentEvent(string label, string text)
        {
            // The nested extractor type is found by its assembly-qualified name and created with
            // nonpublic constructors allowed. Init is called before Extract.
            var type = Type.GetType("Microsoft.Research.Nlp.Analyzers.SentimentAnalyzer+SampleExtractor, SplatLibrary");
            object extractor = Activator.CreateInstance(type, true);
            type.GetMethod("Init").Invoke(extractor, null);
            var rv = (RawVector)type.GetMethod("Extract").Invoke(extractor, new object[] { text, label });
            // Only the vector's keys are kept, joined after the label and a 1, so the event has
            // the form of a training line.
            return label + " 1 " + string.Join(" ", rv.Values.Keys);
        }

        [Fact]
        public void SentimentModelTrainsFromItsSentencesAndClassifiesThemBack()
        {
            // Split(' ', 2) keeps the label and the whole rest of the line as the text.
            var lines = File.ReadLines(Path.Combine(SentimentDir, "train.txt")).Select(l => l.Split(' ', 2)).ToList();
            var maxent = new SimpleMaxent();
            maxent.Train("pos neg", lines.Select(l => SentimentEvent(l[0], l[1])), 1.0, 1);
            string model = Path.Combine(TestPaths.RemakeModels ? SentimentDir : m_dir, "sentiment.model");
            maxent.Save(model);
            var committed = new SimpleMaxent();
            committed.Load(Path.Combine(SentimentDir, "sentiment.model"));
            foreach (var l in lines)
            {
                string e = SentimentEvent("unknown", l[1]);
                // The most probable class must be each training sentence's own label.
                Assert.Equal(l[0], maxent.EvalDistribution(e).OrderBy(kv => kv.Value).Last().Key);
                // The fresh and committed models must give equal distributions on every training
                // sentence.
                Assert.Equal(maxent.EvalDistribution(e), committed.EvalDistribution(e));
            }
        }

        [Fact]
        public void SentimentGivesTheClassOfAReviewWithItsProbability()
        {
            var positive = Demand<SentimentResult>("What a great and wonderful film, I loved the story!", "Sentiment");
            var negative = Demand<SentimentResult>("An awful, boring film. I hated the dull story.", "Sentiment");
            Assert.Equal("pos", positive.Classification);
            Assert.Equal("neg", negative.Classification);
            // The chosen class's probability must fall between one half and 1.
            Assert.InRange(positive.Probability, 0.5, 1.0);
            Assert.InRange(negative.Probability, 0.5, 1.0);
        }

        // Sentiment's result, as its JSON reads
        [System.Runtime.Serialization.DataContract]
        class SentimentResult
        {
            [System.Runtime.Serialization.DataMember] public string Classification;
            [System.Runtime.Serialization.DataMember] public double Probability;
        }

        /// <summary>
        /// Each line holds a label, a number and features. A name=value entry such as score=2 is
        /// the real-valued feature score.
        /// </summary>
        static readonly string[] Topics = {
            "sport 1 ball goal team", "sport 1 goal match score=2", "sport 2 team match",
            "food 1 bread cheese", "food 1 cheese wine score=0.5", "food 1 bread soup",
            "tech 1 chip code", "tech 1 code screen", "tech 1 screen chip score=1" };

        [Fact]
        public void MaxentTrainsSavesLoadsAndGivesADistributionOverItsClasses()
        {
            string file = Path.Combine(m_dir, "topics.txt");
            File.WriteAllLines(file, Topics);
            var trained = new SimpleMaxent();
            trained.Train("sport food tech", file, 1.0, 1);
            trained.Save(Path.Combine(m_dir, "topics.model"));
            var loaded = new SimpleMaxent();
            loaded.Load(Path.Combine(m_dir, "topics.model"));
            loaded.Test(file);

            // an unknown class and an unknown feature are skipped
            var dist = loaded.EvalDistribution("? 1 goal team unseen");
            // Classes come in the order given to Train. The unknown label ? and the feature unseen
            // are ignored.
            Assert.Equal(new[] { "sport", "food", "tech" }, dist.Select(kv => kv.Key));
            Assert.Equal(1.0, dist.Sum(kv => kv.Value), 9);
            // goal and team occur only in sport lines, so sport takes more than half.
            Assert.True(dist[0].Value > 0.5);
            Assert.Equal(trained.EvalDistribution("? 1 goal team unseen"), dist);
            Assert.Equal("food", loaded.EvalLine("? 1 cheese score=1").OrderBy(kv => kv.Value).Last().Key);
            // score is the only real-valued feature, and its weight for class 0, sport, must be
            // positive.
            Assert.True(loaded.GetRealFeatureWeights(0).Single().Value > 0);
        }

        [Fact]
        public void MaxEntModelTrainsOnEventsUnderAGaussianPriorThatShrinksItsWeights()
        {
            var maxent = new SimpleMaxent();
            // This training turns the third line's 2 into 1, while the events below are built from
            // the unchanged lines.
            maxent.Train("sport food tech", Topics.Select(l => l.Replace(" 2 ", " 1 ")), 1.0, 1);
            var events = Topics.Select(l => new SimpleMaxent.Event(l, maxent.TargetVocab, maxent.BinaryFeatureVocab, maxent.RealValuedFeatureVocab))
                .Select(e => new Pair<SimpleMaxent.Event, int>(e, e.Target)).ToList();
            double[] fromLines = maxent.MEModel.Params;
            Func<double[], double> norm = w => Math.Sqrt(w.Sum(x => x * x));

            // the same objective as the lines' groups
            maxent.MEModel.Train(events, 1.0);
            // Retraining on the events with 1.0 must give weights of the same norm, to three
            // decimals.
            Assert.Equal(norm(fromLines), norm(maxent.MEModel.Params), 3);
            Assert.All(events, e => Assert.Equal(e.Second, maxent.MEModel.Label(e.First)));
            maxent.MEModel.Train(events, 0.1);
            // With 0.1 the norm falls below half of the first one, so the smaller value shrinks
            // the weights more.
            Assert.True(norm(maxent.MEModel.Params) < norm(fromLines) / 2);
        }
    }
}
