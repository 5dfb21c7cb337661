using System.IO;
using System.IO.Compression;

namespace Common.IO
{
    /// <summary>
    /// A gzip file as a stream: opened with FileAccess.Read it decompresses the file, with FileAccess.Write it
    /// compresses into a new file (zlib level 0-9 when given). Disposing it closes the file. Also zlib's crc32.
    /// </summary>
    public class ZlibGZipStream : GZipStream
    {
        static readonly uint[] s_crcTable = MakeCrcTable();

        public ZlibGZipStream(string file, FileAccess access)
            : base(Open(file, access), access == FileAccess.Read ? CompressionMode.Decompress : CompressionMode.Compress)
        {
        }

        public ZlibGZipStream(string file, FileAccess access, int level)
            : base(Open(file, access), new ZLibCompressionOptions { CompressionLevel = level })
        {
        }

        static FileStream Open(string file, FileAccess access)
        {
            return access == FileAccess.Read ? RetryFile.Default.OpenRead(file) : RetryFile.Default.OpenWrite(file);
        }

        /// <summary>
        /// zlib's running CRC-32 (the one a gzip file ends with): crc32(0, p, 0) is the start value, and
        /// crc32(crc32(0, a, n), b, m) is the CRC of a followed by b. The result is in 0..2^32-1.
        /// </summary>
        public static unsafe long crc32(long crc, byte* buf, int len)
        {
            uint c = (uint)crc ^ 0xFFFFFFFFu;
            for (int i = 0; i < len; i++)
                c = s_crcTable[(c ^ buf[i]) & 0xFF] ^ (c >> 8);
            return c ^ 0xFFFFFFFFu;
        }

        static uint[] MakeCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }
    }
}
