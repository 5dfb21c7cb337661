/*
 * Tests phrase-pair extraction from word-aligned sentence pairs and the table-building steps
 * around it: consistent phrases, reordering orientations, factoid and bracket pairing,
 * discontiguous phrase counts, table parsing and dumping, and decoder-side filtering hooks. Each
 * case is a small hand-written GIZA-style record read through WordAlignedPair, so the expected
 * phrases can be traced by hand. All tests share one PhraseCorpus fixture, whose temp folder holds
 * the config, alignment and count files they write and read back. The Phrases helper renders and
 * sorts the pairs, so two extractors' outputs compare as plain lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common.MT.DiscPhrases;
using Common.MT.PhrasalDecoder;
using Common.MT.PhraseExtraction;
using Common.MT.WordAlignment;
using Xunit;

namespace Tests.PhraseExtraction
{
    /// <summary>
    /// xUnit builds one PhraseCorpus for every test in this class and disposes it after the last
    /// one, which deletes its temp folder.
    /// </summary>
    public class ExtractorTests : IClassFixture<PhraseCorpus>
    {
        /// <summary>
        /// Its Builder rewrites pe.config on each call, so a builder only sees the config lines
        /// passed in that same call.
        /// </summary>
        readonly PhraseCorpus m_c;

        public ExtractorTests(PhraseCorpus c) { m_c = c; }

        // "de" is linked to NULL and "does" to nothing; "not" is linked to both "ne" and "pas"
        const string Negation = "# Sentence pair (1)\nil ne mange pas de pain\nNULL ({ 5 }) he ({ 1 }) does ({ }) not ({ 2 4 }) eat ({ 3 }) bread ({ 6 })\n";

        /// <summary>
        /// Wraps the text in a StringReader, so a sentence pair can be written inline without an
        /// alignment file.
        /// </summary>
        static WordAlignedPair Read(string s) { return WordAlignedPair.ReadAlignment(new StringReader(s)); }

        static List<string> Phrases(IPhraseExtractor ipe, WordAlignedPair wap, int size, bool fIncludeBoundaryUnaligned)
        {
            // An ordinal sort makes the expected arrays independent of culture: "il ne mange pas
            // ||| ..." sorts before "il ||| he" because 'n' (0x6E) is below '|' (0x7C).
            return ipe.Phrases(wap, new WordSizeChecker(size), fIncludeBoundaryUnaligned).Select(pb => pb.PrettyPrint(wap)).OrderBy(s => s, StringComparer.Ordinal).ToList();
        }

        [Fact]
        public void ExhaustiveAndOptimizedExtractorsFindTheSameConsistentPhrases()
        {
            WordAlignedPair wap = Read(Negation);
            // The pair has six source and five target words, so a size limit of 7 bounds neither
            // side.
            List<string> all = Phrases(new ExhaustivePhraseExtractor(), wap, 7, true);
            Assert.Equal(all, Phrases(new OptimizedPhraseExtractor(), wap, 7, true));
            Assert.Equal(14, all.Count);
            Assert.Contains("il ||| he does", all);                           // unaligned words at the edges are taken in
            // Both edges here grow over unaligned words: "de" on the source side and "does" on the
            // target side.
            Assert.Contains("ne mange pas de ||| does not eat", all);
            Assert.DoesNotContain("ne mange ||| not eat", all);                // "not" is also linked to "pas"

            // without the unaligned edges, only the phrases whose four edge words are linked
            Assert.Equal(new[] { "il ne mange pas de pain ||| he does not eat bread", "il ne mange pas ||| he does not eat", "il ||| he",
                "mange ||| eat", "ne mange pas de pain ||| not eat bread", "ne mange pas ||| not eat", "pain ||| bread" },
                Phrases(new ExhaustivePhraseExtractor(), wap, 7, false));
            // the size checker bounds both sides
            Assert.Equal(new[] { "de pain ||| bread", "il ||| he", "il ||| he does", "mange ||| eat", "pain ||| bread" },
                Phrases(new OptimizedPhraseExtractor(), wap, 2, true));
        }

        [Fact]
        public void HierarchicalReorderingReadsTheOrientationsFromThePhraseCorners()
        {
            // The config line switches on hierarchical lexicalized reordering, which the
            // orientations below depend on.
            PhraseTableBuilder ptb = m_c.Builder("HierarchicalLexReordering = true");
            // ReadAlignment takes the first record of Corpus only.
            WordAlignedPair wap = WordAlignedPair.ReadAlignment(new StringReader(PhraseCorpus.Corpus));   // la maison bleue / the blue house
            // ToDictionary throws on a repeated key and Single on more than one orientation, so
            // each source phrase of this pair must yield exactly one pair with one orientation.
            Dictionary<string, Orientation> o = ptb.ExtractPhrases(new OptimizedPhraseExtractor(), new WordSizeChecker(7), wap, 1)
                .ToDictionary(p => p.sSrc, p => p.sOrient.Keys.Single());
            Assert.Equal(Orientation.MonotoneGlobal, o["la"]);                // follows the sentence start
            Assert.Equal(Orientation.MonotoneGlobal, o["maison bleue"]);      // follows "la ||| the", which starts at the start
            Assert.Equal(Orientation.Swap, o["maison"]);                      // "bleue ||| blue" ends just before it, on its right
            Assert.Equal(Orientation.DiscontinuousForward, o["bleue"]);       // "la ||| the" ends before it, further left
            // In this pair target x links to source d, y to a, z to b, and source c has no link.
            Dictionary<string, Orientation> b = m_c.Builder().ExtractPhrases(new OptimizedPhraseExtractor(), new WordSizeChecker(7),
                WordAlignedPair.ReadAlignment(new StringReader("# Sentence pair (1)\na b c d\nNULL ({ }) x ({ 4 }) y ({ 1 }) z ({ 2 })\n")), 1)
                .ToDictionary(p => p.sSrc + " ||| " + p.sTgt, p => p.sOrient.Keys.Single());
            Assert.Equal(Orientation.BackwardAdjacent, b["a b ||| y z"]);   // only the unaligned "c" lies between the spans
        }

        [Fact]
        public void FactoidsAndBracketsMustBePairedWithTheirOwnKind()
        {
            // Each call to Builder rewrites the config, so this builder's FactoidDict reflects
            // UseFactoid = Full.
            PhraseTableBuilder ptb = m_c.Builder("UseFactoid = Full");   // "$number" is the number factoid's class token
            // Doubled braces in the interpolated string emit the literal "({ })" link lists; only
            // {tgt} is substituted, and reading with FactoidDict lets "$number" be recognized.
            Func<string, IEnumerable<string>> kept = tgt => ptb.ExtractPhrases(new OptimizedPhraseExtractor(), new WordSizeChecker(7),
                WordAlignedPair.ReadAlignment(new StringReader($"# Sentence pair (1)\n$number ans\nNULL ({{ }}) {tgt} ({{ 1 }}) years ({{ 2 }})\n"), ptb.FactoidDict), 1)
                .Select(p => p.sSrc + " ||| " + p.sTgt);
            // With a plain word opposite "$number", every pair holding the class token is dropped
            // and only "ans ||| years" remains.
            Assert.Equal(new[] { "ans ||| years" }, kept("twenty"));
            Assert.Equal(new[] { "$number ans ||| $number years", "$number ||| $number", "ans ||| years" }, kept("$number").OrderBy(x => x, StringComparer.Ordinal));

            // Each bracket kind needs its own partner on the other side, but the kinds may come in
            // any order.
            Assert.True(PhraseTableBuilder.PairsMatched("( a ) [ b ]", "[ c ] ( d )", false));
            // An unclosed "(" with no partner on the target side fails.
            Assert.False(PhraseTableBuilder.PairsMatched("( a", "b", false));
            Assert.False(PhraseTableBuilder.PairsMatched("<a1> x </a1>", "<b1> y </b1>", true));   // tags must be the same
            // The same tag pair may sit elsewhere among the words on the other side.
            Assert.True(PhraseTableBuilder.PairsMatched("<a1> x </a1>", "y <a1> </a1>", true));
        }

        [Fact]
        public void DiscontiguousPhrasesAreExtractedAndCounted()
        {
            // Write returns the full path, which Alignments then reads record by record.
            string align = m_c.Write("negation.align", Negation);
            // The output files are named from the "disc" prefix; the counts read below are in
            // "disc.counts".
            new DiscPhrasesBuilder().Extract(m_c.F("disc"), WordAlignedPair.Alignments(align), 4, 1, 4, 40);
            // src ||| tgt ||| count:alignment ||| joint count(tgt) count(src); X marks a gap
            string[] counts = File.ReadAllLines(m_c.F("disc.counts"));
            // Alignment positions count from the span start, gap words included: in "ne X pas", ne
            // is 0 and pas is 2, and both link to "not" at 0.
            Assert.Contains("ne X pas ||| not ||| 1:0-0,2-0 ||| 1 1 1", counts);
            Assert.Contains("il X pas ||| he X not ||| 1:0-0,1-2,3-2 ||| 1 2 1", counts);
            Assert.Contains("il ne X pas ||| he X not ||| 1:0-0,1-2,3-2 ||| 1 2 1", counts);
            Assert.Contains("ne mange pas ||| not eat ||| 1:0-0,1-1,2-0 ||| 1 2 1", counts);
            Assert.Contains("il X mange pas ||| he X not eat ||| 1:0-0,1-2,2-3,3-2 ||| 1 1 1", counts);   // one gap, then two words
            Assert.Equal(17, counts.Length);
        }

        [Fact]
        public void PhraseEnumGroupsTheTableAndTheCountersCountPhrases()
        {
            // Two malformed "une" lines come before the valid one, so grouping must skip them and
            // still keep the third.
            string table = m_c.Write("enum.pt",
                "maison ||| home ||| 0.15 0.3 0.5 1 ||| 2 1 1 ||| 1:0-0 ||| 1:3 ||| 0/0",
                "maison ||| house ||| 0.15 0.3 0.5 1 ||| 2 1 1 ||| 1:0-0 ||| 1:3 ||| 0/0",
                "une ||| a ||| 0.3 0.3 ||| 1 1 1",                                     // too few probabilities
                "une ||| a ||| 0.3 0.3 1 1 ||| 1 1 2",                                 // a joint count above the source count
                "une ||| a ||| 0.3 0.3 1 1 ||| 1 1 1");
            List<PhraseGroup> groups = PhraseEnum.GetPhraseGroups(table).ToList();
            Assert.Equal(new[] { "maison", "une" }, groups.Select(g => g.sSource));
            // The source count is the first number of the "2 1 1" count column.
            Assert.Equal(2, groups[0].nSourceCount);
            Assert.Equal(new[] { "home", "house" }, groups[0].listRHS.Select(r => r.sTarget));
            Assert.Single(groups[1].listRHS);
            // The first pair's orientation column "1:3" is code 3, which is BackwardAdjacent.
            OnePhrasePair p = PhraseEnum.GetPhrasePairs(table).First();
            Assert.Equal(new object[] { 0.15, 2, 1, 1, Orientation.BackwardAdjacent }, new object[] { p.dFwdMLE, p.iSource, p.iTarget, p.iJoint, p.sOrient.Keys.Single() });

            var pc = new PhraseCounter();
            // Counts are keyed by the whole phrase string, so adding "la maison" gives "maison"
            // nothing, and an unseen key reads as 0.
            pc.Increment("la maison");
            pc.Increment("la maison");
            pc.Increment("la");
            Assert.Equal(new[] { 2, 1, 0, 0 }, new[] { "la maison", "la", "maison", "la fleur" }.Select(s => pc[s]));
            var tc = new PhraseTopicCounter();
            // Topic vectors are summed element by element: {1, 0} + {0.5, 0.5} = {1.5, 0.5}; an
            // unseen phrase reads as null rather than a zero vector.
            tc.Increment("la maison", new[] { 1f, 0f });
            tc.Increment("la maison", new[] { 0.5f, 0.5f });
            Assert.Equal(new[] { 1.5f, 0.5f }, tc["la maison"]);
            Assert.Null(tc["maison"]);
        }

        [Fact]
        public void LineParsersSplitTheColumnsAndDumpParamShapesTheOutput()
        {
            var param = new ParamPhraseExtraction();
            // A count-file line has five columns; sPhrasePairOnly keeps the first two with their
            // trailing separator.
            var cf = new CountFileLineParse("la maison ||| the house ||| 1:0-0,1-1 ||| 1:0 ||| 1 2 3", param);
            Assert.Equal(new[] { "la maison", "the house", "1:0-0,1-1", "1:0", "1 2 3", "la maison ||| the house |||" },
                new[] { cf.sLhs, cf.sRhs, cf.sAligns, cf.sOrients, cf.sCounts, cf.sPhrasePairOnly });
            // A line with only three columns is rejected with an exception.
            Exception e = Assert.Throws<Exception>(() => new CountFileLineParse("la ||| the ||| 1 1 1", param));
            Assert.StartsWith("Failed to parse", e.Message);

            string line = "la maison ||| the house ||| 0.5 0.25 1 1 ||| 4 2 1 ||| 1:0-0,1-1 ||| 1:0 ||| 0/0";
            var pt = new PhraseTableLineParse(line);
            pt.CompleteParsing();
            pt.ComputeScore();
            Assert.Equal(new[] { "la maison", "the house", "4 2 1", "1:0-0,1-1", "1:0" }, new[] { pt.sLhs, pt.sRhs, pt.sCounts, pt.sAligns, pt.sOrients });
            // The score is the log of the product of the first two probabilities: log(0.5 · 0.25)
            // = log 0.125 ≈ −2.079.
            Assert.Equal(Math.Log(0.5 * 0.25), pt.score, 12);

            // With channel weights 1 1 0 0 below, the single score is log 0.5 + log 0.25 ≈ −2.079,
            // printed with g4 in place of the four probabilities.
            var opp = new OnePhrasePair(line, param);
            // the backward table swaps the sides, the two directions of each probability and the counts
            Assert.Equal("the house ||| la maison ||| 0.25 0.5 1 1 ||| 2 4 1 ||| 1:0-0,1-1 ||| 1:0 ||| 0/0",
                opp.ToFullString(new DumpParam { Fwd = false }, false, null, null));
            // equal-weight pruning drops the alignment and orientation columns
            Assert.Equal("la maison ||| the house ||| 0.5 0.25 1 1 ||| 4 2 1",
                opp.ToFullString(new DumpParam { EqualWeightPruning = 1 }, false, null, null));
            // with channel weights one total log score stands for the probabilities
            Assert.Equal($"la maison ||| the house ||| {Math.Log(0.5) + Math.Log(0.25):g4} ||| 4 2 1 ||| 1:0-0,1-1 ||| 1:0 ||| 0/0",
                opp.ToFullString(new DumpParam(), false, new[] { 1f, 1f, 0f, 0f }, null));
        }

        [Fact]
        public void PhrasalDecoderHooksKeepFactoidsAndDropForeignScriptSwearingAndLopsidedPairs()
        {
            // A Chinese source with an English target selects the Han checks used below.
            var h = new PhrasalDecoderHooks("CHS", "ENU");
            Assert.True(h.IsGoodPhrasePair("房子", "house"));
            Assert.True(h.IsGoodPhrasePair("$number", "$number"));              // a factoid class token passes
            Assert.False(h.IsGoodPhrasePair("$numbr", "$numbr"));               // any other Latin source is not Chinese
            Assert.False(h.IsGoodPhrasePair("好", "fuck"));                      // swearing the source does not
            // Six source words against one target word break the length ratio.
            Assert.False(h.IsGoodPhrasePair("一 二 三 四 五 六", "one"));          // more than 5 times as long
            var pairs = new List<OnePhrasePair> { new OnePhrasePair("房子", "房子 house"), new OnePhrasePair("房子", "房屋 house") };
            h.IsGoodPair(pairs);                                                 // Han on the target side must be copied
            // The first target repeats the source's Han word, so it stays; "房屋" does not appear in
            // the source, so the second pair is pruned.
            Assert.Equal(new[] { false, true }, pairs.Select(p => p.fPruned));

            // For a Chinese source, all-Latin text counts as not to be translated; text with Han
            // characters does not.
            Assert.True(h.DontTranslate("hello"));
            Assert.False(h.DontTranslate("你好 2"));
            Assert.False(new PhrasalDecoderHooks("RUS", "ENU").DontTranslate("hello"));   // Russian is exempt
            // Each lone lowercase "i" is uppercased for an English target; the French-target hooks
            // leave it as is.
            Assert.Equal("I think I am in", h.UpperCaseI("i think i am in"));
            Assert.Equal("i think", new PhrasalDecoderHooks("ENU", "FRA").UpperCaseI("i think"));
            var que = new List<OnePhrasePair> { new OnePhrasePair("que", "that") };
            Assert.True(new PhrasalDecoderHooks("SPA", "ENU").NonKoreanGoodEntry(que));   // no tag dictionary loaded
            // With no tag dictionary loaded, the entry is kept and stays unpruned.
            Assert.False(que[0].fPruned);
        }
    }
}
