/*
 * Trains and applies a linear-chain conditional random field whose scores live on transitions
 * between hidden states. Train pads each labeled sequence with start and stop pairs and builds the
 * state space. It then has the FeatureManager index every (state, node predicate) and (transition,
 * edge predicate) pair seen in the data, and minimizes the regularized negative log likelihood
 * with RProp starting from all-zero weights. FillPotentials turns predicates and Weights into a
 * position-by-transition matrix of log potentials, and the nested objective, GetPotentials,
 * MaxPositionTag and ViterbiTag all use that matrix. Decoding needs the state space, feature
 * manager and weights that Train sets, so it must follow Train.
 */
namespace Common.MachineLearning.ConditionalRandomField
{
    using Common.Collections;
    using Common.Numeric;
    using Common.Optimization;
    using Common.Utils;
    using Common.MachineLearning;
    using Common.MachineLearning.ConditionalRandomField;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Common.Extensions;

    /// <summary>
    /// Implements a standard linear conditional random field.
    /// Given a sequence of observations, learn to associated hidden states to these observations.
    /// The hidden states are modeled as transitions on edges, which makes supporting
    /// higher order transitions very easy.
    /// 
    /// This class supports a very general probabilistic model.
    /// Node and edge potentials can be conditioned on arbitrary windows (or any arbitrary function)
    /// of the observation sequence.
    /// 
    /// The focus is on flexibility, not efficiency, which has important consequences:
    /// 
    /// - Models are trained using Rprop.
    /// 
    /// - Decoding time is quadratic in the number of states.  Additionally, there are no optimizations made to
    /// constrain higher-order transitions.  If an efficient higher-order model is required, consider a specialized
    /// implementation optimized for your application.
    /// </summary>
    /// <typeparam name="O">The observation type.</typeparam>
    /// <typeparam name="H">The hidden state type.</typeparam>
    [Serializable] public class CRF<O, H>
    {

        /// <summary>
        /// Padded training sequences, built by a deferred LINQ Select in SetupStateSpace, so each
        /// enumeration re-runs the padding over the caller's original sequences.
        /// </summary>
        [NonSerialized] internal IEnumerable<List<Pair<O, H>>> inputDatums;
        public IPredicateExtractor<O> PredicateExtractor { get; internal set; }
        /// <summary>
        /// One weight per feature index from FeatureManager. FillPotentials reads it, and the
        /// objective overwrites it with each candidate vector the optimizer evaluates.
        /// </summary>
        public double[] Weights { get; internal set; }
        public BasicStateSpace<H> StateSpace { get; internal set; }

        /// <summary>
        /// Used as the observation of added start and stop pairs during training, and passed to
        /// Utils.EnsureStartStop when decoding.
        /// </summary>
        public O StartWord { get; internal set; }
        public O StopWord { get; internal set; }

        public int NumTransitions { get { return this.StateSpace.AllTransitions.Length; } }

        public double Tolerance { get; set; }
        /// <summary>
        /// Variance of the Gaussian prior on the weights: the objective adds w*w/(2*SigmaSquared)
        /// per weight, so a smaller value pulls the weights harder toward zero.
        /// </summary>
        public double SigmaSquared { get; set; }

        /// <summary>
        /// Created in SetUpFeatures and null until Train runs, so every decoding method requires a
        /// trained model.
        /// </summary>
        FeatureManager FeatureManager { get; set; }

        /// <summary>
        /// Makes the feature object. First we require StateSpace to be set up. 
        /// </summary>
        void SetUpFeatures()
        {
            // The state space must already exist because the manager sizes its counters by the
            // number of states and transitions.
            this.FeatureManager = new FeatureManager(this.StateSpace);
            foreach (var seq in this.inputDatums)
            {
                // These sequences already carry the start and stop pairs, so position 0 is the
                // start and the last position is the stop.
                var os = seq.Select(p => p.First).ToList();
                var hs = seq.Select(p => p.Second).ToList();
                List<string>[] nodePredicates, edgePredicates;
                // The extractor is expected to return one predicate list per position in both
                // arrays.
                this.PredicateExtractor.ExtractPredicates(os, out nodePredicates, out edgePredicates);
                // Node predicates are counted only at interior positions, skipping the start and
                // the stop; for 5 positions, i runs from 1 to 3.
                for (int i = 1; i + 1 < nodePredicates.Length; i++)
                {
                    int stateIndex = this.StateSpace.StateIndexer[hs[i]];
                    nodePredicates[i].ForEach(p => this.FeatureManager.ObserveNodeFeature(p, stateIndex));
                }
                // Edge predicates are tied to the transition entering position i, so they run from
                // 1 through the stop position; position 0 has no incoming edge.
                for (int i = 1; i < edgePredicates.Length; i++)
                {
                    int transIndex = this.StateSpace.GetTransition(hs[i - 1], hs[i]).Index;
                    edgePredicates[i].ForEach(p => this.FeatureManager.ObserveEdgeFeature(p, transIndex));
                }
            }
            // Must run after all observations, because it fixes the feature indices and drops the
            // counters.
            this.FeatureManager.BuildFeatureIndex();
        }

        /// <summary>
        /// Makes the state space based on the input datum 
        /// </summary>
        void SetupStateSpace(IEnumerable<List<Pair<O, H>>> inputDatums, H startState, H stopState, O startWord, O stopWord)
        {
            this.StartWord = startWord;
            this.StopWord = stopWord;

            // A start pair is added only if the first label is not already startState, and the
            // stop pair likewise, so sequences that are already padded are not padded twice;
            // [(a,X),(b,Y)] becomes [(startWord,startState),(a,X),(b,Y),(stopWord,stopState)].
            this.inputDatums = inputDatums.Select(seq =>
                {
                    List<Pair<O, H>> updatedSeq = new List<Pair<O, H>>();
                    if (!seq[0].Second.Equals(startState))
                        updatedSeq.Add(new Pair<O, H>(startWord, startState));
                    updatedSeq.AddRange(seq);
                    if (!seq[seq.Count - 1].Second.Equals(stopState))
                        updatedSeq.Add(new Pair<O, H>(stopWord, stopState));
                    return updatedSeq;
                });
            // Labels come from the unpadded input, while startState and stopState are passed in
            // separately.
            IEnumerable<List<H>> labels = inputDatums.Select(seq => seq.Select(elem => elem.Second).ToList());
            this.StateSpace = BasicStateSpace<H>.MakeBasicStateSpace(labels, startState, stopState);
        }

        public CRF()
        {
            this.Tolerance = 0.0001;
            this.SigmaSquared = 1;
        }

        /// <summary>
        /// Replaces any previous model. The order matters: the state space must exist before the
        /// features, and the features before the weight vector can be sized.
        /// </summary>
        public void Train(IEnumerable<List<Pair<O, H>>> inputDatums, IPredicateExtractor<O> predExtractor, H startState, H stopState, O startWord, O stopWord)
        {
            this.PredicateExtractor = predExtractor;
            SetupStateSpace(inputDatums, startState, stopState, startWord, stopWord);
            Logger.WriteLine("Number of states: {0}", this.StateSpace.NumStates);
            Logger.WriteLine("Number of transitions: {0}", this.NumTransitions);
            SetUpFeatures();
            Logger.WriteLine("Number of features: {0}", this.FeatureManager.NumFeatures);
            this.Weights = new double[this.FeatureManager.NumFeatures];
            Logger.WriteLine("Training with sigmaSquared: {0} and tolerance: {1}", this.SigmaSquared, this.Tolerance);
            CRFObjectiveFunction objFunc = new CRFObjectiveFunction(this);
            // The search starts from all-zero weights, and its result replaces the vector the
            // objective was writing into during the search.
            Weights = new RProp().Minimize(objFunc, new double[this.FeatureManager.NumFeatures]);
        }

        /// <summary>
        /// Maximum Marginal Decoding based on posterior computed via forward backward
        /// </summary>
        public List<H> MaxPositionTag(List<O> seq)
        {
            // Each position independently takes the state with the highest posterior marginal, so
            // the resulting sequence need not be a path the transitions allow.
            seq = Utils.EnsureStartStop(seq, this.StartWord, this.StopWord);
            var potentials = GetPotentials(seq);
            ForwardBackwards fb = new ForwardBackwards { StateSpace = this.StateSpace };
            var nodePosteriors = new double[seq.Count, this.StateSpace.NumStates];
            var edgePosteriors = new double[seq.Count, this.NumTransitions];
            fb.DoSequence(seq.Count, potentials, nodePosteriors, edgePosteriors);

            List<H> states = new List<H>();
            // Skips the start and stop positions, so the result has seq.Count - 2 tags.
            for (int i = 1; i + 1 < seq.Count; i++)
            {
                int maxStateIndex = -1;
                // Because the running maximum starts at 0, only a state with a positive posterior
                // can be chosen.
                double maxStateScore = 0;
                for (int s = 0; s < this.StateSpace.NumStates; s++)
                {
                    if (nodePosteriors[i, s] > maxStateScore)
                    {
                        maxStateScore = nodePosteriors[i, s];
                        maxStateIndex = s;
                    }
                }
                states.Add(this.StateSpace.States[maxStateIndex]);
            }
            return states;
        }

        /// <summary>
        /// Viterbi decoding
        /// </summary>
        public List<H> ViterbiTag(List<O> seq)
        {
            seq = Utils.EnsureStartStop(seq, this.StartWord, this.StopWord);
            var potentials = GetPotentials(seq);
            // scores[x, s] holds the best log score of any path ending in state s at position x,
            // and backpointers records the previous state on that path.
            var scores = new double[seq.Count, this.StateSpace.NumStates];
            var backpointers = new int[seq.Count, this.StateSpace.NumStates];
            for (int x = 0; x < seq.Count; x++)
            {
                for (int s = 0; s < this.StateSpace.NumStates; s++)
                {
                    if (x == 0)
                    {
                        // Every path is forced to begin in the start state.
                        scores[x, s] = (s == this.StateSpace.StartState ? 0 : double.NegativeInfinity);
                        continue;
                    }
                    Transition[] inboundTrans = this.StateSpace.GetInboundTransitions(s);
                    double maxScore = double.NegativeInfinity;
                    int maxStateIndex = -1;
                    for (int itr = 0; itr < inboundTrans.Length; itr++)
                    {
                        Transition t = inboundTrans[itr];
                        // Extends the best path into t's source by the potential of t at x, which
                        // already includes the node score of s.
                        double score = scores[x - 1, t.Source] + potentials[x, t.Index];
                        if (score > maxScore)
                        {
                            maxScore = score;
                            maxStateIndex = t.Source;
                        }
                    }
                    scores[x, s] = maxScore;
                    backpointers[x, s] = maxStateIndex;
                }
            }
            List<H> bestSeq = new List<H>();
            // Backtracking starts from the stop state at the last position.
            int bestEndState = this.StateSpace.StopState;
            // backpointers[x, s] names the state at x-1, so x running from Count-1 down to 2
            // yields the states at positions Count-2 down to 1. For Count 5 this gives positions
            // 3, 2 and 1, reversed afterwards into three tags.
            for (int x = seq.Count - 1; x > 1; x--)
            {
                int sourceState = backpointers[x, bestEndState];
                bestSeq.Add(this.StateSpace.States[sourceState]);
                bestEndState = sourceState;
            }
            bestSeq.Reverse();
            return bestSeq;
        }

        /// <summary>
        /// Folds each node score into the potential of every transition entering that state, so a
        /// path's score is the sum of one matrix entry per position. Row 0 keeps whatever the
        /// caller filled in.
        /// </summary>
        private void FillPotentials(double[,] logPotentials, List<Predicate>[] nodePreds, List<Predicate>[] edgePreds)
        {
            int N = nodePreds.Length;
            int numT = this.StateSpace.AllTransitions.Length;
            int numS = this.StateSpace.NumStates;
            var nodePredIndicators = this.FeatureManager.StatePredicateFeatureIndices;
            var transPredIndicators = this.FeatureManager.TransitionPredicateFeatureIndices;
            // n starts at 1 because position 0 holds only the start state and has no incoming
            // transition.
            for (int n = 1; n < N; n++)
            {
                for (int s = 0; s < numS; s++)
                {
                    double nodeScore = 0;
                    foreach (Predicate p in nodePreds[n])
                    {
                        // -1 marks a (state, predicate) pair never seen in training, which
                        // contributes nothing.
                        int featureIndex = nodePredIndicators[s, p.Index];
                        if (featureIndex != -1)
                            nodeScore += this.Weights[featureIndex];
                    }
                    foreach (Transition t in this.StateSpace.GetInboundTransitions(s))
                    {
                        double edgeScore = 0;
                        // At the final position only transitions into the stop state are allowed.
                        // All others get negative infinity, so forward-backward and Viterbi give
                        // them zero weight.
                        if (n + 1 == N && t.Target != this.StateSpace.StopState)
                        {
                            logPotentials[n, t.Index] = double.NegativeInfinity;
                            continue;
                        }
                        foreach (Predicate p in edgePreds[n])
                        {
                            int featureIndex = transPredIndicators[t.Index, p.Index];
                            if (featureIndex != -1)
                                edgeScore += this.Weights[featureIndex];
                        }
                        // The final position carries only the edge score, matching the node
                        // features, which were observed only at interior positions.
                        logPotentials[n, t.Index] = (n + 1 < N ? nodeScore : 0) + edgeScore;
                    }
                }
            }
        }

        /// <summary>
        /// Computes the potential function for this graph.  In particular, we 
        /// return a matrix of log potentials, indexed by position and transition.
        /// </summary>
        public double[,] GetPotentials(List<O> seq)
        {
            seq = Utils.EnsureStartStop(seq, this.StartWord, this.StopWord);
            List<Predicate>[] nodePreds, edgePreds;
            GetPredicates(seq, out nodePreds, out edgePreds);
            // Starting from negative infinity means any entry FillPotentials leaves unwritten,
            // such as row 0, stays impossible.
            var logPotentials = Utils.MakeMatrix(seq.Count, this.StateSpace.AllTransitions.Length, double.NegativeInfinity);
            FillPotentials(logPotentials, nodePreds, edgePreds);
            return logPotentials;
        }

        void GetPredicates(List<O> seq, out List<Predicate>[] nodePreds, out List<Predicate>[] edgePreds)
        {
            seq = Utils.EnsureStartStop(seq, this.StartWord, this.StopWord);
            List<string>[] nodePredicates, edgePredicates;
            this.PredicateExtractor.ExtractPredicates(seq, out nodePredicates, out edgePredicates);
            // Predicate strings never seen in training come back null from the manager and are
            // dropped, so they add no score.
            nodePreds =
                (from np in nodePredicates
                 select (from s in np
                         select this.FeatureManager.GetNodePredicate(s)).Where(s => s != null).ToList()
                ).ToArray();
            edgePreds =
                (from ep in edgePredicates
                 select (from s in ep
                         select this.FeatureManager.GetEdgePredicate(s)).Where(s => s != null).ToList()
                ).ToArray();
        }

        /// <summary>
        /// Gets the node feature index for the given state and a given predicate.
        /// </summary>
        /// <param name="state">The state index.</param>
        /// <param name="pred">The node predicate.</param>
        /// <returns>The feature index, or -1 if there is no such feature.</returns>
        public int GetNodeFeatureIndex(int state, Predicate pred)
        {
            // The lookup matrix exists only after BuildFeatureIndex, so this requires a trained
            // model.
            return this.FeatureManager.StatePredicateFeatureIndices[state, pred.Index];
        }

        /// <summary>
        /// Gets the edge feature index for the given transition and a given predicate.
        /// </summary>
        /// <param name="trans">The transition index.</param>
        /// <param name="pred">The edge predicate.</param>
        /// <returns>The feature index, or -1 if there is no such feature.</returns>
        public int GetEdgeFeatureIndex(int trans, Predicate pred)
        {
            return this.FeatureManager.TransitionPredicateFeatureIndices[trans, pred.Index];
        }

        /// <summary>
        /// This is a function suitable to pass to an optimizer.  In particular, we return the negative log likelihood.
        /// A gradient in which the sign indicates favorable vs. non-favorable directions.
        /// </summary>
        class CRFObjectiveFunction : IDifferentiableFunction
        {

            /// <summary>
            /// The model whose training data, state space and feature manager are read; its Weights
            /// array is overwritten on every evaluation.
            /// </summary>
            CRF<O, H> outer;

            /// <summary>
            /// One forward-backward instance is reused for every sequence and every evaluation.
            /// </summary>
            ForwardBackwards fb;

            public CRFObjectiveFunction(CRF<O, H> crf)
            {
                this.outer = crf;
                this.fb = new ForwardBackwards { StateSpace = this.outer.StateSpace };
            }

            /// <summary>
            /// Gradient probe: evaluates the objective at input, then at x + grad*alpha for alpha =
            /// -1e-2, -1e-3 and so on toward -1e-10, then for the positive counterparts. It logs
            /// each value and the cosine between the new and original gradients, and returns the
            /// value at input.
            /// </summary>
            public double ValueAtOld(double[] input, double[] gradient)
            {
                double ret = ValueAt(input, gradient);
                //Test gradient.
                double minW = double.PositiveInfinity, maxW = double.NegativeInfinity;
                foreach (var w in input)
                {
                    minW = Math.Min(minW, w);
                    maxW = Math.Max(maxW, w);
                }
                Console.WriteLine();
                Console.WriteLine(" ... f(x) = {0}; |grad|^2 = {1}",
                    ret, MyMath.DotProduct(gradient, gradient));
                Console.WriteLine(" ... [{0},{1}]", minW, maxW);
                double alpha = -1E-2;
                // Separate buffers let the probes run without disturbing input or the original
                // gradient used in the cosine. Each probe still leaves its own weights in the
                // model's Weights.
                double[] inp2 = (double[])input.Clone();
                double[] gradient2 = (double[])gradient.Clone();
                while (true)
                {
                    MyMath.AffineTransform(input, gradient, alpha, inp2);

                    double retRight = ValueAt(inp2, gradient2);
                    double cosAngle = MyMath.DotProduct(gradient2, gradient) / (Math.Sqrt(MyMath.DotProduct(gradient2, gradient2) * MyMath.DotProduct(gradient, gradient)));
                    Logger.WriteLine(" .....  f(x + grad * {0}) = {1}; cos(oldgrad, newgrad) = {2}", alpha, retRight, cosAngle);
                    if (alpha > -1E-10)
                        break;
                    alpha *= 0.1;
                }

                alpha = 1E-2;
                while (true)
                {
                    MyMath.AffineTransform(input, gradient, alpha, inp2);
                    double retRight = ValueAt(inp2, gradient2);
                    double cosAngle = MyMath.DotProduct(gradient2, gradient) / (Math.Sqrt(MyMath.DotProduct(gradient2, gradient2) * MyMath.DotProduct(gradient, gradient)));
                    Logger.WriteLine(" .....  f(x + grad * {0}) = {1}; cos(oldgrad, newgrad) = {2}", alpha, retRight, cosAngle);
                    if (alpha < 1E-10)
                        break;
                    alpha *= 0.1;
                }
                Console.WriteLine();
                return ret;
            }

            /// <summary>
            /// Returns the negative log likelihood where weights is a vector that is assumed to have the same length as the number of linear
            /// functions.  This is doing a forwards-backwards pass per datum, so its cost is going to be very high.
            /// </summary>
            /// <param name="weights">The current weights.</param>
            /// <param name="gradient">Receives the gradient at the given weights.</param>
            /// <returns>The regularized negative log likelihood.</returns>
            public double ValueAt(double[] weights, double[] gradient)
            {
                // The gradient accumulates over all sequences, so it has to start at zero.
                MyMath.Fill(gradient, 0);
                // FillPotentials reads the model's Weights, so the candidate vector is copied
                // there first; the model therefore ends up holding whichever vector was evaluated
                // last.
                weights.CopyTo(this.outer.Weights, 0);
                double logProb = 0;
                bool fFirst = false;
                foreach (var seq in this.outer.inputDatums)
                {
                    var os = seq.Select(e => e.First).ToList();
                    var hs = seq.Select(e => e.Second).ToList();
                    List<Predicate>[] nodePreds, edgePreds;
                    this.outer.GetPredicates(os, out nodePreds, out edgePreds);
                    var logPotentials = Utils.MakeMatrix(os.Count, this.outer.StateSpace.AllTransitions.Length, double.NegativeInfinity);
                    this.outer.FillPotentials(logPotentials, nodePreds, edgePreds);

                    double logScore = 0;
                    // Walks the gold path: adds each observed transition's potential to the path's
                    // log score and counts every feature firing on it as an empirical count.
                    for (int i = 1; i < os.Count; i++)
                    {
                        Transition transIndex = this.outer.StateSpace.GetTransition(hs[i - 1], hs[i]);
                        logScore += logPotentials[i, transIndex.Index];
                        foreach (var p in nodePreds[i])
                        {
                            int index = this.outer.GetNodeFeatureIndex(transIndex.Target, p);
                            if (index != -1)
                                gradient[index] += 1;
                        }
                        foreach (var p in edgePreds[i])
                        {
                            int index = this.outer.GetEdgeFeatureIndex(transIndex.Index, p);
                            gradient[index] += 1;
                        }
                    }

                    double[,] nodePosteriors = Utils.MakeMatrix(os.Count, this.outer.StateSpace.NumStates, 0.0);
                    double[,] edgePosteriors = Utils.MakeMatrix(os.Count, this.outer.NumTransitions, 0.0);

                    // Returns log Z, the log-sum over all allowed paths, and fills the posteriors
                    // used for expected counts.
                    double logPartition = this.fb.DoSequence(os.Count, logPotentials, nodePosteriors, edgePosteriors);

                    // After this call the gradient holds empirical minus expected counts for the
                    // sequences seen so far.
                    DoExpectations(gradient, os, nodePreds, edgePreds, nodePosteriors, edgePosteriors);
                    if (fFirst)
                    {
                        // For debugging, make sure the marginals are decent.
                        fFirst = Debug(fFirst, os, hs, nodePosteriors);
                    }

                    // Log probability of the gold path: its score minus log Z.
                    double currSeqLogProb = logScore - logPartition;
                    logProb += currSeqLogProb;
                }

                // Negating both makes this a quantity to minimize, and the gradient becomes
                // expected minus empirical counts.
                logProb *= -1;
                MyMath.ScaleBy(gradient, -1);
                // Gaussian prior: each weight adds w^2/(2*SigmaSquared) to the objective and
                // w/SigmaSquared to its gradient. With w = 2 and SigmaSquared = 1, both increase
                // by 2.
                for (int i = 0; i < weights.Length; i++)
                {
                    double xi = weights[i];
                    logProb += xi * xi / this.outer.SigmaSquared / 2;
                    gradient[i] += xi / this.outer.SigmaSquared;
                }
                return logProb;
            }

            /// <summary>
            /// Prints, for each position, the observation, the gold state and up to five states
            /// with posterior above 0.01, taken best first from the fixed-size queue. Always
            /// returns false.
            /// </summary>
            bool Debug(bool fFirst, List<O> obs, List<H> states, double[,] nodePosteriors)
            {
                //Check posteriors.
                for (int i = 0; i < obs.Count; i++)
                {
                    Console.Write("{0,5} => {1,5} |", obs[i], states[i]);
                    FixedSizePrioQueue<Pair<double, H>> q = new FixedSizePrioQueue<Pair<double, H>>(5, new FirstPairComparer<double, H>());
                    for (int j = 0; j < this.outer.StateSpace.NumStates; j++)
                    {
                        if (nodePosteriors[i, j] > 0.01)
                            q.Enqueue(new Pair<double, H>(nodePosteriors[i, j], this.outer.StateSpace.States[j]));
                    }
                    while (q.Count > 0)
                    {
                        Pair<double, H> p = q.PopBest();
                        Console.Write(" {0,5}={1:0.00}", p.Second, p.First);
                    }
                    Console.WriteLine();
                }
                Console.WriteLine("=================");
                fFirst = false;
                return fFirst;
            }

            /// <summary>
            /// Subtracts each feature's expected count under the posteriors: a node feature loses
            /// its state's posterior at that position, and an edge feature loses its transition's
            /// posterior.
            /// </summary>
            void DoExpectations(double[] gradient, List<O> obs, List<Predicate>[] nodePreds, List<Predicate>[] edgePreds, double[,] nodePosteriors,
                double[,] edgePosteriors)
            {
                // Node expectations cover interior positions only, the same range SetUpFeatures
                // observed node features on.
                for (int i = 1; i + 1 < obs.Count; i++)
                {
                    var nodePredicates = nodePreds[i];
                    for (int s = 0; s < this.outer.StateSpace.NumStates; s++)
                    {
                        double posterior = nodePosteriors[i, s];
                        foreach (var p in nodePredicates)
                        {
                            int index = this.outer.GetNodeFeatureIndex(s, p);
                            if (index != -1)
                                gradient[index] -= posterior;
                        }
                    }
                }
                // Edge expectations run through the stop position, matching the edge observations.
                for (int i = 1; i < obs.Count; i++)
                {
                    var edgePredicates = edgePreds[i];
                    for (int t = 0; t < this.outer.StateSpace.AllTransitions.Length; t++)
                    {
                        double posterior = edgePosteriors[i, t];
                        foreach (var p in edgePredicates)
                        {
                            int index = this.outer.GetEdgeFeatureIndex(t, p);
                            if (index != -1)
                                gradient[index] -= posterior;
                        }
                    }
                }
            }

        }
    }
}
