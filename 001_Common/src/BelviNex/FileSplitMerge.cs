using System.IO;
using System.Text;

namespace BelviNex
{
    /// <summary>
    /// Splits a corpus file into parts for the extraction threads.
    /// </summary>
    class FileSplitMerge
    {
        private GV gv;

        public FileSplitMerge(GV _gv)
        {
            gv = _gv;
        }

        /// <summary>
        /// Writes file + "0" ... file + (n-1), each holding the next ceil(lines / n) lines, so that files with the same
        /// number of lines (source, target, alignment) are cut at the same places.
        /// </summary>
        public void SplitFile(string file, int n)
        {
            Encoding enc = FileEncoding.GetFileEncoding(file, gv.defaultEncoding);
            int lines = 0;
            using (StreamReader sr = new StreamReader(file, enc))
                while (sr.ReadLine() != null)
                    lines++;
            int partLen = (lines + n - 1) / n;
            using (StreamReader sr = new StreamReader(file, enc))
            {
                for (int i = 0; i < n; i++)
                {
                    FileWriter w = new FileWriter(file + i, false, enc);
                    string line;
                    for (int k = 0; k < partLen && (line = sr.ReadLine()) != null; k++)
                        w.WriteLine(line);
                    w.Close();
                }
            }
        }
    }
}
