/*
 * Declares feature contracts for learners: a binary event with string features and a target, and,
 * for input type T, binary and real features per candidate label plus a candidate generator.
 */
using System.Collections.Generic;
using Common.Collections;

namespace Common.MachineLearning
{
    public interface IBinaryFeatureEvent
    {
        IEnumerable<string> Features { get; }
        string Target { get; }
    }

    public interface IPolychotFeatures<T>
    {
        IEnumerable<int> BinaryFeatures(T x, int y, bool fTest);
        IEnumerable<Pair<int, double>> RealFeatures(T x, int y, bool fTest);
    }

    public interface IPolychotGenerator<T>
    {
        IEnumerable<int> Candidates(T x);
    }
}
