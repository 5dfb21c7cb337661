/*
 * Work-unit processor contract: setup, shutdown, and input bytes to result bytes.
 */
namespace Common.MSRDPS
{
    public interface ILeaf
    {
        void Initialize();
        void Shutdown();
        byte[] ProcessWorkUnit(ulong id, byte[] rgbData);
    }
}
