/*
 * Trains and applies a linear-chain conditional random field whose states are n-grams of labels of
 * length Order. Train pads each labelled sequence with start and stop pairs, builds the n-gram
 * state space from the label sequences, registers node features (predicate, state) and edge
 * features (predicate, transition) seen along the gold paths, then minimizes a regularized
 * negative log-likelihood with RProp from all-zero weights. Both training and tagging turn a
 * padded observation sequence into a position-by-transition matrix of log potentials through
 * GetPredicates and FillPotentials. ViterbiTag decodes the best path from that matrix and
 * MaxPositionTag picks one state per position from forward-backward output. The nested objective
 * writes each candidate weight vector into Weights before scoring, so Weights is state shared
 * between the optimizer and the scoring code.
 */
using Common.Collections;
using Common.Numeric;
using Common.Optimization;
using Common.Utils;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.MachineLearning.ConditionalRandomField
{
    [Serializable]
    public class CRFN<O, H>
    {
        /// <summary>
        /// Training sequences after start/stop padding, excluded from serialization and read only
        /// by SetUpFeatures and the objective during training. It holds a deferred LINQ query, so
        /// each enumeration re-runs the padding and builds fresh lists.
        /// </summary>
        [NonSerialized]
        internal IEnumerable<List<Pair<O, H>>> inputDatums;
        

        public IPredicateExtractor<O> PredicateExtractor { get; internal set; }
        public double[] Weights { get; internal set; }
        public NgramStateSpace<H> StateSpace { get; internal set; }
        public O StartWord { get; internal set; }
        public O StopWord { get; internal set; }
        public int NumTransitions { get { return StateSpace.AllTransitions.Length; } }

        bool fDebug = false;

        /// <summary>
        /// Length of the label n-gram each state represents; it is read when the state space is
        /// built and when the decoders take label Order - 1 of a state, so it must be set before
        /// Train and left unchanged afterwards.
        /// </summary>
        public int Order = 1;
        /// <summary>
        /// Only written to the log by Train in this class.
        /// </summary>
        public double Tolerance { get; set; }
        /// <summary>
        /// Variance of the Gaussian prior on the weights: ValueAt adds w*w/(2*SigmaSquared) per
        /// weight, so smaller values penalize large weights more strongly.
        /// </summary>
        public double SigmaSquared { get; set; }

        public CRFN()
        {
            this.Tolerance = 1e-4;
            this.SigmaSquared = 1.0;
        }

        public CRFN(int crfOrder)
        {
            this.Tolerance = 1e-4;
            this.SigmaSquared = 1.0;
            this.Order = crfOrder;
        }

        /// <summary>
        /// The order of steps matters: SetupStateSpace fills inputDatums and StateSpace,
        /// SetUpFeatures reads both to build FeatureManager, and its feature count sizes Weights
        /// and the starting point. Weights must exist at full length before the objective runs
        /// because ValueAt copies each candidate into it; after minimization it holds the RProp
        /// result.
        /// </summary>
        public void Train(IEnumerable<List<Pair<O, H>>> inputDatums, IPredicateExtractor<O> predExtractor, H startState, H stopState, O startWord, O stopWord)
        {
            this.PredicateExtractor = predExtractor;
            SetupStateSpace(inputDatums, startState, stopState, startWord, stopWord);
            Common.Utils.Logger.WriteLine("Number of states: {0}", StateSpace.NumStates);
            Common.Utils.Logger.WriteLine("Number of transitions: {0}", this.NumTransitions);
            SetUpFeatures();
            Common.Utils.Logger.WriteLine("Number of features: {0}", FeatureManager.NumFeatures);
            this.Weights = new double[this.FeatureManager.NumFeatures];

            Common.Utils.Logger.WriteLine("Training with sigmaSquared: {0} and tolerance: {1}", this.SigmaSquared, Tolerance);
            CRFNObjectiveFunction objFunc = new CRFNObjectiveFunction(this);
            double[] init = new double[this.FeatureManager.NumFeatures];
            RProp minimizer = new RProp();
            
            this.Weights = minimizer.Minimize(objFunc, init);
        }

        private FeatureManager FeatureManager { get; set; }

        /// <summary>
        /// Walks each padded gold label sequence through the state space to get one state index per
        /// position. It then registers each node predicate at interior positions against that
        /// position's state, and each edge predicate from position 1 onward against the transition
        /// from the previous state. For a padded sequence of 5 items the states are [Start, s1, s2,
        /// s3, Stop], node features come from positions 1 to 3 and edge features from positions 1
        /// to 4.
        /// </summary>
        private void SetUpFeatures()
        {
            this.FeatureManager = new FeatureManager(this.StateSpace);

            foreach (List<Pair<O, H>> datum in inputDatums)
            {
                List<O> obs = datum.Select((p) => p.First).ToList();
                List<H> state = datum.Select((p) => p.Second).ToList();

                // init list of state indices aligning to obs 
                List<int> stateIndices = new List<int>();
                int prevStateId = StateSpace.StartState;
                stateIndices.Add(StateSpace.StartState);

                // Interior labels advance the n-gram state one label at a time; the padded first
                // and last labels are replaced by the fixed start and stop states.
                for (int i = 1; i < state.Count - 1; i++)
                {
                    // from prev state and observed state, figure out new state and add to state list
                    Transition trans = StateSpace.GetTransition(prevStateId, state[i]);
                    int newStateId = trans.Target;
                    stateIndices.Add(newStateId);
                    prevStateId = newStateId;
                }
                stateIndices.Add(StateSpace.StopState);

                // get predicates
                List<string>[] nodePreds;
                List<string>[] edgePreds;

                PredicateExtractor.ExtractPredicates(obs, out nodePreds, out edgePreds);
                                
                for (int i = 1; i < nodePreds.Length - 1; i++)
                {
                    // add node observation features
                    nodePreds[i].ForEach((p) => FeatureManager.ObserveNodeFeature(p, stateIndices[i]));
                }

                for (int i = 1; i < edgePreds.Length; i++)
                {
                    // add edge observation features
                    int transIndex = StateSpace.GetTransition(stateIndices[i - 1], stateIndices[i]).Index;
                    edgePreds[i].ForEach((p) => FeatureManager.ObserveEdgeFeature(p, transIndex));
                }
            }

            // Feature indices are assigned only after every datum has been observed, so
            // NumFeatures is final once this returns.
            FeatureManager.BuildFeatureIndex();
        }

        /// <summary>
        /// Adds a (startWord, startState) pair in front of any sequence whose first label is not
        /// startState, and a (stopWord, stopState) pair after any sequence whose last label is not
        /// stopState. An empty sequence fails at seq[0] when the query is enumerated.
        /// </summary>
        private void SetupStateSpace(IEnumerable<List<Pair<O, H>>> inputDatums, H startState, H stopState, O startWord, O stopWord)
        {
            this.StartWord = startWord;
            this.StopWord = stopWord;

            this.inputDatums = inputDatums.Select(
                                    (seq) =>
                                    {
                                        List<Pair<O, H>> newSeq = new List<Pair<O, H>>();

                                        Pair<O, H> first = seq[0];
                                        if (!first.Second.Equals(startState))
                                        {
                                            newSeq.Add(new Pair<O, H>(startWord, startState));
                                        }
                                        newSeq.AddRange(seq);

                                        Pair<O, H> last = seq[seq.Count - 1];

                                        if (!last.Second.Equals(stopState))
                                        {
                                            newSeq.Add(new Pair<O, H>(stopWord, stopState));
                                        }

                                        return newSeq;

                                    });

            // The state space is built from the label sequences as passed in, not from the padded
            // ones.
            IEnumerable<List<H>> states = inputDatums.Select((seq) => seq.Select((elem) => elem.Second).ToList());
            StateSpace = NgramStateSpace<H>.MakeNgramStateSpace(states, startState, stopState, this.Order);
            if (fDebug)
                StateSpace.DumpStateSpace();
        }



        /// <summary>
        /// Decodes each interior position on its own: after forward-backward over the padded
        /// sequence, it takes the state with the largest value in the first matrix that DoSequence
        /// fills and returns that state's label at index Order - 1. Only values above 0 can be
        /// chosen. The result has two fewer items than the padded sequence.
        /// </summary>
        public List<H> MaxPositionTag(List<O> seq)
        {
            seq = Utils.EnsureStartStop(seq, StartWord, StopWord);
            double[,] potentials = this.GetPotentials(seq);
            ForwardBackwards fb = new ForwardBackwards() {  StateSpace = StateSpace };

            double[,] fwdLat = new double[seq.Count, StateSpace.NumStates];
            double[,] backLat = new double[seq.Count, NumTransitions];
            fb.DoSequence(seq.Count, potentials, fwdLat, backLat);

            List<H> answer = new List<H>();
            for (int i = 1; i + 1 < seq.Count; i++)
            {
                int maxIndex = -1;
                double maxValue = 0.0;
                for (int j = 0; j < StateSpace.NumStates; j++)
                {
                    if (fwdLat[i, j] > maxValue)
                    {
                        maxValue = fwdLat[i, j];
                        maxIndex = j;
                    }
                }

                H maxState = StateSpace.States[maxIndex][Order - 1];
                answer.Add(maxState);
            }

            return answer;
        }
        
        /// <summary>
        /// Max-product dynamic program in log space: logDelta[i, j] is the best score of any path
        /// that ends in state j at position i, and psi[i, j] is the source state that achieved it.
        /// Position 0 allows only the start state, and every later position maximizes over the
        /// transitions entering j.
        /// </summary>
        public List<H> ViterbiTag(List<O> seq)
        {
            seq = Utils.EnsureStartStop(seq, StartWord, StopWord);
            double[,] logPotentials = this.GetPotentials(seq);

            double[,] logDelta = new double[seq.Count, StateSpace.NumStates];
            int[,] psi = new int[seq.Count, StateSpace.NumStates];

            for (int i = 0; i < seq.Count; i++)
            {
                for (int j = 0; j < StateSpace.NumStates; j++)
                {
                    if (i == 0)
                    {
                        logDelta[i, j] = j == StateSpace.StartState ? 0.0 : double.NegativeInfinity;
                    }
                    else
                    {
                        Transition[] inboundTrans = StateSpace.GetInboundTransitions(j);
                        double maxLog = double.NegativeInfinity;
                        int maxLogIndex = -1;
                        for (int k = 0; k < inboundTrans.Length; k++)
                        {
                            Transition trans = inboundTrans[k];
                            // Transitions that FillPotentials disallows carry negative infinity
                            // and never win; if every inbound score is negative infinity, psi
                            // keeps -1.
                            double pred = logDelta[i - 1, trans.Source] + logPotentials[i, trans.Index];

                            if (pred > maxLog)
                            {
                                maxLog = pred;
                                maxLogIndex = trans.Source;
                            }
                        }

                        logDelta[i, j] = maxLog;
                        psi[i, j] = maxLogIndex;
                    }
                }
            }

            // The backtrace starts from the stop state at the last position and follows psi down
            // to position 2, adding the label of each predecessor state, so it collects labels for
            // positions Count - 2 down to 1. For a padded length of 5, i runs 4, 3, 2 and yields
            // three labels, which are then reversed into sequence order.
            List<H> answer = new List<H>();
            int stopMotherState = StateSpace.StopState;
            for (int i = seq.Count - 1; i > 1; i--)
            {
                int bestPred = psi[i, stopMotherState];
                H[] bestPredState = StateSpace.States[bestPred];
                
                answer.Add(bestPredState[Order - 1]);

                stopMotherState = bestPred;
            }

            answer.Reverse();
            
            return answer;
        }

        /// <summary>
        /// logPotentials[i, t] is the score of taking transition t into position i. It is the
        /// summed weights of node features pairing the entered state with position i's node
        /// predicates, plus those pairing t with position i's edge predicates; pairs whose weight
        /// index is -1 add nothing. Row 0 is never written and keeps the caller's initial value.
        /// </summary>
        private void FillPotentials(double[,] logPotentials, List<Predicate>[] nodePreds, List<Predicate>[] edgePreds)
        {
            int seqLength = nodePreds.Length;
            int numTrans = this.StateSpace.AllTransitions.Length;
            int numStates = this.StateSpace.NumStates;

            int[,] statePreds = this.FeatureManager.StatePredicateFeatureIndices;
            int[,] transPreds = this.FeatureManager.TransitionPredicateFeatureIndices;

            for (int i = 1; i < seqLength; i++)
            {
                for (int state = 0; state < numStates; state++)
                {
                    double nodeValue = 0.0;

                    foreach (Predicate pred in nodePreds[i])
                    {
                        int weightIndex = statePreds[state, pred.Index];

                        if (weightIndex != -1)
                        {
                            nodeValue += Weights[weightIndex];
                        }
                    }

                    foreach (Transition trans in StateSpace.GetInboundTransitions(state))
                    {
                        double edgeValue = 0.0;

                        // At the final position only transitions into the stop state are allowed,
                        // and node features are left out there. For example, with seqLength 5,
                        // rows 1 to 3 get node plus edge scores and row 4 gets only edge scores
                        // for transitions entering stop.
                        if (i + 1 == seqLength && trans.Target != StateSpace.StopState)
                        {
                            logPotentials[i, trans.Index] = double.NegativeInfinity;
                        }
                        else
                        {
                            foreach (Predicate pred in edgePreds[i])
                            {
                                int weightIndex = transPreds[trans.Index, pred.Index];

                                if (weightIndex != -1)
                                {
                                    edgeValue += Weights[weightIndex];
                                }
                            }

                            logPotentials[i, trans.Index] = ((i + 1 < seqLength) ? nodeValue : 0.0) + edgeValue;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Public entry point used by both decoders: it pads the sequence, starts every cell at
        /// negative infinity and lets FillPotentials overwrite the rows from position 1 on.
        /// </summary>
        public double[,] GetPotentials(List<O> seq)
        {
            seq = Utils.EnsureStartStop(seq, StartWord, StopWord);
            List<Predicate>[] nodePreds;
            List<Predicate>[] edgePreds;

            this.GetPredicates(seq, out nodePreds, out edgePreds);

            double[,] logPotentials = Utils.MakeMatrix<double>(seq.Count, StateSpace.AllTransitions.Length, double.NegativeInfinity);
            this.FillPotentials(logPotentials, nodePreds, edgePreds);
            return logPotentials;
        }

        /// <summary>
        /// Maps the extractor's string predicates at each position to FeatureManager Predicate
        /// objects and drops those for which the lookup returns null, so such strings add no score
        /// or gradient. Both arrays are indexed by padded position.
        /// </summary>
        private void GetPredicates(List<O> seq, out List<Predicate>[] nodePreds, out List<Predicate>[] edgePreds)
        {
            seq = Utils.EnsureStartStop(seq, StartWord, StopWord);
            List<string>[] nodePredStrings;
            List<string>[] edgePredStrings;
            this.PredicateExtractor.ExtractPredicates(seq, out nodePredStrings, out edgePredStrings);

            nodePreds = nodePredStrings
                        .Select((np) => 
                            np.Select((s) => this.FeatureManager.GetNodePredicate(s))
                              .Where((s) => s != null).ToList())
                        .ToArray();

            edgePreds = edgePredStrings
                        .Select((ep) => 
                            ep.Select((s) => this.FeatureManager.GetEdgePredicate(s))
                              .Where((s) => s != null).ToList())
                        .ToArray();
        }

        /// <summary>
        /// Returns the weight index for a (state, predicate) pair; callers treat -1 as no feature.
        /// </summary>
        public int GetNodeFeatureIndex(int state, Predicate pred)
        {
            return this.FeatureManager.StatePredicateFeatureIndices[state, pred.Index];
        }

        /// <summary>
        /// Returns the weight index for a (transition index, predicate) pair from the same feature
        /// table layout.
        /// </summary>
        public int GetEdgeFeatureIndex(int trans, Predicate pred)
        {
            return this.FeatureManager.TransitionPredicateFeatureIndices[trans, pred.Index];
        }

        /// <summary>
        /// Objective for the minimizer: the negative conditional log-likelihood of the training
        /// sequences plus an L2 penalty, together with its gradient. It binds one ForwardBackwards
        /// to the state space at construction, so the state space must not be replaced afterwards.
        /// </summary>
        class CRFNObjectiveFunction : IDifferentiableFunction
        {
            CRFN<O, H> outer;
            ForwardBackwards fb;

            public CRFNObjectiveFunction(CRFN<O, H> crf)
            {
                this.outer = crf;
                this.fb = new ForwardBackwards() { StateSpace = this.outer.StateSpace };
            }


            /// <summary>
            /// Wraps ValueAt: logs the value, the squared gradient norm and the weight range, then
            /// probes steps along the gradient of -0.01, -0.001 and so on until the magnitude falls
            /// below about 1e-10, and repeats with positive steps. At each probe it logs the value
            /// and the cosine between the old and new gradients. It returns the value at the
            /// original input and leaves the passed gradient from that first call, but
            /// outer.Weights ends at the last probe point.
            /// </summary>
            public double ValueAtOld(double[] input, double[] gradient)
            {
            
                double val = this.ValueAt(input, gradient);

                double minVal = double.PositiveInfinity, maxVal = double.NegativeInfinity;
                foreach (double d in input)
                {
                    minVal = Math.Min(minVal, d);
                    maxVal = Math.Max(maxVal, d);
                }

                System.Console.WriteLine();
                System.Console.WriteLine(" ... f(x) = {0}; |grad|^2 = {1}", val, gradient.DotProduct(gradient));
                System.Console.WriteLine(" ... [{0},{1}]", minVal, maxVal);

                double alpha = -0.01;
                double[] testX = (double[])input.Clone();
                double[] testGrad = (double[])gradient.Clone();
                while(true)
                {
                    input.AffineTransform(gradient, alpha, testX);
                    double testFX = ValueAt(testX, testGrad);
                    double val2 = testGrad.DotProduct(gradient) / Math.Sqrt(testGrad.DotProduct(testGrad) * gradient.DotProduct(gradient));
                    Common.Utils.Logger.WriteLine(" .....  f(x + grad * {0}) = {1}; cos(oldgrad, newgrad) = {2}", alpha, testFX, val2);

                    if(alpha > -1e-10)
                        break;

                    alpha *= 0.1;

                }

                alpha = 0.01;
                while (true)
                {
                    input.AffineTransform(gradient, alpha, testX);
                    double testFX = ValueAt(testX, testGrad);
                    double val2 = testGrad.DotProduct(gradient) / Math.Sqrt(testGrad.DotProduct(testGrad) * gradient.DotProduct(gradient));
                    Common.Utils.Logger.WriteLine(" .....  f(x + grad * {0}) = {1}; cos(oldgrad, newgrad) = {2}", alpha, testFX, val2);

                    if (alpha < 1e-10)
                        break;

                    alpha *= 0.1;
                }

                System.Console.WriteLine();
                return val;
            }

            /// <summary>
            /// Writes the gradient into the caller's array and returns the value. The weights are
            /// copied into outer.Weights first because FillPotentials reads weights from there.
            /// </summary>
            public double ValueAt(double[] weights, double[] gradient)
            {
                gradient.Fill(0.0);
                weights.CopyTo(outer.Weights, 0);

                double thisValue = 0.0;

                bool fFirst = false;
                foreach (List<Pair<O, H>> datum in outer.inputDatums)
                {
                    List<O> obs = datum.Select((e) => e.First).ToList();
                    List<H> states = datum.Select((e) => e.Second).ToList();

                    // ensuredStates is read in windows offset by Order - 1, and each window is
                    // checked against the state reached by stepping through the state space.
                    List<H> ensuredStates = Utils.EnsureStartStop(states, states[0], states[states.Count - 1], outer.Order);

                    List<Predicate>[] nodePreds;
                    List<Predicate>[] edgePreds;
                    
                    outer.GetPredicates(obs, out nodePreds, out edgePreds);

                    double[,] logPotentials = Utils.MakeMatrix<double>(
                                                        obs.Count,
                                                        outer.StateSpace.AllTransitions.Length,
                                                        double.NegativeInfinity);

                    outer.FillPotentials(logPotentials, nodePreds, edgePreds);

                    double seqVal = 0.0;

                    int fromState = -1;
                    int toState = -1;
                    // Scores the gold path starting from the state of the first label. Each step
                    // follows the transition labelled states[i], adds its log potential, and adds
                    // 1 to the gradient for each node feature of the entered state and each edge
                    // feature of the transition, which gives the empirical feature counts.
                    for (int i = 1; i < obs.Count; i++)
                    {
                        int mappedI = i + outer.Order - 1;
                        H[] beginNGram;
                        if (i == 1)
                        {
                            beginNGram = new H[] { ensuredStates[0] };
                            fromState = outer.StateSpace.StateIndexer[new H[] { states[0] }];
                        }
                        else
                        {
                            beginNGram = ensuredStates.Where((item, index) => index < mappedI && index >= mappedI - outer.Order).ToArray();
                        }

                        H[] endNGram;
                        if (i == obs.Count - 1)
                        {
                            endNGram = new H[] { ensuredStates[ensuredStates.Count - 1] };
                        }
                        else
                        {
                            endNGram = ensuredStates.Where((item, index) => index <= mappedI && index > mappedI - outer.Order).ToArray();
                        }
                        
                        toState = outer.StateSpace.GetTransition(fromState, states[i]).Target;
                        int mappedFromState = outer.StateSpace.StateIndexer[beginNGram];
                        // Compares the two ways of deriving the states; on disagreement it writes
                        // a message and waits for a console line.
                        if(mappedFromState != fromState 
                            || toState != outer.StateSpace.StateIndexer[endNGram])
                        {
                            System.Console.WriteLine("NISMATCHCHCHC");
                            System.Console.ReadLine();
                        }

                        Transition trans = outer.StateSpace.GetTransition(fromState, toState);
                        seqVal += logPotentials[i, trans.Index];

                        foreach (Predicate p in nodePreds[i])
                        {
                            int index = outer.GetNodeFeatureIndex(trans.Target, p);
                            if (index != -1)
                                gradient[index] += 1;
                        }

                        foreach (Predicate p in edgePreds[i])
                        {
                            int index = outer.GetEdgeFeatureIndex(trans.Index, p);
                            gradient[index] += 1;

                        }

                        fromState = toState;
                        
                    }

                    double[,] stateSums = Utils.MakeMatrix<double>(obs.Count, outer.StateSpace.NumStates, 0.0);
                    double[,] transSums = Utils.MakeMatrix<double>(obs.Count, outer.NumTransitions, 0.0);

                    // The returned normalizer is subtracted from seqVal to give the sequence's
                    // log-likelihood. The two sums arrays receive the per-state and per-transition
                    // values that DoExpectations subtracts.
                    double normalizer = fb.DoSequence(obs.Count, logPotentials, stateSums, transSums);

                    DoExpectations(gradient, obs, nodePreds, edgePreds, stateSums, transSums);

                    
                    if (fFirst)
                    {
                        fFirst = Debug(fFirst, obs, states, stateSums);
                    }
                    
                    double obsValue = (seqVal - normalizer);
                    thisValue += obsValue;
                }

                // Value and gradient are negated so that minimizing maximizes likelihood; the
                // gradient then holds expected minus empirical counts.
                thisValue *= -1;
                gradient.ScaleBy(-1.0);


                // L2 penalty: for example, a weight of 2 with SigmaSquared 1 adds 2 to the value
                // and 2 to its gradient entry.
                for (int i = 0; i < weights.Length; i++)
                {
                    double val = weights[i];
                    thisValue += (val * val / outer.SigmaSquared) / 2.0;
                    gradient[i] += (val / outer.SigmaSquared);
                }

                return thisValue;
            }

            /// <summary>
            /// Prints each position's observation and label, followed by up to five states whose
            /// posterior exceeds 0.01, shown as the last label of the state's n-gram with two
            /// decimals; returns false.
            /// </summary>
            private bool Debug(bool fFirst, List<O> obs, List<H> states, double[,] nodePosteriors)
            {
                for (int i = 0; i < obs.Count; i++)
                {
                    System.Console.Write("{0,5} => {1,5} |", obs[i], states[i]);
                    FixedSizePrioQueue<Pair<double, H>> q = new FixedSizePrioQueue<Pair<double, H>>(5, new FirstPairComparer<double, H>());
                    for (int j = 0; j < outer.StateSpace.NumStates; j++)
                    {
                        if (nodePosteriors[i, j] > 0.01)
                        {
                            q.Enqueue(new Pair<double, H>(nodePosteriors[i, j], outer.StateSpace.States[j][outer.StateSpace.States[j].Length - 1]));
                        }
                    }

                    while (q.Count > 0)
                    {
                        Pair<double, H> item = q.PopBest();

                        System.Console.Write(" {0,5}={1:0.00}", item.Second, item.First);
                    }
                    System.Console.WriteLine();
                }
                System.Console.WriteLine("=================");
                fFirst = false;
                return fFirst;
            }

            /// <summary>
            /// Subtracts expected feature counts: each node feature at interior positions is
            /// weighted by its state's posterior, and each edge feature from position 1 onward by
            /// its transition's posterior. Node features at the last position are skipped, matching
            /// FillPotentials, which leaves them out of the scores there.
            /// </summary>
            private void DoExpectations(double[] gradient, List<O> obs, List<Predicate>[] nodePreds, List<Predicate>[] edgePreds, double[,] nodePosteriors, double[,] edgePosteriors)
            {
                for (int i = 1; i + 1 < obs.Count; i++)
                {
                    List<Predicate> nodePred = nodePreds[i];
                    for (int j = 0; j < outer.StateSpace.NumStates; j++)
                    {
                        double exp = nodePosteriors[i, j];
                        foreach (Predicate p in nodePred)
                        {
                            int wIndex = outer.GetNodeFeatureIndex(j, p);
                            if (wIndex != -1)
                                gradient[wIndex] -= exp;
                        }
                    }
                }

                for (int i = 1; i < obs.Count; i++)
                {
                    List<Predicate> edgePred = edgePreds[i];
                    for (int j = 0; j < outer.StateSpace.AllTransitions.Length; j++)
                    {
                        double exp = edgePosteriors[i, j];
                        foreach (Predicate p in edgePred)
                        {
                            int wIndex = outer.GetEdgeFeatureIndex(j, p);
                            if (wIndex != -1)
                                gradient[wIndex] -= exp;

                        }
                    }
                }

            }
        }

    }
}
