/*
 * Declares a callback delegate that takes an int id, and a task identifier enum whose four members
 * run from zero to three.
 */
namespace BelviNex
{
    internal delegate void ExtractPhrDelegate(int id);

    public enum TaskID
    {
        C2E = 0,
        E2C = 1,
        J2E = 2,
        E2J = 3
    }
}
