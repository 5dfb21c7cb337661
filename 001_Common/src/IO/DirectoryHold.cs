using System;
using System.IO;

namespace Common.IO
{
    /// <summary>
    /// Makes a folder the process's current directory until Dispose, which restores the previous one. The current
    /// directory is process-wide: don't hold two at once from different threads.
    /// </summary>
    public class DirectoryHold : IDisposable
    {
        string m_previous;

        public DirectoryHold(string dir)
        {
            m_previous = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(dir);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(m_previous);
        }
    }
}
