/*
 * Declares flag classes of term severity, outcomes for a retry step, and a three-valued truth
 * type.
 */
using System;

namespace Common.Utils
{
    [Flags]
    public enum PoliCheckTermClasses
    {
        /// <summary>
        /// The values are distinct powers of two, so several classes can be combined in one value.
        /// </summary>
        ProfanityAlwaysOffensive = 1,
        ProfanityMostlyOffensive = 2,
        ProfanitySometimesOffensive = 4
    }

    public enum RetryContinue
    {
        Stop = 0,
        Continue = 1,
        DontCount = 2,
        Reset = 3,
        Success = 4
    }

    public enum Tristate
    {
        /// <summary>
        /// True is 0, so a default Tristate is True, not Unknown.
        /// </summary>
        True = 0,
        False = 1,
        Unknown = 2
    }
}
