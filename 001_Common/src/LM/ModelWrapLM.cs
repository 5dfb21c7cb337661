namespace Common.LanguageModeling
{
    /// <summary>
    /// The language model served by a model server (ModelWrap). Only its RPC timeout is used here: LanguageModelCache
    /// waits that long for a bulk lookup to end.
    /// </summary>
    public static class ModelWrapLM
    {
        /// <summary>Time in milliseconds a call to the model server may take.</summary>
        public const int ModelServerRPCTimeout = 10000;
    }
}
