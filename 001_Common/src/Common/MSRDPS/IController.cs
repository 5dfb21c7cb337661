namespace Common.MSRDPS
{
    /// <summary>
    /// The interface for controllers in DORROVIKController.
    /// </summary>
    public interface IController
    {
        void Initialize();
        void Shutdown();
        /// <summary>
        /// Both out parameters must be assigned on every return path, including false.
        /// </summary>
        bool GetNextWorkUnit(ulong id, out bool fMilestone, out byte[] rgbData);
        void ProcessResult(ulong id, byte[] rgbData);
    }
}
