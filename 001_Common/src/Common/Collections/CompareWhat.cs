namespace Common.Collections
{
    /// <summary>
    /// Selects which elements of a pair take part in a comparison.
    /// </summary>
    public enum CompareWhat
    {
        /// <summary>
        /// The values are fixed at 0 to 3, so a default CompareWhat is ele1.
        /// </summary>
        ele1 = 0,
        ele2 = 1,
        ele12 = 2,
        ele21 = 3
    }
}
