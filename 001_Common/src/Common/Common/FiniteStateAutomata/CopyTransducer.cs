/*
 * Serves a one-state machine: GetState ignores the id it is asked for and returns the same shared
 * state, which is final and has a single arc.
 */
namespace Common.FiniteStateAutomata
{
    /// <summary>
    /// The transducer that copies any input to its output: one final state with an Other:Other loop.
    /// </summary>
    public class CopyTransducer : IAutomaton
    {
        IAlphabet m_input = new SimpleAlphabet();
        IAlphabet m_output = new SimpleAlphabet();
        ArrayState m_state = new ArrayState(new StateId(0));

        public CopyTransducer()
        {
            m_state._final = true;
            // The arc targets its own state's id, so every run stays in state 0 and ends final.
            m_state._arcs.Add(new Arc() { Input = LabelId.Other, Output = LabelId.Other, Weight = new Weight(0), Target = m_state.Id });
        }

        public IAlphabet InputAlphabet
        {
            get { return m_input; }
        }

        public IAlphabet OutputAlphabet
        {
            get { return m_output; }
        }

        public StateId InitialState
        {
            get { return m_state.Id; }
        }

        public IState GetState(StateId sid)
        {
            return m_state;
        }
    }
}
