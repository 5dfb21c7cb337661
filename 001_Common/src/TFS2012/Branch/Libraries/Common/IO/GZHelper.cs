 /*
  * Opens gzip-compressed or plain files as text or binary readers and writers, choosing
  * compression from a flag or from a ".gz" extension. It also checks a gzip file's integrity
  * against its stored CRC and converts byte arrays to and from gzip in memory. Compressed files go
  * through ZlibGZipStream, plain ones through RetryFile.Default, and the in-memory helpers use
  * System.IO.Compression.GZipStream.
  */
 namespace Common.IO {

 #region Using Directives

 using System;
  using System.IO;
  using System.IO.Compression;
  using System.Text;
  #endregion Using Directives
  /// <summary>
  /// Helpers
  /// </summary>

 public static class GZHelper
    {
        public static StreamReader OpenReader(string sFilename, Encoding e)
        {
            ZlibGZipStream zlibSR = new ZlibGZipStream(sFilename, FileAccess.Read);

            return new StreamReader(zlibSR, e);
        }

        /// <summary>
        /// The detect-encoding variants let a byte-order mark in the data override e.
        /// </summary>
        public static StreamReader OpenReaderAndDetectEncoding(string sFilename, Encoding e)
        {
            ZlibGZipStream zlibSR = new ZlibGZipStream(sFilename, FileAccess.Read);

            return new StreamReader(zlibSR, e, true);
        }

        public static StreamWriter OpenWriter(string sFilename, Encoding e)
        {
            ZlibGZipStream zlibSW = new ZlibGZipStream(sFilename, FileAccess.Write);

            return new StreamWriter(zlibSW, e);
        }

        public static StreamWriter OpenWriter(string sFilename, Encoding e, int nCompressionLevel)
        {
            ZlibGZipStream zlibSW = new ZlibGZipStream(sFilename, FileAccess.Write, nCompressionLevel);

            return new StreamWriter(zlibSW, e);
        }

        /// <summary>
        /// The plain branch passes false for encoding detection, so e is used as given.
        /// </summary>
        public static StreamReader OpenReader(string sFilename, Encoding e, bool fCompressed)
        {
            if (fCompressed)
            {
                return OpenReader(sFilename, e);
            }
            else
            {
                return RetryFile.Default.OpenText(sFilename, e, false);
            }
        }

        public static StreamReader OpenReaderAndDetectEncoding(string sFilename, Encoding e, bool fCompressed)
        {
            if (fCompressed)
            {
                return OpenReaderAndDetectEncoding(sFilename,e);
            }
            else
            {
                return RetryFile.Default.OpenText(sFilename, e, true);
            }
        }

        public static StreamWriter OpenWriter(string sFilename, Encoding e, bool fCompressed)
        {
            if (fCompressed)
            {
                return OpenWriter(sFilename, e);
            }
            else
            {
                return RetryFile.Default.CreateText(sFilename, e);
            }
        }

        public static BinaryReader OpenBinaryReader(string sFileName)
        {
            return new BinaryReader(new ZlibGZipStream(sFileName, FileAccess.Read));
        }


        public static BinaryReader OpenBinaryReader(string sFileName, bool fCompressed)
        {
            if (fCompressed)
            {
                return OpenBinaryReader(sFileName);
            }
            else
            {
                return new BinaryReader(RetryFile.Default.OpenRead(sFileName));
            }
        }

        public static BinaryWriter OpenBinaryWriter(string sFileName)
        {
            return new BinaryWriter(new ZlibGZipStream(sFileName, FileAccess.Write));
        }

        public static BinaryWriter OpenBinaryWriter(string sFileName, bool fCompressed)
        {
            if (fCompressed)
            {
                return OpenBinaryWriter(sFileName);
            }
            else
            {
                return new BinaryWriter(RetryFile.Default.OpenWrite(sFileName));
            }
        }



        /// <summary>
        /// Open Reader from file, if filename ends with .gz it will be decompressed on the fly
        /// </summary>
        public static StreamReader OpenReaderMaybeGZ(string sFilename, Encoding e)
        {
            return OpenReader(sFilename, e, Path.GetExtension(sFilename).ToLower() == ".gz");
        }

        public static StreamReader OpenReaderMaybeGZDetectEncoding(string sFilename, Encoding e)
        {
            return OpenReaderAndDetectEncoding(sFilename, e, Path.GetExtension(sFilename).ToLower() == ".gz");
        }

        public static StreamWriter OpenWriterMaybeGZ(string sFilename, Encoding e)
        {
            return OpenWriter(sFilename, e, Path.GetExtension(sFilename).ToLower() == ".gz");
        }

        /// <summary>
        /// A gzip file ends with a 4-byte CRC32 of the uncompressed data followed by a 4-byte
        /// length. The CRC is read from the trailer, the file is decompressed, and a CRC32 computed
        /// over the output is compared with it. Files shorter than 8 bytes throw instead of
        /// returning false.
        /// </summary>
        public unsafe static bool IsValidGZ(string filename)
        {
            byte[] b = new byte[8];

            long l = 0;

            using (FileStream fs = RetryFile.Default.OpenRead(filename))
            {
                if (fs.Length < 8)
                {
                    throw new InvalidDataException(string.Format("Failed to read from invalid gz file {0}!", filename));
                }

                fs.Position = fs.Length - 8;

                // Only the 4 CRC bytes are read into the zeroed 8-byte array, so ToInt64 yields
                // the unsigned 32-bit value.
                fs.Read(b, 0, 4);

                l = BitConverter.ToInt64(b, 0);
            }
            using (BinaryReader br = OpenBinaryReader(filename, true))
            {
                const int kBufferSize = 1024 * 1024;
                
                b = new byte[kBufferSize];
                fixed (byte* empty = new byte[0], buff = b)
                {
                    // Seeds the running checksum with the CRC of zero bytes, then folds in each 1
                    // MB chunk.
                    long crc = ZlibGZipStream.crc32(0, empty, 0);

                    int i = 0;

                    try
                    {
                        while ((i = br.Read(b, 0, kBufferSize)) > 0)
                        {
                            crc = ZlibGZipStream.crc32(crc, buff, i);
                        }
                    }
                    catch (InvalidDataException)
                    {
                        return false; // the stream checks the CRC itself and refuses damaged data
                    }

                    return (crc == l);
                } // unsafe
            }
        }

        /// <summary>
        /// Requires a .gz name and, if that file is missing, tries the name without the extension,
        /// e.g. "data.txt.gz" becomes "data.txt". When the fallback is taken, the ref argument is
        /// updated so the caller opens that file.
        /// </summary>
        public static bool FileMaybeGzExists(ref string filename)
        {
            if (Path.GetExtension(filename).ToLowerInvariant() != ".gz")
            {
                throw new ArgumentException("Input filename must have .gz extension");
            }

            if (File.Exists(filename))
            {
                return true;
            }

            // Try it as non-gzipped version
            string nogz = Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename));
            if (File.Exists(nogz))
            {
                filename = nogz;
                return true;
            }

            return false;
        }

        // assume rgb is a gzipped buffer
        public static byte[] GetBytesFromGzip(byte[] rgb)
        {
            return GetBytesFromGzip(rgb, 0, rgb.Length);
        }

        // assume rgb is a gzipped buffer
        public static byte[] GetBytesFromGzip(byte[] rgb, int start, int count)
        {
            // Decompresses only count bytes starting at start, copying through a 64 KB buffer.
            using (MemoryStream msUnzip = new MemoryStream())
            {
                using (GZipStream gz = new GZipStream(new MemoryStream(rgb, start, count), CompressionMode.Decompress))
                {
                    const int bufferSize = 64 * 1024;
                    
                    gz.CopyTo(msUnzip, bufferSize);
                  
                }

                return msUnzip.ToArray();
            }
        } // GetBytesFromGzip()


        // result is gzipped buffer
        public static byte[] GetGzipFromBytes(byte[] rgb)
        {
            return GetGzipFromBytes(rgb, 0, rgb.Length);
        }

        // result is gzipped buffer
        public static byte[] GetGzipFromBytes(byte[] rgb, int start, int count)
        {
            // The GZipStream must be disposed before ToArray so the final block and trailer are
            // flushed into msZip; MemoryStream.ToArray still works after the stream is closed.
            using (MemoryStream msZip = new MemoryStream())
            {
                // Writes the gzipped output to msZip.
                using (GZipStream gz = new GZipStream(msZip, CompressionMode.Compress))
                {
                    gz.Write(rgb, start, count);
                }

                return msZip.ToArray();
            }
        } // GetGzipFromBytes()

    } // class
}// namespace Common.IO
