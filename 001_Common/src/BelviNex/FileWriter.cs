using System.IO;
using System.Text;

namespace BelviNex
{
    /// <summary>
    /// A text file writer: a StreamWriter on a path, appending or not, in the given encoding.
    /// </summary>
    class FileWriter : StreamWriter
    {
        public FileWriter(string path, bool append, Encoding encoding)
            : base(path, append, encoding)
        {
        }
    }
}
