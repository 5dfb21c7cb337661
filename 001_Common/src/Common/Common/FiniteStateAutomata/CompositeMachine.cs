using System.Collections.Generic;
using Common.Collections;

namespace Common.FiniteStateAutomata
{
    /// <summary>
    /// An automaton put together from whole machines (each added as an instance, its labels re-encoded
    /// into the composite's alphabets) and from states and arcs of its own. Machine states get their
    /// composite ids when first asked for.
    /// </summary>
    public class CompositeMachine : IAutomaton
    {
        IAlphabet m_input;
        IAlphabet m_output;
        StateId m_initial = StateId.Invalid;
        List<IAutomaton> m_machines = new List<IAutomaton>();
        List<bool> m_keepFinals = new List<bool>();
        List<List<Arc>> m_finalArcs = new List<List<Arc>>();
        // composite state id -> (instance, state id in that machine); instance -1 for a state of the composite's own
        List<Pair<int, StateId>> m_names = new List<Pair<int, StateId>>();
        Dictionary<Pair<int, int>, int> m_ids = new Dictionary<Pair<int, int>, int>();
        Dictionary<int, ArrayState> m_states = new Dictionary<int, ArrayState>();

        public CompositeMachine(IAlphabet input, IAlphabet output)
        {
            m_input = input;
            m_output = output;
        }

        /// <summary>
        /// Adds a machine and returns its instance number. Its final states stay final only if keepFinals.
        /// </summary>
        public int AddMachine(IAutomaton machine, bool keepFinals)
        {
            m_machines.Add(machine);
            m_keepFinals.Add(keepFinals);
            m_finalArcs.Add(new List<Arc>());
            return m_machines.Count - 1;
        }

        public StateId GetStateId(int instance, StateId sid)
        {
            var key = new Pair<int, int>(instance, sid.ID);
            int id;
            if (!m_ids.TryGetValue(key, out id))
            {
                id = m_names.Count;
                m_names.Add(new Pair<int, StateId>(instance, sid));
                m_ids[key] = id;
            }
            return new StateId(id);
        }

        public StateId AddState(bool final, Weight finalWeight)
        {
            var sid = new StateId(m_names.Count);
            m_names.Add(new Pair<int, StateId>(-1, sid));
            m_states[sid.ID] = new ArrayState(sid) { _final = final, _weight = finalWeight };
            return sid;
        }

        public void SetInitialState(StateId sid)
        {
            m_initial = sid;
        }

        /// <summary>
        /// Adds an arc leaving a state made by AddState.
        /// </summary>
        public void AddArc(StateId from, LabelId input, LabelId output, Weight weight, StateId to)
        {
            m_states[from.ID]._arcs.Add(new Arc() { Input = input, Output = output, Weight = weight, Target = to });
        }

        /// <summary>
        /// Adds an arc leaving every final state of a machine instance.
        /// </summary>
        public void AddFinalArcs(int instance, LabelId input, LabelId output, Weight weight, StateId to)
        {
            m_finalArcs[instance].Add(new Arc() { Input = input, Output = output, Weight = weight, Target = to });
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
            get { return m_initial; }
        }

        public IState GetState(StateId sid)
        {
            ArrayState s;
            if (m_states.TryGetValue(sid.ID, out s))
            {
                return s;
            }
            int instance = m_names[sid.ID].First;
            var machine = m_machines[instance];
            var orig = machine.GetState(m_names[sid.ID].Second);
            s = new ArrayState(sid);
            s._final = orig.Final && m_keepFinals[instance];
            s._weight = orig.FinalWeight;
            foreach (var arc in orig.Arcs)
            {
                s._arcs.Add(new Arc()
                {
                    Input = m_input.Reencode(arc.Input, machine.InputAlphabet),
                    Output = m_output.Reencode(arc.Output, machine.OutputAlphabet),
                    Weight = arc.Weight,
                    Target = GetStateId(instance, arc.Target)
                });
            }
            if (orig.Final)
            {
                s._arcs.AddRange(m_finalArcs[instance]);
            }
            m_states[sid.ID] = s;
            return s;
        }
    }
}
