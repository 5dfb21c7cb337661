/*
 * Enumerations of grammatical person, animacy, gender and number for coreference, where each
 * unknown value except Person's is zero.
 */
namespace Common.CoReference
{
    public enum Person
    {
        // The order is important
        third = 0,
        second = 1,
        first = 2,
        unk = 3
    }

    public enum Animate
    {
        unk = 0,
        /// <summary>
        /// NA is an alias of unk, so both equal 0.
        /// </summary>
        NA = unk,
        anim = 1,
        nonanim = 2
    }
    
    public enum Gender
    {
        unk = 0,
        NA = unk,
        m = 1,
        f = 2,
        n = 3
    }

    public enum Number 
    {
        unk = 0,
        NA = unk,
        pl = 1,
        sg = 2
    }
}
