/*
 * Determinizes an automaton lazily by subset construction, removing epsilon:epsilon arcs along the
 * way. Each new state stands for an epsilon-closed StateIdSet of original states, numbered by
 * FindMapping in discovery order, and m_backMapping turns an id back into its set. GetState builds
 * a state on its first request: it expands Other arcs, drops epsilon:epsilon arcs, and merges arcs
 * with the same input and output pair into one arc whose target is the closure of their targets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Common.Collections;

namespace Common.FiniteStateAutomata
{
	/// <summary>
	/// This is an unweighted "determinizing" FSA that removes epsilon transitions
	/// </summary>
    public class UnweightedDeterminizingAutomaton : IAutomaton
    {
        IAutomaton m_orig;
        ISemiring m_semiring;
        Dictionary<int, ArrayState> m_states;
        /// <summary>
        /// This relies on the value equality and hashing of StateIdSet, so equal sets share one id.
        /// </summary>
        Dictionary<StateIdSet, StateId> m_stateMap;
        List<StateIdSet> m_backMapping;
        StateId m_initial;

        public UnweightedDeterminizingAutomaton(IAutomaton input, ISemiring semiring)
        {
            m_orig = input;
            m_semiring = semiring;
            m_states = new Dictionary<int, ArrayState>();
            m_stateMap = new Dictionary<StateIdSet, StateId>();
            m_backMapping = new List<StateIdSet>();
            // The closure of the original initial state is registered first, so it gets id 0.
            m_initial = FindMapping(EpsilonClosure(new StateIdSet(input.InitialState)));
        }

        public IAlphabet InputAlphabet { get { return m_orig.InputAlphabet; } }
        public IAlphabet OutputAlphabet { get { return m_orig.OutputAlphabet; } }
        public StateId InitialState { get { return m_initial; } }

        public IState GetState(StateId sid)
        {
            ArrayState s;
            if (!m_states.TryGetValue(sid.ID, out s))
            {
                s = new ArrayState(sid);
                m_states[sid.ID] = s;

                // The enumerable is lazy, so each enumeration below calls m_orig.GetState again
                // for every member.
                IEnumerable<IState> oldStates = m_backMapping[sid.ID].States.Select(s2 => m_orig.GetState(s2));
                s._final = oldStates.Any(s2 => s2.Final);

                if(s._final) {
                    // The members are in ascending id order, so the lowest-numbered final member
                    // supplies the weight and the others are ignored.
                    s._weight = oldStates.Where(s2 => s2.Final).First().FinalWeight;
                }

                // Collects the concrete inputs seen anywhere in the set; Other arcs are expanded
                // against these.
                var inputs = new HashSet<int>(oldStates.SelectMany(s2 => s2.Arcs).Select(a => a.Input.ID).Where(i => i != LabelId.Epsilon.ID && i != LabelId.Other.ID));
                // Grouping is by the input and output pair, so arcs that share an input but differ
                // in output stay separate. Arcs with only one epsilon side are kept.
                var oldArcs = oldStates.SelectMany(s2 => ExpandOther(s2.Arcs, inputs))
                    .Where(arc => arc.Input.ID != LabelId.Epsilon.ID || arc.Output.ID != LabelId.Epsilon.ID)
                    .GroupBy(arc => new Pair<int, int>(arc.Input.ID, arc.Output.ID));

                foreach (var arcs in oldArcs)
                {
                    var targets = new StateIdSet(arcs.Select(a => a.Target));
                    var closureTargets = EpsilonClosure(targets);
                    // The merged arc takes the first arc's weight.
                    var arcexemplar = arcs.First();
                    var aNew = new Arc()
                    {
                        Input = arcexemplar.Input,
                        Output = arcexemplar.Output,
                        Weight = arcexemplar.Weight,
                        Target = FindMapping(closureTargets)
                    };

                    s._arcs.Add(aNew);
                }
            }
            return s;
        }

        // An Other arc stands for each input its state has no arc for: copy it for each such input of the set.
        IEnumerable<Arc> ExpandOther(IEnumerable<Arc> arcs, HashSet<int> inputs)
        {
            // Lists the inputs this state already has. The Other arc itself is still yielded; for
            // example, with set inputs {a, b} and arcs a and Other, a copy is added for b.
            var own = new HashSet<int>(arcs.Select(a => a.Input.ID));
            foreach (var arc in arcs)
            {
                yield return arc;
                if (arc.Input.ID != LabelId.Other.ID) continue;
                foreach (int i in inputs.Where(i => !own.Contains(i)))
                {
                    var input = new LabelId(i);
                    // An Other output becomes the concrete input label, re-encoded into the output
                    // alphabet.
                    var output = arc.Output.ID == LabelId.Other.ID ? OutputAlphabet.Reencode(input, InputAlphabet) : arc.Output;
                    yield return new Arc() { Input = input, Output = output, Weight = arc.Weight, Target = arc.Target };
                }
            }
        }

        /// <summary>
        /// The result holds every state reachable through epsilon:epsilon arcs, and is sorted like
        /// any StateIdSet.
        /// </summary>
        StateIdSet EpsilonClosure(StateIdSet stateIdSet)
        {
            var stateIdSetNew = new StateIdSet();

            foreach (StateId s in stateIdSet.States)
            {
                EpsilonClosureHelper(s, stateIdSetNew);
            }

            return stateIdSetNew;
        }

        void EpsilonClosureHelper(StateId s, StateIdSet sidsetNew)
        {
            // Stopping at states already in the set ends cycles of epsilon arcs.
            if (sidsetNew.Contains(s)) return;
            sidsetNew.Add(s);

            var arcs = from arc in m_orig.GetState(s).Arcs
                       where arc.Input.ID == LabelId.Epsilon.ID &&
                             arc.Output.ID == LabelId.Epsilon.ID
                       select arc;

            foreach (Arc arc in arcs)
            {
                EpsilonClosureHelper(arc.Target, sidsetNew);
            }
        }

        StateId FindMapping(StateIdSet stateIdSet)
        {
            StateId sid;
            if (m_stateMap.TryGetValue(stateIdSet, out sid))
            {
                return sid;
            }
            else
            {
                // New ids are sequential, so an id always indexes m_backMapping.
                sid.ID = m_backMapping.Count;
                m_backMapping.Add(stateIdSet);
                m_stateMap[stateIdSet] = sid;
                return sid;
            }
        }
    }
}
