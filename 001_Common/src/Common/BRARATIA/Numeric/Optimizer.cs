namespace Common.BRARATIA.Numeric
{
    /// <summary>
    /// Optimizers over BRARATIA vectors; an ITerminationCriterion judges a run by its OptimizerState.
    /// </summary>
    public abstract class Optimizer
    {
        /// <summary>
        /// Where a run stands: the iteration, the current point, its value and gradient.
        /// </summary>
        public class OptimizerState
        {
            public int Iteration;
            public Vector Point;
            public double Value;
            public Vector Gradient;
        }
    }
}
