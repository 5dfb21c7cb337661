namespace Common.FiniteStateAutomata
{
    /// <summary>
    /// Flips which states are final. On a complete deterministic recognizer (as Operations.Complement
    /// hands it) this accepts exactly the strings the original rejects.
    /// </summary>
    public class ComplementMachine : IAutomaton
    {
        IAutomaton m_orig;
        public ComplementMachine(IAutomaton orig)
        {
            m_orig = orig;
        }

        public IAlphabet InputAlphabet
        {
            get { return m_orig.InputAlphabet; }
        }

        public IAlphabet OutputAlphabet
        {
            get { return m_orig.OutputAlphabet; }
        }

        public StateId InitialState
        {
            get { return m_orig.InitialState; }
        }

        public IState GetState(StateId sid)
        {
            var orig = m_orig.GetState(sid);
            var s = new ArrayState(sid);
            s._final = !orig.Final;
            s._weight = new Weight(0);
            s._arcs.AddRange(orig.Arcs);
            return s;
        }
    }
}
