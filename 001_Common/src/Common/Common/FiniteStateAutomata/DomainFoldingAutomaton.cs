/*
 * Wraps another automaton without copying it. Each GetState call builds a fresh wrapper around the
 * original state, and the wrapper projects that state's arcs anew each time they are enumerated.
 * Id, finality and final weight pass straight through.
 */
using System.Collections.Generic;
using System.Linq;

namespace Common.FiniteStateAutomata
{
    /// <summary>
    /// The recognizer of a transducer's domain: each arc keeps its input label on both sides
    /// (the mirror of RangeFoldingAutomaton).
    /// </summary>
    public class DomainFoldingAutomaton : IAutomaton
    {
        IAutomaton m_orig;
        public DomainFoldingAutomaton(IAutomaton orig)
        {
            m_orig = orig;
        }

        public IAlphabet InputAlphabet
        {
            get { return m_orig.InputAlphabet; }
        }

        public IAlphabet OutputAlphabet
        {
            // The output side reports the input alphabet, because every arc's output label is now
            // its input label.
            get { return m_orig.InputAlphabet; }
        }

        public StateId InitialState
        {
            get { return m_orig.InitialState; }
        }

        public IState GetState(StateId sid)
        {
            return new StateWrapper(m_orig.GetState(sid));
        }

        class StateWrapper : IState
        {
            IState _origState;
            internal StateWrapper(IState origStat)
            {
                _origState = origStat;
            }

            public StateId Id
            {
                get { return _origState.Id; }
            }

            public IEnumerable<Arc> Arcs
            {
                // An arc a:b with weight 2 to state 3 comes out as a:a with weight 2 to state 3.
                // Targets keep the original ids, so state ids match the wrapped machine's.
                get { return _origState.Arcs.Select(a => new Arc() { Input = a.Input, Output = a.Input, Weight = a.Weight, Target = a.Target }); }
            }

            public bool Final
            {
                get { return _origState.Final; }
            }

            public Weight FinalWeight
            {
                get { return _origState.FinalWeight; }
            }
        }
    }
}
