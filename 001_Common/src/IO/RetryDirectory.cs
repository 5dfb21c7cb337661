using System.IO;

namespace Common.IO
{
    /// <summary>
    /// Lists folders, trying again as RetryFile.Default does when the listing fails with an IOException.
    /// </summary>
    public class RetryDirectory
    {
        public static readonly RetryDirectory Default = new RetryDirectory();

        public bool Exists(string path)
        {
            return Directory.Exists(path);
        }

        public string[] GetDirectories(string path)
        {
            return RetryFile.Default.Retry(() => Directory.GetDirectories(path));
        }

        public string[] GetDirectories(string path, string searchPattern)
        {
            return RetryFile.Default.Retry(() => Directory.GetDirectories(path, searchPattern));
        }
    }
}
