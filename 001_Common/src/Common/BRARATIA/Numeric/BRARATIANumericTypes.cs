/*
 * Declares the contracts an optimizer relies on. A function returns its value for an input vector
 * and fills the writable gradient it is given, a stop test looks at optimizer state and reports a
 * message, and a task exposes a single run method.
 */
namespace Common.BRARATIA.Numeric
{
    public delegate double DifferentiableFunction(Vector input, WritableVector gradient);

    public interface ITerminationCriterion
    {
        bool Terminate(Optimizer.OptimizerState state, out string message);
        void Reset();
    }

    public interface IThreadTask
    {
        void RunTask();
    }
}
