using System.IO;
using System.Text;

namespace BelviNex
{
    /// <summary>
    /// Finds a text file's encoding from its byte order mark.
    /// </summary>
    static class FileEncoding
    {
        /// <summary>UTF-8, UTF-16 little or big endian by the file's byte order mark; the fallback when it has none.</summary>
        public static Encoding GetFileEncoding(string path, Encoding fallback)
        {
            byte[] bom = new byte[3];
            int n;
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                n = fs.Read(bom, 0, 3);
            if (n >= 3 && bom[0] == 0xEF && bom[1] == 0xBB && bom[2] == 0xBF)
                return Encoding.UTF8;
            if (n >= 2 && bom[0] == 0xFF && bom[1] == 0xFE)
                return Encoding.Unicode;
            if (n >= 2 && bom[0] == 0xFE && bom[1] == 0xFF)
                return Encoding.BigEndianUnicode;
            return fallback;
        }
    }
}
