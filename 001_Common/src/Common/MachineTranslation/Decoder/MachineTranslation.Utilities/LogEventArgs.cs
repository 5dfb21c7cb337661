using System;
using System.Runtime.InteropServices;

namespace MachineTranslation.Utilities
{
    /// <summary>
    /// Arguments of a LogEventHandler event
    /// </summary>
    [ComVisible(false)]
    public class LogEventArgs : EventArgs
    {
    }
}
