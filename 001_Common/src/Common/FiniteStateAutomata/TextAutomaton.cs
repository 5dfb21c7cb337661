/*
 * Holds an automaton as a list of states indexed by id, with its own input and output alphabets.
 * One constructor parses a text file in which "source target input output [weight]" lines add arcs
 * and "state weight" lines mark final states; the source of the first arc becomes the initial
 * state. The other constructor copies the states reachable from another automaton by depth-first
 * search, renumbering them and re-encoding labels into its own alphabets. Save writes the arc and
 * final-state line format, and GetState indexes the list directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Globalization;

namespace Common.FiniteStateAutomata
{
    public class TextAutomaton : IAutomaton
    {

        internal StateId m_initial;
        internal List<Arc> m_arcs = new List<Arc>();
        internal List<ArrayState> m_states = new List<ArrayState>();
        /// <summary>
        /// Symbols are encoded in order of first appearance, starting after the preloaded eps and
        /// &lt;other&gt;.
        /// </summary>
        internal SimpleAlphabet m_input = new SimpleAlphabet();
        internal SimpleAlphabet m_output = new SimpleAlphabet();

        public TextAutomaton(string file)
        {
            bool first = true;
            foreach (string line in File.ReadAllLines(file))
            {
                // Blank lines, whitespace-only lines and lines starting with # are skipped.
                if (string.IsNullOrEmpty(line) == false &&
                    string.IsNullOrEmpty(line.Trim()) == false &&
                    line.Trim().StartsWith("#") == false)
                {
                    // Fields are separated by single spaces. A line that splits into anything
                    // other than 2, 4 or 5 parts is ignored.
                    string[] parts = line.Split(' ');
                    if (parts.Length == 5 || parts.Length == 4)
                    {
                        Arc arc = new Arc();
                        int sId = int.Parse(parts[0], CultureInfo.InvariantCulture);
                        // Only the first arc line sets the initial state. A file with no arc lines
                        // leaves m_initial at its default.
                        if (first)
                        {
                            m_initial = new StateId(sId);
                            first = false;
                        }
                        arc.Target = new StateId(int.Parse(parts[1]));
                        arc.Input = m_input.Encode(parts[2]);
                        arc.Output = m_output.Encode(parts[3]);
                        arc.Weight = new Weight(parts.Length == 5 ? float.Parse(parts[4]) : 0f);
                        // The list is grown so that index sId exists. Gaps are filled with empty
                        // states whose id equals their index.
                        while (m_states.Count <= sId)
                        {
                            m_states.Add(new ArrayState(new StateId(m_states.Count)));
                        }
                        m_states[sId]._arcs.Add(arc);
                    }
                    else if (parts.Length == 2)
                    {
                        int sId = int.Parse(parts[0], CultureInfo.InvariantCulture);
                        while (m_states.Count <= sId)
                        {
                            m_states.Add(new ArrayState(new StateId(m_states.Count)));
                        }
                        ArrayState s = m_states[sId];
                        // A second final line for the same state throws.
                        if (s.Final)
                        {
                            throw new InvalidTransducerFileFormatException();
                        }
                        s._final = true;
                        s._weight = new Weight(float.Parse(parts[1]));
                    }
                }
            }
        }

        public TextAutomaton(IAutomaton a)
        {
            HashSet<int> visited = new HashSet<int>();
            Dictionary<int, int> stateIdMap = new Dictionary<int, int>();
            CaptureAutomaton(a, a.InitialState, visited, stateIdMap);

            // The initial state is mapped first, so it always becomes state 0.
            m_initial = new StateId(stateIdMap[a.InitialState.ID]);
        }

        /// <summary>
        /// Marks a state visited before following its arcs, so cycles end. The recursion goes as
        /// deep as the longest path explored.
        /// </summary>
        void CaptureAutomaton(IAutomaton a, StateId s, HashSet<int> visited, Dictionary<int, int> stateIdMap)
        {
            if (visited.Contains(s.ID)) return;
            visited.Add(s.ID);

            IState os = a.GetState(s);
            // MapState creates the ArrayState on first mention, so the index is always valid here.
            ArrayState ns = m_states[MapState(stateIdMap, s)];

            if (os.Final)
            {
                ns._final = true;
                ns._weight = os.FinalWeight;
            }

            foreach (Arc arc in os.Arcs)
            {
                ns._arcs.Add(new Arc()
                {
                    Target = new StateId(MapState(stateIdMap, arc.Target)),
                    Input = Operations.Reencode(m_input, arc.Input, a.InputAlphabet),
                    Output = Operations.Reencode(m_output, arc.Output, a.OutputAlphabet),
                    Weight = arc.Weight
                });
                // The target was numbered before this call, so ids follow the order in which
                // states are first mentioned during the search.
                CaptureAutomaton(a, arc.Target, visited, stateIdMap);
            }
        }

        private int MapState(Dictionary<int, int> stateIdMap, StateId s)
        {
            int id;
            if (stateIdMap.TryGetValue(s.ID, out id))
            {
                return id;
            }
            else
            {
                // The new id is the next list index, so ids stay dense from 0.
                id = m_states.Count;
                m_states.Add(new ArrayState(new StateId(id)));
                stateIdMap[s.ID] = id;
                return id;
            }
        }

        /// <summary>
        /// Every arc line is written with all five fields, and the final-state lines follow. The
        /// initial state is not written; reading the file back takes the source of the first arc
        /// line as initial.
        /// </summary>
        public void Save(string file)
        {
            using (StreamWriter sw = new StreamWriter(file))
            {
                foreach (ArrayState s in m_states)
                {
                    foreach (Arc a in s._arcs)
                    {
                        Arc arc = a;
                        sw.WriteLine("{0} {1} {2} {3} {4}", s.Id.ID, arc.Target.ID, m_input.GetSymbol(arc.Input), m_output.GetSymbol(arc.Output), arc.Weight.Value);
                    }
                }
                foreach (ArrayState s in m_states)
                {
                    if (s.Final)
                    {
                        sw.WriteLine("{0} {1}", s.Id.ID, s.FinalWeight.Value);
                    }
                }
            }
        }

        public string Statistics()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("state count       = " + m_states.Count);
            // Aggregate without a seed throws when there are no states.
            sb.AppendLine("arc count         = " + (m_states.Select(s => s.Arcs.Count()).Aggregate((a, b) => a + b)));
            sb.AppendLine("final states      = " + (m_states.Where(s => s.Final).Count()));
            // The vocabulary sizes include the preloaded eps and <other> entries.
            sb.AppendLine("input vocab size  = " + (m_input.Labels.Count()));
            sb.AppendLine("output vocab size = " + (m_output.Labels.Count()));
            return sb.ToString();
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
            get
            {
                return m_initial;
            }
        }

        public IState GetState(StateId sid)
        {
            // Valid only for ids below the state count.
            return m_states[sid.ID];
        }
    }
}
