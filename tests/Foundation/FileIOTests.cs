/*
 * Covers the text and binary file helpers, using a temporary directory that each test instance
 * creates and that Dispose deletes with everything in it. The facts read plain and gzipped lines
 * and merge sorted readers line by line. They write gzip and check its trailer, detect encodings
 * and count lines. They load tab-separated dictionaries and find the latest numbered model file.
 * They also parse ini files and round-trip records through BinaryAll.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Common.IO;
using Xunit;

namespace Tests.Foundation
{
    public class FileIOTests : IDisposable
    {
        readonly string m_dir = Path.Combine(Path.GetTempPath(), "fileio-" + Guid.NewGuid().ToString("N"));

        public FileIOTests() { Directory.CreateDirectory(m_dir); }

        public void Dispose() { Directory.Delete(m_dir, true); }

        /// <summary>
        /// F places a name inside this instance's own directory.
        /// </summary>
        string F(string name) { return Path.Combine(m_dir, name); }

        void Write(string file, params string[] lines)
        {
            // The writer picks gzip or plain text from the file name: 417 finds the gzip magic
            // bytes in t.gz, and 415 reads t.txt as plain text.
            using (var w = GZHelper.OpenWriterMaybeGZ(file, Encoding.UTF8))
                foreach (string l in lines)
                    w.WriteLine(l);
        }

        [Fact]
        public void FileEnumReadsLinesAndMergesSortedFiles()
        {
            Write(F("a.txt"), "apple", "melon", "zebra");
            Write(F("b.gz"), "banana", "cherry");
            Write(F("c.txt"), "apricot", "melon");

            Assert.Equal(new[] { "apple", "melon", "zebra" }, FileEnum.GetLines(F("a.txt")));
            Assert.Equal(new[] { "banana", "cherry" }, FileEnum.GetLinesMaybeGZ(F("b.gz"), Encoding.UTF8));

            var readers = new List<TextReader> { GZHelper.OpenReaderMaybeGZ(F("a.txt"), Encoding.UTF8),
                GZHelper.OpenReaderMaybeGZ(F("b.gz"), Encoding.UTF8), GZHelper.OpenReaderMaybeGZ(F("c.txt"), Encoding.UTF8) };
            // The merge yields (line, reader index) pairs in ordinal order. Equal lines, such as
            // the two "melon" lines, both come out.
            var merged = FileEnum.GetLinesFileMerge(readers).ToList();
            Assert.Equal(new[] { "apple", "apricot", "banana", "cherry", "melon", "melon", "zebra" }, merged.Select(p => p.First));
            // The second part is the index of the source reader: apple from 0, apricot from 2,
            // banana and cherry from 1.
            Assert.Equal(new[] { 0, 2, 1, 1 }, merged.Take(4).Select(p => p.Second));
            // ToList at 400 has already drained the merge before the readers are disposed here.
            readers.ForEach(r => r.Dispose());

            // reference files come in groups of n lines; a short last group is an error
            Assert.Equal(new[] { "apricot|melon" }, FileEnum.GetLines(F("c.txt"), 2).Select(g => string.Join("|", g)));
            // ToList forces the lazy enumeration. Three lines in groups of two leave one line
            // over, which throws exactly Exception, since Assert.Throws matches the exact type.
            Assert.Throws<Exception>(() => FileEnum.GetLines(F("a.txt"), 2).ToList());
        }

        [Fact]
        public void GZHelperWritesPlainAndGzAndChecksTheGzCrc()
        {
            Write(F("t.txt"), "plain");
            Write(F("t.gz"), "zipped", "twice");
            Assert.Equal("plain", File.ReadAllText(F("t.txt")).Trim());
            byte[] gz = File.ReadAllBytes(F("t.gz"));
            Assert.Equal(new byte[] { 0x1f, 0x8b }, gz.Take(2));
            using (var r = GZHelper.OpenReaderMaybeGZ(F("t.gz"), Encoding.UTF8))
                Assert.Equal("zipped\ntwice\n", r.ReadToEnd().Replace("\r", ""));

            Assert.True(GZHelper.IsValidGZ(F("t.gz")));
            File.WriteAllBytes(F("cut.gz"), gz.Take(gz.Length - 8).ToArray());   // a half-written file lacks its trailer
            Assert.False(GZHelper.IsValidGZ(F("cut.gz")));
            byte[] bad = (byte[])gz.Clone();
            // In the gzip format the last 8 bytes are the CRC-32 and then the size, so Length - 8
            // is the first CRC byte.
            bad[bad.Length - 8] ^= 1;   // one byte of the stored CRC
            File.WriteAllBytes(F("bad.gz"), bad);
            Assert.False(GZHelper.IsValidGZ(F("bad.gz")));
            File.WriteAllText(F("tiny.gz"), "x");
            Assert.Throws<InvalidDataException>(() => GZHelper.IsValidGZ(F("tiny.gz")));  // shorter than a gzip trailer

            // The byte-array helpers compress and decompress in memory, with no file.
            Assert.Equal(Encoding.UTF8.GetBytes("abc"), GZHelper.GetBytesFromGzip(GZHelper.GetGzipFromBytes(Encoding.UTF8.GetBytes("abc"))));
        }

        [Fact]
        public void FileMiscFindsEncodingCountsLinesAndLoadsDicts()
        {
            // With a BOM present, the BOM decides the encoding whatever preferred encoding is
            // passed.
            File.WriteAllText(F("u16.txt"), "key\nx\n", Encoding.Unicode);           // with BOM
            File.WriteAllText(F("u8.txt"), "key\nx\n", new UTF8Encoding(true));
            File.WriteAllText(F("u16nobom.txt"), "key\n", new UnicodeEncoding(false, false));
            File.WriteAllText(F("u8nobom.txt"), "key\n", new UTF8Encoding(false));
            Assert.Equal(Encoding.Unicode, FileMisc.FindEncoding(F("u16.txt"), Encoding.UTF8, "key", false));
            Assert.Equal(Encoding.UTF8, FileMisc.FindEncoding(F("u8.txt"), Encoding.Unicode, "key", false));
            // no BOM: the first line must hold the keyword in the preferred encoding, else the other one is taken
            Assert.Equal(Encoding.Unicode, FileMisc.FindEncoding(F("u16nobom.txt"), Encoding.UTF8, "key", false));
            Assert.Equal(Encoding.UTF8, FileMisc.FindEncoding(F("u8nobom.txt"), Encoding.UTF8, "key", false));

            Write(F("d.gz"), "one\t1", "two\t2", "three\t3");
            // LineCount reads through gzip when the file is gzipped. The BOM in u8.txt does not
            // add to its count of 2.
            Assert.Equal(3, FileMisc.LineCount(F("d.gz"), Encoding.UTF8));
            Assert.Equal(2, FileMisc.LineCount(F("u8.txt"), Encoding.UTF8));
            // Each line splits on a tab into a key and a string value. The three-field line at 453
            // makes LoadDict throw.
            var d = FileMisc.LoadDict(F("d.gz"));
            Assert.Equal("2", d["two"]);
            Assert.Equal(3, d.Count);
            Write(F("bad.txt"), "one\t1\textra");
            Assert.Throws<Exception>(() => FileMisc.LoadDict(F("bad.txt")));

            // the latest version, whatever the case of the names on disk
            File.WriteAllText(F("ENG.DEU.lm.1.bin"), "");
            File.WriteAllText(F("ENG.DEU.lm.4.bin"), "");
            // The names on disk are upper case but the language is passed as "deu". The highest
            // version, 4, wins over 1.
            Assert.Equal(F("ENG.DEU.lm.4.bin"), FileMisc.FindLatestVersion(m_dir, "ENG.DEU.lm.1.bin", "deu"));
            File.WriteAllText(F("ENG.DEU.tm.2"), "");   // no suffix after the version
            File.WriteAllText(F("ENG.DEU.tm.7"), "");
            Assert.Equal(F("ENG.DEU.tm.7"), FileMisc.FindLatestVersion(m_dir, "ENG.DEU.tm.2", "deu"));
        }

        [Fact]
        public void IniFileReadsSectionsAndTrimmedSettings()
        {
            // The lines cover a comment, values with padding, blank and whitespace-only lines, and
            // a section name with padding.
            File.WriteAllLines(F("m.ini"), new[] { "; a comment", "[Models]", "lm = en.lm ", "tm=en.tm", "", "[ Paths ]", "  \t", "root=/data" });
            var ini = new IniFile();
            Assert.True(ini.Parse(F("m.ini")));
            Assert.Equal("en.lm", ini.GetSetting("Models", "lm"));
            Assert.Equal("en.tm", ini.GetSetting("Models", "tm"));
            Assert.Null(ini.GetSetting("Models", "xx"));
            Assert.Equal("/data", ini.GetSetting("Paths", "root"));
            Assert.Null(ini.GetSection("None"));
            // Only the two bracketed sections count. The comment and blank lines add none.
            Assert.Equal(2, ini.GetSectionNames().Count());

            File.WriteAllLines(F("bad.ini"), new[] { "orphan=1" });
            // A setting before any section header makes Parse throw.
            Assert.Throws<Exception>(() => new IniFile().Parse(F("bad.ini")));
            // Opening with FileShare.None fails if Parse left the file open when it threw.
            File.Open(F("bad.ini"), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();   // closed after the failed parse
        }

        /// <summary>
        /// Rec writes the name and then the number. ReadBinary turns end of stream into null, and
        /// the read-back at 513 yields exactly the three records written.
        /// </summary>
        class Rec : IReadWriteBinary
        {
            public string Name;
            public int N;

            public void WriteBinary(SerializationBuffer sb)
            {
                sb.WriteString(Name);
                sb.WriteInt(N);
            }

            public object ReadBinary(SerializationBuffer sb)
            {
                try
                {
                    return new Rec { Name = sb.ReadString(), N = sb.ReadInt() };
                }
                catch (EndOfStreamException)
                {
                    return null;
                }
            }
        }

        [Fact]
        public void BinaryAllRoundTripsRecords()
        {
            // BinaryAll is given a Rec whose ReadBinary builds each record read back.
            var all = new BinaryAll<Rec>(new Rec());
            // The records include a non-ASCII name, a negative number and an empty name.
            var recs = new[] { new Rec { Name = "a", N = 1 }, new Rec { Name = "bé", N = -7 }, new Rec { Name = "", N = 0 } };
            // WriteAll returns how many records it wrote.
            Assert.Equal(3, all.WriteAll(recs, F("r.bin")));
            Assert.Equal(new[] { "a:1", "bé:-7", ":0" }, all.ReadAll(F("r.bin")).Select(r => r.Name + ":" + r.N));
        }
    }
}
