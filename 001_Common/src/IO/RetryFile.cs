using System;
using System.IO;
using System.Text;
using System.Threading;

namespace Common.IO
{
    /// <summary>
    /// Opens files, trying again a few times, after a wait, when the open fails with an IOException (a file held by
    /// another process or a share that is briefly away). A missing file or folder fails at once.
    /// </summary>
    public class RetryFile
    {
        public static readonly RetryFile Default = new RetryFile(3, TimeSpan.FromSeconds(1));

        int m_retries;
        TimeSpan m_wait;

        public RetryFile(int retries, TimeSpan wait)
        {
            m_retries = retries;
            m_wait = wait;
        }

        public FileStream OpenRead(string path)
        {
            return Retry(() => new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read));
        }

        /// <summary>Creates the file, or empties it if it exists.</summary>
        public FileStream OpenWrite(string path)
        {
            return Retry(() => new FileStream(path, FileMode.Create, FileAccess.Write));
        }

        public StreamReader OpenText(string path, Encoding encoding, bool detectEncodingFromByteOrderMarks)
        {
            return new StreamReader(OpenRead(path), encoding, detectEncodingFromByteOrderMarks);
        }

        public StreamWriter CreateText(string path, Encoding encoding)
        {
            return new StreamWriter(OpenWrite(path), encoding);
        }

        public bool Exists(string path)
        {
            return File.Exists(path);
        }

        internal T Retry<T>(Func<T> f)
        {
            for (int i = 0; ; i++)
            {
                try
                {
                    return f();
                }
                catch (IOException e)
                {
                    if (i >= m_retries || e is FileNotFoundException || e is DirectoryNotFoundException)
                        throw;
                }
                Thread.Sleep(m_wait);
            }
        }
    }
}
