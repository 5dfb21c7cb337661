using System.Collections.Generic;

namespace Common.FiniteStateAutomata
{
    /// <summary>
    /// An id of -1 means Invalid. InputClosureAutomaton shifts only non-negative ids, so Invalid
    /// passes through that wrapper unchanged.
    /// </summary>
    public struct StateId
    {
        public static readonly StateId Invalid = new StateId(-1);
        int m_id;
        public StateId(int theId)
        {
            m_id = theId;
        }

        public int ID { get { return m_id; } set { m_id = value; } }

        public override string ToString()
        {
            return ID.ToString();
        }
    }

    /// <summary>
    /// What a weight means depends on the semiring in use. Under ProbSemiring, 0 is Zero and 1 is
    /// One.
    /// </summary>
    public struct Weight
    {
        float m_weight;

        public Weight(float weight)
        {
            m_weight = weight;
        }

        public float Value { get { return m_weight; } }

        public override string ToString()
        {
            return Value.ToString();
        }
    }

    public struct Arc
    {
        public LabelId Input;
        public LabelId Output;
        public Weight Weight;
        public StateId Target;
    }

    /// <summary>
    /// Interface for an automaton state. Defines destination of arcs leaving
    /// this state, and the output symbol and weight of each arc.
    /// </summary>
    public interface IState
    {
        StateId Id { get; }
        /// <summary>
        /// Wrappers build arcs with Select or yield, so each enumeration recomputes them.
        /// </summary>
        IEnumerable<Arc> Arcs { get; }

        bool Final { get; }
        Weight FinalWeight { get; }
    }

    /// <summary>
    /// States are fetched on demand by id. Wrappers return a new IState on every GetState call, so
    /// compare states by Id, never by reference.
    /// </summary>
    public interface IAutomaton
    {
        IAlphabet InputAlphabet { get; }
        IAlphabet OutputAlphabet { get; }

        /// <summary>
        /// Gets the initial state. This may be valid or invalid.
        /// </summary>
        StateId InitialState { get; }

        /// <summary>
        /// Gets the specified state.
        /// </summary>
        IState GetState(StateId sid);
    }
}
