using System;
using System.Collections.Generic;

namespace Common.FiniteStateAutomata
{
    /// <summary>
    /// This interface holds an individual state in the automaton.
    /// </summary>
    public interface IState
    {
        /// <summary>
        /// Return the id of this state in the automaton (get(this.id)==this)
        /// </summary>
        StateId Id
        {
            // Id is the key for IAutomaton.GetState, and it must lead back to this same object.
            get;
        }

        /// <summary>
        /// Operation returns a sequence of outgoing arcs.
        /// </summary>
        IEnumerable<Arc> Arcs
        {
            // Only outgoing arcs are listed here; incoming ones are not exposed.
            get;
        }

        /// <summary>
        /// True if this state is a final (accepting) state, false otherwise.
        /// </summary>
        Boolean Final
        {
            get;
        }

        /// <summary>
        /// Final weight.
        /// </summary>
        Weight FinalWeight
        {
            get;
        }
    }
}
