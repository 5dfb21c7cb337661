/*
 * Turns predicate strings into indexed CRF features. Strings are interned into node and edge
 * Predicate objects, each kind numbered densely in order of first sight. During training,
 * ObserveNodeFeature and ObserveEdgeFeature record which predicates occurred with which state or
 * transition. BuildFeatureIndex then creates one Feature per distinct pair, node features first,
 * and fills lookup matrices from (state, node predicate) and (transition, edge predicate) to a
 * feature index or -1. After the build the counters are gone, and lookups use GetNodePredicate and
 * GetEdgePredicate, which never create predicates.
 */
namespace Common.MachineLearning.ConditionalRandomField
{
    using Common.Collections;
    using Common.Extensions;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// One weight slot: a predicate paired with a state index for node predicates, or with a
    /// transition index for edge predicates.
    /// </summary>
    [Serializable] public class Feature
    {
        public Predicate Predicate { get; internal set; }
        public int StateOrTransition { get; internal set; }
        public int Index { get; internal set; }
    }

    [Serializable] public class FeatureManager
    {

        /// <summary>
        /// Maps from predicate string to object. They are kept after the build so decoding can
        /// translate strings.
        /// </summary>
        Dictionary<string, Predicate> nodePredicatesMap;
        Dictionary<string, Predicate> edgePredicatesMap;

        /// <summary>
        /// Per-state and per-transition counters used only while collecting. They are not
        /// serialized, and BuildFeatureIndex sets them to null.
        /// </summary>
        [NonSerialized] Counter<Predicate>[] obsStatePreds;
        [NonSerialized] Counter<Predicate>[] obsTransPreds;

        public double FeatureCutoff { get; set; }

        public IStateSpace StateSpace { get; set; }

        public List<Predicate> NodePredicates { get; internal set; }
        public List<Predicate> EdgePredicates { get; internal set; }

        public Feature[] Features { get; internal set; }

        /// <summary>
        /// Return the number of features.
        /// </summary>
        public int NumFeatures { get { return this.Features.Length; } }

        /// <summary>
        /// Returns a node predicate given the value, creating it if it does not exist yet.
        /// </summary>
        /// <param name="value">The predicate value.</param>
        /// <returns>The node predicate.</returns>
        public Predicate EnsureNodePredicate(string value)
        {
            if (nodePredicatesMap.ContainsKey(value))
            {
                return nodePredicatesMap[value];
            }
            // The new index equals the current count, so node predicates are numbered 0, 1, 2 in
            // order of first sight. That index is also the column in StatePredicateFeatureIndices,
            // so every predicate must exist before BuildFeatureIndex sizes the matrix.
            Predicate p = new Predicate
            {
                Value = value,
                Index = this.NumNodePredicates,
                Type = PredicateType.NODE
            };
            this.NodePredicates.Add(p);
            this.nodePredicatesMap[p.Value] = p;
            return p;
        }

        /// <summary>
        /// Returns an edge predicate given the value, creating it if it does not exist yet.
        /// </summary>
        /// <param name="value">The predicate value.</param>
        /// <returns>The edge predicate.</returns>
        public Predicate EnsureEdgePredicate(string value)
        {
            if (this.edgePredicatesMap.ContainsKey(value))
            {
                return this.edgePredicatesMap[value];
            }
            Predicate p = new Predicate
            {
                Value = value,
                Index = this.NumEdgePredicates,
                Type = PredicateType.EDGE
            };
            this.EdgePredicates.Add(p);
            this.edgePredicatesMap[p.Value] = p;
            return p;
        }

        /// <summary>
        /// Returns null for unknown strings instead of creating a predicate, so decode-time lookups
        /// cannot grow the index.
        /// </summary>
        public Predicate GetNodePredicate(string value)
        {
            if (this.nodePredicatesMap.ContainsKey(value)) return this.nodePredicatesMap[value];
            else return null;
        }

        public Predicate GetEdgePredicate(string value)
        {
            if (this.edgePredicatesMap.ContainsKey(value)) return this.edgePredicatesMap[value];
            else return null;
        }

        public int NumNodePredicates { get { return this.NodePredicates.Count; } }
        public int NumEdgePredicates { get { return this.EdgePredicates.Count; } }

        public FeatureManager(IStateSpace stateSpace)
        {
            this.nodePredicatesMap = new Dictionary<string,Predicate>();
            this.edgePredicatesMap = new Dictionary<string,Predicate>();
            StateSpace = stateSpace;
            NodePredicates = new List<Predicate>();
            EdgePredicates = new List<Predicate>();
            this.FeatureCutoff = -1;
        }

        /// <summary>
        /// Feature indices by state and node predicate; -1 where there is no feature.
        /// </summary>
        public int[,] StatePredicateFeatureIndices { get; internal set; }

        /// <summary>
        /// Feature indices by transition and edge predicate; -1 where there is no feature.
        /// </summary>
        public int[,] TransitionPredicateFeatureIndices { get; internal set; }

        /// <summary>
        /// Ensures we can count predicates.  Mainly, we have to allocate the structures for the predicate extraction function.
        /// </summary>
        void EnsureFeatureSetup()
        {
            // Allocates on the first observation, sized by the state space at that moment.
            if (this.obsStatePreds == null)
            {
                this.obsStatePreds = new Counter<Predicate>[this.StateSpace.NumStates];
                for (int i = 0; i < this.obsStatePreds.Length; i++)
                    this.obsStatePreds[i] = new Counter<Predicate>();
                this.obsTransPreds = new Counter<Predicate>[this.StateSpace.AllTransitions.Length];
                for (int i = 0; i < this.obsTransPreds.Length; i++)
                    this.obsTransPreds[i] = new Counter<Predicate>();
            }
        }

        public void ObserveNodeFeature(string predValue, int stateIndex)
        {
            EnsureFeatureSetup();
            Predicate pred = EnsureNodePredicate(predValue);
            // BuildFeatureIndex uses only the keys of these counters, not the counts.
            this.obsStatePreds[stateIndex].Increment(pred);
        }

        public void ObserveEdgeFeature(string predValue, int transIndex)
        {
            EnsureFeatureSetup();
            Predicate pred = EnsureEdgePredicate(predValue);
            this.obsTransPreds[transIndex].Increment(pred);
        }

        public int NumTransitions { get { return this.StateSpace.AllTransitions.Length; } }

        /// <summary>
        /// Requires at least one earlier observation, since the counters are allocated only then.
        /// Every pair seen once becomes a feature: a node predicate seen with states 0 and 2 yields
        /// two features with consecutive indices, stored in rows 0 and 2 under the predicate's
        /// column.
        /// </summary>
        public void BuildFeatureIndex()
        {
            List<Feature> features = new List<Feature>();
            
            // Make state -> predicate features.
            this.StatePredicateFeatureIndices = Utils.MakeMatrix(this.StateSpace.NumStates, this.NumNodePredicates, -1);
            for (int i = 0; i < this.obsStatePreds.Length; i++)
            {
                foreach (var pred in this.obsStatePreds[i].Keys)
                {
                    Feature l = new Feature() { Index = features.Count, Predicate = pred, StateOrTransition = i };
                    this.StatePredicateFeatureIndices[i, pred.Index] = l.Index;
                    features.Add(l);
                }
            }

            // Edge features are numbered after all node features, so their indices start at the
            // node feature count.
            this.TransitionPredicateFeatureIndices = Utils.MakeMatrix(this.NumTransitions, this.NumEdgePredicates, -1);
            for (int i = 0; i < this.obsTransPreds.Length; i++)
            {
                foreach (var pred in this.obsTransPreds[i].Keys)
                {
                    Feature l = new Feature() { Index = features.Count, Predicate = pred, StateOrTransition = i };
                    this.TransitionPredicateFeatureIndices[i, pred.Index] = l.Index;
                    features.Add(l);
                }
            }

            // Drops the counters; any later observation would allocate fresh, empty ones.
            this.obsTransPreds = this.obsStatePreds = null;

            this.Features = features.ToArray();

        }

    }
}
