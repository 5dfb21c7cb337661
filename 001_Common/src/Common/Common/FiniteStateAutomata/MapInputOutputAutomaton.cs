using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.FiniteStateAutomata
{
    /// <summary>
    /// Class for wrapping an existing automaton and changing its input and output alphabets.
    /// This is very dangerous if you don't know what you are doing, because it may create
    /// an automaton with semantically different behavior. For example, suppose an automaton
    /// with arcs labeled {A:X, A:Y, B:X}. Change the alphabet with a function f such that
    /// f(A) = A, f(X) = X, f(Y) = A. Now you have an automaton with arcs {A:X, A:A, B:X},
    /// which in general will have different behavior because it has new non-determinism.
    /// </summary>
    public class MapInputOutputAutomaton : IAutomaton
    {
        IAutomaton m_orig;
        IAlphabet m_inputAlphabet;
        IAlphabet m_outputAlphabet;

        Func<LabelId, LabelId> m_renameIn;
        Func<LabelId, LabelId> m_renameOut;
        /// <summary>
        /// Only labels change. State ids, arcs' targets, weights and finality come straight from
        /// the wrapped automaton.
        /// </summary>
        public MapInputOutputAutomaton(IAutomaton input, IAlphabet desiredInput, IAlphabet desiredOutput)
        {
            m_orig = input;
            m_inputAlphabet = desiredInput;
            m_outputAlphabet = desiredOutput;
            // A label is renamed through its symbol string: the old alphabet gives the symbol and
            // the new alphabet encodes it. Epsilon and Other keep ids 0 and 1. The lambdas read
            // the fields at call time and run on every arc enumeration.
            m_renameIn = lid => m_inputAlphabet.Reencode(lid, m_orig.InputAlphabet);
            m_renameOut = lid => m_outputAlphabet.Reencode(lid, m_orig.OutputAlphabet);
        }

        public IAlphabet InputAlphabet
        {
            get { return m_inputAlphabet; }
        }

        public IAlphabet OutputAlphabet
        {
            get { return m_outputAlphabet; }
        }

        public StateId InitialState
        {
            get { return m_orig.InitialState; }
        }

        public IState GetState(StateId sid)
        {
            // Every call builds a new wrapper around a freshly fetched original state. Nothing is
            // cached.
            return new StateWrapper(m_orig.GetState(sid), m_renameIn, m_renameOut);
        }

        class StateWrapper : IState
        {
            IState m_origstate;
            Func<LabelId, LabelId> m_renameIn;
            Func<LabelId, LabelId> m_renameOut;
            public StateWrapper(IState orig, Func<LabelId, LabelId> renameIn, Func<LabelId, LabelId> renameOut)
            {
                m_origstate = orig;
                m_renameIn = renameIn;
                m_renameOut = renameOut;
            }

            public StateId Id
            {
                get { return m_origstate.Id; }
            }

            public IEnumerable<Arc> Arcs
            {
                get 
                {
                    // The Select is lazy, so Reencode runs again each time Arcs is enumerated.
                    return m_origstate.Arcs.Select(arc => new Arc() { Input = m_renameIn(arc.Input), Output = m_renameOut(arc.Output), Target = arc.Target, Weight = arc.Weight });
                }
            }

            public bool Final
            {
                get { return m_origstate.Final; }
            }

            public Weight FinalWeight
            {
                get { return m_origstate.FinalWeight; }
            }
        }
    }

    /// <summary>
    /// Class for wrapping an existing automaton and changing its output alphabet.
    /// This is very dangerous if you don't know what you are doing, because it may create
    /// an automaton with semantically different behavior.
    /// </summary>
    public class MapOutputAutomaton : IAutomaton
    {
        /// <summary>
        /// Compose uses this to move the left machine's outputs into the right machine's input
        /// alphabet, so arcs can then be matched by label id.
        /// </summary>
        IAutomaton m_orig;
        IAlphabet m_outputAlphabet;

        Func<LabelId, LabelId> m_rename;
        public MapOutputAutomaton(IAutomaton input, IAlphabet desiredOutput)
        {
            m_orig = input;
            m_outputAlphabet = desiredOutput;
            m_rename = lid => m_outputAlphabet.Reencode(lid, m_orig.OutputAlphabet);
        }

        public IAlphabet InputAlphabet
        {
            get { return m_orig.InputAlphabet; }
        }

        public IAlphabet OutputAlphabet
        {
            get { return m_outputAlphabet; }
        }

        public StateId InitialState
        {
            get { return m_orig.InitialState; }
        }

        public IState GetState(StateId sid)
        {
            return new StateWrapper(m_orig.GetState(sid), m_rename);
        }

        class StateWrapper : IState
        {
            IState m_origstate;
            Func<LabelId, LabelId> m_rename;
            public StateWrapper(IState orig, Func<LabelId, LabelId> rename)
            {
                m_origstate = orig;
                m_rename = rename;
            }

            public StateId Id
            {
                get { return m_origstate.Id; }
            }

            public IEnumerable<Arc> Arcs
            {
                get
                {
                    // Inputs are left untouched; only output labels are renamed.
                    return m_origstate.Arcs.Select(arc => new Arc() { Input = arc.Input, Output = m_rename(arc.Output), Target = arc.Target, Weight = arc.Weight });
                }
            }

            public bool Final
            {
                get { return m_origstate.Final; }
            }

            public Weight FinalWeight
            {
                get { return m_origstate.FinalWeight; }
            }
        }
    }
}
