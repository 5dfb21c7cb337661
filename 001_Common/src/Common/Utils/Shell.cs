using System.Diagnostics;
using System.IO;

namespace Common.Utils
{
    /// <summary>
    /// Temporary files and external programs.
    /// </summary>
    public static class Shell
    {
        /// <summary>Creates an empty temporary file and returns its path.</summary>
        public static string GetTempFile()
        {
            return Path.GetTempFileName();
        }

        /// <summary>Runs a program, waits for it, and returns its exit code.</summary>
        public static int Run(string exe, string args)
        {
            using (Process p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false }))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }
    }
}
