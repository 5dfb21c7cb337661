/*
 * Declares semi-Markov CRF contracts. A factory builds examples either from observed segments or
 * as all possible examples starting at a position, within a global context, and reports a maximum
 * segment length. A generator supplies boolean and real features, and a dictionary gives tag
 * counts for a phrase.
 */
using System.Collections.Generic;
using Common.Collections;

namespace Common.MachineLearning.SemiMarkovConditionalRandomField
{
    public interface IExampleFactory<L, O, C>
    {
        IEnumerable<SemiCRFExample<L, O, C>> GetObservedExamples(List<Segment<L>> segments, SemiCRFGlobalContext<O, C> context);
        IEnumerable<SemiCRFExample<L, O, C>> GetPossibleExamples(int startPosition, SemiCRFGlobalContext<O, C> context);
        int MaxSegmentLength { get; }
    }

    public interface IFeatureGenerator<T>
    {
        IEnumerable<string> GetBoolFeatures(T instance);
        IEnumerable<RealFeature> GetRealFeatures(T instance);
    }

    public interface IPhraseCountDictionary
    {
        Counter<string> TagCounts(string phrase);
    }
}
