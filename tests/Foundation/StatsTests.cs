/*
 * Checks the statistics and randomness helpers against values worked out by hand: running moments
 * with merging and removal, detailed moments, equal-width histograms, Fisher's exact test with its
 * cache, log-likelihood ratios, seeded random generators and a table-driven log add. Most tests
 * use the sample 1, 2, 3, 4, 10 or counts from a 10-sentence corpus so each expected number can be
 * traced.
 */
using System;
using System.IO;
using System.Linq;
using Common.Collections;
using Common.IO;
using Common.MT.PhraseExtraction;
using Common.Numeric;
using Xunit;

namespace Tests.Foundation
{
    public class StatsTests
    {
        [Fact]
        public void OneVarStatsAndDetailedStatsGiveTheMoments()
        {
            var all = new OneVarStats();
            var lo = new OneVarStats();
            var hi = new OneVarStats();
            // Splits the data at 3, so lo gets 1, 2 and hi gets 3, 4, 10; merging them must match
            // all.
            foreach (double d in new[] { 1.0, 2, 3, 4, 10 })
            {
                all.AddItem(d);
                (d < 3 ? lo : hi).AddItem(d);
            }
            Assert.Equal(4.0, all.Mean, 12);
            // Squared deviations from 4 are 9, 4, 1, 0, 36, summing to 50; 50 / 5 = 10, so Var
            // divides by the count, not by count - 1.
            Assert.Equal(10.0, all.Var, 12);
            Assert.Equal(Math.Sqrt(10), all.Stdev, 12);
            Assert.Equal(new[] { 1.0, 10 }, new[] { all.Min, all.Max });
            lo.MergeMe(hi);
            Assert.Equal(new[] { 5, 4.0, 10, 1, 10 }, new[] { lo.Count, lo.Mean, lo.Var, lo.Min, lo.Max }.Select(x => Math.Round(x, 9)));
            // Leaves 1, 2, 3, 4: mean 2.5, squared deviations 2.25 + 0.25 + 0.25 + 2.25 = 5, and 5
            // / 4 = 1.25. Removing the maximum leaves Max unknown, so reading it throws a plain
            // Exception.
            all.RemoveItem(10);
            Assert.Equal(2.5, all.Mean, 12);
            Assert.Equal(1.25, all.Var, 12);
            Assert.Throws<Exception>(() => all.Max);
            hi.MergeMe(all);   // merging one whose extremes were removed
            // Count adds 3 + 4, but since all has lost its extremes, the merged Min must throw.
            Assert.Equal(7, hi.Count);
            Assert.Throws<Exception>(() => hi.Min);
            Assert.Equal(0.0, new OneVarStats(3, 2.0).ComputeNormDensity(3));   // no variance: no density off the mean

            // read once from a stream of lines: the data are right-skewed
            var ds = new DetailedOneVarStats(FileEnum.EnumerateLines(new StringReader("1\n2\n3\n4\n10\n")).Select(double.Parse));
            Assert.Equal(new[] { 5, 20, 4.0, 1, 10 }, new[] { ds.Count, ds.Sum, ds.Mean, ds.Min, ds.Max });
            Assert.Equal(10.0, ds.Variance, 12);
            // Cubed deviations -27, -8, -1, 0, 216 sum to 180, and 180 / 5 = 36; skewness divides
            // that by 10^1.5. Fourth powers 81 + 16 + 1 + 0 + 1296 = 1394, 1394 / 5 = 278.8,
            // divided by the squared variance 100 and less 3 gives the excess kurtosis.
            Assert.Equal(36.0, ds.ThirdCentralMoment, 12);
            Assert.Equal(36 / (10 * Math.Sqrt(10)), ds.Skewness, 12);
            Assert.Equal(278.8 / 100 - 3, ds.Kurtosis, 12);
        }

        [Fact]
        public void HistogramSplitsTheRangeIntoEqualBuckets()
        {
            var h = new Histogram();
            foreach (double d in new[] { 0.0, 1, 2, 3, 4, 5, 6, 7, 8, 10 })
                h.AddItem(d);
            // Zero buckets is refused; with 5 the range 0..10 splits into widths of 2.
            Assert.False(h.CreateHistogram(0));
            Assert.True(h.CreateHistogram(5));
            // Values below the range go to bucket 0, and the maximum 10 goes to the last bucket,
            // 4, not a sixth one.
            Assert.Equal(new[] { 0, 0, 2, 4, 4 }, new[] { -3.0, 0, 4.5, 9.9, 10 }.Select(h.FindBucket));
            Assert.Equal(new Pair<double, double>(4, 6), h.Bounds(2));
            // Each bucket holds two values (0 and 1, 2 and 3, 4 and 5, 6 and 7, 8 and 10); the
            // count is the first word after ')' on each line of ToString2.
            Assert.Equal(new[] { "2", "2", "2", "2", "2" }, h.ToString2().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split(')')[1].Trim().Split(' ')[0]));
        }

        [Fact]
        public void FishersExactTestGivesTheHypergeometricTail()
        {
            // 10 sentences, e in 3, f in 3: P(joint >= 3) = 1/C(10,3), P(joint >= 2) = (3*7 + 1)/120
            Assert.Equal(Math.Log(1 / 120.0), FishersExactTest.LogprobOfNullHyp(10, 3, 3, 3), 1e-8);
            Assert.Equal(Math.Log(22 / 120.0), FishersExactTest.LogprobOfNullHyp(10, 3, 3, 2), 1e-8);
            // A lower bound of 0 covers every outcome, so the log-probability is log 1 = 0.
            Assert.Equal(0.0, FishersExactTest.LogprobOfNullHyp(10, 3, 3, 0), 1e-8);

            var fet = new FisherExactTest(10);
            double v;
            // The bool reports whether the value was already cached; v is filled either way.
            Assert.False(fet.getFisherValue(new Triple<int, int, int>(3, 3, 2), out v));
            Assert.Equal(Math.Log(22 / 120.0), v, 1e-8);
            Assert.True(fet.getFisherValue(new Triple<int, int, int>(3, 3, 2), out v));   // now cached
            // (1, 1, 1) has log-probability ln 0.1, about -2.30; (3, 3, 2) at about -1.70 lies
            // above it and counts, while (1, 1, 1) itself and (3, 3, 3) at ln(1/120), about -4.79,
            // do not.
            Assert.False(fet.isFisherRareEvent(new Triple<int, int, int>(1, 1, 1)));
            Assert.True(fet.isFisherRareEvent(new Triple<int, int, int>(3, 3, 2)));       // likelier than a (1,1,1) coincidence
            Assert.False(fet.isFisherRareEvent(new Triple<int, int, int>(3, 3, 3)));
            fet.getFisherValue(new Triple<int, int, int>(8, 4, 4), out v);               // counts beyond the corpus are clamped to (6,4,4)
            Assert.Equal(FishersExactTest.LogprobOfNullHyp(10, 6, 4, 4), v, 12);
        }

        [Fact]
        public void LogLikelihoodRatioIsZeroForIndependenceAndPositiveForAssociation()
        {
            // With 2 of 4 sentences for each word and 1 joint, 1/4 = 1/2 * 1/2, so the ratio is
            // exactly 0.
            Assert.Equal(0.0, LogLikelihoodRatio.LLR(2, 2, 1, 4), 12);
            // s and t always together in 2 of 4 sentences: 4 ln 2
            Assert.Equal(4 * Math.Log(2), LogLikelihoodRatio.LLR(2, 2, 2, 4), 12);
            // p = 0 with no successes must give 0, not a NaN from 0 * log 0.
            Assert.Equal(0.0, LogLikelihoodRatio.BinomialLogLikelihood(0, 5, 0));
            // The arguments read as (p, n, k): k ln p + (n - k) ln(1 - p), with no binomial
            // coefficient term.
            Assert.Equal(3 * Math.Log(0.25) + Math.Log(0.75), LogLikelihoodRatio.BinomialLogLikelihood(0.25, 4, 3), 12);
        }

        [Fact]
        public void RandomGeneratorsRepeatForTheSameSeed()
        {
            var a = new MersenneTwister(42);
            var b = new MersenneTwister(42);
            var c = new MersenneTwister(43);
            uint[] sa = Enumerable.Range(0, 1500).Select(i => a.NextRandom()).ToArray();   // past one 624-word refill
            Assert.Equal(sa, Enumerable.Range(0, 1500).Select(i => b.NextRandom()));
            Assert.NotEqual(sa.Take(10), Enumerable.Range(0, 10).Select(i => c.NextRandom()));
            // Near-unique output over 1500 draws shows the generator does not fall into a short
            // cycle.
            Assert.True(sa.Distinct().Count() > 1490);
            // Reseeding restarts the same sequence.
            a.InitializeGenerator(42);
            Assert.Equal(sa[0], a.NextRandom());
            Assert.NotEqual(0u, new MersenneTwister(0).NextRandom());   // the state is twisted before the first output

            var r1 = new MersenneTwister(7);
            // Only 5, 6 and 7 appear in 2000 draws, so the upper bound 8 is excluded.
            int[] ints = Enumerable.Range(0, 2000).Select(i => RandomUtils.NextInt(r1, 5, 8)).ToArray();
            Assert.Equal(new[] { 5, 6, 7 }, ints.Distinct().OrderBy(i => i));
            double[] ds = Enumerable.Range(0, 2000).Select(i => RandomUtils.NextDouble(r1, -1, 1)).ToArray();
            Assert.True(ds.All(d => d >= -1 && d <= 1) && Math.Abs(ds.Average()) < 0.1);
            var r2 = new MersenneTwister(7);
            Assert.Equal(ints, Enumerable.Range(0, 2000).Select(i => RandomUtils.NextInt(r2, 5, 8)));
            // With all the weight on index 2, the draw must pick 2.
            Assert.Equal(2, RandomUtils.NextMultinomial(r2, new[] { 0.0, 0.0, 1.0 }));
            var sr1 = new StandardRandom(3);
            var sr2 = new StandardRandom(3);
            Assert.Equal(Enumerable.Range(0, 20).Select(i => sr1.NextRandom()), Enumerable.Range(0, 20).Select(i => sr2.NextRandom()));
        }

        [Fact]
        public void LogAddTableMatchesExactLogAdd()
        {
            var t = new LogAddTable();
            foreach (double[] ab in new[] { new[] { -1.0, -1.0 }, new[] { -2.0, -0.3 }, new[] { -50.0, -45.5 }, new[] { 0.0, -20.0 } })
            {
                // Exact log(e^a + e^b), written as max + log(1 + e^-|a - b|) so the exponentials
                // cannot overflow.
                double exact = Math.Max(ab[0], ab[1]) + Math.Log(1 + Math.Exp(-Math.Abs(ab[0] - ab[1])));
                Assert.Equal(exact, t.LogAdd(ab[0], ab[1]), 1e-3);
                // The float overload must match within the same 1e-3.
                Assert.Equal(exact, t.LogAdd((float)ab[0], (float)ab[1]), 1e-3);
            }
            Assert.Equal(-1.0, t.LogAdd(-1.0, -40.0));           // beyond the table: the larger one
            // Negative infinity adds nothing.
            Assert.Equal(-1.0, t.LogAdd(-1.0, double.NegativeInfinity));
            double[] rgd = { -1.0, -2.0, -3.0, double.NegativeInfinity, 99 };
            // Only the first 4 entries are summed, so the 99 is ignored and negative infinity
            // contributes nothing; the looser 2e-3 allows the table's error to add up over several
            // steps.
            Assert.Equal(Math.Log(Math.Exp(-1) + Math.Exp(-2) + Math.Exp(-3)), t.LogAdd(rgd, 4), 2e-3);
        }
    }
}
