using System;
using System.Diagnostics;

namespace Common.Utils
{
    /// <summary>
    /// Times a block: <c>using (new Timer("label")) { ... }</c> logs "label: N.NNs" through Logger when it ends.
    /// </summary>
    public class Timer : IDisposable
    {
        string m_label;
        Stopwatch m_watch = Stopwatch.StartNew();

        public Timer(string label)
        {
            m_label = label;
        }

        public void Dispose()
        {
            Logger.WriteLine("{0}: {1:0.00}s", m_label, m_watch.Elapsed.TotalSeconds);
        }
    }
}
