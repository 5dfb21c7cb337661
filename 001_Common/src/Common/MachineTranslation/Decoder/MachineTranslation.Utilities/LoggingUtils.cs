using System.Runtime.InteropServices;

namespace MachineTranslation.Utilities
{
    /// <summary>
    /// Event handler
    /// </summary>
    [ComVisible(false)]
    public delegate void LogEventHandler(object sender, LogEventArgs e);

    /// <summary>
    /// A base interface that we will use for updating counts 
    /// </summary>
    [ComVisible(false)]
    public interface ICountLogger
    {
        /// <summary>
        /// Update the count taking the count blocks in consideration
        /// </summary>
        /// <param name="iCounter">New count</param>
        void Update(int iCounter);

        /// <summary>
        /// Force update the count regardless of the count block
        /// </summary>
        /// <param name="iCounter">New count</param>
        void ForceUpdate(int iCounter);
    }
}
