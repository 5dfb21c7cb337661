/*
 * Tests the vocabulary that turns words into dense integer ids, its binary save and load, the
 * mapper between two vocabularies, and two gradient optimizers. Budgeted caps each function at
 * 1000 evaluations, so a run that fails to converge throws instead of spinning. Quadratic and
 * Logistic add into the gradient array rather than overwriting it, so their expected minima assume
 * the array starts at zero on each call.
 */
using System;
using System.IO;
using Common.IO;
using Common.Numeric;
using Common.Optimization;
using Common.Text;
using Xunit;

namespace Tests.Foundation
{
    public class VocabOptimizerTests
    {
        [Fact]
        public void VocabAddsOnlyWhileUnlocked()
        {
            Vocab v = new Vocab(false);
            // While unlocked, the indexer adds unseen words with the next id, starting at 0;
            // Lookup never adds and answers -1.
            Assert.Equal(0, v["a"]);
            Assert.Equal(1, v["b"]);
            Assert.Equal(0, v["a"]);
            Assert.Equal(-1, v.Lookup("c"));
            Assert.Equal(2, v.Count);

            // After Lock neither the indexer nor Encode adds: unseen words give -1 and Count stays
            // 2, while known words still resolve.
            v.Lock();
            Assert.Equal(-1, v["c"]);
            Assert.Equal(-1, v.Encode("c"));
            Assert.Equal(1, v["b"]);
            Assert.Equal(2, v.Count);
            Assert.False(v.IsInVocab("c"));
        }

        [Fact]
        public void VocabBinaryRoundTripKeepsIds()
        {
            Vocab v = new Vocab();
            // Ids follow first appearance, so the is 0 and cat is 1; the second the adds nothing,
            // leaving 5 words.
            VocabUtils.TokenizeToArray("the cat sat on the mat", v);
            string path = Path.GetTempFileName();
            try
            {
                using (SerializationBuffer sb = new SerializationBuffer(path, FileAccess.Write))
                    v.SaveBinary(sb);
                Vocab w = new Vocab(false);
                // Loading into a fresh vocabulary must reproduce each id, checked both by Lookup
                // and by the id-to-word indexer.
                using (SerializationBuffer sb = new SerializationBuffer(path, FileAccess.Read))
                    w.LoadBinary(sb);
                Assert.Equal(5, w.Count);
                foreach (string s in new[] { "the", "cat", "sat", "on", "mat" })
                    Assert.Equal(v.Lookup(s), w.Lookup(s));
                Assert.Equal("cat", w[1]);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void VocabMapperMapsByString()
        {
            Vocab outside = new Vocab();
            Vocab inside = new Vocab();
            VocabUtils.TokenizeToArray("x y z", outside);
            VocabUtils.TokenizeToArray("z x", inside);
            // Maps ids of outside to ids of inside by matching strings: inside holds z = 0 and x =
            // 1, so x maps to 1, z to 0, and y and Unk, missing from inside, to -1.
            VocabMapper map = new VocabMapper(outside, inside);

            Assert.Equal(1, map[outside["x"]]);
            Assert.Equal(0, map[outside["z"]]);
            Assert.Equal(-1, map[outside["y"]]);
            Assert.Equal(-1, map[outside.Unk]);
            // TargetToSource goes the other way.
            Assert.Equal(outside["z"], map.TargetToSource(0));

            // y was already answered as -1; after y joins inside with id 2, Flush is called so the
            // mapper sees the new id.
            inside.Encode("y");
            map.Flush();
            Assert.Equal(2, map[outside["y"]]);

            // With EncodeDuringMapping on, an unknown word is added to inside: outside["w"] first
            // adds w to outside, and the mapper then gives it the next inside id, 3.
            map.EncodeDuringMapping = true;
            Assert.Equal(3, map[outside["w"]]);
            Assert.Equal("w", inside[3]);
        }

        /// <summary>
        /// Fails a run that doesn't converge (e.g. a gradient left to pile up) instead of letting it spin.
        /// </summary>
        abstract class Budgeted : IDifferentiableFunction
        {
            /// <summary>
            /// Counts calls over the instance's life, so each Minimize run gets a new instance.
            /// </summary>
            int m_calls;

            public double ValueAt(double[] x, double[] g)
            {
                if (++m_calls > 1000)
                    throw new InvalidOperationException("no convergence");
                return Value(x, g);
            }

            protected abstract double Value(double[] x, double[] g);
        }

        /// <summary>
        /// 1*(x0-3)^2 + 10*(x1+2)^2 + 100*(x2-0.5)^2 + 5; like the real objectives it only adds into the gradient.
        /// </summary>
        class Quadratic : Budgeted
        {
            /// <summary>
            /// Curvatures 1, 10 and 100 make the axes differ a hundredfold in scale.
            /// </summary>
            static readonly double[] c = { 1, 10, 100 };
            public static readonly double[] Min = { 3, -2, 0.5 };

            protected override double Value(double[] x, double[] g)
            {
                double v = 5;
                for (int i = 0; i < x.Length; i++)
                {
                    v += c[i] * (x[i] - Min[i]) * (x[i] - Min[i]);
                    // Adds into g rather than assigning it.
                    g[i] += 2 * c[i] * (x[i] - Min[i]);
                }
                return v;
            }
        }

        /// <summary>
        /// Negative log-likelihood of a two-class logistic regression over two one-hot features: feature 0
        /// is seen with 3 positives and 1 negative, feature 1 with 1 positive and 4 negatives, so the
        /// minimum is at (ln 3, ln 1/4). The gradient is only added into.
        /// </summary>
        class Logistic : Budgeted
        {
            /// <summary>
            /// Nine examples: four on feature 0 and five on feature 1, with labels +1 or -1.
            /// </summary>
            static readonly int[] feat = { 0, 0, 0, 0, 1, 1, 1, 1, 1 };
            static readonly int[] label = { 1, 1, 1, -1, 1, -1, -1, -1, -1 };

            protected override double Value(double[] w, double[] g)
            {
                double v = 0;
                for (int k = 0; k < feat.Length; k++)
                {
                    // With margin m = label * w, the loss is ln(1 + e^-m) and its derivative in w
                    // is -label / (1 + e^m). At the minimum the sigmoid of w0 is 3/4, so w0 = ln
                    // 3, and that of w1 is 1/5, so w1 = ln(1/4).
                    double m = label[k] * w[feat[k]];
                    v += Math.Log(1 + Math.Exp(-m));
                    g[feat[k]] -= label[k] / (1 + Math.Exp(m));
                }
                return v;
            }
        }

        [Fact]
        public void OptimizersReachKnownMinima()
        {
            // Both start at the origin with tolerance 1e-12 and must land within 1e-4 of Min.
            double[] q1 = new Optimizer().Minimize(new Quadratic(), 1e-12, new double[3]);
            double[] q2 = new RProp().Minimize(new Quadratic(), 1e-12, new double[3]);
            for (int i = 0; i < 3; i++)
            {
                Assert.Equal(Quadratic.Min[i], q1[i], 1e-4);
                Assert.Equal(Quadratic.Min[i], q2[i], 1e-4);
            }

            double[] w1 = new Optimizer(5).Minimize(new Logistic(), 1e-12, new double[2]);
            // RProp takes its tolerance here from a property instead of an argument.
            double[] w2 = new RProp { ConvergenceTolerance = 1e-12 }.Minimize(new Logistic(), new double[2]);
            foreach (double[] w in new[] { w1, w2 })
            {
                Assert.Equal(Math.Log(3), w[0], 1e-4);
                Assert.Equal(Math.Log(0.25), w[1], 1e-4);
            }
        }
    }
}
