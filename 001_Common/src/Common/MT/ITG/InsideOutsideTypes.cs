namespace Common.MT.ITG
{
    /// <summary>
    /// The quantities an ItgChart cell holds during inside-outside: Emit must be 0, since callers index it with a literal 0
    /// </summary>
    public enum InsideOutsideTypes
    {
        Emit = 0,
        Inside,
        Outside,
        /// <summary>
        /// Count is the number of quantities, not a quantity itself; keep it last.
        /// </summary>
        Count
    }
}
