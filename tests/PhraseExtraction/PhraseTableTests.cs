using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Common.IO;
using Common.MT.PhraseExtraction;
using Common.MT.PhrasalDecoder;
using Common.MT.WordAlignment;
using Xunit;

namespace Tests.PhraseExtraction
{
    /// <summary>A temp folder with the tiny word-aligned corpus the phrase-extraction tests share.</summary>
    public class PhraseCorpus : IDisposable
    {
        // GIZA-style records: a header, the source words, then each target word with the 1-based source positions it
        // is linked to. "maison" is "house" once and "home" once; "bleue" moves after the noun's translation.
        public const string Corpus =
            "# Sentence pair (1) alignment score : 1\nla maison bleue\nNULL ({ }) the ({ 1 }) blue ({ 3 }) house ({ 2 })\n" +
            "# Sentence pair (2) alignment score : 1\nune maison bleue\nNULL ({ }) a ({ 1 }) blue ({ 3 }) home ({ 2 })\n" +
            "# Sentence pair (3) alignment score : 1\nla fleur bleue\nNULL ({ }) the ({ 1 }) blue ({ 3 }) flower ({ 2 })\n";

        public readonly string Dir = Path.Combine(Path.GetTempPath(), "phrases-" + Guid.NewGuid().ToString("N"));

        public PhraseCorpus() { Directory.CreateDirectory(Dir); }

        public void Dispose() { Directory.Delete(Dir, true); }

        public string F(string name) { return Path.Combine(Dir, name); }

        public string Write(string name, params string[] lines)
        {
            File.WriteAllLines(F(name), lines);
            return F(name);
        }

        /// <summary>A builder with the given config lines (French to English), as a build reads its config file.</summary>
        public PhraseTableBuilder Builder(params string[] config)
        {
            return new PhraseTableBuilder(new ParamPhraseExtraction(Write("pe.config", new[] { "SourceLanguage = FRA" }.Concat(config).ToArray()), false));
        }

        /// <summary>Builds the phrase table <paramref name="name"/> from an alignment file in the three passes of a build.</summary>
        public string[] Build(PhraseTableBuilder ptb, string name, string align)
        {
            ptb.InitialExtract(F(name), align, false);
            ptb.GatherCounts(F(name), false);
            ptb.FinalizeFeatures(F(name), align, false);
            return File.ReadAllLines(F(name));
        }
    }

    public class PhraseTableTests : IClassFixture<PhraseCorpus>
    {
        readonly PhraseCorpus m_c;

        public PhraseTableTests(PhraseCorpus c) { m_c = c; }

        [Fact]
        public void PhraseTableBuilderGivesTheHandCheckedTableAndRetrievesAlignmentsAndOrientations()
        {
            string align = m_c.Write("corpus.align", PhraseCorpus.Corpus);
            PhraseTableBuilder ptb = m_c.Builder();
            // src ||| tgt ||| p(t|s) p(s|t) with 0.7 taken off each count ||| lexical weights ||| count(s) count(t) joint
            // ||| alignments ||| orientations ||| edge signature; the six many-to-many singletons are pruned
            Assert.Equal(new[] {
                "bleue ||| blue ||| 0.7667 0.7667 1 1 ||| 3 3 3 ||| 3:0-0 ||| 3:2 ||| 0/0",
                "fleur ||| flower ||| 0.3 0.3 1 1 ||| 1 1 1 ||| 1:0-0 ||| 1:3 ||| 0/0",
                "la ||| the ||| 0.65 0.65 1 1 ||| 2 2 2 ||| 2:0-0 ||| 2:0 ||| 0/0",
                "maison ||| home ||| 0.15 0.3 0.5 1 ||| 2 1 1 ||| 1:0-0 ||| 1:3 ||| 0/0",
                "maison ||| house ||| 0.15 0.3 0.5 1 ||| 2 1 1 ||| 1:0-0 ||| 1:3 ||| 0/0",
                "une ||| a ||| 0.3 0.3 1 1 ||| 1 1 1 ||| 1:0-0 ||| 1:0 ||| 0/0" }, m_c.Build(ptb, "pt", align));
            Assert.Equal(6, ptb.DontLike);

            // new counts from another corpus take the alignments and orientations of the original table; pairs it
            // lacks are dropped ("maison" was BackwardAdjacent (3) there, it is ForwardAdjacent (0) here)
            string align2 = m_c.Write("corpus2.align", "# Sentence pair (1)", "la maison", "NULL ({ }) the ({ 1 }) house ({ 2 })");
            ptb.InitialExtract(m_c.F("pt2"), align2, false);
            ptb.GatherCounts(m_c.F("pt2"), false);
            Assert.Contains("maison ||| house ||| 1:0-0 ||| 1:0 ||| 1 1 1", File.ReadAllLines(m_c.F("pt2.counts")));
            ptb.RetrieveAlignOrient(m_c.F("pt2"), m_c.F("pt"), false, false);
            Assert.Equal(new[] { "la ||| the ||| 2:0-0 ||| 2:0 ||| 1 1 1 ", "maison ||| house ||| 1:0-0 ||| 1:3 ||| 1 1 1 " },
                File.ReadAllLines(m_c.F("pt2.counts")));
            ptb.FinalizeFeatures(m_c.F("pt2"), align2, false);
            Assert.Equal("maison ||| house ||| 0.3 0.3 1 1 ||| 1 1 1 ||| 1:0-0 ||| 1:3 ||| 0/0", File.ReadAllLines(m_c.F("pt2"))[1]);
        }

        static double[] Round(double[] a)
        {
            return a.Select(x => Math.Round(x, 4)).ToArray();
        }


        [Fact]
        public void WeightedPhraseTableBuilderScoresEachTopicThroughTheSortStandIn()
        {
            // Shell.Run finds asort.exe in the current directory: the stand-in is installed there under that name
            string exe = Path.Combine(Directory.GetCurrentDirectory(), "asort.exe");
            File.Copy(Path.Combine(TestPaths.StubsDir, "asort.py"), exe, true);
            File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            string align = m_c.Write("corpus.align", PhraseCorpus.Corpus);
            // the second pair is half topic 0, half topic 1; the others are topic 0
            string topics = m_c.Write("topics", "1 0", "0.5 0.5", "1 0");
            // Model 1 t-tables "source target p(s|t)" and "target source p(t|s)", NULL first
            string st = m_c.Write("st.ttable", "maison NULL 0.1", "maison house 0.6", "maison home 0.3");
            string ts = m_c.Write("ts.ttable", "house NULL 0.2", "house maison 0.7");
            var scorers = new List<IPhraseScorer> { new ModelOneSrcGivenTgtScorer(st, 0.01f), new ModelOneTgtGivenSrcScorer(ts, 0.01f) };
            try
            {
                new WeightedPhraseTableBuilder(m_c.F("wpt"), WordAlignedPair.Alignments(align), new ExhaustivePhraseExtractor(),
                    new WordSizeChecker(1), scorers, false, topics);
            }
            finally
            {
                File.Delete(exe);
            }
            // src ||| tgt ||| p(t|s) p(s|t) Model1(s|t) Model1(t|s) 2.71828, from the topic-weighted counts
            Func<string, Dictionary<string, double[]>> read = f => File.ReadAllLines(f).Select(l => l.Split(" ||| ")).ToDictionary(
                c => c[0] + " ||| " + c[1], c => c[2].Split(' ').Select(x => double.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray());
            Dictionary<string, double[]> t0 = read(m_c.F("wpt_0")), t1 = read(m_c.F("wpt_1"));
            Assert.Equal(new[] { "bleue ||| blue", "fleur ||| flower", "la ||| the", "maison ||| home", "maison ||| house", "une ||| a" }, t0.Keys);
            Assert.Equal(new[] { 0.6667, 1, 0.7, 0.9, 2.7183 }, Round(t0["maison ||| house"]));
            Assert.Equal(new[] { 0.3333, 1, 0.4, 0.02, 2.7183 }, Round(t0["maison ||| home"]));
            Assert.Equal(new[] { 1, 1, 0.02, 0.02, 2.7183 }, Round(t0["la ||| the"]));          // twice with the same topics
            Assert.Equal(new[] { 1, 1, 0.02, 0.02, 2.7183 }, Round(t0["bleue ||| blue"]));      // three times, with two mixtures
            // topic 1 has no "la" and no "house"
            Assert.Equal(new[] { "bleue ||| blue", "maison ||| home", "une ||| a" }, t1.Keys);
            Assert.Equal(1, t1["maison ||| home"][0], 6);
        }

        [Fact]
        public void CountDiscountingUsesTheCountsOfCounts()
        {
            // joint counts 1 1 1 1 2 2 3: n1 = 4, n2 = 2, n3 = 1
            string counts = m_c.Write("discount.counts", new[] { 1, 1, 1, 1, 2, 2, 3 }.Select((c, i) => $"s{i} ||| t{i} ||| {c}:0-0 ||| {c}:0 ||| {c} {c} {c}").ToArray());
            var param = new ParamPhraseExtraction { DiscountType = PhraseDiscountingType.GTDiscount };
            var gt = new CountDiscounting(counts, param);
            Assert.Equal(2 * 2 / 4.0, gt.ComputeDiscountedCount(1, 1), 12);   // (c + 1) n[c+1] / n[c]
            Assert.Equal(3 * 1 / 2.0, gt.ComputeDiscountedCount(2, 1), 12);
            Assert.Equal(20, gt.ComputeDiscountedCount(20, 1), 12);          // above the limit (10) the count is kept
            param.DiscountType = PhraseDiscountingType.ModifiedGTDiscount;
            var mgt = new CountDiscounting(counts, param);
            Assert.Equal(0.5, mgt.MidifiedDiscountValue, 12);                 // D = n1 / (n1 + 2 n2)
            Assert.Equal(2 - 3 * 0.5 * (1 / 2.0), mgt.ComputeDiscountedCount(2, 1), 12);
            Assert.Equal(3, mgt.ComputeDiscountedCount(3, 1), 12);
            param.DiscountType = PhraseDiscountingType.AbsoluteDiscount;
            Assert.Equal(2 - 0.7, new CountDiscounting(counts, param).ComputeDiscountedCount(2, 1), 12);
        }

        [Fact]
        public void SmoothReorderingSumsTheOrientationCountsByTargetLength()
        {
            // the orientation column holds count:orientation (0 ForwardAdjacent, 9 DiscontinuousForward)
            string table = m_c.Write("reorder.pt",
                "la ||| the ||| 1 1 1 1 ||| 15 15 15 ||| 15:0-0 ||| 12:0 3:9 ||| 0/0",
                "la maison ||| the house ||| 1 1 1 1 ||| 2 2 2 ||| 2:0-0,1-1 ||| 2:0 ||| 0/0",
                "une ||| a ||| 1 1 1 1 ||| 1 1 1 ||| 1:0-0 ||| 1:9 ||| 0/0");
            SmoothReordering.GatherParams(table, m_c.F("reorder.params"), false);
            string[] lines = File.ReadAllLines(m_c.F("reorder.params"));
            Assert.Equal(13, lines.Length);
            Assert.Equal("BackoffByLength", lines[0]);
            Func<int, string> row = i => string.Join(" ", lines[i].Split(' ', StringSplitOptions.RemoveEmptyEntries));
            Assert.Equal("ForwardAdjacent 12 2", row(1));
            Assert.Equal("DiscontinuousForward 4 0", row(10));
            Assert.Equal("Other 0 0", row(12));
        }

        [Fact]
        public void PruningKeepsTheBestTranslationsAndDropsUnlikelyRarePairs()
        {
            // at most 2 translations a source phrase, scored 1 * p1 + 0 * p2, and within 0.4 of the best
            string pit = m_c.Write("pit.pt",
                "maison ||| building ||| 0.1 0.5", "maison ||| house ||| 0.6 0.5", "maison ||| home ||| 0.3 0.5",
                "la ||| the ||| 0.9 0.9", "la ||| there ||| 0.2 0.9");
            PrunePhraseTable.SimplePhrasePruningForPIT(pit, m_c.F("pit.out"), "1_0", 2, 1, 0.4f, "utf-8", "utf-8");
            Assert.Equal(new[] { "maison ||| house ||| 0.6 0.5", "maison ||| home ||| 0.3 0.5", "la ||| the ||| 0.9 0.9" },
                File.ReadAllLines(m_c.F("pit.out")));

            // pairs seen fewer than 3 times go when |log p1(s|t) - log p1(t|s)| (plus both, for a many-to-many singleton)
            // plus the log ratio of their counts passes 1
            string table = m_c.Write("lex.pt",
                "la ||| the ||| 0.65 0.65 1 1 ||| 2 2 2",
                "maison ||| house ||| 0.15 0.3 0.5 1 ||| 2 1 1",                   // 0.69 + 0.69
                "la maison ||| the house ||| 0.3 0.3 0.9 0.9 ||| 1 1 1",          // 0 + 0.21 + 0
                "la maison bleue ||| the blue house ||| 0.3 0.3 0.5 0.5 ||| 1 1 1", // 0 + 1.39 + 0
                "bleue ||| blue ||| 0.7 0.7 0.01 0.9 ||| 3 3 3");                 // seen often enough
            new PrunePhraseTable(0, 3, 1.0, false, true).Prune(table, m_c.F("lex.out"), false);
            Assert.Equal(new[] { "la ||| the ||| 0.65 0.65 1 1 ||| 2 2 2", "la maison ||| the house ||| 0.3 0.3 0.9 0.9 ||| 1 1 1",
                "bleue ||| blue ||| 0.7 0.7 0.01 0.9 ||| 3 3 3" }, File.ReadAllLines(m_c.F("lex.out")));
        }

        [Fact]
        public void ExpanderMapsATableOntoAnotherSegmentationAndMergesTheDuplicates()
        {
            string tok = m_c.Write("seg.tok", "new york", "new-york", "los angeles", "paris");
            string untok = m_c.Write("seg.untok", "newyork", "newyork", "losangeles", "paris");
            string table = m_c.Write("seg.pt", "new york ||| nueva york ||| -1 -2 -3", "new-york ||| nueva york ||| -2 -2 -1",
                "los angeles ||| los angeles ||| -1 -1 -1 ||| 0-0 1-1", "paris ||| paris ||| -1 -1 -1");
            PhraseTableExpanderForDiffSegmentations.ExpandPhraseTable(table, m_c.F("seg.out"), untok, tok, null, new UTF8Encoding(false));
            string[] lines = File.ReadAllLines(m_c.F("seg.out"));
            Assert.Equal(2, lines.Length);   // a source whose segmentation does not change is not in the dictionary
            Assert.Equal("losangeles ||| los angeles ||| -1 -1 -1 ||| 0-0 1-1", lines[0]);
            // the second feature is log-added, the others keep the greater value
            string[] merged = lines[1].Split(" ||| ");
            Assert.Equal(new[] { "newyork", "nueva york" }, merged.Take(2));
            double[] f = merged[2].Split(' ').Select(x => double.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            Assert.Equal(new[] { -1, Math.Round(-2 + Math.Log(2), 3), -1 }, f.Select(x => Math.Round(x, 3)));
        }

        [Fact]
        public void PhrasePairsAndWordPairsRoundTripThroughBinaryFiles()
        {
            string[] table = {
                "maison ||| house ||| 0.15 0.3 0.5 1 ||| 2 1 1 ||| 1:0-0 ||| 1:3 ||| 0/0",
                "la maison ||| the house ||| 0.3 0.3 0.9 0.9 ||| 1 1 1 ||| 1:0-0,1-1 ||| 1:0 2:3 ||| 2/0" };
            var param = new ParamPhraseExtraction();
            List<OnePhrasePair> pairs = PhraseEnum.GetPhrasePairs(m_c.Write("bin.pt", table)).ToList();
            Assert.Equal(table, table.Select(l => new OnePhrasePair(l, param).ToFullString(new DumpParam(), false, null, null)));
            pairs.ForEach(p => p.fDumpProbs = true);
            var io = new BinaryAll<OnePhrasePair>(new OnePhrasePair());
            Assert.Equal(2, io.WriteAll(pairs, m_c.F("pt.bin")));
            Assert.Equal(table, io.ReadAll(m_c.F("pt.bin")).Select(p => p.ToFullString(new DumpParam(), false, null, null)));
            // with the translation-length probabilities and an additional one
            string lengths = "maison ||| house ||| 0.15 0.3 0.5 1 0.25 0.75 0.5 ||| 2 1 1 ||| 1:0-0 ||| 1:3 ||| 0/0";
            var withLengths = new OnePhrasePair(lengths, new ParamPhraseExtraction { UseTranslationLengthFeature = true }) { fDumpProbs = true };
            io.WriteAll(new[] { withLengths }, m_c.F("lengths.bin"));
            Assert.Equal(lengths, io.ReadAll(m_c.F("lengths.bin")).Single().ToFullString(new DumpParam { UseTransLength = true }, false, null, null));

            // word pairs with their lexical probabilities
            string align = m_c.Write("corpus.align", PhraseCorpus.Corpus);
            var wtl = new WordTranslationLexicon(WordAlignedPair.Alignments(align), PhraseTableBuilder.sNull);
            List<DryadWordPair> words = WordTranslationLexicon.WordTranslationCounts(WordAlignedPair.Alignments(align),
                WordTranslationLexicon.BidiInputType.alignments, PhraseTableBuilder.sNull, int.MaxValue, null).ToList();
            Assert.Equal(6, words.Count);
            Assert.Equal(2, words.Single(w => w.source == "la").iJoint);
            foreach (DryadWordPair w in words)
            {
                w.ForwLexProb = wtl.ProbTargetGivenSource(w.source, w.target);
                w.BackwLexProb = wtl.ProbSourceGivenTarget(w.source, w.target);
            }
            var wio = new BinaryAll<DryadWordPair>(new DryadWordPair());
            wio.WriteAll(words, m_c.F("words.bin"));
            DryadWordPair home = wio.ReadAll(m_c.F("words.bin")).Single(w => w.target == "home");
            Assert.Equal("maison home 0.5 1 0", home.ToString());
        }
    }
}
