using System.Collections.Generic;

namespace Common.GraphTheory
{
    /// <summary>
    /// This interface exposes a very basic directed graph and provides
    /// a small handful of methods for examining graph topology and getting
    /// edge weights.
    /// </summary>
    public interface IDirectedGraph
    {
        /// <summary>
        /// Number of nodes
        /// </summary>
        int Nodes
        {
            get;
        }

        /// <summary>
        /// Number of edges
        /// </summary>
        int Edges
        {
            get;
        }

        /// <summary>
        /// Edges are named by int ids, and these enumerations yield edge ids, not node ids.
        /// </summary>
        IEnumerable<int> OutgoingEdges(int node);

        IEnumerable<int> InncomingEdges(int node);

        /// <summary>
        /// EdgeOrigin and EdgeTerminus map an edge id back to its two end nodes.
        /// </summary>
        int EdgeOrigin(int edge);

        int EdgeTerminus(int edge);

        double EdgeWeight(int edge);
    }
}
