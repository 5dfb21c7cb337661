/*
 * Scores every head-modifier arc of a sentence with sparse feature weights and decodes a tree with
 * Eisner's first-order algorithm. Parse takes the highest-scoring tree directly from the arc
 * scores. GetPosteriorMatrix runs inside and outside passes in the log semiring to get arc
 * posteriors, and MaxPosteriorParse decodes a tree from those posteriors instead. Decoding uses a
 * max-plus semiring whose values carry back-pointers, and GatherParents walks them to fill a
 * parent array in which position 0 is the root.
 */
using System;
using System.Linq;
using Common.LinearAlgebra;
using Common.Collections;

namespace Common.DependencyParsing
{
    public class WeightedFeaturizedParser
    {
        // has to return a new one each time
        protected Func<IFeaturizer> m_f;
        protected CompactParamVector m_weights;

        public WeightedFeaturizedParser(Func<IFeaturizer> f, CompactParamVector weights)
        {
            m_f = f;
            m_weights = weights;
        }


        /// <summary>
        /// Leaf values carry the arc they score; a product of two values leaves Arc at (-1,-1) and
        /// points to its factors through Left and Right.
        /// </summary>
        private class BacktraceWithScore
        {
            internal Pair<int, int> Arc = new Pair<int,int>(-1, -1);
            internal double Score;
            internal BacktraceWithScore Left, Right;
        }

        private BacktraceViterbiSemiring m_semiring = new BacktraceViterbiSemiring();

        /// <summary>
        /// Zero is negative infinity and One is 0, so Add keeps the higher score (the first on
        /// ties) and Mul sums scores, which yields the best derivation over log-domain scores.
        /// </summary>
        private class BacktraceViterbiSemiring : ISemiring<BacktraceWithScore>
        {
            public BacktraceWithScore Zero
            {
                get { return new BacktraceWithScore() { Score = Double.NegativeInfinity }; }
            }

            public BacktraceWithScore One
            {
                get { return new BacktraceWithScore() { Score = 0.0 }; }
            }

            public BacktraceWithScore Add(BacktraceWithScore t1, BacktraceWithScore t2)
            {
                return (t1.Score >= t2.Score ? t1 : t2);
            }

            public BacktraceWithScore Mul(BacktraceWithScore t1, BacktraceWithScore t2)
            {
                return new BacktraceWithScore()
                {
                    Score = t1.Score + t2.Score,
                    Left = t1,
                    Right = t2
                };
            }
        }

        /// <summary>
        /// Using posterior probabilities as arc scores makes the decoded tree the one with the
        /// largest sum of arc posteriors rather than the largest model score.
        /// </summary>
        public int[] MaxPosteriorParse(Sentence s)
        {
            var posteriorScores = GetPosteriorMatrix(s, convertLogprobsToProbs: true);
            int sLen = s.Count;
            var m = new Matrix<BacktraceWithScore>(sLen + 1, sLen + 1);
            var mCosts = new EisnerFirstOrder.MatrixCosts<BacktraceWithScore>() { M = m, Dim = sLen };
            // Column 0 is never filled because the root cannot be a modifier.
            for (int head = 0; head <= sLen; head++)
            {
                for (int mod = 1; mod <= sLen; mod++)
                {
                    m[head, mod] = new BacktraceWithScore()
                    {
                        Score = posteriorScores[head, mod],
                        Arc = new Pair<int, int>(head, mod)
                    };
                }
            }
            EisnerFirstOrder.Chart<BacktraceWithScore> c = null;
            var best = EisnerFirstOrder.Inside<BacktraceWithScore>(mCosts, m_semiring, ref c);
            int[] parents = new int[sLen + 1];
            parents[0] = -1;
            GatherParents(best, parents);
            return parents;
        }

        public Matrix<double> GetPosteriorMatrix(Sentence s, bool convertLogprobsToProbs)
        {
            // A fresh featurizer is taken for each call and told the sentence before any arc
            // features are requested.
            var f = m_f();
            f.NewSentence(s);
            int sLen = s.Count;
            EisnerFirstOrder.MatrixCosts<double> chart = new EisnerFirstOrder.MatrixCosts<double>();
            chart.Dim = sLen;
            chart.M = new Matrix<double>(sLen + 1, sLen + 1);
            SparseFeatMultipler scorer = new SparseFeatMultipler() { Weights = m_weights };
            for (int head = 0; head <= sLen; head++)
            {
                chart.M[head, 0] = 0.0;
                for (int mod = 1; mod <= sLen; mod++)
                {
                    // The scorer accumulates, so it is reset before each arc.
                    scorer.Score = 0;
                    f.GetFeatures(head, mod, scorer);
                    chart.M[head, mod] = scorer.Score;
                }
            }
            var scoreSemiring = new LogSemiring();
            EisnerFirstOrder.Chart<double> c1 = null, c2 = null;
            EisnerFirstOrder.Inside(chart, scoreSemiring, ref c1);
            var posterior = EisnerFirstOrder.Outside(chart, scoreSemiring, c1, ref c2, null);
            // Each value is capped at 0 before exponentiating so rounding cannot yield a
            // probability above 1, e.g. 1e-12 becomes exp(0) = 1; column 0 is set to 0.
            if (convertLogprobsToProbs)
            {
                for (int row = 0; row <= sLen; row++)
                {
                    posterior[row, 0] = 0.0;
                    for (int col = 1; col <= sLen; col++)
                    {
                        posterior[row, col] = Math.Exp(Math.Min(posterior[row, col], 0.0));
                    }
                }
            }
            return posterior;
        }

        public int[] Parse(Sentence s)
        {
            var f = m_f();
            f.NewSentence(s);
            int sLen = s.Count;
            var m = new Matrix<BacktraceWithScore>(sLen + 1, sLen + 1);
            var mCosts = new EisnerFirstOrder.MatrixCosts<BacktraceWithScore>() { M = m, Dim = sLen };
            SparseFeatMultipler scorer = new SparseFeatMultipler() { Weights = m_weights };
            for (int head = 0; head <= sLen; head++)
            {
                for (int mod = 1; mod <= sLen; mod++)
                {
                    scorer.Score = 0;
                    f.GetFeatures(head, mod, scorer);
                    m[head, mod] = new BacktraceWithScore()
                    {
                        Score = scorer.Score,
                        Arc = new Pair<int, int>(head, mod)
                    };
                }
            }
            EisnerFirstOrder.Chart<BacktraceWithScore> c = null;
            var best = EisnerFirstOrder.Inside<BacktraceWithScore>(mCosts, m_semiring, ref c);
            int[] parents = new int[sLen + 1];
            parents[0] = -1;
            GatherParents(best, parents);
            return parents;
        }

        private void GatherParents(BacktraceWithScore best, int[] parents)
        {
            // Right is followed by the loop and Left by recursion, so every leaf of the derivation
            // is visited.
            for (; best != null; best = best.Right)
            {
                // Only leaf arcs have a modifier set; arcs from the root are not written because
                // the array already starts at 0, which names the root.
                if (best.Arc.Second != -1 && best.Arc.First != 0)
                {
                    parents[best.Arc.Second] = best.Arc.First;
                }
                GatherParents(best.Left, parents);
            }
        }

        /// <summary>
        /// Feature ids with no stored weight add nothing to the score.
        /// </summary>
        public class SparseFeatMultipler : IFeatureConsumer
        {
            internal double Score;
            internal CompactParamVector Weights;

            public void AddBinaryFeature(int featureId)
            {
                double val;
                if (Weights.TryGetValue(featureId, out val))
                {
                    Score += val;
                }
            }

            public void AddRealFeature(int featureId, double value)
            {
                double val;
                if (Weights.TryGetValue(featureId, out val))
                {
                    Score += val * value;
                }
            }
        }

        /// <summary>
        /// Feature ids index the weight array directly, so each must lie within its bounds.
        /// </summary>
        public class DenseFeatMultipler : IFeatureConsumer
        {
            internal double Score;
            internal double[] Weights;

            public void AddBinaryFeature(int featureId)
            {
                Score += Weights[featureId];
            }

            public void AddRealFeature(int featureId, double value)
            {
                Score += Weights[featureId] * value;
            }
        }
    }
}
