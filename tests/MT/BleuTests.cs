/*
 * Tests the BLEU tools: whole-file and sentence scores against hand-computed n-gram counts, count
 * clipping, the brevity penalty, reference-length choices and the candidate comparers. It also
 * checks that the incremental scorer and the automaton scorer reproduce the whole-sentence counts,
 * and that minimum-Bayes-risk selection prefers the consensus hypothesis. Files are written under
 * the shared MTCorpus fixture's directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common.Collections;
using Common.MT.BLEU;
using Common.MT.Reranking;
using Common.Text;
using Xunit;

namespace Tests.MT
{
    public class BleuTests : IClassFixture<MTCorpus>
    {
        readonly MTCorpus m_c;

        public BleuTests(MTCorpus c) { m_c = c; }

        [Fact]
        public void FileBleuIsOneForIdenticalFilesAndTheHandComputedValueOtherwise()
        {
            // Scoring the German file against itself gives BLEU 1, and every line is counted as a
            // sentence.
            BleuFeatures same = BleuUtils.ComputeFileBleuScore(4, m_c.F("de"), m_c.F("de"), BleuFeatures.ReferenceLength.Shortest);
            Assert.Equal(1.0, same.BleuScore(), 12);
            Assert.Equal(MTCorpus.German.Length, same.m_sent);

            // two references per segment; the empty test line counts as untranslated
            File.WriteAllLines(m_c.F("refs"), new[] { "the cat is on the mat", "there is a cat on the mat", "a dog", "the dog" });
            // Two references per segment come from consecutive lines of refs, so its four lines
            // serve the two test lines.
            File.WriteAllLines(m_c.F("test"), new[] { "The cat sat on the mat", "" });
            BleuFeatures bf = BleuUtils.CSComputeFileBleuScore(2, false, BleuFeatures.ReferenceLength.Closest, 2, m_c.F("refs"), m_c.F("test"), "");
            // unigrams the(2) cat on mat: 5/6; bigrams "the cat", "on the", "the mat": 3/5; closest reference: 6 words
            Assert.Equal(new[] { 5.0, 3.0 }, bf.MatchedNGrams);
            // The six-word output has 6 unigrams and 5 bigrams. The closest reference also has 6
            // words, so there is no brevity penalty and BLEU is sqrt(5/6 · 3/5) = sqrt(0.5).
            Assert.Equal(new[] { 6.0, 5.0 }, bf.NGrams);
            Assert.Equal(Math.Sqrt(5.0 / 6 * 3.0 / 5), bf.BleuScore(), 12);
            Assert.Equal(1, bf.m_Untranslated);
            // case-sensitive: "The" no longer matches
            bf = BleuUtils.CSComputeFileBleuScore(2, true, BleuFeatures.ReferenceLength.Closest, 2, m_c.F("refs"), m_c.F("test"), "");
            // Dropping "The" removes one unigram match and the "the cat" bigram match.
            Assert.Equal(new[] { 4.0, 2.0 }, bf.MatchedNGrams);
        }

        [Fact]
        public void SentenceBleuClipsCountsAndPenalizesShortOutput()
        {
            var clipped = new BleuFeatures(2, "the the the", "the cat", BleuFeatures.ReferenceLength.Shortest);
            // The reference holds "the" once, so only one of the three is credited.
            Assert.Equal(1.0, clipped.MatchedNGrams[0]);
            var shortOut = new BleuFeatures(2, "the cat", new[] { "the cat sat", "the cat sat down" }, BleuFeatures.ReferenceLength.Shortest);
            // All precisions are 1, so the score is the brevity penalty alone: the output has 2
            // words and the shortest reference 3, giving exp(1 - 3/2).
            Assert.Equal(Math.Exp(1 - 3.0 / 2), shortOut.BleuScore(), 12);
            var average = new BleuFeatures(2, "the cat", new[] { "the cat sat", "the cat sat down" }, BleuFeatures.ReferenceLength.Average);
            // The average of the reference lengths 3 and 4 is 3.5.
            Assert.Equal(3.5, average.RefLen);
            // With MinWordErrors the score is 1 - WER: one substitution in three words gives 2/3.
            Assert.Equal(2.0 / 3, new BleuFeatures(2, "a b c", "a b d", BleuFeatures.ReferenceLength.MinWordErrors).BleuScore(), 12);   // 1 - WER
            Assert.Equal(0.0, new BleuFeatures(2, "", "the cat", BleuFeatures.ReferenceLength.Shortest).BleuScore());   // empty output

            // the comparers rank the better candidate first
            var list = new List<BleuFeatures> { clipped, shortOut };
            list.Sort(new BleuFeaturesComparerLexico());
            Assert.Same(shortOut, list[0]);
            // Reversing first puts clipped in front, so the second sort really has to move
            // shortOut.
            list.Reverse();
            list.Sort(new BleuFeaturesComparerBestAvail());
            Assert.Same(shortOut, list[0]);
        }

        [Fact]
        public void IncrementalScorersAgreeWithTheWholeSentenceScores()
        {
            var v = new Vocab();
            List<int> reference = VocabUtils.Tokenize("the old dog eats the bone", v).ToList();
            List<int> hyp = VocabUtils.Tokenize("the dog eats the old bone", v).ToList();
            var whole = new BleuFeatures(4);
            whole.ComputeFeats(hyp, new List<List<int>> { reference }, BleuFeatures.ReferenceLength.Shortest);

            var inc = new IncrementalBleuFeatures(4, reference, false);
            // Append returns a new scorer, which replaces inc at each word.
            foreach (int w in hyp)
                inc = inc.Append(w);
            Assert.Equal(whole.MatchedNGrams, inc.MatchedNGrams);
            Assert.Equal(whole.NGrams, inc.NGrams);

            var machine = new BleuMachine(new[] { reference }, 4, v);
            BleuFeatures fsa = machine.ComputeFeats(hyp);
            Assert.Equal(whole.MatchedNGrams, fsa.MatchedNGrams);
            // The automaton's scores must match the whole-sentence ones at order 4 and, below, at
            // order 2.
            Assert.Equal(whole.BleuScore(3), fsa.BleuScore(3), 12);
            var whole2 = new BleuFeatures(2);
            whole2.ComputeFeats(hyp, new List<List<int>> { reference }, BleuFeatures.ReferenceLength.Shortest);
            Assert.Equal(whole2.MatchedNGrams, new BleuMachine(new[] { reference }, 2, v).ComputeFeats(hyp).MatchedNGrams);

            // WER: "old" deleted and inserted again: two edits against six words
            var wer = new IncrementalWER(reference, false).Append(hyp);
            Assert.Equal(2, wer.EditCount);
            Assert.Equal(2.0 / 6, wer.WER, 12);
        }

        [Fact]
        public void MinimumBayesRiskPicksTheConsensusOverTheSingleMostLikely()
        {
            var hyps = new List<KeyValuePair<string, double>>
            {
                new KeyValuePair<string, double>("x y z w", Math.Log(0.4)),
                new KeyValuePair<string, double>("a b c d", Math.Log(0.3)),
                new KeyValuePair<string, double>("a b c d e", Math.Log(0.3)),
            };
            // Index 1, "a b c d", shares most n-grams with "a b c d e", so together they carry 0.6
            // of the mass against 0.4 for "x y z w". The consensus wins over the single most
            // likely hypothesis.
            Assert.Equal(1, MinimumBayesRisk.BleuMBR(hyps, 1.0));

            var refsAndHyps = new List<Pair<List<string>, List<KeyValuePair<string, double>>>>
            {
                new Pair<List<string>, List<KeyValuePair<string, double>>>(new List<string> { "a b c d" }, hyps),
            };
            double scale = MinimumBayesRisk.BleuFindScaleFactor(refsAndHyps, false);
            // The search is only checked to return a scale between 1 and 128.
            Assert.InRange(scale, 1, 128);
        }
    }
}
