/*
 * Declares CRF contracts. An extractor turns an input list into arrays of string predicates for
 * nodes and for edges. A state space has start and stop states and lists its transitions as
 * outbound, inbound or all. A small enum marks a predicate as node or edge.
 */
using System.Collections.Generic;

namespace Common.MachineLearning.ConditionalRandomField
{
    public interface IPredicateExtractor<T>
    {
        void ExtractPredicates(List<T> input, out List<string>[] nodePredicates, out List<string>[] edgePredicates);
    }

    public interface IStateSpace
    {
        int NumStates { get; }
        int StartState { get; }
        int StopState { get; }
        Transition[] GetOutboundTransitions(int state);
        Transition[] GetInboundTransitions(int state);
        Transition[] AllTransitions { get; }
    }

    public enum PredicateType
    {
        NODE = 0,
        EDGE = 1
    }
}
