namespace Common.FiniteStateAutomata
{
    /// <summary>
    /// This file exposes semirings, an abstraction used to support abstract automata
    /// operations such as determinization, epsilon-removal, and differential optimization.
    /// </summary>
    public interface ISemiring
    {
        /// <summary>
        /// Property to return the additive identity of the abstract type Weight.
        /// </summary>
        Weight Zero
        {
            // Zero is the identity of Add and annihilates under Mul, so Mul(w, Zero) gives Zero.
            get;
        }

        /// <summary>
        /// Property to return the multiplicative identity of the abstract type Weight
        /// </summary>
        Weight One
        {
            // One is the identity of Mul. Determinization and epsilon-removal rely on these laws
            // holding for every Weight.
            get;
        }

        /// <summary>
        /// Semiring function that adds abstract weights
        /// </summary>
        /// <param name="w1">Weight to add</param>
        /// <param name="w2">To this one</param>
        /// <returns>The ssum of w1 and w2 as defined by this semiring</returns>
        Weight Add(Weight w1, Weight w2);

        /// <summary>
        /// Semiring function that multiplies abstract weights
        /// </summary>
        /// <param name="w1">Weight to multiply</param>
        /// <param name="w2">by this one</param>
        /// <returns>The product of w1 and w2 as defined by this semiring</returns>
        Weight Mul(Weight w1, Weight w2);
    }
}
