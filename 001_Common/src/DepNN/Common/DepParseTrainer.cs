/*
 * Trains arc-factored dependency-parser weights. Every candidate head-dependent pair of every
 * training sentence is featurized, and the resulting feature ids are collected into a
 * CompactRangeMap that fixes the parameter vector length. The objective is the dataset likelihood,
 * optionally wrapped with an L2 prior and an L1 penalty. It is minimized from all-zero weights
 * with L-BFGS or RProp, chosen by static settings. Each objective evaluation splits the sentences
 * across one thread per processor. Each thread scores all arcs, runs Eisner inside-outside in the
 * log semiring to get edge posteriors, and adds expected-minus-gold feature counts into the shared
 * gradient with atomic updates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Common.MachineLearning;
using Common.Numeric;
using Common.LinearAlgebra;
using Common.Optimization;
using Common.Utils;

namespace Common.DependencyParsing
{
    public static class DepParseTrainer
    {
        public static bool Debug = false;

        public static bool AddL2Norm = true;
        public static double L2NormWeight = 1;
        public static bool AddL1Norm = false;
        public static double L1NormWeight = 0.1;
        /// <summary>
        /// Static settings read on each Train call; changing them affects every later training run
        /// in the process.
        /// </summary>
        public static DepParseTrainer.OptimizationAlgorthm Opt = DepParseTrainer.OptimizationAlgorthm.RProp;
        public static double ConvergenceCriterion = 0.001;

        public enum OptimizationAlgorthm
        {
            LBFGS,
            RProp
        }

        /// <summary>
        /// e is enumerated once to build the feature map and again on every objective evaluation,
        /// so it must be re-enumerable and yield the same sentences each time. ff must return a new
        /// featurizer on each call, because each worker thread creates its own.
        /// </summary>
        public static CompactParamVector Train(IEnumerable<Tuple<Sentence,int[],string[]>> e, Func<IFeaturizer> ff)
        {
            using (new Common.Utils.Timer("Training parser"))
            {
                IFeaturizer featurizer = ff();

                CompactRangeMap featureMap;

                using (new Common.Utils.Timer("Gathering features"))
                {
                    featureMap = GetFeatureMap(e, featurizer);
                }

                // Must run before Count or any lookup; it also fixes the dense index that each
                // weight position stands for.
                featureMap.Complete();
                int N = featureMap.Count;
                Console.WriteLine("Found {0} feature types", N);

                DatasetLikelihood dl = new DatasetLikelihood();
                dl.m_data = e;
                dl.m_f = featurizer;
                dl.m_ff = ff;
                dl.m_featureMap = featureMap;

                IDifferentiableFunction train = dl;
                // Wrappers nest: when both are on, L1 is outermost, around the L2 prior, around
                // the likelihood.
                if (AddL2Norm)
                {
                    train = new LogGaussianPriorWrapper(dl, L2NormWeight);
                }
                if (AddL1Norm)
                {
                    train = new L1Norm() { InnerFunc = train, Weight = L1NormWeight };
                }

                double[] input;
                switch (DepParseTrainer.Opt)
                {
                    case DepParseTrainer.OptimizationAlgorthm.LBFGS:
                        Optimizer minimize = new Optimizer();
                        // Both optimizers start from the zero vector of length N, one weight per
                        // collected feature type.
                        input = minimize.Minimize(train, ConvergenceCriterion, new double[N]);
                        break;
                    case DepParseTrainer.OptimizationAlgorthm.RProp:
                        RProp rp = new RProp() { ConvergenceTolerance = ConvergenceCriterion };
                        input = rp.Minimize(train, new double[N]);
                        break;
                    default:
                        throw new NotImplementedException("No handling for algorithm " + DepParseTrainer.Opt.ToString());
                }

                // The vector is built from the map and the optimized weights. The feature count it
                // reports after training is printed next to N.
                CompactParamVector trainedParams = new CompactParamVector(featureMap, input);
                Console.WriteLine("Keeping {0} nonzero of {1} orig feature types", trainedParams.Features, N);
                return trainedParams;
            }
        }

        /// <summary>
        /// Adds Weight times the sum of absolute weights to the inner value. The gradient gains
        /// Weight times the sign of each weight, which is 0 at exactly zero. The inner function
        /// must already have written its gradient.
        /// </summary>
        internal class L1Norm : IDifferentiableFunction
        {
            public double Weight = 1d;
            public IDifferentiableFunction InnerFunc;

            public double ValueAt(double[] input, double[] gradient)
            {
                double value = InnerFunc.ValueAt(input, gradient);
                for (int i = 0; i < input.Length; i++)
                {
                    double d = input[i];
                    value += Math.Abs(d) * Weight;
                    gradient[i] += Math.Sign(d) * Weight;
                }
                return value;
            }
        }

        /// <summary>
        /// Heads i range over 0..N, with 0 as root, and dependents j over 1..N, matching the arcs
        /// later scored in GatherCosts. The map therefore holds every feature any candidate arc can
        /// fire.
        /// </summary>
        private static CompactRangeMap GetFeatureMap(IEnumerable<Tuple<Sentence, int[], string[]>> e, IFeaturizer f)
        {
            MapConstructor mc = new MapConstructor();
            foreach (var input in e)
            {
                f.NewSentence(input.Item1);
                for (int i = 0; i <= input.Item1.Count; i++)
                {
                    for (int j = 1; j <= input.Item1.Count; j++)
                    {
                        f.GetFeatures(i, j, mc);
                    }
                }
            }

            return mc.Map;
        }

        internal class MapConstructor : IFeatureConsumer
        {

            /// <summary>
            /// The constructor argument is ignored by CompactRangeMap. Real-valued features are
            /// registered just like binary ones, by id only.
            /// </summary>
            public CompactRangeMap Map = new CompactRangeMap(0);

            public void AddBinaryFeature(int featureId)
            {
                Map.AddElement(featureId);
            }

            public void AddRealFeature(int featureId, double value)
            {
                Map.AddElement(featureId);
            }
        }


        /// <summary>
        /// Adds Multiplier, times the value for real features, into Gradient[featureId]. Several
        /// worker threads share the array, so a compare-exchange loop retries until no other thread
        /// changed the slot between read and write.
        /// </summary>
        internal class GradientUpdateConsumer : IFeatureConsumer
        {
            internal double Multiplier;
            internal double[] Gradient;

            public void AddBinaryFeature(int featureId)
            {
                double old, @new;
                do
                {
                    // The retry check compares bit patterns rather than double values, because a
                    // NaN never equals itself and 0.0 equals -0.0. Comparing values would loop
                    // forever or accept a stale read.
                    old = Gradient[featureId];
                    @new = old + Multiplier;
                }
                while (BitConverter.DoubleToInt64Bits(old) != BitConverter.DoubleToInt64Bits(Interlocked.CompareExchange(ref Gradient[featureId], @new, old)));
            }

            public void AddRealFeature(int featureId, double value)
            {
                double old, @new;
                do
                {
                    old = Gradient[featureId];
                    @new = old + Multiplier * value;
                }
                while (BitConverter.DoubleToInt64Bits(old) != BitConverter.DoubleToInt64Bits(Interlocked.CompareExchange(ref Gradient[featureId], @new, old)));
            }
        }

        /// <summary>
        /// Unregularized objective: gold trees' negative log-likelihood, summed over the data.
        /// Gradient contributions are accumulated into the caller's array.
        /// </summary>
        internal class DatasetLikelihood : IDifferentiableFunction
        {
            internal IFeaturizer m_f;
            internal Func<IFeaturizer> m_ff;
            internal CompactRangeMap m_featureMap;
            internal IEnumerable<Tuple<Sentence, int[], string[]>> m_data;

            private LogSemiring m_sr = new LogSemiring();

            public double ValueAt(double[] input, double[] gradient)
            {
                List<Thread> threads = new List<Thread>();
                // One thread per logical processor. Each returns a partial sum in its own slot of
                // results, so only the gradient array is written concurrently.
                int THREADS = Environment.ProcessorCount;
                double[] results = new double[THREADS];
                for (int t = 0; t < THREADS; t++)
                {
                    int rank = t;
                    Thread thread = new Thread(() => results[rank] = ValueAt(input, gradient, rank, THREADS));
                    threads.Add(thread);
                    thread.Start();
                }

                double result = 0;
                for (int t = 0; t < THREADS; t++)
                {
                    threads[t].Join();
                    result += results[t];
                }
                return result;
            }

            /// <summary>
            /// Sentences are dealt round-robin on a 1-based counter. With 4 threads, rank 1 gets
            /// sentences 1, 5, 9 and rank 0 gets 4, 8, 12. With one thread every sentence is
            /// processed.
            /// </summary>
            public double ValueAt(double[] input, double[] gradient, int rank, int total)
            {
                EisnerFirstOrder.MatrixCosts<double> costMatrix = null;
                EisnerFirstOrder.Chart<double> inside = null, outside = null;
                Matrix<double> posteriorEdgeProbs = null;

                FeatureCompactor fc = new FeatureCompactor(m_featureMap);
                IFeaturizer f = m_ff();
                int lastTick = Environment.TickCount;
                int sentenceTick;
                double feat = 0;
                double total_feat = 0;
                double post = 0;
                GradientUpdateConsumer gradientConsumer = new GradientUpdateConsumer() { Gradient = gradient };

                int index = 0;
                // When Debug is true this starts false, so only the first sentence with fewer than
                // 10 tokens in each thread is dumped.
                bool localDebug = !DepParseTrainer.Debug;

                foreach (var input2 in m_data)
                {
                    index++;

                    if (total > 1 && index % total != rank)
                    {
                        continue;
                    }

                    sentenceTick = Environment.TickCount;
                    total_feat += (double)(sentenceTick - lastTick) / 1000;
                    f.NewSentence(input2.Item1);
                    int N = input2.Item1.Count;
                    // Cost matrix, charts and posterior matrix are passed back in so their storage
                    // is reused across this thread's sentences.
                    costMatrix = this.GatherCosts(input, N, f, fc, costMatrix);
                    double likelihood;
                    posteriorEdgeProbs = this.GetPosteriorMatrix(costMatrix, N, out likelihood, ref inside, ref outside, posteriorEdgeProbs);
                    lastTick = Environment.TickCount;
                    feat += (double)(lastTick - sentenceTick) / 1000;

                    // Prints the gold tree's summed arc score and its difference from the inside
                    // mass.
                    if (!localDebug && N < 10)                 
                    {
                        localDebug = true;
                        Console.WriteLine(input2.Item1.Select(t => t.Word).Aggregate((a, b) => a + " " + b));
                        Console.WriteLine(input2.Item2.Select(i => i.ToString()).Aggregate((a, b) => a + " " + b));
                        Console.WriteLine(likelihood);
                        double sum = 0;
                        for (int ii = 1; ii <= N; ii++)
                        {
                            sum += costMatrix.M[input2.Item2[ii], ii];
                        }
                        Console.WriteLine("{0} = {1}", sum, sum - likelihood);
                        Console.WriteLine(costMatrix.M.PrettyPrint());
                        Console.WriteLine(posteriorEdgeProbs.PrettyPrint());
                    }

                    post += likelihood;
                    fc.InnerConsumer = gradientConsumer;
                    // Every candidate head of every dependent fires its features with weight
                    // posterior minus 1 for the gold head and posterior for the others. Gold arc
                    // scores are subtracted from the inside mass in post. For example, a gold arc
                    // with posterior 0.7 adds -0.3 times its features.
                    for (int jj = 1; jj <= N; jj++)
                    {
                        int correct = input2.Item2[jj];
                        for (int ii = 0; ii <= N; ii++)
                        {
                            // Calculate gradient
                            double stepSize = posteriorEdgeProbs[ii, jj];
                            if (ii == correct)
                            {
                                post -= costMatrix.M[ii, jj];
                                stepSize--;
                            }
                            gradientConsumer.Multiplier = stepSize;
                            f.GetFeatures(ii, jj, fc);
                        }
                    }

                    if (index % 100 == 0)
                    {
                        Console.Error.Write("Sentence {0} frac in post={1:0.000}    \r", index, feat / (feat + total_feat));
                        Console.Error.Flush();
                    }
                }
                return post;
            }

            private Matrix<double> GetPosteriorMatrix(EisnerFirstOrder.MatrixCosts<double> costs, int N, out double mass, ref EisnerFirstOrder.Chart<double> inside, ref EisnerFirstOrder.Chart<double> outside, Matrix<double> posterior)
            {
                // mass is the inside total from EisnerFirstOrder.Inside over all trees. The
                // outside pass reuses that inside chart and may reuse the posterior matrix passed
                // in.
                mass = EisnerFirstOrder.Inside(costs, m_sr, ref inside);
                Matrix<double> matrix = EisnerFirstOrder.Outside(costs, m_sr, inside, ref outside, posterior);
                for (int i = 0; i <= N; i++)
                {
                    for (int j = 0; j <= N; j++)
                    {
                        // Values are treated as log posteriors: clamping at 0 before
                        // exponentiating keeps each probability at or below 1, even with rounding
                        // error.
                        matrix[i, j] = Math.Exp(Math.Min(matrix[i, j], 0));
                    }
                }
                return matrix;
            }

            private EisnerFirstOrder.MatrixCosts<double> GatherCosts(double[] input, int N, IFeaturizer f, FeatureCompactor fc, EisnerFirstOrder.MatrixCosts<double> costs)
            {
                if (costs == null)
                {
                    costs = new EisnerFirstOrder.MatrixCosts<double>();
                }
                costs.Dim = N;
                // The matrix is only reallocated when it is too small, so after a long sentence a
                // shorter one uses its top-left (N+1)x(N+1) corner. Dim tells the parser the
                // actual size.
                if (costs.M == null || (N + 1) > costs.M.Rows)
                {
                    costs.M = new Matrix<double>(N + 1, N + 1);
                }
                WeightedFeaturizedParser.DenseFeatMultipler fm = new WeightedFeaturizedParser.DenseFeatMultipler();
                fm.Weights = input;
                fc.InnerConsumer = fm;
                for (int i = 0; i <= N; i++)
                {
                    for (int j = 1; j <= N; j++)
                    {
                        // Arc score is the dot product of the weights with the arc's features,
                        // routed through the FeatureCompactor built on the feature map. Column 0
                        // is never written because the root cannot be a dependent.
                        fm.Score = 0;
                        f.GetFeatures(i, j, fc);
                        costs.M[i, j] = fm.Score;                        
                    }
                }
                return costs;
            }
        }
    }
}
