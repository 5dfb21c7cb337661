namespace Common.MachineLearning.ConditionalRandomField
{
    using Common.Collections;
    using Common.Numeric;
    using System;
    using System.Linq;

    /// <summary>
    /// Implements a standard forwards backwards algorithm over log-valued 
    /// potentials.  
    /// </summary>
    [Serializable] public class ForwardBackwards
    {
        /// <summary>
        /// Must be set before DoSequence. It decides the start state, the stop state and the
        /// transition lists.
        /// </summary>
        public IStateSpace StateSpace { get; set; }

        public int MaxSequenceLength { get; set; }

        public ForwardBackwards()
        {
            this.logAddTable = new LogAddTable();
        }

        /// <summary>
        /// Per-call working state, overwritten by each DoSequence call.
        /// </summary>
        double[,] nodePosteriors;
        double[,] edgePosteriors;
        double logPartition;

        /// <summary>
        /// Runs forwards backwards over the log potentials that we are given.
        /// 
        /// The node and edge posteriors are written to the given matrices, and the log partition function
        /// is returned.
        /// </summary>
        /// <param name="seqLength">The sequence length.</param>
        /// <param name="logPotentials">Log potentials indexed by position and transition.</param>
        /// <param name="outNodePosteriors">Receives the node posteriors.</param>
        /// <param name="outEdgePosteriors">Receives the edge posteriors.</param>
        /// <returns>The log partition function.</returns>
        public double DoSequence(int seqLength, double[,] logPotentials, double[,] outNodePosteriors, double[,] outEdgePosteriors)
        {
            // logPotentials is read only at rows 1 to seqLength-1. The output matrices need at
            // least seqLength rows and must be sized for this StateSpace.
            this.logPotentials = logPotentials;
            this.seqLength = seqLength;
            this.nodePosteriors = outNodePosteriors;
            this.edgePosteriors = outEdgePosteriors;

            ForwardStep();
            // Alpha at the last position in the stop state is the log of the summed scores over
            // all start-to-stop paths, which is log Z.
            this.logPartition = alphas[seqLength - 1, this.StateSpace.StopState];

            BackwardStep();
            ComputePosteriors();
            return this.logPartition;
        }

        /// <summary>
        /// Adds values given in log space and returns the log of the sum.  To avoid
        /// losing precision, the maximum m is factored out:
        /// 
        ///   log( sum_i exp(x_i) ) = m + log( sum_i exp(x_i - m) )
        /// </summary>
        /// <param name="logX">The values in log space.</param>
        /// <returns>The log of the sum of the exponentiated values.</returns>
        public static double LogAddSlow(double[] logX)
        {
            double max = MyMath.Max(logX);
            int iMax = MyMath.ArgMax(logX);

            /* Here, we let X[i] = exp(logX[i] - max), which is guaranteed to be defined everywhere. */
            /* fTail is the sum of the X[i]. */
            double fTail = 0;
            for (int i = 0; i < logX.Length; i++)
                fTail += Math.Exp(logX[i] - max);
            // If every input is negative infinity, each difference is NaN, so this test catches
            // NaN as well. It then returns negative infinity. For [0, ln 3]: max = ln 3, tail =
            // 1/3 + 1, result = ln 4.
            if (!(fTail > 0)) return max;
            return max + Math.Log(fTail);
        }

        double[,] alphas;
        double[,] betas;
        double[,] logPotentials;
        int seqLength;
        LogAddTable logAddTable;

        /// <summary>
        /// This is the forward step of the forwards backwards algorithm.  We're
        /// evaluating the alpha terms in the posterior distribution
        /// </summary>
        void ForwardStep()
        {
            // alphas[x, s] is the log of the summed scores of paths that start at position 0 in
            // the start state and are in s at x.
            alphas = new double[this.seqLength, this.StateSpace.NumStates];
            // First, initialize the log of the alphas to -infty, except for the start state
            for (int i = 0; i < this.StateSpace.NumStates; i++)
            {
                alphas[0, i] = (i == this.StateSpace.StartState ? 0 : double.NegativeInfinity);
            }

            for (int x = 1; x < this.seqLength; x++)
            {
                for (int s = 0; s < this.StateSpace.NumStates; s++)
                {
                    Transition[] inboundTrans = this.StateSpace.GetInboundTransitions(s);
                    double[] alphaX_s = new double[inboundTrans.Length];
                    for (int i = 0; i < inboundTrans.Length; i++)
                    {
                        Transition t = inboundTrans[i];
                        int lastState = t.Source;
                        alphaX_s[i] = alphas[x - 1, lastState] + this.logPotentials[x, t.Index];
                    }
                    // Empty inputs are not passed to LogAddSlow; a state with no inbound
                    // transitions is unreachable.
                    alphas[x, s] = alphaX_s.Length > 0 ? LogAddSlow(alphaX_s) : double.NegativeInfinity;
                }
            }
        }

        void BackwardStep()
        {
            // betas[x, s] is the log of the summed scores of paths from s at x to the stop state
            // at the last position.
            this.betas = new double[this.seqLength, this.StateSpace.NumStates];
            for (int i = 0; i < this.StateSpace.NumStates; i++)
            {
                this.betas[this.seqLength - 1, i] = (i == this.StateSpace.StopState ? 0 : double.NegativeInfinity);
            }

            for (int x = this.seqLength - 2; x >= 0; x--)
            {
                for (int s = 0; s < this.StateSpace.NumStates; s++)
                {
                    Transition[] outT = this.StateSpace.GetOutboundTransitions(s);
                    double[] vals = new double[outT.Length];
                    for (int i = 0; i < outT.Length; i++)
                    {
                        Transition t = outT[i];
                        int nextState = t.Target;
                        vals[i] = this.betas[x + 1, nextState] + this.logPotentials[x + 1, t.Index];
                    }
                    this.betas[x, s] = vals.Length > 0 ? LogAddSlow(vals) : double.NegativeInfinity;
                }
            }
        }

        void ComputePosteriors()
        {
            /* Now, get the node posteriors. */
            Transition[] allTransitions = this.StateSpace.AllTransitions;
            //Initialize to zero.
            for (int x = 0; x < this.seqLength; x++)
            {
                for (int y = 0; y < this.StateSpace.NumStates; y++)
                {
                    nodePosteriors[x, y] = 0;
                }
                // Row 0 of the edge posteriors is left alone, because no transition enters
                // position 0.
                if (x > 0)
                {
                    for (int i = 0; i < this.StateSpace.AllTransitions.Length; i++)
                        edgePosteriors[x, i] = 0;
                }
            }

            for (int x = 1; x < this.seqLength; x++)
            {
                for (int i = 0; i < allTransitions.Length; i++)
                {
                    int source = allTransitions[i].Source;
                    int target = allTransitions[i].Target;
                    // P(t at x) = exp(alpha[x-1, source] + potential[x, t] + beta[x, target] - log
                    // Z).
                    double logPPGivenRest = this.alphas[x - 1, source]
                                            + this.betas[x, target]
                                            + this.logPotentials[x, i] - logPartition;
                    edgePosteriors[x, i] = Math.Exp(logPPGivenRest);
                    this.nodePosteriors[x, target] += edgePosteriors[x, i];
                    // 1.001 allows for rounding. A NaN fails both comparisons, so it also throws.
                    if (!(edgePosteriors[x, i] >= 0) || !(edgePosteriors[x, i] <= 1.001))
                        throw new Exception("bad posterior!");
                    if (!(nodePosteriors[x, target] >= 0) || !(nodePosteriors[x, target] <= 1.001))
                        throw new Exception("bad posterior!");
                }
                double sum = 0;
                for (int y = 0; y < this.StateSpace.NumStates; y++)
                {
                    sum += nodePosteriors[x, y];
                }
                // Each position past 0 must have node posteriors summing to 1 within 0.01.
                if (Math.Abs(sum - 1.0) > 0.01)
                    throw new Exception("posteriors do not sum to one.");
            }

            //Set initial posterior to 1.
            nodePosteriors[0, this.StateSpace.StartState] = 1;
        }

    }
}
