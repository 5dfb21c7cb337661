/*
 * Turns a transducer into a recognizer of its output side. Each arc's input is replaced by its
 * output, so an arc a:b to state 4 becomes b:b to state 4, and the input alphabet reported is the
 * original output alphabet to match. State ids, targets, weights and finality pass through, and a
 * new wrapper is built on each GetState.
 */
using System.Collections.Generic;
using System.Linq;

namespace Common.FiniteStateAutomata
{
    public class RangeFoldingAutomaton : IAutomaton
    {
        IAutomaton m_orig;
        public RangeFoldingAutomaton(IAutomaton orig)
        {
            m_orig = orig;
        }

        public IAlphabet InputAlphabet
        {
            get { return m_orig.OutputAlphabet; }
        }

        public IAlphabet OutputAlphabet
        {
            get { return m_orig.OutputAlphabet; }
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
                get { return _origState.Arcs.Select(a => new Arc() { Input = a.Output, Output = a.Output, Weight = a.Weight, Target = a.Target }); }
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
