namespace Common.FiniteStateAutomata
{
    /// <summary>
    /// IAutomaton interface defines a pretty simple finite state automaton interface
    /// with a unique initial state.
    /// </summary>
    public interface IAutomaton
    {
        // There is no guarantee that alphabets are the same between IAutomaton's that are
        // combined.  It is the CLIENT's responsibility to ensure that alphabets are managed
        // properly for ALL source/target/hypothesis/etc. side input/output/transition automata.
        /// <summary>
        /// Get the finite input alphabet of this automata.
        /// </summary>
        IAlphabet InputAlphabet
        {
            // Input and output alphabets may differ even within one automaton, so a label id only
            // has meaning against its own alphabet.
            get;
        }


        /// <summary>
        /// Get the finite output alphabet of this automata.
        /// </summary>
        IAlphabet OutputAlphabet
        {
            // Output labels are decoded against this alphabet, never InputAlphabet.
            get;
        }

        /// <summary>
        /// Call to retrieve the unique initial state.
        /// </summary>
        StateId InitialState
        {
            // There is exactly one initial state; pass its id to GetState to start a traversal.
            get;
        }

        /// <summary>
        /// Lookup a state from its state id.
        /// </summary>
        /// <param name="sid">The state id to look up</param>
        /// <returns>The state corresponding to the state id</returns>
        IState GetState(StateId sid);
    }
}
