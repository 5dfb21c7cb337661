using System;
using System.Collections.Generic;
namespace Common.GraphTheory
{
    /// <summary>
    /// This interface should be implemented with the smallest
    /// state space necessary.  Simply make classes that
    /// implement this interface have scoped state, and make
    /// you graph searches take only a node as a parameter.
    /// </summary>
    public interface IImplicitGraphNode<T> : IComparable<T> 
    {
        /// <summary>
        /// Successors are generated on demand from the node's own state, so the graph is never
        /// stored whole.
        /// </summary>
        IEnumerable<T> Successors();

        /// <summary>
        /// Return true if this is a final (accepting) state, false otherwise.
        /// </summary>
        bool IsFinal
        {
            get;
        }

        /// <summary>
        /// Return the score of this node
        /// </summary>
        double Score
        {
            get;
        }

        /// <summary>
        /// Return the heuristic score for ranking in A* or in
        /// a priority queue
        /// </summary>
        double H
        {
            // H orders nodes in an A* or priority-queue search, while Score is the node's own
            // score.
            get;
        }
    }
}
