namespace Common.FiniteStateAutomata
{
    /// <summary>
    /// Simple interface to support implementation of automata weighted according
    /// to the log semiring.
    /// </summary>
    public interface ILogAdd
    {
        /// <summary>
        /// Method that returns the log of the sum of the exponentials of the two arguments.
        /// </summary>
        /// <param name="r1">One log probability</param>
        /// <param name="r2">Another probability</param>
        /// <returns>The log of the sum of exps of r1 and r2</returns>
        double LogAdd(double r1, double r2);
    }
}
