/*
 * Wraps an automaton and hides arcs that the Other arc of the same state already covers. States,
 * finality and alphabets pass through unchanged; only each state's arc list is filtered, and
 * states without an Other input arc keep all their arcs.
 */
using System.Collections.Generic;
using System.Linq;

namespace Common.FiniteStateAutomata
{
    public class NormalizeOtherAutomaton : IAutomaton
    {
        IAutomaton _orig;

        public NormalizeOtherAutomaton(IAutomaton orig)
        {
            _orig = orig;
        }

        public IAlphabet InputAlphabet
        {
            get { return _orig.InputAlphabet; }
        }

        public IAlphabet OutputAlphabet
        {
            get { return _orig.OutputAlphabet; }
        }

        public StateId InitialState
        {
            get { return _orig.InitialState; }
        }

        public IState GetState(StateId sid)
        {
            return new StateWrapper() { _orig = _orig.GetState(sid), _input = _orig.InputAlphabet, _output = _orig.OutputAlphabet };
        }

        class StateWrapper : IState
        {
            internal IState _orig;
            internal IAlphabet _input;
            internal IAlphabet _output;

            public StateId Id
            {
                get { return _orig.Id; }
            }

            public IEnumerable<Arc> Arcs
            {
                get
                {
                    if (!_orig.Arcs.Any(a => a.Input.ID == LabelId.Other.ID))
                        return _orig.Arcs;
                    // Only the first Other arc's target counts. An arc is dropped when it goes to
                    // that target, its input is not Other, and its input equals its output
                    // re-encoded into the input alphabet; e.g. with Other leading to 3, x:x to 3
                    // is dropped but x:y to 3 and x:x to 5 stay.
                    var target = _orig.Arcs.First(a => a.Input.ID == LabelId.Other.ID).Target;
                    return _orig.Arcs.Where(a => a.Target.ID != target.ID
                        || a.Input.ID == LabelId.Other.ID
                        || a.Input.ID != _input.Reencode(a.Output, _output).ID);
                }
            }

            public bool Final
            {
                get { return _orig.Final; }
            }

            public Weight FinalWeight
            {
                get { return _orig.FinalWeight; }
            }
        }
    }
}
