using System;
using Common.MachineLearning;
using Common.MachineLearning.ConditionalRandomField;


namespace Common.MachineLearning.ConditionalRandomField
{
    /// <summary>
    /// A predicate is a function taking observed and hidden variables of
    /// a Crf as paramters and returning zero or more feature indicies,
    /// i.e --> each predicate outputs a vector with a 1 in the location of
    /// the feature index and 0 everywhere else.
    /// </summary>
    [Serializable]
    public class Predicate
    {
        /// <summary>
        /// The internal constructor and setters mean only this assembly can create and fill
        /// predicates.
        /// </summary>
        internal Predicate() { }
        public string Value { get; internal set; }
        public int Index { get; internal set; }
        public PredicateType Type { get;  internal set; }
        /// <summary>
        /// Empty when the predicate fires no feature.
        /// </summary>
        public int[] FeatureIndices { get;  internal set; }
    }
}
