/*
 * Completes an automaton on its input side by adding a non-accepting sink state. Wrapped states
 * are renumbered up by one so that id 0 is free for the sink, and GetState maps ids back down
 * before asking the original automaton. Each wrapped state that has no Other input arc gains one
 * leading to the sink, and the sink loops on Other, so once input leaves the original paths it can
 * never be accepted.
 */
using System.Collections.Generic;
using System.Linq;

namespace Common.FiniteStateAutomata
{
    public class InputClosureAutomaton : IAutomaton
    {
        IAutomaton m_orig;
        FailState m_fail;
        public InputClosureAutomaton(IAutomaton orig)
        {
            m_orig = orig;
            m_fail = new FailState(m_orig.InputAlphabet, m_orig.OutputAlphabet);
        }

        public IAlphabet InputAlphabet
        {
            get { return m_orig.InputAlphabet; }
        }

        public IAlphabet OutputAlphabet
        {
            get { return m_orig.OutputAlphabet; }
        }

        public StateId InitialState
        {
            get { return Increment(m_orig.InitialState); }
        }

        /// <summary>
        /// Id 0 is always the sink; any other id, e.g. 3, is looked up as original state 2, and a
        /// new wrapper is built on every call.
        /// </summary>
        public IState GetState(StateId sid)
        {
            if (sid.ID == 0)
                return m_fail;
            else
                return new StateWrapper(m_orig.GetState(Decrement(sid)), new StateId(0), InputAlphabet, OutputAlphabet);
        }

        class StateWrapper : IState
        {
            IState _origState;
            StateId _failId;
            IAlphabet _inputAlphabet;
            IAlphabet _outputAlphabet;
            internal StateWrapper(IState origStat, StateId failId, IAlphabet input, IAlphabet output)
            {
                _origState = origStat;
                _failId = failId;
                _inputAlphabet = input;
                _outputAlphabet = output;
            }

            public StateId Id
            {
                get { return Increment(_origState.Id); }
            }

            public IEnumerable<Arc> Arcs
            {
                get
                {
                    bool sawOther = false;
                    // Original arcs pass through with only their targets shifted up by one, while
                    // the loop notes whether an Other input arc is already present.
                    foreach (var arc in _origState.Arcs.Select(a => new Arc() { Input = a.Input, Output = a.Output, Weight = a.Weight, Target = Increment(a.Target) }))
                    {
                        if (arc.Input.ID == LabelId.Other.ID) sawOther = true;
                        yield return arc;
                    }
                    // The added arc has weight 0 and Other on both sides; it is appended after the
                    // original arcs, and only when none of them was an Other arc.
                    if (!sawOther) 
                        yield return new Arc() { Input = LabelId.Other, Output = LabelId.Other, Weight = new Weight(0), Target = _failId };
                }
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

        /// <summary>
        /// Shifts non-negative ids up by one and leaves negative ones unchanged, so StateId.Invalid
        /// (-1) still means invalid after wrapping; Decrement undoes it.
        /// </summary>
        static StateId Increment(StateId stateId)
        {
            if (stateId.ID < 0) return stateId;
            else return new StateId(stateId.ID + 1);
        }

        static StateId Decrement(StateId stateId)
        {
            if (stateId.ID < 0) return stateId;
            else return new StateId(stateId.ID - 1);
        }

        class FailState : IState
        {
            IAlphabet m_inputAlphabet;
            IAlphabet m_outputAlphabet;
            internal FailState(IAlphabet input, IAlphabet output)
            {
                m_inputAlphabet = input;
                m_outputAlphabet = output;
            }

            public StateId Id
            {
                get { return new StateId(0); }
            }

            public IEnumerable<Arc> Arcs
            {
                get { yield return new Arc() { Input = LabelId.Other, Output = LabelId.Other, Weight = new Weight(0), Target = Id }; }
            }

            public bool Final
            {
                get { return false; }
            }

            public Weight FinalWeight
            {
                get { return new Weight(0); }
            }
        }
    }
}
