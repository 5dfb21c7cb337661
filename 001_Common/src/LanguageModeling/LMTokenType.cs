namespace Common.LanguageModeling
{
    /// <summary>
    /// Kind of tokens a language model is built over.
    /// </summary>
    public enum LMTokenType
    {
        /// <summary>
        /// TargetWord is 0, so it is the default token type.
        /// </summary>
        TargetWord = 0,
        TargetPos = 1,
        SourceOrderMTU = 2,
        TargetOrderMTU = 3
    }
}
