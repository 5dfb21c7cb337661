/*
 * Extension methods that build and inspect automata. Reencode moves a label between alphabets, the
 * pretty-print and single-path helpers walk a machine for display, and the operations section
 * assembles new machines by wrapping inputs lazily or linking them into a CompositeMachine with
 * epsilon arcs. The higher operations are stacked from the lower ones: PriorityUnion and
 * GlobalReplace from Domain, Complement, Compose, Union, Concatenate and KleeneStar, and
 * Intersection and Difference from Union and Complement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common.Utils;

namespace Common.FiniteStateAutomata
{
    public static class Operations
    {
        /// <summary>
        /// Epsilon and Other have fixed ids shared by all alphabets, so they pass through; any
        /// other label is turned into its symbol with the old alphabet and encoded again with the
        /// new one.
        /// </summary>
        public static LabelId Reencode(this IAlphabet newAlphabet, LabelId lid, IAlphabet oldAlphabet)
        {
            if (lid.ID == LabelId.Epsilon.ID)
                return lid;
            if (lid.ID == LabelId.Other.ID)
                return lid;
            else
                return newAlphabet.Encode(oldAlphabet.GetSymbol(lid));
        }
        #region pretty print
        public static string PrettyPrint(this IAutomaton a)
        {
            var sb = new StringBuilder();
            var visited = new HashSet<StateId>();
            PrettyPrintHelper(a, a.InitialState, sb, visited);
            return sb.ToString();
        }

        /// <summary>
        /// Depth-first, each state printed once: a state is marked visited on entry, its arcs are
        /// printed in their own order, and the distinct targets are then visited in ascending id
        /// order.
        /// </summary>
        static void PrettyPrintHelper(IAutomaton a, StateId stateId, StringBuilder sb, HashSet<StateId> visited)
        {
            if (AlreadyVisited(stateId, visited)) return;

            var state = a.GetState(stateId);
            sb.AppendLine("State " + stateId.ToString() + (state.Final ? " = FINAL/" + state.FinalWeight : ""));
            
            var unexploredtargets = new HashSet<StateId>();
            foreach (var arc in state.Arcs)
            {
                sb.AppendLine(String.Format("--{0}/{1}-->{2} w={3}", arc.Input.ToString(a.InputAlphabet), arc.Output.ToString(a.OutputAlphabet), arc.Target, arc.Weight));
                unexploredtargets.Add(arc.Target);
            }
            foreach (var target in unexploredtargets.OrderBy(s => s.ID))
            {
                PrettyPrintHelper(a, target, sb, visited);
            }
        }

        static bool AlreadyVisited(StateId stateId, HashSet<StateId> visited)
        {
            if (visited.Contains(stateId))
                return true;
            visited.Add(stateId);
            return false;
        }
        #endregion

        #region transducer queries
        public static string PrintSinglePath(this IAutomaton first)
        {
            string resultpath = null;
            PrintSinglePathHelper(first, first.InitialState, new Stack<Arc>(), ref resultpath);
            return resultpath;
        }

        /// <summary>
        /// Depth-first search for the first path to a final state; on reaching one, the non-epsilon
        /// output symbols along the stacked arcs are joined in path order. Arcs back to the initial
        /// state or to a state already on the current path are skipped, which keeps the search from
        /// looping. The result stays null when no final state is found and is empty when the
        /// initial state is itself final.
        /// </summary>
        static bool PrintSinglePathHelper(IAutomaton first, StateId cur, Stack<Arc> stack, ref string path)
        {
            var curstate = first.GetState(cur);
            if (curstate.Final)
            {
                path = "";
                foreach (var curarc in stack.Reverse())
                {
                    if (curarc.Output.ID != LabelId.Epsilon.ID)
                        path += first.OutputAlphabet.GetSymbol(curarc.Output);
                }
                return true;
            }
            foreach (var arc in curstate.Arcs)
            {
                if (arc.Target.ID == first.InitialState.ID || stack.Any(s => s.Target.ID == arc.Target.ID))
                    continue;
                stack.Push(arc);
                if (PrintSinglePathHelper(first, arc.Target, stack, ref path))
                    return true;
                stack.Pop();
            }
            return false;
        }
        #endregion

        #region operations
        /// <summary>
        /// Gives a "first-overrides-second" relation. The result has all the rules
        /// in "first" and then has rules in "second" only on the domain that are
        /// not defined in "first"
        /// </summary>
        public static IAutomaton PriorityUnion(this IAutomaton first, IAutomaton second)
        {
            // Domain(first) accepts the inputs first handles; its complement composed with second
            // keeps only second's paths on other inputs, and the union adds first back.
            return Union(first, Compose(Complement(Domain(first)), second, new ProbSemiring()));
        }

        public static IAutomaton GlobalReplace(string before, string after)
        {
            using (new Timer("Building global replace"))
            {
                // rewrite maps before to after, and globalcomplement accepts strings with no
                // occurrence of before; the pattern (gap rewrite)* gap, determinized and
                // minimized, rewrites each occurrence.
                var rewrite = new StringAutomaton(before, after);
                var globalcomplement = GlobalComplement(Domain(rewrite));
                return Concatenate(KleeneStar(Concatenate(globalcomplement, rewrite)), globalcomplement).DeterminizeMinimzerRecognizer();
            }
        }

        public static IAutomaton StringRecognizer(string s)
        {
            return new StringAutomaton(s, s);
        }

        public static IAutomaton StringSetRecognizer(params string[] strs)
        {
            return UnionAll(strs.Select(s => StringRecognizer(s)).ToArray());
        }

        public static IAutomaton CopyInput()
        {
            return new CopyTransducer();
        }

        public static IAutomaton Compose(this IAutomaton left, IAutomaton right)
        {
            return Compose(left, right, new ProbSemiring());
        }

        public static IAutomaton Compose(this IAutomaton left, IAutomaton right, ISemiring semiring)
        {
            // left's output labels are re-encoded into right's input alphabet first, so that
            // shared symbols have matching ids when SimpleComposeAutomaton pairs them.
            return new SimpleComposeAutomaton(new MapOutputAutomaton(left, right.InputAlphabet), right, semiring);
        }

        public static IAutomaton DeterminzeRecognizer(this IAutomaton input)
        {
            return DeterminzeRecognizer(input, new ProbSemiring());
        }

        public static IAutomaton DeterminzeRecognizer(this IAutomaton input, ISemiring semiring)
        {
            return new UnweightedDeterminizingAutomaton(input, semiring);
        }

        public static IAutomaton MinimizeRecognizer(this IAutomaton input)
        {
            return new NonLazyUnweightedMinimizingAutomaton(input);
        }

        public static IAutomaton DeterminizeMinimzerRecognizer(this IAutomaton input)
        {
            return input.DeterminzeRecognizer().MinimizeRecognizer();
        }

        public static IAutomaton Concatenate(this IAutomaton prefix, IAutomaton suffix)
        {
            // The prefix's final states get epsilon arcs of weight 0 to the suffix's initial
            // state, and the composite starts at the prefix's initial state.
            var composite = new CompositeMachine(prefix.InputAlphabet, prefix.OutputAlphabet);
            var firstInst = composite.AddMachine(prefix, false);
            composite.SetInitialState(composite.GetStateId(firstInst, prefix.InitialState));
            var secondInst = composite.AddMachine(suffix, true);
            composite.AddFinalArcs(firstInst, LabelId.Epsilon, LabelId.Epsilon, new Weight(0), composite.GetStateId(secondInst, suffix.InitialState));
            return composite;
        }

        public static IAutomaton KleeneStar(this IAutomaton cur)
        {
            var composite = new CompositeMachine(cur.InputAlphabet, cur.OutputAlphabet);
            // The new start state is final, so the empty string is accepted, and epsilon arcs from
            // the machine's final states back to its initial state allow repeats.
            var start = composite.AddState(true, new Weight(0));
            composite.SetInitialState(start);
            var hinst = composite.AddMachine(cur, true);
            var curinit = composite.GetStateId(hinst, cur.InitialState);
            composite.AddArc(start, LabelId.Epsilon, LabelId.Epsilon, new Weight(0), curinit);
            composite.AddFinalArcs(hinst, LabelId.Epsilon, LabelId.Epsilon, new Weight(0), curinit);
            return composite;
        }

        public static IAutomaton Union(this IAutomaton first, IAutomaton second)
        {
            // second is re-encoded onto first's alphabets before the two are joined under a new
            // non-final start state with an epsilon arc to each.
            second = new MapInputOutputAutomaton(second, first.InputAlphabet, first.OutputAlphabet);
            var composite = new CompositeMachine(first.InputAlphabet, first.OutputAlphabet);
            var unionstart = composite.AddState(false, new Weight(0));
            composite.SetInitialState(unionstart);
            var firstinst = composite.AddMachine(first, true);
            var secinst = composite.AddMachine(second, true);
            composite.AddArc(unionstart, LabelId.Epsilon, LabelId.Epsilon, new Weight(0), composite.GetStateId(firstinst, first.InitialState));
            composite.AddArc(unionstart, LabelId.Epsilon, LabelId.Epsilon, new Weight(0), composite.GetStateId(secinst, second.InitialState));
            return composite;
        }

        public static IAutomaton UnionAll(params IAutomaton[] machines)
        {
            // Alphabets come from the first machine, or fresh SimpleAlphabets when none is given,
            // in which case only the start state exists.
            var first = machines.FirstOrDefault();
            IAlphabet input, output;
            if (first == null)
            {
                input = new SimpleAlphabet();
                output = new SimpleAlphabet();
            }
            else
            {
                input = first.InputAlphabet;
                output = first.OutputAlphabet;
            }
            var composite = new CompositeMachine(input, output);
            var unionstart = composite.AddState(false, new Weight(0));
            composite.SetInitialState(unionstart);
            foreach (var machine in machines)
                composite.AddArc(unionstart, LabelId.Epsilon, LabelId.Epsilon, new Weight(0), composite.GetStateId(composite.AddMachine(machine, true), machine.InitialState));
            return composite;
        }

        public static IAutomaton Complement(this IAutomaton cur)
        {
            // The recognizer is determinized and then given the InputClosureAutomaton sink, so
            // each state has an Other arc before ComplementMachine wraps it.
            return new ComplementMachine(new InputClosureAutomaton(cur.DeterminzeRecognizer()));
        }

        public static IAutomaton GlobalComplement(this IAutomaton s)
        {
            // all is the star of a copy transducer over s's alphabets, standing for any string;
            // (all s)* all s all then accepts strings with at least one s, and its complement
            // those with none.
            var all = Operations.KleeneStar(new MapInputOutputAutomaton(new CopyTransducer(), s.InputAlphabet, s.OutputAlphabet));
            return Concatenate(Concatenate(Concatenate(KleeneStar(Concatenate(all, s)), all), s), all).Complement().DeterminizeMinimzerRecognizer();
        }

        public static IAutomaton Intersection(this IAutomaton first, IAutomaton second)
        {
            // De Morgan: the complement of the union of the two complements.
            return Union(Complement(first), Complement(second)).Complement();
        }
        public static IAutomaton Difference(this IAutomaton left, IAutomaton right)
        {
            return Intersection(left, Complement(right));
        }

        public static IAutomaton Domain(this IAutomaton transducer)
        {
            return new DomainFoldingAutomaton(transducer);
        }

        public static IAutomaton Range(this IAutomaton transducer)
        {
            return new RangeFoldingAutomaton(transducer);
        }

        #endregion
    }
}
