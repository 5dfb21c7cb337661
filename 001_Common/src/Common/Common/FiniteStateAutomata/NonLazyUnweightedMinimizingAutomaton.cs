/*
 * Builds an eager, minimized copy of an automaton by partition refinement. The input is first
 * copied into a TextAutomaton; states are split into final and non-final classes, and Refine keeps
 * splitting each class by a signature of its arcs until the class count stops changing. Capture
 * then walks from the initial state, creating one ArrayState per reached class and skipping arcs
 * into dead classes, so state ids in the result are list positions in discovery order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common.Collections;
using Common.Utils;

namespace Common.FiniteStateAutomata
{
    public class NonLazyUnweightedMinimizingAutomaton : IAutomaton
    {
        IAlphabet m_input;
        IAlphabet m_output;
        List<ArrayState> m_states;
        StateId m_initial;
        public NonLazyUnweightedMinimizingAutomaton(IAutomaton orig)
        {
            var ta = new TextAutomaton(orig);
            orig = null;
            var p = CreateBasicPartition(ta);
            // Refine only ever splits classes, so an unchanged class count means no class was
            // split and the partition is stable.
            while (true)
            {
                var newp = Refine(p, ta);
                if (newp.Classes.Count == p.Classes.Count) break;
                p = newp;
            }

            m_input = ta.InputAlphabet;
            m_output = ta.OutputAlphabet;

            m_states = new List<ArrayState>();
            bool[] reachesAccept = new bool[p.Classes.Count];
            int[] stateMapping = new int[p.Classes.Count];
            for (int i = 0; i < p.Classes.Count; ++i)
            {
                stateMapping[i] = -1;
                // One member stands for the whole class: members share finality and, by their
                // signature, the classes their arcs lead to.
                var st = ta.GetState(p.Classes[i].States.First());
                reachesAccept[i] = !IsDeadState(i, st, ta, p);
            }

            m_initial = Capture(ta, ta.InitialState, p, stateMapping, reachesAccept);
        }

        /// <summary>
        /// A class is dead when its state is not final and every arc stays inside the class, e.g. a
        /// non-final sink that only loops on itself; a non-final state with no arcs also counts,
        /// since All is true on an empty sequence.
        /// </summary>
        bool IsDeadState(int classid, IState state, TextAutomaton ta, Partition p)
        {
            if (state.Final) return false;
            return state.Arcs.Select(a => p.ClassId(a.Target)).All(clid => clid == classid);
        }

        /// <summary>
        /// Depth-first copy memoized by class: the new id is stored in statemapping before the arcs
        /// are followed, so a cycle back to this class returns the stored id instead of recursing
        /// forever. The initial class therefore gets id 0.
        /// </summary>
        StateId Capture(TextAutomaton ta, StateId sid, Partition p, int[] statemapping, bool[] reachesAccept)
        {
            var clid = p.ClassId(sid);
            var newid = statemapping[clid];
            if (newid != -1)
            {
                return new StateId(newid);
            }
            var curstate = ta.GetState(sid);
            newid = statemapping[clid] = m_states.Count;
            var newstate = new ArrayState(new StateId(newid));
            m_states.Add(newstate);
            newstate._final = curstate.Final;
            newstate._weight = curstate.FinalWeight;
            // an arc to a dead state stays where a live Other arc would otherwise take its label
            bool liveOther = curstate.Arcs.Any(a => a.Input.ID == LabelId.Other.ID && reachesAccept[p.ClassId(a.Target)]);
            foreach (var arc in curstate.Arcs)
            {
                // check if this state does not reach a dead state
                if (reachesAccept[p.ClassId(arc.Target)] || liveOther)
                {
                    var target = Capture(ta, arc.Target, p, statemapping, reachesAccept);
                    newstate._arcs.Add(new Arc() { Input = arc.Input, Output = arc.Output, Target = target, Weight = arc.Weight });
                }
            }
            return new StateId(newid);
        }

        Partition CreateBasicPartition(TextAutomaton ta)
        {
            var p = new Partition();
            var finalStates = new StateIdSet();
            var nonfinalStates = new StateIdSet();
            for (int i = 0; i < ta.m_states.Count; ++i)
            {
                var stateId = new StateId(i);
                if (ta.GetState(stateId).Final)
                {
                    finalStates.Add(stateId);
                }
                else
                {
                    nonfinalStates.Add(stateId);
                }
            }
            // Empty classes are left out, so the partition has at most two classes, non-final
            // first.
            if (nonfinalStates.Count > 0) p.Classes.Add(nonfinalStates);
            if (finalStates.Count > 0) p.Classes.Add(finalStates);
            return p;
        }

        Partition Refine(Partition p, TextAutomaton ta)
        {
            var newp = new Partition();
            foreach (var curclass in p.Classes)
            {
                foreach (var group in curclass.States.GroupBy(s => TransitionSig(s, ta, p)))
                {
                    newp.Classes.Add(new StateIdSet(group));
                }
            }
            return newp;
        }

        /// <summary>
        /// Sorting makes the key independent of arc order. For example, arcs 5:5 to class 1 and
        /// Other:Other to class 0 give the lines "1 1 0" then "5 5 1", tab-separated, since Other's
        /// id 1 sorts first.
        /// </summary>
        string TransitionSig(StateId sid, TextAutomaton ta, Partition p)
        {
            var state = ta.GetState(sid);
            var sb = new StringBuilder();
            var sortedtriples = state.Arcs
                                .Select(a => new Triple<LabelId, LabelId, int>(a.Input, a.Output, p.ClassId(a.Target)))
                                .OrderBy(t => t, new TripleComparer());
            foreach (var t in sortedtriples)
            {
                sb.AppendFormat("{0}\t{1}\t{2}\n", t.First, t.Second, t.Third);
            }
            return sb.ToString();
        }

        internal class Partition
        {
            internal List<StateIdSet> Classes = new List<StateIdSet>();
            /// <summary>
            /// Linear search over the classes; every state must be in one, otherwise it throws.
            /// </summary>
            internal int ClassId(StateId sid)
            {
                for (int i = 0; i < Classes.Count; ++i)
                {
                    if (Classes[i].Contains(sid))
                        return i;
                }
                throw new InvalidOperationException("Internal error: partition does not contain all states!");
            }

            public override string ToString()
            {
                return Classes.Select(c => c.ToString()).Join("  ||  ");                
            }
        }

        internal class TripleComparer : IComparer<Triple<LabelId, LabelId, int>>
        {
            /// <summary>
            /// Compares by input id, then output id, then target class index.
            /// </summary>
            public int Compare(Triple<LabelId, LabelId, int> x, Triple<LabelId, LabelId, int> y)
            {
                var cx = x.First.ID - y.First.ID;
                if (cx != 0) return cx;
                cx = x.Second.ID - y.Second.ID;
                if (cx != 0) return cx;
                else return x.Third - y.Third;
            }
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
            return m_states[(int)sid.ID];
        }
    }
}
