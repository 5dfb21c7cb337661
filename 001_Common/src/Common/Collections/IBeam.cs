using System;
using System.Collections.Generic;

namespace Common.Collections
{
    /// <summary>
    /// Add result provided by the Common.Collections.IBeam interface.
    /// </summary>
    public enum BeamAddResult
    {
        Added,
        Discarded,
        RecombinedBetter,
        RecombinedWorse
    }

    /// <summary>
    /// Candidates with the same Signature are the ones the beam may recombine, and BeamScore ranks
    /// them for pruning.
    /// </summary>
    public interface ICandidate
    {
        /// <summary>
        /// Score for pruning.
        /// </summary>
        float BeamScore { get;}

        /// <summary>
        /// Signature for recombination
        /// </summary>
        int Signature { get; }
    }

    public interface IBeam<T> : IEnumerable<T>
    {
        /// <summary>
        /// Returns which BeamAddResult outcome happened. tReplaced and fNewBest are out parameters,
        /// so every implementation must assign them on every path, Discarded included.
        /// </summary>
        BeamAddResult Add(T t, out T tReplaced, out Boolean fNewBest);

        /// <summary>
        /// This method prunes the set carrying out beam pruning and consolidating
        /// equivalent elements.
        /// </summary>
        /// <returns>The number of elements left after pruning.</returns>
        int Prune();

        /// <summary>
        /// Return the pruning coefficient for the beam.  Generally,
        /// candidates smaller than this value times the best candidate
        /// are pruned at pruning time.
        /// </summary>
        float LowerBound { get; }

        /// <summary>
        /// Return the best candidate in the list.  Preferred principal method of retrieving results.
        /// </summary>
        T Best { get; }

        /// <summary>
        /// Return the worst candidate in the beam.
        /// </summary>
        T Worst { get; }

        /// <summary>
        /// Return the number of candidates in the stack (after consolidation).
        /// </summary>
        int Count { get; }
    }
}
