/*
 * Word-alignment tests over a small English-German corpus of word-for-word translations. The
 * MTCorpus fixture writes the two sides as files en and de in a fresh temporary directory, hands
 * out paths inside it and deletes it on Dispose. Its Links method reads the bidirectional links of
 * an alignment file. Each test trains a Model One table, a plain, paired or fertility HMM, or a
 * joint ITG phrase aligner, then checks the output against the diagonal links or the known word
 * translations. Several tests also check that a binary reload aligns the same way. The last test
 * hand-writes a binary t-table to check how SplitDataForHMMWD ranks and splits a corpus.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Common.Collections;
using Common.MT.WordAlignment;
using Common.Text;
using Xunit;

namespace Tests.MT
{
    /// <summary>
    /// A tiny English-German corpus where every pair is translated word for word, in order,
    /// so the right links are the diagonal ones.
    /// </summary>
    public class MTCorpus : IDisposable
    {
        public static readonly string[] English = { "the house", "the book", "a book", "a house", "the small house", "the dog sleeps", "the cat eats", "the old dog eats" };
        public static readonly string[] German = { "das haus", "das buch", "ein buch", "ein haus", "das kleine haus", "der hund schlaeft", "die katze frisst", "der alte hund frisst" };

        /// <summary>
        /// The Guid makes the directory unique to each fixture instance.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "mt-" + Guid.NewGuid().ToString("N"));

        public MTCorpus()
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllLines(F("en"), English);
            File.WriteAllLines(F("de"), German);
        }

        public void Dispose() { Directory.Delete(Dir, true); }

        public string F(string name) { return Path.Combine(Dir, name); }

        /// <summary>The Bidi links (source, target) of each pair of an alignment file.</summary>
        public static List<HashSet<Pair<int, int>>> Links(string file)
        {
            // Only the non-null Bidi associations are kept, as one set per sentence pair, so their
            // order and duplicates do not matter.
            return WordAlignedPair.Alignments(file).Select(wa => new HashSet<Pair<int, int>>(
                wa.BidiNonNullAssociations.Select(a => new Pair<int, int>(a.Source, a.Target)))).ToList();
        }
    }

    public class WordAlignmentTests : IClassFixture<MTCorpus>
    {
        readonly MTCorpus m_c;

        public WordAlignmentTests(MTCorpus c) { m_c = c; }

        /// <summary>
        /// A fresh suffix on each call keeps the tests' outputs apart in the shared fixture
        /// directory.
        /// </summary>
        string F(string name) { return m_c.F(name + "-" + Guid.NewGuid().ToString("N")); }

        static Dictionary<Pair<string, string>, float> TTable(string file)
        {
            // Each line is read as source word, target word and probability, separated by single
            // spaces. A repeated pair would make ToDictionary throw.
            return File.ReadAllLines(file).Select(l => l.Split(' '))
                .ToDictionary(f => new Pair<string, string>(f[0], f[1]), f => float.Parse(f[2], CultureInfo.InvariantCulture));
        }

        // the source word that best explains a target word
        static string Best(Dictionary<Pair<string, string>, float> t, string tgt)
        {
            // Throws when no entry has the target word, as First does on an empty sequence.
            return t.Where(kv => kv.Key.Second == tgt).OrderByDescending(kv => kv.Value).First().Key.First;
        }

        static void AssertDiagonal(List<HashSet<Pair<int, int>>> links)
        {
            Assert.Equal(MTCorpus.English.Length, links.Count);
            for (int i = 0; i < links.Count; i++)
            {
                int n = MTCorpus.English[i].Split(' ').Length;
                // Pair i must link word k to word k for every k and nothing else, since the whole
                // set is compared in source order.
                Assert.Equal(Enumerable.Range(0, n).Select(k => new Pair<int, int>(k, k)), links[i].OrderBy(p => p.First));
            }
        }

        [Fact]
        public void HmmAlignerFindsTheObviousLinksAndAlignsTheSameAfterReloading()
        {
            string m1 = F("m1");
            ModelOne.ComputeModelOne(m_c.F("en"), m_c.F("de"), m1, 5, 1e-4f, false);
            var t = TTable(m1);
            foreach (var p in new[] { "house haus", "book buch", "a ein", "small kleine", "sleeps schlaeft", "old alte" })
                Assert.Equal(p.Split(' ')[0], Best(t, p.Split(' ')[1]));

            string hmm = F("hmm");
            // With 0 in this position the outputs carry the .hmm names. The fertility test below
            // passes 2 and reads .fhmm files instead.
            HMMAligner aligner = HMMAligner.ComputeHMM(m_c.F("en"), m_c.F("de"), hmm, 5, 5, 0, 1e-4f, false, null);
            AssertDiagonal(MTCorpus.Links(hmm + ".hmm_alignment"));
            Assert.StartsWith("INIT TABLE", File.ReadAllText(hmm + ".hmm_distortion"));

            aligner.SaveBinary(hmm + ".bin");
            // The model reloaded from binary must write alignment text identical to the trained
            // model's own output.
            new HMMAligner(hmm + ".bin").AlignFile(m_c.F("en"), m_c.F("de"), hmm + ".again", 1e-4, 1e-4f);
            Assert.Equal(File.ReadAllText(hmm + ".hmm_alignment"), File.ReadAllText(hmm + ".again"));
            // a reloaded model trains on and writes its alignments
            new HMMAligner(hmm + ".bin").Iterate(m_c.F("en"), m_c.F("de"), hmm + ".iter", 1e-4, 1e-4f, true, null, 0);
            // Only the number of alignments is checked, one for each sentence pair.
            Assert.Equal(MTCorpus.English.Length, WordAlignedPair.Alignments(hmm + ".iter").Count());
        }

        [Fact]
        public void PairedHmmAlignsBothWaysAndKeepsTheLinksBothAgreeOn()
        {
            string fore = F("fore"), back = F("back"), output = F("paired");
            var pair = PairedHMMAligner.PairHMM(m_c.F("en"), m_c.F("de"), fore, back, 5, 3, 1e-4f, false, 1);
            // pair.First and pair.Second are the two aligners that PairHMM returned.
            PairedHMMAligner.PairedAlignFile(m_c.F("en"), m_c.F("de"), output, 1e-4, pair.First, pair.Second, true);
            AssertDiagonal(MTCorpus.Links(output));
            var wa = WordAlignedPair.Alignments(output).Last();
            // The last pair, "the old dog eats", has four words, so it gets four links in each
            // direction.
            Assert.Equal(4, wa.Associations.Count(a => a.Type == WordAlignedPair.AssociationType.Forward));
            Assert.Equal(4, wa.Associations.Count(a => a.Type == WordAlignedPair.AssociationType.Backward));
        }

        [Fact]
        public void FertilityHmmLinksOnlyTranslationsAndWritesItsFertilities()
        {
            string hmm = F("fhmm");
            HMMAligner aligner = HMMAligner.ComputeHMM(m_c.F("en"), m_c.F("de"), hmm, 5, 3, 2, 1e-4f, false, null);
            var links = MTCorpus.Links(hmm + ".fhmm_alignment");
            for (int i = 0; i < links.Count; i++)
            {
                // Every link lies on the diagonal, but the article at position 0 may be left
                // unlinked.
                Assert.All(links[i], p => Assert.Equal(p.First, p.Second));
                // the content words (after the article) are all linked
                Assert.Equal(MTCorpus.English[i].Split(' ').Length - 1, links[i].Count(p => p.First > 0));
            }
            foreach (string row in File.ReadAllLines(hmm + ".fhmm_fertility"))
            {
                // Each row is a label followed by tab-separated probabilities, one per fertility.
                // They must sum to 1 to two decimals.
                double[] probs = row.Split('\t').Skip(1).Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                Assert.Equal(FeaturizedFertilityModel.MAX_FERTILITY, probs.Length);
                Assert.Equal(1.0, probs.Sum(), 2);
            }
            aligner.SaveBinary(hmm + ".bin");
            new HMMAligner(hmm + ".bin").AlignFile(m_c.F("en"), m_c.F("de"), hmm + ".again", 1e-4, 1e-4f);
            Assert.Equal(File.ReadAllText(hmm + ".fhmm_alignment"), File.ReadAllText(hmm + ".again"));
            var reloaded = new HMMAligner(hmm + ".bin");
            // The id comes from the trained model's vocabulary and is used on both models, so the
            // reload must keep the same ids.
            int haus = aligner.StateVocab["haus"];
            for (int n = 0; n < 3; n++)
                Assert.Equal(aligner.FertilityModel.FertilityProb(haus, n), reloaded.FertilityModel.FertilityProb(haus, n), 12);

            // the plain fertility model: counts smoothed by its Poisson prior, kept by SaveBinary
            var fm = new FertilityModel();
            double prior = fm.FertilityProb(0, 1);
            fm.AddToFractionalCount(0, 1, 3.0);
            fm.RecomputeProbs();
            // A fractional count of 3 for fertility 1 of word 0 becomes (3 + prior) / 4, so the
            // prior weighs as one extra count.
            Assert.Equal((3.0 + prior) / 4.0, fm.FertilityProb(0, 1), 12);
            // The writing buffer is disposed before the reading one opens, so the write is
            // complete first.
            using (var sb = new Common.IO.SerializationBuffer(hmm + ".fert", FileAccess.Write))
                fm.SaveBinary(sb);
            using (var sb = new Common.IO.SerializationBuffer(hmm + ".fert", FileAccess.Read))
                Assert.Equal(fm.FertilityProb(0, 1), new FertilityModel(sb).FertilityProb(0, 1));
        }

        [Fact]
        public void PhraseAlignerTrainsAnItgModelWhoseViterbiTreesPairTheTranslations()
        {
            string output = F("itg");
            PhraseAligner.Train(m_c.F("en"), m_c.F("de"), output, 3, 1e-6, "Joint", false, 1e-10, 1, 1, 0.5, false, null);
            // The iteration-3 tree file is read as UTF-16, and only its lines containing "==>" are
            // trees.
            string[] trees = File.ReadAllLines(output + ".joint_align_3", Encoding.Unicode).Where(l => l.Contains("==>")).ToArray();
            Assert.Equal(MTCorpus.English.Length, trees.Length);
            var right = new HashSet<string> { "the das", "the der", "the die", "a ein", "house haus", "book buch", "small kleine", "dog hund", "sleeps schlaeft", "cat katze", "eats frisst", "old alte" };
            for (int i = 0; i < trees.Length; i++)
            {
                // Each "src ==> tgt" pair must be a known translation, one per English word. All
                // three German articles count for "the".
                var pairs = Regex.Matches(trees[i], @"(\w+) ==> (\w+)").Select(m => m.Groups[1].Value + " " + m.Groups[2].Value).ToList();
                Assert.Equal(MTCorpus.English[i].Split(' ').Length, pairs.Count);
                Assert.All(pairs, p => Assert.Contains(p, right));
            }
            Assert.True(File.Exists(output + ".joint_probs_3"));
        }

        [Fact]
        public void TTableStoragesEstimateModelOne()
        {
            string m1 = F("m1");
            ModelOne.ComputeModelOne(m_c.F("en"), m_c.F("de"), m1, 5, 1e-4f, false);
            var expected = TTable(m1);

            // the same EM over the dictionary storage (internal: nothing else builds it) gives the same table
            var corpus = new ModelOneCorpus(m_c.F("en"), m_c.F("de"), F("corpus"));
            // SimpleModelOneStorage is internal, so it is created through reflection from its full
            // name.
            var simple = (ITTableStorage)Activator.CreateInstance(typeof(ModelOne).Assembly.GetType("Common.MT.WordAlignment.SimpleModelOneStorage"));
            IWordTranslationModel m = new UniformWordTranslationModel();
            // The first pass starts from a uniform model, and each later pass reads the table the
            // previous pass filled.
            for (int i = 0; i < 5; i++, m = (IWordTranslationModel)simple)
                ModelOneCompute.Compute(m, simple, corpus.Pairs(), corpus.SourceVocab, corpus.TargetVocab, 1e-4f, 0, 1);
            foreach (var kv in expected)
                Assert.Equal(kv.Value, m.Prob(corpus.SourceVocab[kv.Key.First], corpus.TargetVocab[kv.Key.Second]), 5);

            // the featurized table learns its normalization and still picks the translations
            var featurized = new FeaturizedTTable(corpus);
            m = new UniformWordTranslationModel();
            for (int i = 0; i < 3; i++, m = featurized)
                ModelOneCompute.Compute(m, featurized, corpus.Pairs(), corpus.SourceVocab, corpus.TargetVocab, 1e-4f, 0, 1);
            using (var sw = new StreamWriter(m1 + ".featurized"))
                ModelOne.WriteModel(sw, featurized, corpus, 1e-4f);
            var ft = TTable(m1 + ".featurized");
            foreach (var p in new[] { "house haus", "book buch", "a ein", "small kleine" })
                Assert.Equal(p.Split(' ')[0], Best(ft, p.Split(' ')[1]));

            // the file model reads a written table back, with a floor for what it lacks
            var vSrc = new Vocab();
            var vTgt = new Vocab();
            var file = new FileWordTranslationModel(vSrc, vTgt, m1, 1e-6f);
            Assert.Equal(expected[new Pair<string, string>("house", "haus")], file.Prob(vSrc["house"], vTgt["haus"]));
            // house with katze is not in the written table, so the 1e-6 floor given to the
            // constructor comes back.
            Assert.Equal(1e-6f, file.Prob(vSrc["house"], vTgt["katze"]));
        }

        /// <summary>
        /// Writes v in seven-bit groups, low group first, with the high bit set on every byte but
        /// the last. For example, 300 gives 0xAC, 0x02.
        /// </summary>
        static byte[] VarInt(int v)
        {
            var b = new List<byte>();
            for (; v >= 0x80; v >>= 7)
                b.Add((byte)(v & 0x7F | 0x80));
            b.Add((byte)v);
            return b.ToArray();
        }

        [Fact]
        public void SplitDataSendsTheBestScoredPairsToEveryPartAndDropsTheWorst()
        {
            // a binary t-table (no writer exists in the code): source i translates as target i with p = (10 - i) / 10,
            // so pair i ("i" / "i") scores log((10 - i) / 10) and the pairs rank 0..9
            string ttable = F("ttable");
            using (var bw = new BinaryWriter(File.Create(ttable)))
            {
                // Header: the marker text in UTF-16, a short 0, then the ints 10 and 10.
                bw.Write(Encoding.Unicode.GetBytes("BEGIN_TTABLE2"));
                bw.Write((short)0);
                bw.Write(10);
                bw.Write(10);
                // Each source record holds its id, an int 1, the byte length and bytes of the
                // varint target id, and the log probability as a float.
                for (int i = 0; i < 10; i++)
                {
                    byte[] tgt = VarInt(i);
                    bw.Write(i);
                    bw.Write(1);
                    bw.Write(tgt.Length);
                    bw.Write(tgt);
                    bw.Write((float)Math.Log((10 - i) / 10.0));
                }
                // An int -1 closes the records.
                bw.Write(-1);
            }
            string corpus = F("snt");
            // Each pair takes three lines, a 1, the source id and the target id, and the pairs are
            // shuffled.
            File.WriteAllLines(corpus, new[] { 7, 2, 9, 0, 5, 3, 8, 1, 6, 4 }.SelectMany(i => new[] { "1", i.ToString(), i.ToString() }));
            string outDir = F("parts");
            Directory.CreateDirectory(outDir);

            // With 10 pairs, the best two (ids 0 and 1) go to both parts, the worst two (8 and 9)
            // to neither, and ranks 2 to 7 alternate between the parts.
            Assert.True(new SplitDataForHMMWD().DoSplit(corpus, outDir, 2, ttable, 0.2, 0.2, true));

            // The id is read from the second line of each three-line group.
            Func<string, int[]> ids = f => File.ReadAllLines(Path.Combine(outDir, f)).Where((l, i) => i % 3 == 1).Select(l => int.Parse(l.Trim())).ToArray();
            Assert.Equal(new[] { 0, 1, 2, 4, 6 }, ids("fore.0.corpus"));
            Assert.Equal(new[] { 0, 1, 3, 5, 7 }, ids("fore.1.corpus"));
            // back.1 holds the same pairs as fore.1.
            Assert.Equal(new[] { 0, 1, 3, 5, 7 }, ids("back.1.corpus"));
        }
    }
}
