/*
 * Wraps another automaton with the same alphabets, initial state and state ids, but presents each
 * state's arcs sorted by input label. A state is copied from the original on its first request and
 * cached by id, so later requests return the same object.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.FiniteStateAutomata
{
    public class SortInputAutomaton : IAutomaton
    {
        IAutomaton m_orig;
        Dictionary<int, ArrayState> m_states;

        public SortInputAutomaton(IAutomaton orig)
        {
            m_orig = orig;
            m_states = new Dictionary<int, ArrayState>();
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
            get { return m_orig.InitialState; }
        }

        public IState GetState(StateId sid)
        {
            // Negative ids are rejected before any lookup.
            if(sid.ID < 0)
            {
                throw new ArgumentException();                
            }
            ArrayState sOld;
            if(!m_states.TryGetValue(sid.ID, out sOld))
            {
                sOld = new ArrayState(sid);
                m_states[sid.ID] = sOld;
                IState sNew = m_orig.GetState(sid);
                sOld._id = sNew.Id;
                sOld._final = sNew.Final;
                sOld._weight = sNew.FinalWeight;
                // Sorting happens once, at copy time; later changes to the original state are not
                // seen.
                sOld._arcs.AddRange(from a in sNew.Arcs orderby a.Input select a);
            }
            return sOld;
        }
    }
}
