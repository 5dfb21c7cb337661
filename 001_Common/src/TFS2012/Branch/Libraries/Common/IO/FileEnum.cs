 /*
  * Line-level helpers over text files. They read plain or gzip files lazily, group lines into
  * fixed-size blocks, and k-way merge several open readers through a priority queue. They also tee
  * an enumerated sequence into a file that replaces its target only after a complete pass. Every
  * reader is an iterator, so nothing is opened until the first MoveNext, and the file is closed
  * when enumeration ends or is disposed.
  */
 namespace Common.IO {
  #region Using Directives

 using System;
  using System.Collections.Generic;
  using System.IO;
  using System.IO.Compression;
  using System.Text;
  using Common.Collections;
  #endregion Using Directives
  /// <summary>
  /// Helpers
  /// </summary>

 public static class FileEnum
    {
        /// <summary>
        /// Extension form of GetLinesTextReader; the reader is not disposed here, so the caller
        /// still owns it.
        /// </summary>
        public static IEnumerable<string> EnumerateLines(this TextReader reader)
        {
            return GetLinesTextReader(reader);
        }

        public static IEnumerable<string> GetLines(string sFilename)
        {
            // A 256 KB buffer with a sequential-scan hint, and FileShare.Read lets other readers
            // open the file at the same time.
            using (TextReader sr = new StreamReader(new FileStream(sFilename, FileMode.Open, FileAccess.Read, FileShare.Read, 262144, FileOptions.SequentialScan)))
            {
                string strLine;

                while ((strLine = sr.ReadLine()) != null)
                {
                    yield return strLine;
                }
            }
        }


        /// <summary>
        /// Yields consecutive blocks of nref lines, e.g. nref 3 over 7 lines gives two blocks and
        /// then throws for the leftover line; with nref 0 every line yields an empty array.
        /// </summary>
        public static IEnumerable<string[]> GetLines(string sFilename, int nref)
        {
            int nindex = 0;
            using (TextReader sr = new StreamReader(new FileStream(sFilename, FileMode.Open, FileAccess.Read, FileShare.Read, 262144, FileOptions.SequentialScan)))
            {
                string[] refs = new string[nref];
                string strLine;
                while ((strLine = sr.ReadLine()) != null)
                {
                    if (nindex < nref)
                    {
                        refs[nindex++] = strLine;
                    }

                    if (nindex == nref)
                    {
                        // The buffer refs is reused for the next block, so each block is copied
                        // before it is yielded; otherwise callers holding an earlier array would
                        // see it overwritten.
                        string[] temp = new string[nref];
                        for (int i = 0; i < nref; i++)
                        {
                            temp[i] = refs[i];
                        }

                        nindex = 0;
                        yield return temp;
                    }
                }
            }

            // The final nindex should be '0' if it's a multiple of "nref"
            if (nindex > 0)
            {
                throw new Exception(string.Format("ref file not a multiple of {0}", nref));
            }
        }

        public static IEnumerable<string> GetLines(string sFilename, Encoding e)
        {
            using (TextReader sr = new StreamReader(new FileStream(sFilename, FileMode.Open, FileAccess.Read, FileShare.Read, 262144, FileOptions.SequentialScan), e))
            {
                string strLine;

                while ((strLine = sr.ReadLine()) != null)
                {
                    yield return strLine;
                }
            }
        }

        /// <summary>
        /// fCompressed decides between gzip decompression and a plain open; see
        /// GZHelper.OpenReader.
        /// </summary>
        public static IEnumerable<string> GetLines(string sFilename, Encoding e, bool fCompressed)
        {
            using (TextReader sr = GZHelper.OpenReader(sFilename, e, fCompressed))
            {
                string strLine;

                while ((strLine = sr.ReadLine()) != null)
                {
                    yield return strLine;
                }
            }
        }

        /// <summary>
        /// Does not dispose sr; it stops at the first null from ReadLine.
        /// </summary>
        public static IEnumerable<string> GetLinesTextReader(TextReader sr)
        {
            string strLine;
            while ((strLine = sr.ReadLine()) != null)
            {
                yield return strLine;
            }
        }

        public static IEnumerable<string> GetLinesGZ(string sFilename, Encoding e)
        {
            using (TextReader sr = GZHelper.OpenReader(sFilename, e))
            {
                string strLine;

                while ((strLine = sr.ReadLine()) != null)
                {
                    yield return strLine;
                }
            }
        }

        public static IEnumerable<string> GetLinesMaybeGZ(string sFilename, Encoding e, bool forceGz)
        {
            // The extension test is case-insensitive through ToLower, so "a.GZ" is decompressed
            // too; forceGz decompresses whatever the name.
            if (forceGz || Path.GetExtension(sFilename).ToLower() == ".gz")
            {
                return GetLinesGZ(sFilename,e);
            }
            else
            {
                return GetLines(sFilename,e);
            }
        }

        public static IEnumerable<string> GetLinesMaybeGZ(string sFilename, Encoding e)
        {
            if (Path.GetExtension(sFilename).ToLower() == ".gz")
            {
                return GetLinesGZ(sFilename,e);
            }
            else
            {
                return GetLines(sFilename,e);
            }
        }


        /// <summary>
        /// Queue entry pairing a pending line with the index of the reader it came from, so the
        /// merge knows which reader to refill.
        /// </summary>
        public class LineAndFile : IComparable<LineAndFile>
        {
            public string strLine;
            public int nFile;
            public LineAndFile(string s, int n)
            {
                strLine = s;
                nFile = n;
            }
            public int CompareTo(LineAndFile obj)
            {
                // Argument and receiver are swapped, so ordinal order is reversed; together with
                // PriorityQueue's Dequeue this sets the merge output order.
                return (string.CompareOrdinal(obj.strLine, strLine));
            }

        }

        public static IEnumerable<string> GetFilesMatchingPattern(string sPattern)
        {
            string dirname = Path.GetDirectoryName(sPattern);
            if (dirname == null || dirname.Length == 0)
            {
                dirname = ".";
            }

            string[] files = Directory.GetFiles(dirname, Path.GetFileName(sPattern));

            return files;

        }

        /// <summary>
        /// Seeds the queue with the first line of each reader, skipping empty ones. It then
        /// repeatedly dequeues one entry, refills from that entry's reader and yields the line with
        /// its reader index. At most one line per reader is held at a time, and the readers are
        /// left open.
        /// </summary>
        public static IEnumerable<Pair<string, int>> GetLinesFileMerge(List<TextReader> rgSR)
        {

            PriorityQueue<LineAndFile> q = new PriorityQueue<LineAndFile>();

            for (int i = 0; i < rgSR.Count; i++)
            {
                string strLine = rgSR[i].ReadLine();
                if (strLine != null)
                {
                    q.Add(new LineAndFile(strLine, i));
                }
            }

            while (q.Count > 0)
            {
                LineAndFile laf = q.Dequeue();
                string strLine = rgSR[laf.nFile].ReadLine();
                if (strLine != null)
                {
                    q.Add(new LineAndFile(strLine, laf.nFile));
                }

                yield return new Pair<string, int>(laf.strLine, laf.nFile);
            }
        }

        public static IEnumerable<string> GetLinesMerge(List<TextReader> rgSR)
        {
            foreach (Pair<string, int> p in GetLinesFileMerge(rgSR))
            {
                yield return p.First;
            }
        }

        /// <summary>
        /// Buffers output in a temp file and, on Dispose, moves it over the target only when
        /// SetCreateOutput was called; otherwise the temp file is deleted and the target is left
        /// untouched.
        /// </summary>
        private sealed class TempFileWithWriter : IDisposable
        {
            public TextWriter Writer { get; private set; }
            private string _tempOutput;
            private string _file;
            private bool _createOutput;

            public TempFileWithWriter(string file, Encoding encoding)
            {
                _file = file;
                _tempOutput = Path.GetTempFileName();
                Writer = encoding == null ? new StreamWriter(_tempOutput) : new StreamWriter(_tempOutput, false, encoding);
            }

            public void SetCreateOutput()
            {
                _createOutput = true;
            }

            public void Dispose()
            {
                Writer.Dispose();
                if (_createOutput)
                {
                    // File.Move fails if the destination exists, so the old target is removed
                    // first.
                    File.Delete(_file);
                    File.Move(_tempOutput, _file);
                }
                else
                {
                    File.Delete(_tempOutput);
                }
            }
        }

        public static IEnumerable<string> WriteLinesDefer(IEnumerable<string> lines, string file)
        {
            return WriteLinesDefer(lines, file, false, null);
        }

        public static IEnumerable<string> WriteLinesDefer(IEnumerable<string> lines, string file, bool allowPartial)
        {
            return WriteLinesDefer(lines, file, allowPartial, null);
        }

        /// <summary>
        /// Pass-through tee: each line is written as the consumer pulls it. If the consumer stops
        /// early, disposing the iterator deletes the temp file unless allowPartial was set. If the
        /// result is never enumerated, nothing is written at all.
        /// </summary>
        public static IEnumerable<string> WriteLinesDefer(IEnumerable<string> lines, string file, bool allowPartial, Encoding encoding)
        {
            using (var writer = new TempFileWithWriter(file, encoding))
            {
                if (allowPartial)
                {
                    writer.SetCreateOutput();
                }
                foreach (var line in lines)
                {
                    writer.Writer.WriteLine(line);
                    yield return line;
                }
                // If the input results in empty output, there is still a need to create the file
                writer.SetCreateOutput();
            }
        }

        /// <summary>
        /// Takes ownership of writer: it is disposed when enumeration finishes or the iterator is
        /// disposed.
        /// </summary>
        public static IEnumerable<string> WriteLinesDefer(IEnumerable<string> lines, TextWriter writer)
        {
            using (writer)
            {
                foreach (var line in lines)
                {
                    writer.WriteLine(line);
                    yield return line;
                }
            }
        }

        /// <summary>
        /// Eager, and unlike the deferred overload it leaves writer open.
        /// </summary>
        public static void WriteLines(IEnumerable<string> lines, TextWriter writer)
        {
            foreach (var line in lines)
            {
                writer.WriteLine(line);
            }
        }
    } // class
  
}// namespace Common.IO
