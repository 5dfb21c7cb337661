using System.Collections.Generic;
using System.Linq;

namespace Common.GraphTheory
{
    /// <summary>
    /// A bipartite edge is an edge in a bipartite graph.  It is composed of
    /// X and Y nodes and a weight.
    /// </summary>
    public interface IBipartiteEdge
    {
        /// <summary>
        /// Get the X node id
        /// </summary>
        int X { get;}

        /// <summary>
        /// Get the Y node id
        /// </summary>
        int Y { get;}

        /// <summary>
        /// Get the weight of this edge
        /// </summary>
        double Weight { get;}
    }

    /// <summary>
    /// Bipartite graph interface.
    /// </summary>
    public interface IBipartiteGraph
    {
        /// <summary>
        /// Return the size of the X node set
        /// </summary>
        int SizeOfX { get;}

        /// <summary>
        /// Return the size of the Y node set
        /// </summary>
        int SizeOfY { get;}

        /// <summary>
        /// Return all edges from this node.
        /// </summary>
        /// <param name="x">x node to start from</param>
        /// <returns>Edges from x</returns>
        IEnumerable<IBipartiteEdge> EdgesFromX(int x);

        /// <summary>
        /// Return all edges from this node.
        /// </summary>
        /// <param name="y">y node to start from</param>
        /// <returns>Edges from y</returns>
        IEnumerable<IBipartiteEdge> EdgesFromY(int y);

        /// <summary>
        /// Return all edges in the graph
        /// </summary>
        IEnumerable<IBipartiteEdge> Edges
        {
            // Each edge joins one X node to one Y node, so it is also reachable through
            // EdgesFromX(e.X) and EdgesFromY(e.Y). GetEdge signals a missing pair by returning
            // null, so callers must check before use.
            get;
        }

        /// <summary>
        /// Returns an edge given node ids.  Returns null if the edge
        /// doesn't exist.
        /// </summary>
        IBipartiteEdge GetEdge(int x, int y);
    }
}
