using System.Collections.Generic;

namespace Common.FiniteStateAutomata
{
    /// <summary>
    /// A state held in memory: its id, whether it is final, its final weight and the list of its outgoing arcs.
    /// </summary>
    public class ArrayState : IState
    {
        internal StateId _id;
        internal bool _final;
        internal Weight _weight;
        internal List<Arc> _arcs = new List<Arc>();

        public ArrayState(StateId id)
        {
            _id = id;
        }

        public StateId Id
        {
            get { return _id; }
        }

        public IEnumerable<Arc> Arcs
        {
            get { return _arcs; }
        }

        public bool Final
        {
            get { return _final; }
        }

        public Weight FinalWeight
        {
            get { return _weight; }
        }
    }
}
