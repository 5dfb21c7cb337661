/*
 * Plain probability arithmetic on Weight: Zero is 0, One is 1, Add sums and Mul multiplies the
 * float values, so 0.5 and 0.4 add to 0.9 and multiply to 0.2.
 */
namespace Common.FiniteStateAutomata
{
    public class ProbSemiring : ISemiring
    {
        public Weight Zero
        {
            get { return new Weight(0); }
        }

        public Weight One
        {
            get { return new Weight(1); }
        }

        public Weight Add(Weight w1, Weight w2)
        {
            return new Weight(w1.Value + w2.Value);
        }

        public Weight Mul(Weight w1, Weight w2)
        {
            return new Weight(w1.Value * w2.Value);
        }
    }
}
