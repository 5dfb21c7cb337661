/*
 * Produces the transition feature between two consecutive segment labels for the semi-Markov CRF.
 * It emits one "LS=" feature joining the previous and current label when UseTransition is set,
 * nothing otherwise, and never any real-valued features.
 */
using System.Collections.Generic;

namespace Common.MachineLearning.SemiMarkovConditionalRandomField
{
    class TransitionMonoFeatureExtractor : IFeatureGenerator<SemiCRFTransitionExample<string, string, Sentence>>
    {
        public bool UseTransition;
        public TransitionMonoFeatureExtractor(bool useTransition)
        {
            UseTransition = useTransition;
        }
        public IEnumerable<string> GetBoolFeatures(SemiCRFTransitionExample<string, string, Sentence> instance)
        {
            if (UseTransition)
                yield return "LS=" + instance.previousLabel + "&" + instance.currentLabel;
        }

        public IEnumerable<RealFeature> GetRealFeatures(SemiCRFTransitionExample<string, string, Sentence> instance)
        {
            yield break;
        }

    }
}
