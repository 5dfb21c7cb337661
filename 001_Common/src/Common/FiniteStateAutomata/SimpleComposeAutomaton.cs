/*
 * Builds the composition of two transducers lazily. Each composed state stands for a pair of left
 * and right states, and FindOrCreateStateId numbers these pairs densely in discovery order.
 * GetState builds and caches a state's arcs on its first request. Arcs pair a left output with an
 * equal right input, with extra arcs for Other labels. A state is final only if both sides are,
 * with the semiring product of the two final weights.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Collections;

namespace Common.FiniteStateAutomata
{
	public class SimpleComposeAutomaton : IAutomaton
	{
		IAutomaton m_left, m_right;
		Dictionary<int, ArrayState> m_states;
		Dictionary<Pair<int, int>, int> m_stateRename;
		/// <summary>
		/// Indexed by composed id, since ids are handed out as m_stateRename.Count; GetState reads
		/// this to recover the pair.
		/// </summary>
		List<Pair<StateId, StateId>> m_oldNames;
		ISemiring m_semiring;
		StateId m_initial;

		public SimpleComposeAutomaton(IAutomaton left, IAutomaton right, ISemiring s)
		{
			m_left = left;
			m_right = right;
			m_states = new Dictionary<int, ArrayState>();
			m_stateRename = new Dictionary<Pair<int, int>, int>();
			m_oldNames = new List<Pair<StateId, StateId>>();
			m_semiring = s;
			// The initial pair is registered first, so it gets id 0.
			m_initial = FindOrCreateStateId(left.InitialState, right.InitialState);
		}

		public IAlphabet InputAlphabet { get { return m_left.InputAlphabet; } }
		public IAlphabet OutputAlphabet { get { return m_right.OutputAlphabet; } }
		public StateId InitialState { get { return m_initial; } }

		public IState GetState(StateId sid)
		{
			if (sid.ID < 0)
			{
				throw new ArgumentException();
			}
			ArrayState s;
			if (!m_states.TryGetValue(sid.ID, out s))
			{
				s = new ArrayState(sid);
				m_states[sid.ID] = s;

				// The sid must come from this automaton, or the index is out of range.
				IState sLeft = m_left.GetState(m_oldNames[sid.ID].First);
				IState sRight = m_right.GetState(m_oldNames[sid.ID].Second);

				s._final = sLeft.Final && sRight.Final;
				s._weight = m_semiring.Mul(sLeft.FinalWeight, sRight.FinalWeight);

				// Labels are matched by id alone, so a left epsilon output joins a right epsilon
				// input like any other label.
				s._arcs.AddRange(
					from aLeft in sLeft.Arcs
					join aRight in sRight.Arcs on aLeft.Output.ID equals aRight.Input.ID
					select new Arc() { 
						Input = aLeft.Input, 
						Output = aRight.Output,
						Target = FindOrCreateStateId(aLeft.Target, aRight.Target), 
						Weight = m_semiring.Mul(aLeft.Weight, aRight.Weight)});
				// an Other label matches each label of the other side that its own state has no arc for
				var leftOut = new HashSet<int>(sLeft.Arcs.Select(a => a.Output.ID));
				var rightIn = new HashSet<int>(sRight.Arcs.Select(a => a.Input.ID));
				s._arcs.AddRange(
					from aLeft in sLeft.Arcs where aLeft.Output.ID == LabelId.Other.ID
					from aRight in sRight.Arcs where aRight.Input.ID != LabelId.Epsilon.ID && !leftOut.Contains(aRight.Input.ID)
					select new Arc() {
						// When the left input is Other too, the concrete right label is re-encoded
						// into the composed input alphabet.
						Input = aLeft.Input.ID == LabelId.Other.ID ? InputAlphabet.Reencode(aRight.Input, m_right.InputAlphabet) : aLeft.Input,
						Output = aRight.Output,
						Target = FindOrCreateStateId(aLeft.Target, aRight.Target),
						Weight = m_semiring.Mul(aLeft.Weight, aRight.Weight)});
				// This mirrors the previous block, with the roles swapped: a right Other input
				// matches each left output that the right state lacks.
				s._arcs.AddRange(
					from aRight in sRight.Arcs where aRight.Input.ID == LabelId.Other.ID
					from aLeft in sLeft.Arcs where aLeft.Output.ID != LabelId.Epsilon.ID && !rightIn.Contains(aLeft.Output.ID)
					select new Arc() {
						Input = aLeft.Input,
						Output = aRight.Output.ID == LabelId.Other.ID ? OutputAlphabet.Reencode(aLeft.Output, m_left.OutputAlphabet) : aRight.Output,
						Target = FindOrCreateStateId(aLeft.Target, aRight.Target),
						Weight = m_semiring.Mul(aLeft.Weight, aRight.Weight)});
			}
			return s;
		}


		private StateId FindOrCreateStateId(StateId sLeft, StateId sRight)
		{
			Pair<int, int> p = new Pair<int, int>(sLeft.ID, sRight.ID);
			int id;
			if (!m_stateRename.TryGetValue(p, out id))
			{
				id = m_stateRename.Count;
				m_stateRename[p] = id;
				m_oldNames.Add(new Pair<StateId, StateId>(sLeft, sRight));
			}
			return new StateId(id);
		}
	}
}
