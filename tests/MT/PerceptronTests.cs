/*
 * Unit tests for the perceptron utilities, using the MTCorpus fixture only for its temporary
 * directory. The first test drives PercepParams through plain and loss-scaled updates, averaging,
 * saving, loading and reading initial weights from a file. The second checks lazy averaging and
 * truncation in DynamicWeightVector, the Pegasos projection and, through reflection, the internal
 * L1 projection. The third checks how FeatVoc codes and locks features and how IntFeatureVector
 * adds, subtracts and normalizes.
 */
using System;
using System.IO;
using System.Linq;
using Common.PerceptronUtil;
using Common.Text;
using Xunit;

namespace Tests.MT
{
    public class PerceptronTests : IClassFixture<MTCorpus>
    {
        readonly MTCorpus m_c;

        public PerceptronTests(MTCorpus c) { m_c = c; }

        /// <summary>
        /// Builds a StrFeatureVector by adding each given name in turn.
        /// </summary>
        static StrFeatureVector Feats(params string[] f)
        {
            var fv = new StrFeatureVector();
            foreach (string s in f)
                fv.Add(s);
            return fv;
        }

        [Fact]
        public void PerceptronMovesTowardTheGoldFeaturesAndAveragesItsWeights()
        {
            var p = new PercepParams(10.0);
            // the system answered with [bad], the gold answer has [good]: two plain updates, then one with loss 2
            p.Update(Feats("[bad]"), Feats("[good]"));
            p.Update(Feats("[bad]", "[x]"), Feats("[good]", "[x]"));
            // Each of the two updates added 1 to [good] and took 1 from [bad]. [x] is on both
            // sides, so its changes cancel.
            Assert.Equal(2.0, p.FWeight("[good]"));
            Assert.Equal(-2.0, p.FWeight("[bad]"));
            Assert.Equal(0.0, p.FWeight("[x]"));
            // passive-aggressive step: tau = loss / |gold - resp| = 2 / sqrt(2)
            p.Update(Feats("[bad]"), Feats("[good]"), 2.0);
            // tau simplifies to sqrt(2), about 1.414, so [good] goes from 2 to about 3.414.
            Assert.Equal(2.0 + Math.Sqrt(2), p.FWeight("[good]"), 12);

            // the average of the weights after each update: (1 + 2 + 3.41) / 3
            PercepParams avg = p.GetAverageParams();
            Assert.Equal((1 + 2 + 2 + Math.Sqrt(2)) / 3, avg.FWeight("[good]"), 12);

            // The path lies inside the fixture's temporary directory, which the fixture deletes on
            // Dispose.
            string file = m_c.F("weights.txt");
            p.Save(file);
            var back = new PercepParams();
            back.Load(file);
            Assert.Equal(p.FWeight("[bad]"), back.FWeight("[bad]"), 12);
            // A feature that is not in the loaded file reads back as weight 0.
            Assert.Equal(0.0, back.FWeight("[unseen]"));

            // initial weights from "s v name weight" lines
            File.WriteAllLines(m_c.F("init.txt"), new[] { "s v LM 0.5", "// comment", "s v TM -1" });
            // The name in each line is looked up in brackets, as [TM]. The // line does not stop
            // the TM line from loading.
            Assert.Equal(-1.0, new PercepParams(10.0, m_c.F("init.txt")).FWeight("[TM]"));
        }

        [Fact]
        public void WeightVectorsAverageLazilyAndPegasosStaysInItsBall()
        {
            var dyn = new DynamicWeightVector();
            var f0 = new FeatureVector();
            f0.Add(0);
            var f1 = new FeatureVector();
            f1.Add(1, 2.0);
            // The flag keeps averaging totals. The noAvg vector below passes false.
            dyn.Update(f0, true);
            dyn.Update(f0, true);
            dyn.Update(f1, true);
            // weights after each update: w0 = 1, 2, 2 and w1 = 0, 0, 2
            IWeightVector avg = dyn.GetAverageWV();
            // The averages work out to (1 + 2 + 2) / 3 = 5/3 for feature 0 and (0 + 0 + 2) / 3 =
            // 2/3 for feature 1.
            Assert.Equal(5.0 / 3, avg.FWeight(0), 12);
            Assert.Equal(2.0 / 3, avg.FWeight(1), 12);
            // The static copy takes the current weights rather than the averaged ones, so feature
            // 1 reads 2.
            var copy = new StaticWeightVector(dyn);
            Assert.Equal(2.0, copy.FWeight(1));
            var noAvg = new DynamicWeightVector();   // without averaging there are no totals to reset
            noAvg.Update(f1, false);
            // Truncate reports true here and leaves feature 1, which was 2 after its update, at 0.
            Assert.True(noAvg.Truncate(1, 1, 5.0));
            Assert.Equal(0.0, noAvg.FWeight(1));

            // Pegasos projects onto the ball of radius 1 / sqrt(lambda)
            var voc = new FeatVoc();
            var peg = new PegasosWeightVector(1.0, voc);
            var big = new FeatureVector();
            big.Add(0, 3.0);
            big.Add(1, 4.0);
            peg.Update(big, false);
            // The update (3, 4) has norm 5, above the radius of 1 for lambda 1, so it is scaled
            // down to (0.6, 0.8).
            Assert.Equal(0.6, peg.FWeight(0), 12);
            Assert.Equal(0.8, peg.FWeight(1), 12);

            // the L1 projection (internal, nothing calls it) shrinks by theta and frees the zeroed features
            var l1 = typeof(FeatVoc).Assembly.GetType("Common.PerceptronUtil.L1Projector");
            var v = new Vocab();
            foreach (string s in new[] { "a", "b", "c" })
                voc.Encode(new Feature(s, v));
            double[] x = { 3, -1, 0.5 };
            // The method is invoked as a static one with the vector, 2.0 and the vocabulary, and
            // it changes x in place. For (3, -1, 0.5) at radius 2, theta is 1: 3 shrinks to 2 and
            // the others fall to 0.
            l1.GetMethod("ProjectOntoL1Ball").Invoke(null, new object[] { x, 2.0, voc });
            Assert.Equal(new[] { 2.0, 0, 0 }, x);
            // The new feature d gets code 1, a code freed by the projection rather than the next
            // unused one.
            Assert.Equal(1, voc.Encode(new Feature("d", v)));
        }

        [Fact]
        public void FeatureVocabularyCodesFeaturesAndAnswersUnknownWhenLocked()
        {
            var v = new Vocab();
            var voc = new FeatVoc();
            var ab = new Feature("a b", v);
            // Codes are given in order of first encoding, starting at 0.
            Assert.Equal(0, voc.Encode(ab));
            Assert.Equal(1, voc.Encode(new Feature("a", v)));
            var again = new Feature("a", v);
            again.Append(v["b"]);
            // A feature built by appending b's word id to "a" finds the code of the one built from
            // "a b", so lookup goes by the word ids.
            Assert.Equal(0, voc[again]);
            Assert.Equal("a b", voc[0].PrettyPrint(v));
            voc.Lock();
            // Once locked, the indexer answers -1 for an unknown feature while Encode throws.
            Assert.Equal(-1, voc[new Feature("c", v)]);
            Assert.Throws<Exception>(() => voc.Encode(new Feature("c", v)));

            var ifv = new IntFeatureVector();
            ifv.Add(ab, 3.0);
            ifv.Add(again, 1.0);
            var other = new IntFeatureVector();
            other.Add(new Feature("a", v), 4.0);
            ifv.Add(other);
            // ab and again are one feature, so it holds 3 + 1 = 4, and other adds 4 to "a". The
            // norm is sqrt(4² + 4²).
            Assert.Equal(Math.Sqrt(16 + 16), ifv.L2Norm(), 12);
            Assert.Equal(1.0, ifv.Normalize().L2Norm(), 12);
            ifv.Subtract(other);
            // Normalize returned a new vector, so ifv still holds 4 for "a b". Subtracting other
            // brings "a" to 0 but keeps its entry.
            Assert.Equal(new[] { 4.0, 0.0 }, ifv.FeatVals().Select(p => p.Second));
        }
    }
}
