using System;
using System.Collections.Generic;
using System.Linq;
using Common.Collections;
using Common.Numeric;
using Common.Tagging;

namespace Common.MachineLearning.ConditionalMarkovModel
{
    /// <summary>
    /// Class to handle prediction of output given a trained CMM model
    /// Maintains state of the search globally via gating the maximum size
    /// of the search
    /// </summary>
    public class SequenceModel
    {
        /// <summary>
        /// Function pointer to compute the features at test time
        /// </summary>
        public delegate string FeatureExtractor(string s);

        /// <summary>
        /// Function point to produce a list of features at training and testing time
        /// </summary>
        /// <param name="ts">Tokens</param>
        /// <param name="iPos">Index of token whose features are to be compputed</param>
        /// <param name="iTagMiddle">Index of the gold tag</param>
        public delegate List<string> RichFeatureExtractor(TokenSequence ts, int iPos, String[] rgsLocalTags, int iTagMiddle);

        // Constructor
        public SequenceModel(SequenceModelData modelData, FeatureExtractor fe) 
        {
            _data = modelData;            
            _logAddTable = new LogAddTable();
            _features = fe;
        }

        // Rich features - used only during testing
        public SequenceModel(SequenceModelData modelData, RichFeatureExtractor fe)
        {
            _data = modelData;
            _logAddTable = new LogAddTable();
            _richFeatures = fe;
        }

        /// <summary>
        /// Given a list of string features, extract their numeric codes and their weights
        /// </summary>
        private List<Pair<int, double>> ParseFeatureList(IEnumerable<string> features)
        {
            List<Pair<int, double>> ret = new List<Pair<int, double>>();

            foreach (var feature in features)
            {
                var p = Helpers.ParseFeature(feature, _data.FeatureVocab, true);
                // Unknown features, code -1, are dropped, so they add nothing to a score.
                if (p.First != -1)
                {
                    ret.Add(p);
                }
            }

            return ret;
        }

        /// <summary>
        /// Runs the beam search and returns the tags on the best path. prev is filled best-first,
        /// so last[0] is the top state, and maxHistogramLength must be at least 1. With no inputs,
        /// the result is empty and maxScore is 0.
        /// </summary>
        public string[] Apply(string[] inputs, int maxHistogramLength, double threshold, out double maxScore)
        {
            List<Candidate> last = Search(inputs, maxHistogramLength, threshold);

            maxScore = last[0].Score;

            return ExtractBest(last);

        }

        // Essentially a trellis representation of search space
        public class Node
        {
            /// <summary>
            /// One state at one position in the search lattice. AddToGraph leaves Emission at 0 and
            /// puts all scores on the edges.
            /// </summary>
            public int ID;
            public int Position;
            public string Tag;
            public double Emission;  // SEQ-LABELING ONLY

            // In- and out-edges
            public bool Initial = false;
            public bool Final = false;
            public List<KeyValuePair<Node, double>> Outgoing, Incoming;

            // Other variables for forward-backward and viterbi
            public double Em2, Fwd, Bwd, Post;
            public double Vit;
            public Node VitBackrace;

            public override string ToString() { return String.Format("({0}@{1}) {2}/{3:0.000}", ID, Position, Tag, Vit); }

        }

        /// <summary>
        /// Every pass walks Nodes in list order and needs predecessors before successors.
        /// ApplyToLattice gives that by sorting on Position.
        /// </summary>
        public class SearchGraph
        {
            public List<Node> Nodes;
            public List<Node> InitialNodes;
            public List<Node> FinalNodes;

            // Computes the Viterbi sequence -- O(n^2 m^2)
            public double RecomputeViterbi(out List<Node> l)
            {
                // Recompute Viterbi scores and backtraces
                foreach (Node n in Nodes)
                {
                    if (n.Incoming.Count == 0)
                    {
                        n.Vit = n.Emission;
                        n.VitBackrace = null;
                    }
                    else
                    {
                        Argmax<double, Node> am = new Argmax<double, Node>();
                        foreach (var edge in n.Incoming)
                            am.Update(edge.Key.Vit + edge.Value, edge.Key);

                        n.Vit = am.Value + n.Emission;
                        n.VitBackrace = am.Backtrace;
                    }
                }

                // Get the best state at the end
                Argmax<double, Node> am2 = new Argmax<double, Node>();
                foreach (Node n in FinalNodes)
                    am2.Update(n.Vit, n);

                l = new List<Node>();
                Node nfinal = am2.Backtrace;
                // The root start node sits at position -1 and has no backtrace, so it ends the
                // walk and is left out of the path.
                while (nfinal.Position >= 0)
                {
                    l.Add(nfinal);
                    nfinal = nfinal.VitBackrace;
                }
                l.Reverse();

                return am2.Value;
            }

            /// <summary>
            /// Forward pass in log space, with mu scaling every emission and edge score. Returns
            /// the log of the total over paths ending at final nodes.
            /// </summary>
            public double ComputeFwd(double mu=1)
            {
                foreach (Node n in Nodes)
                {
                    n.Fwd = n.Emission * mu;
                    if (n.Incoming.Count != 0)
                        n.Fwd += MathExt.SoftMax(n.Incoming.Select(edge => edge.Key.Fwd + edge.Value * mu).ToArray());
                }

                return MathExt.SoftMax(FinalNodes.Select(n => n.Fwd).ToArray());
            }

            public void ComputeBwd(double mu=1)
            {
                for (int i = Nodes.Count; i > 0; i--)
                {
                    var n = Nodes[i - 1];
                    n.Bwd = 0.0;
                    // Bwd excludes the node's own emission while Fwd includes it, so Fwd + Bwd
                    // counts each emission once.
                    if (n.Outgoing.Count != 0)
                        n.Bwd += MathExt.SoftMax(n.Outgoing.Select(edge => edge.Key.Bwd + (edge.Key.Emission + edge.Value) * mu).ToArray());
                }
            }

            public double ComputePost(double mu = 1)
            {
                double logZ = ComputeFwd(mu);
                ComputeBwd(mu);

                // This is the posterior of passing through n. Example: Fwd -2, Bwd -1 and logZ
                // -2.5 give exp(-0.5), about 0.61.
                foreach (Node n in Nodes) n.Post = Math.Exp(n.Fwd + n.Bwd - logZ);
                return logZ;
            }
        }

        /// <summary>
        /// Builds lattice nodes from the candidate's backpointer chain and from every candidate
        /// recombined into it. Nodes are memoized by Candidate reference, so shared prefixes become
        /// one node. Recursion depth equals the input length.
        /// </summary>
        private Node AddToGraph(SearchGraph g, Candidate c, Dictionary<Candidate, Node> d, bool final, int pos)
        {
            Node n;
            if (d.TryGetValue(c, out n)) return n;

            // Create node
            n = new Node()
            {
                Final = final,
                Initial = (c.Backpointer == null),
                Position = pos,
                ID = -1,
                Vit = c.Score,
                Tag = _data.TargetVocab[c.Outcome],
                Incoming = new List<KeyValuePair<Node, double>>(),
                Outgoing = new List<KeyValuePair<Node, double>>()
            };
            g.Nodes.Add(n);
            d[c] = n; // update dict

            // Recombined candidates share this node, so each one adds its own incoming edge from
            // its own backpointer.
            for (Candidate c1 = c; c1 != null; c1 = c1.Recomb)
            {
                if (c1.Backpointer != null)
                {
                    var m = AddToGraph(g, c1.Backpointer, d, false, pos - 1);
                    // The edge weight is the score added by this step, so a path's edge weights
                    // sum to its candidate score. Example: backpointer -1.2 and candidate -1.9
                    // give an edge of -0.7.
                    double w = (c1.Score - c1.Backpointer.Score);
                    n.Incoming.Add(new KeyValuePair<Node, double>(m, w));
                    m.Outgoing.Add(new KeyValuePair<Node, double>(n, w));
                }
            }

            return n;
        }

        public SearchGraph ApplyToLattice(string[] inputs, int maxHistogramLength, double threshold)
        {
            List<Candidate> states = Search(inputs, maxHistogramLength, threshold);

            // Create the return graph
            SearchGraph searchGraph = new SearchGraph();
            searchGraph.Nodes = new List<Node>();
            searchGraph.InitialNodes = new List<Node>();
            searchGraph.FinalNodes = new List<Node>();

            // Recursively create and link the final n
            Dictionary<Candidate, Node> d = new Dictionary<Candidate, Node>();
            foreach (var c in states)
                searchGraph.FinalNodes.Add(AddToGraph(searchGraph, c, d, true, inputs.Length - 1));

            // Sort nodes by order
            searchGraph.Nodes.Sort(delegate(Node x, Node y)
            {
                // Sorts by Position first, then by higher Vit first. IDs are assigned in this
                // order.
                int d3 = x.Position - y.Position;
                if (d3 != 0) return d3;
                return Math.Sign(y.Vit - x.Vit);
            });
            int curr_id = 0;
            foreach (Node n in searchGraph.Nodes) n.ID = curr_id++;

            // Intial nodes
            searchGraph.InitialNodes = searchGraph.Nodes.Where(n => n.Initial).ToList();

            return searchGraph;
        }

        #region Private
        /// <summary>
        /// Block of method(s) for the search
        /// </summary>
        public class Candidate
        {
            /// <summary>
            /// A search state. Outcome is the tag chosen at this position, and InclusiveContext
            /// holds the last Order-1 tags ending with it. Recomb chains lower-scoring candidates
            /// merged into this one because they reached the same Markov state.
            /// </summary>
            public int[] InclusiveContext;
            public int Outcome;
            public int MarkovFeature;
            public Candidate Backpointer, Recomb;
            public double Score;

            public Candidate()
            {
            }

            public Candidate(int order, int outcomes, int features)
            {
                // This builds the start state: every context slot and Outcome hold the value
                // Outcomes, the start marker that ExtractBest stops on.
                InclusiveContext = new int[order - 1];
                for (int i = 0; i < InclusiveContext.Length; i++) InclusiveContext[i] = outcomes;
                Outcome = outcomes;
                MarkovFeature = Helpers.ComputeMarkovFeat(InclusiveContext, outcomes, features);
                Backpointer = null;
                Score = 0.0;
            }
        }

        public class LightCandidate : IComparable<LightCandidate>
        {
            public Candidate Backpointer;
            public double Score;
            public int Outcome;

            #region IComparable<LightCandidate> Members

            public int CompareTo(LightCandidate other)
            {
                // Orders by score only; equal scores compare equal.
                return Math.Sign(Score - other.Score);
            }
            #endregion
        }

        /// <summary>
        /// Breadth-first beam search. At each position every surviving candidate is extended by
        /// every allowed tag. Then at most maxHistogramLength distinct Markov states are kept, and
        /// any state more than threshold below the best is dropped.
        /// </summary>
        private List<Candidate> Search(string[] inputs, int maxHistogramLength, double threshold)
        {
            var prev = new List<Candidate>();
            // The priority queue to search with
            var pq = new PriorityQueue<LightCandidate>();
            // each "candidate" needs to be uniquely identified by its
            // outcome code as well as the resulting markov state that
            // follows from it.  The outcome defines the most recently
            // assigned outcome code, and the markov feature defines the
            // t-1 order.  We keep
            // track of the feature code sequences in order to compute
            // the markov feature (which is done inside candidate's constructor)

            prev.Add(new Candidate(_data.Order, _data.Outcomes, _data.EmitFeatures));

            // this is simply a cheap way to quickly discount multiple paths
            // through the lattice that result in the same outcome code and
            // markov feature state.  avoid PQ uniquification
            int[] clean_marker = new int[prev[0].MarkovFeature + 1];

            double[] distribution_cache_scores = new double[_data.Outcomes];
            double[] pscore = new double[_data.Outcomes];

            int[] sequence = new int[_data.Order - 1];

            // Rich kontext
            string[] localTags = null;
            // Sized for the left context, the right context and the token itself; only the left
            // slots are filled during search.
            if (CmmPosTagger.s_RichFeatureExtractor != null)
                localTags = new string[CmmPosTagger.s_RichFeatureExtractor.LeftTagContext +
                                       CmmPosTagger.s_RichFeatureExtractor.RightTagContext + 1];

            // "Integrate out" the uncertainty in word cohort (i.e. do a breadthfirst search)
            for (int index = 0; index < inputs.Length; index++)
            {
                // marker is index+1, so the zero-filled clean_marker never matches at the first
                // position and each position gets a fresh value without clearing. Every Markov
                // index must stay below the array size, which is taken from the start state's
                // index.
                int marker = index + 1; // Helps distinguish current nodes from nodes generated in the candidate-feature loop

                // Get the outcomes generated by this input (or the rare outcomes)
                int[] outcome_dist;
                // the cache scoring overhead on a very large number of
                // candidates is actually (very marginally, but
                // noticeably) slower...  hopefully the word
                // disambiguation will help alleviate some of the
                // candidate overhead...
                double[] outcome_dist_cache = null;
                // Words outside InputVocab use the pooled rare tag set and have no cached scores.
                int vmr = _data.InputVocab.Lookup(inputs[index]);
                if (vmr != _data.InputVocab.Unk)
                {
                    outcome_dist = _data.InputOutcomes[vmr];
                    if (!_data.SkipOutcomeCache)                        
                        outcome_dist_cache = _data.InputOutcomeCache[vmr];
                }
                else
                    outcome_dist = _data.RareInputOutcomes;

                // If the extractor is rich, then we need to skip the cache and compute 
                // the features from scratch, with updated local tags
                if (_richFeatures != null && CmmPosTagger.s_RichFeatureExtractor.LeftTagContext > 0)
                {
                    // Need to re-extract features
                    outcome_dist_cache = distribution_cache_scores;

                    // Tag-dependent features differ per candidate, so they are extracted and
                    // scored inside this loop and nothing is cached. '=' is rewritten to _EQ_ the
                    // same way in both rich-extractor paths before parsing.
                    foreach (Candidate c in prev)
                    {
                        // Update the local tags
                        ExtractPrevTags(c, CmmPosTagger.s_RichFeatureExtractor.LeftTagContext, localTags);

                        // Build the feature set
                        string[] sFeatures = _richFeatures(new TokenSequence(inputs), index,
                            localTags, CmmPosTagger.s_RichFeatureExtractor.LeftTagContext).Select(f => f.Replace("=", "_EQ_")).
                            ToArray();

                        // Feature extraction done, extract IDs
                        var features = ParseFeatureList(sFeatures);

                        // Compute distribution scores
                        for (var outcomei = 0; outcomei < outcome_dist.Length; ++outcomei)
                        {
                            var outcome = outcome_dist[outcomei];
                            var base_offset = _data.TotalFeatures * outcome;

                            double val = 0.0;
                            for (var fi = 0; fi < features.Count; ++fi)
                                val += _data.Params[features[fi].First + base_offset] * features[fi].Second;

                            outcome_dist_cache[outcomei] = val;
                        }

                        // Collate Markov state scores
                        for (var outcomei = 0; outcomei < outcome_dist.Length; ++outcomei)
                        {
                            var outcome = outcome_dist[outcomei];
                            pscore[outcomei] = outcome_dist_cache[outcomei] + (_data.Order > 1 ? _data.Params[c.MarkovFeature + outcome * _data.TotalFeatures] : 0.0);
                        }

                        // Normalize
                        var normalization = SkipNormalization ? 0.0 : _logAddTable.LogAdd(pscore, outcome_dist.Length);

                        // Subtracting the log-sum turns each score into the log-probability of the
                        // tag given this candidate. SkipNormalization keeps raw scores instead.
                        for (var outcomei = 0; outcomei < outcome_dist.Length; ++outcomei)
                        {
                            var outcome = outcome_dist[outcomei];
                            var score = pscore[outcomei] - normalization + c.Score;

                            // A step is queued only if it is within threshold of the best queued
                            // score. Entries already queued are filtered again when dequeued.
                            if (pq.Count == 0 || score + threshold >= pq.Top.Score)
                            {
                                pq.Enqueue(new LightCandidate()
                                {
                                    Backpointer = c,
                                    Score = score,
                                    Outcome = outcome,
                                });
                            }
                        }
                    }
                }
                else
                {
                    // In the absence of a rich feature extractor, go about the regular route
                    if (outcome_dist_cache == null)
                    {
                        // Here emission scores do not depend on the candidate, so they are
                        // computed once per position, and the Markov weight is added per
                        // candidate. A rich extractor with no left tag context also lands here and
                        // gets null tags.
                        outcome_dist_cache = distribution_cache_scores;

                        string[] sFeatures;
                        if (_richFeatures != null)
                            sFeatures = _richFeatures(new TokenSequence(inputs), index, null, -1).Select(f 
                                => f.Replace("=", "_EQ_")).ToArray();
                        else
                            sFeatures = _features(inputs[index]).Split('\t');

                        List<Pair<int, double>> features = ParseFeatureList(sFeatures);

                        for (var outcomei = 0; outcomei < outcome_dist.Length; ++outcomei)
                        {
                            var outcome = outcome_dist[outcomei];
                            var base_offset = _data.TotalFeatures * outcome;

                            double val = 0.0;
                            for (var fi = 0; fi < features.Count; ++fi)
                                val += _data.Params[features[fi].First + base_offset] * features[fi].Second;
                            outcome_dist_cache[outcomei] = val;
                        }
                    }

                    // Search through the candidates for this word, building a set of fresh candidates
                    foreach (Candidate c_i in prev)
                    {
                        // (Initial) Normalize scores for this specific candidate
                        for (var outcomei = 0; outcomei < outcome_dist.Length; ++outcomei)
                        {
                            var outcome = outcome_dist[outcomei];
                            pscore[outcomei] = outcome_dist_cache[outcomei] + (_data.Order > 1 ? _data.Params[c_i.MarkovFeature + outcome * _data.TotalFeatures] : 0.0);
                        }

                        // Uniquify scores to remove constant terms
                        var norm = SkipNormalization ? 0.0 : _logAddTable.LogAdd(pscore, outcome_dist.Length);

                        for (var outcomei = 0; outcomei < outcome_dist.Length; ++outcomei)
                        {
                            var outcome = outcome_dist[outcomei];
                            var score = pscore[outcomei] - norm + c_i.Score;

                            if (pq.Count == 0 || score + threshold >= pq.Top.Score)
                            {
                                pq.Enqueue(new LightCandidate()
                                {
                                    Backpointer = c_i,
                                    Score = score,
                                    Outcome = outcome,
                                });
                            }
                        }
                    }
                }

                // Prune the old candidates and rebuild after prev max
                prev.Clear();
                
                // Enumerate the states from highest to lowest
                var prevHistogramMax = double.NegativeInfinity;
                // Candidates come off best first. Recombined ones do not count toward
                // maxHistogramLength, since only new Markov states are added to prev.
                while (prev.Count < maxHistogramLength && pq.Count > 0)
                {
                    LightCandidate c = pq.Dequeue();
                    if (c.Score + threshold < prevHistogramMax) continue;
                    if (c.Score > prevHistogramMax) prevHistogramMax = c.Score;
                    

                    int iMarkovState;

                    // compute the new candidate's sequence
                    if (_data.Order > 1)
                    {
                        // Drops the oldest tag and appends the new one: with Order 3, context [a,
                        // b] and tag c give [b, c]. With Order 1 the sequence is empty, so all
                        // candidates share one Markov state. Only the best stays in prev; the rest
                        // are recombined into it.
                        for (int prior_outcomei = 0; prior_outcomei < _data.Order - 2; ++prior_outcomei)
                            sequence[prior_outcomei] = c.Backpointer.InclusiveContext[prior_outcomei + 1];
                        sequence[_data.Order - 2] = c.Outcome;
                    }

                    // compute the new candidate's markov state
                    iMarkovState = Helpers.ComputeMarkovFeat(sequence, _data.Outcomes, _data.EmitFeatures);

                    // create a new candidate
                    Candidate n = new Candidate()
                    {
                        Backpointer = c.Backpointer,
                        InclusiveContext = (int[])sequence.Clone(),
                        MarkovFeature = iMarkovState,
                        Outcome = c.Outcome,
                        Score = c.Score,
                    };
                    // This state is already taken at this position. The new candidate, which
                    // scored no higher, is linked right after the head of that state's Recomb
                    // chain.
                    if (clean_marker[iMarkovState] == marker)
                    {
                        var x = prev.Where(_ => _.MarkovFeature == iMarkovState).First();
                        n.Recomb = x.Recomb;
                        x.Recomb = n;
                    }
                    else
                    {
                        clean_marker[iMarkovState] = marker;
                        prev.Add(n);
                    }
                }
                // Leftover lower-ranked entries are discarded before the next position.
                pq.Clear();
            }

            return prev;
        }

        /// <summary>
        /// Follows backpointers from the best state down to the start marker, and the stack
        /// restores left-to-right order. Recombined alternatives are ignored.
        /// </summary>
        private string[] ExtractBest(List<Candidate> prev)
        {                                  
            var stack = new Stack<int>();

            Candidate cand = prev[0];
            while (cand.Outcome != _data.Outcomes)
            {
                stack.Push(cand.Outcome);
                cand = cand.Backpointer;
            }

            var sresult = new List<string>(stack.Count);

            while (stack.Count > 0) sresult.Add(_data.TargetVocab[stack.Pop()]);

            return sresult.ToArray();
        }
        private void ExtractPrevTags(Candidate cand, int iLeftTagContext, string[] neighboringTags)
        {
            // Fills neighboringTags right to left, so slot iLeftTagContext-1 gets the nearest
            // previous tag. Slots reaching past the end of the backpointer chain get <s>.
            for (int index = 1; index <= iLeftTagContext; index++)
            {
                // Start with <s> when we run out of history; there is no </s>
                neighboringTags[iLeftTagContext - index] = (cand != null ? _data.TargetVocab[cand.Outcome] : "<s>");

                if (cand != null) cand = cand.Backpointer;
            }
        }
        #endregion

        private SequenceModelData _data;
        private LogAddTable _logAddTable;

        private FeatureExtractor _features = null;
        private RichFeatureExtractor _richFeatures = null;
        public bool SkipNormalization = false;
    }
}
