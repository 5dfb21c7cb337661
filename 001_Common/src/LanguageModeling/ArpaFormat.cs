namespace Common.LanguageModeling
{
    /// <summary>
    /// Format of the values in an ARPA language model file.
    /// </summary>
    public enum ArpaFormat
    {
        /// <summary>
        /// count is 0, so it is also the default ArpaFormat.
        /// </summary>
        count = 0,
        log10 = 1,
        prob = 2
    }
}
