/*
 * Represents a pair of strings as a linear transducer. State i has a single zero-weight arc
 * carrying the i-th input and output characters to state i+1, using epsilon where one string is
 * shorter. The state numbered after the last position is final. For "ab" and "x", the arcs are a:x
 * then b:eps, and state 2 is final. States are created afresh on each request and are not stored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Common.Collections;

namespace Common.FiniteStateAutomata
{
	public class StringAutomaton : IAutomaton
	{
        private class FakeState : IState
        {
            StateId _stateId;
            List<Pair<LabelId, LabelId>> _sequence;

            internal FakeState(StateId id, List<Pair<LabelId, LabelId>> seq) 
            {
                _stateId = id;
                _sequence = seq;
            }

            public StateId Id
            {
                get { return _stateId; }
            }

            public IEnumerable<Arc> Arcs
            {
                get
                {
                    // The state id is the position in the sequence, so any id at or past the end
                    // has no arcs.
                    int pos = _stateId.ID;
                    if (pos >= _sequence.Count)
                    {
                        yield break;
                    }
                    else
                    {
                        yield return new Arc()
                            {
                                Input = _sequence[pos].First,
                                Output = _sequence[pos].Second,
                                Target = new StateId(pos + 1),
                                Weight = new Weight(0)
                            };
                    }
                }
            }

            public bool Final
            {
                get { return _stateId.ID == _sequence.Count; }
            }

            public Weight FinalWeight
            {
                get { return new Weight(0); }
            }
        }

        private SimpleAlphabet _inputAlpha, _outputAlpha;
        private List<Pair<LabelId, LabelId>> _sequence;

        public StringAutomaton(string input, string output)
        {
            _inputAlpha = GatherAlphabet(input);
            _outputAlpha = GatherAlphabet(output);

            _sequence = new List<Pair<LabelId,LabelId>>();

            // The sequence covers the longer string, so the shorter one is padded with epsilon.
            for (int i = 0; i < Math.Max(input.Length, output.Length); i++)
            {
                _sequence.Add(new Pair<LabelId, LabelId>(GetLabel(input, i, _inputAlpha), GetLabel(output, i, _outputAlpha)));
            }
        }

        private LabelId GetLabel(string str, int pos, SimpleAlphabet alpha)
        {
            // Positions past the end of a string become epsilon.
            if (pos >= str.Length) return LabelId.Epsilon;
            return alpha.Encode(str[pos].ToString());
        }

        private SimpleAlphabet GatherAlphabet(string str)
        {
            SimpleAlphabet alpha = new SimpleAlphabet();
            foreach (char ch in str)
            {
                alpha.Encode(ch.ToString());
            }
            return alpha;
        }

		public IAlphabet InputAlphabet { get { return _inputAlpha; } }
		public IAlphabet OutputAlphabet { get { return _outputAlpha; } }

		public StateId InitialState { get { return new StateId(0); } }

		public IState GetState(StateId sid)
		{
            // Any sid is accepted; each call builds a new FakeState over the shared sequence.
            return new FakeState(sid, _sequence);
		}
	}
}
