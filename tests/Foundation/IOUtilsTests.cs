/*
 * Checks the IO and utility helpers. SerializationBuffer must read back each typed value it wrote.
 * SortFile must sort in memory, sort by leading number and merge gzipped sorted parts. The facts
 * also cover object-graph serialization, ConfigFileHelper's options on fields, and ZlibGZipStream
 * output against the gzip CRC check. Files go in a temporary directory per instance, which Dispose
 * removes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Common.IO;
using Common.Utils;
using Xunit;

namespace Tests.Foundation
{
    public class IOUtilsTests : IDisposable
    {
        public enum TestMode { Fast, Careful }

        /// <summary>
        /// ReadConfigFile sets the public fields marked GlobalOption by name. The field
        /// initializers give the values for options the input leaves out.
        /// </summary>
        public class TestConfig : ConfigFileHelper<TestConfig>
        {
            [GlobalOption]
            public bool Verbose;

            [GlobalOption]
            public TestMode Mode = TestMode.Fast;

            [GlobalOption]
            public int Count = 1;

            /// <summary>
            /// The constructor parses straight away, so a bad line makes new itself throw.
            /// </summary>
            public TestConfig(TextReader tr) { ReadConfigFile(tr); }
        }

        [Serializable]
        public class TestModel
        {
            /// <summary>
            /// The dictionary and the 2-D array check that Serialization handles nested collections
            /// and multidimensional arrays.
            /// </summary>
            public Dictionary<string, int> Counts;
            public int[,] Table;
        }

        readonly string m_dir = Path.Combine(Path.GetTempPath(), "ioutils-" + Guid.NewGuid().ToString("N"));

        public IOUtilsTests() { Directory.CreateDirectory(m_dir); }

        public void Dispose() { Directory.Delete(m_dir, true); }

        string F(string name) { return Path.Combine(m_dir, name); }

        [Fact]
        public void SerializationBufferReadsBackWhatItWroteAndThrowsAtTheEnd()
        {
            using (var sb = new SerializationBuffer(F("b.bin"), FileAccess.Write))
            {
                // 513 needs both bytes of a short, and 200 is above 127, so the byte must read
                // back unsigned.
                sb.WriteInt(-7); sb.WriteShort(513); sb.WriteByte(200); sb.WriteFloat(1.5f); sb.WriteDouble(-2.25);
                sb.WriteString("héllo"); sb.WriteIntArray(new[] { 1, 2 }); sb.WriteFloatArray(new[] { 0.5f });
                // An empty array must read back as empty, as 645 checks.
                sb.WriteDoubleArray(new double[0]);
            }
            using (var sb = new SerializationBuffer(F("b.bin"), FileAccess.Read))
            {
                Assert.Equal(-7, sb.ReadInt()); Assert.Equal(513, sb.ReadShort()); Assert.Equal(200, sb.ReadByte());
                Assert.Equal(1.5f, sb.ReadFloat()); Assert.Equal(-2.25, sb.ReadDouble()); Assert.Equal("héllo", sb.ReadString());
                Assert.Equal(new[] { 1, 2 }, sb.ReadIntArray()); Assert.Equal(new[] { 0.5f }, sb.ReadFloatArray());
                Assert.Empty(sb.ReadDoubleArray());
                // Reading past the end throws EndOfStreamException rather than returning a default
                // value.
                Assert.Throws<EndOfStreamException>(() => sb.ReadString());
            }
        }

        [Fact]
        public void SortFileSortsOrdinallyOrByLeadingNumber()
        {
            File.WriteAllLines(F("in"), new[] { "ab", "b", "a", "B", "a" });
            SortFile.InternalSort(F("in"), F("out"));
            // Ordinal order puts upper-case "B" (0x42) before lower-case "a" (0x61), and
            // duplicates are kept.
            Assert.Equal(new[] { "B", "a", "a", "ab", "b" }, File.ReadAllLines(F("out")));

            File.WriteAllLines(F("num"), new[] { "10 1", "9 2", "9 1", "100 0" });
            SortFile.Sort(F("num"), F("num.sorted"), false, true, false);
            // By leading number, 9 comes before 10 before 100, whereas ordinal order would give
            // "10", "100", "9". Of the two lines starting with 9, "9 1" comes first.
            Assert.Equal(new[] { "9 1", "9 2", "10 1", "100 0" }, File.ReadAllLines(F("num.sorted")));
        }

        [Fact]
        public void SortFileMergesSortedGzippedFiles()
        {
            foreach (var part in new[] { new[] { "b", "c", "ab" }, new[] { "a", "C", "bb" } })
            {
                // The parts are named partb.gz and parta.gz. Each is sorted into a matching
                // .sorted file.
                string name = F("part" + part[0] + ".gz");
                using (var sw = GZHelper.OpenWriter(name, Encoding.UTF8, true))
                    foreach (string line in part)
                        sw.WriteLine(line);
                SortFile.InternalSort(name, name + ".sorted", true);
            }
            // The wildcard picks up both sorted parts. Merging them ordinally puts "C" first.
            SortFile.MergeFiles(Path.Combine(m_dir, "part*.gz.sorted"), F("merged.gz"), true);
            Assert.Equal(new[] { "C", "a", "ab", "b", "bb", "c" }, FileEnum.GetLinesGZ(F("merged.gz"), Encoding.UTF8).ToArray());
        }

        [Fact]
        public void SerializationRoundTripsAnObjectGraph()
        {
            var model = new TestModel { Counts = new Dictionary<string, int> { { "x", 3 } }, Table = new int[2, 3] };
            model.Table[1, 2] = 42;
            Serialization.Serialize(F("m.model"), model);
            TestModel back = Serialization.Deserialize<TestModel>(F("m.model"));
            Assert.Equal(3, back.Counts["x"]);
            Assert.Equal(42, back.Table[1, 2]);
        }

        [Fact]
        public void ConfigFileHelperReadsOptionsWritesThemBackAndRefusesBadLines()
        {
            // The input has a blank line, spaces around "=" and the lower-case enum name
            // "careful", which still parses to Careful.
            var c = new TestConfig(new StringReader("Verbose = true\n\nMode=careful\n Count = 12 \n"));
            Assert.True(c.Verbose);
            Assert.Equal(TestMode.Careful, c.Mode);
            Assert.Equal(12, c.Count);

            // The file WriteToFile writes is read back through the same constructor and gives the
            // same values.
            c.WriteToFile(F("config"));
            using (var tr = new StreamReader(F("config")))
            {
                var back = new TestConfig(tr);
                Assert.Equal(new object[] { true, TestMode.Careful, 12 }, new object[] { back.Verbose, back.Mode, back.Count });
            }

            // Lines with no "=", with an unknown name, an unparsable bool, an unknown enum name or
            // a non-integer count each throw ArgumentException.
            foreach (string bad in new[] { "Verbose", "Unknown = 1", "Verbose = maybe", "Mode = Slow", "Count = x" })
                Assert.Throws<ArgumentException>(() => new TestConfig(new StringReader(bad)));
        }

        [Fact]
        public void ZlibGZipStreamRoundTripsAndItsCrcMatchesTheGzipTrailer()
        {
            // Over 1 MiB, so that IsValidGZ feeds crc32 several buffers in turn.
            var data = new byte[1536 * 1024];
            // A fixed seed gives the same data on every run, and random bytes hardly compress.
            new Random(1).NextBytes(data);
            using (var z = new ZlibGZipStream(F("d.gz"), FileAccess.Write, 9))
                z.Write(data, 0, data.Length);
            var read = new MemoryStream();
            using (var z = new ZlibGZipStream(F("d.gz"), FileAccess.Read))
                z.CopyTo(read);
            Assert.Equal(data, read.ToArray());
            // IsValidGZ recomputes the CRC over the decompressed data, and it must match the
            // trailer ZlibGZipStream wrote.
            Assert.True(GZHelper.IsValidGZ(F("d.gz")));
        }
    }
}
