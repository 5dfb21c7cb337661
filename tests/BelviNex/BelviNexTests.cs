using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BelviNex;
using Xunit;

namespace Tests.BelviNex
{
    /// <summary>
    /// The BelviNex program on the corpus in tests/data/BelviNex (five German-English sentence pairs with "s-t"
    /// alignments, a dev sentence and a Redmond .wa file), run in a folder of its own: the steps write their work files
    /// into the current directory.
    /// </summary>
    public class BelviNexTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder and copy of
        /// the corpus.
        /// </summary>
        readonly string m_dir = Path.Combine(Path.GetTempPath(), "belvinex-" + Guid.NewGuid().ToString("N"));
        readonly string m_cwd = Directory.GetCurrentDirectory();

        public BelviNexTests()
        {
            Directory.CreateDirectory(m_dir);
            foreach (string f in Directory.GetFiles(DataDir()))
                File.Copy(f, Path.Combine(m_dir, Path.GetFileName(f)));
            Directory.SetCurrentDirectory(m_dir);
        }

        public void Dispose()
        {
            // The current directory is restored first because Windows will not delete a folder
            // that is the current directory.
            Directory.SetCurrentDirectory(m_cwd);
            Directory.Delete(m_dir, true);
        }

        /// <summary>
        /// CallerFilePath is filled in at compile time, so the data is found next to this source
        /// file and not next to the build output.
        /// </summary>
        static string DataDir([CallerFilePath] string here = null)
        {
            return Path.Combine(Path.GetDirectoryName(here), "..", "data", "BelviNex");
        }

        static int Run(params string[] switches)
        {
            return Program.Main(new[] { "-SrcText", "src.txt", "-TarText", "tgt.txt", "-AlignTableFile", "align.txt" }.Concat(switches).ToArray());
        }

        [Fact]
        public void PhraseTableHasBothDirectionsAndIsTheSameFromTwoThreadsAndSpilledSorts()
        {
            Assert.Equal(0, Run("-finalPhraseTable", "pt1.txt"));
            // p(e|c) lex(e|c) p(c|e) lex(c|e): "das" is "the" twice and "that" once, "the" is "das" twice and "die" once
            string[] table = File.ReadAllLines("pt1.txt");
            // p(e|c) = 2/3 because "das" is "the" 2 times out of 3; p(c|e) = 2/3 because "the" is
            // "das" 2 times out of 3.
            Assert.Contains("das ||| the ||| 0.66666669 0.66666669 0.66666669 0.66666669", table);
            Assert.Contains("das Buch gesehen ||| seen the book ||| 1.00000000 0.66666669 1.00000000 0.66666669", table);
            Assert.Contains("die ||| the ||| 1.00000000 1.00000000 0.33333334 0.33333334", table);
            // A change in extraction or pruning shows up here as a different line count.
            Assert.Equal(23, table.Length);

            // two extraction threads, each writing a sorted part per 64 bytes of phrases, merged
            Assert.Equal(0, Run("-finalPhraseTable", "pt2.txt", "-NumThread", "2", "-WinSortMemoryBufferSize", "64"));
            // The table must match line for line, so the merged order may not depend on the thread
            // count or the buffer size.
            Assert.Equal(table, File.ReadAllLines("pt2.txt"));

            // the work files in a folder of their own
            Directory.CreateDirectory("work");
            Assert.Equal(0, Run("-finalPhraseTable", "pt3.txt", "-SysPath", "work/"));
            Assert.Equal(table, File.ReadAllLines("pt3.txt"));

            // with the frequency column, and with pairs whose punctuation agrees
            Assert.Equal(0, Run("-finalPhraseTable", "pt4.txt", "-WithFreq", "true"));
            // The last column, 2, is how often the pair was extracted.
            Assert.Contains("das ||| the ||| 0.66666669 0.66666669 0.66666669 0.66666669 ||| 2", File.ReadAllLines("pt4.txt"));
            File.WriteAllLines("p.src", new[] { "das Haus ist klein ." });
            File.WriteAllLines("p.tgt", new[] { "the house is small ." });
            File.WriteAllLines("p.ali", new[] { "0-0 1-1 2-2 3-3 4-4" });
            Assert.Equal(0, Program.Main(new[] { "-SrcText", "p.src", "-TarText", "p.tgt", "-AlignTableFile", "p.ali", "-To_Filter_By_Punc", "1", "-finalPhraseTable", "pt5.txt" }));
            Assert.Contains("klein . ||| small . ||| 1.00000000 1.00000000 1.00000000 1.00000000", File.ReadAllLines("pt5.txt"));
        }

        [Fact]
        public void HierarchicalRulesAreTheSameFromTwoThreadsWhenAPartHasNone()
        {
            Assert.Equal(0, Run("-ToBuildPhrTable", "false", "-finalHieroRuleFile", "h1.txt"));
            string[] rules = File.ReadAllLines("h1.txt");
            // "#" marks a gap in the source, and "#1", "#2" name the gaps in the target; the next
            // rule shows them swapped.
            Assert.Contains("hat # gesehen\thas seen #1\t1.00000000 1.00000000 1.00000000 1.00000000", rules);
            Assert.Contains("hat # Buch #\thas #2 #1 book\t1.00000000 1.00000000 1.00000000 1.00000000", rules);
            Assert.Contains("das # klein\tthat #1 small\t0.50000000 0.33333334 1.00000000 1.00000000", rules);

            // the second part ("Haus", "die") yields no rule: its sorted file is empty
            Assert.Equal(0, Run("-ToBuildPhrTable", "false", "-finalHieroRuleFile", "h2.txt", "-NumThread", "2"));
            Assert.Equal(rules, File.ReadAllLines("h2.txt"));
        }

        [Fact]
        public void ScreeningKeepsTheEntriesWhoseSourceOccursInTheDevSentences()
        {
            // dev.txt: "er hat das Haus gesehen"
            File.WriteAllLines("pt.txt", new[] { "das Haus ||| the house ||| 1 1 1 1", "das Buch ||| the book ||| 1 1 1 1", "hat das ||| has the ||| 1 1 1 1" });
            File.WriteAllLines("h.txt", new[] { "hat # gesehen\thas seen #1\t1 1 1 1", "# Buch\t#1 book\t1 1 1 1", "er # Haus\the #1 house\t1 1 1 1" });
            GV gv = new GV();
            new ScreenPhrRuleTable(gv).GetLimitTable(new[] { "-IsScreenByDevdata", "true", "-finalPhraseTable", "pt.txt", "-devFileForScreen", "dev.txt", "-screenedOutputFile", "pt.screened" });
            // "das Buch" is dropped because "Buch" is not in the dev sentence.
            Assert.Equal(new[] { "das Haus ||| the house ||| 1 1 1 1", "hat das ||| has the ||| 1 1 1 1" }, File.ReadAllLines("pt.screened"));

            // a rule: each run of words between its place holders
            new ScreenPhrRuleTable(gv).GetLimitTable(new[] { "-ToBuildPhrTable", "false", "-finalHieroRuleFile", "h.txt", "-screenedOutputFile", "h.screened" });
            // "# Buch" is dropped for "Buch". "er # Haus" stays because "er" and "Haus" each
            // occur, even though they are not adjacent.
            Assert.Equal(new[] { "hat # gesehen\thas seen #1\t1 1 1 1", "er # Haus\the #1 house\t1 1 1 1" }, File.ReadAllLines("h.screened"));
        }

        [Fact]
        public void RedmondAlignmentsAreConvertedAndTheTableCutToItsBestTranslations()
        {
            // sample.wa: two pairs with Bidi links, one with forward and backward links only ('/' separates them)
            Assert.Equal(0, Program.Main(new[] { "-RedmondWAFile", "sample.wa", "-SrcText", "wa.src", "-TarText", "wa.tgt", "-AlignTableFile", "wa.ali", "-NumKeepTop", "1" }));
            Assert.Equal(new[] { "das Haus ist klein", "ein Haus" }, File.ReadAllLines("wa.src"));
            Assert.Equal(new[] { "the house is small", "a small house" }, File.ReadAllLines("wa.tgt"));
            Assert.Equal(new[] { "0-0 1-1 2-2 3-3", "0-0 1-2" }, File.ReadAllLines("wa.ali"));
            File.AppendAllText("sample.wa", "\n");   // a blank line at the end
            // A trailing blank line must not add a sentence pair.
            new ParseRedmondWA(new GV()).Redmond2BeltatecWA("sample.wa", "b.src", "b.tgt", "b.ali");
            Assert.Equal(new[] { "das Haus ist klein", "ein Haus" }, File.ReadAllLines("b.src"));
            // "Haus" is "house" twice and "small house" once: only the best stays
            string[] table = File.ReadAllLines("PhraseTable.txt");
            Assert.Contains("Haus ||| house ||| 0.66666669 1.00000000 1.00000000 1.00000000", table);
            Assert.DoesNotContain(table, l => l.StartsWith("Haus ||| small house"));

            // merged by Och and Ney's refined method: the intersection, then "has"-"hat", which touches no link
            GV gv = new GV();
            gv.UseBeltatecAlignMerge = true;
            new ParseRedmondWA(gv).Redmond2BeltatecWA("sample.wa", "m.src", "m.tgt", "m.ali");
            Assert.Equal(new[] { "0-0 1-1 2-2" }, File.ReadAllLines("m.ali"));
        }

        [Fact]
        public void TheExternalSortMergesSortedRunsOfAFileLargerThanItsBuffer()
        {
            // 7919 shares no factor with 300, so i × 7919 mod 300 visits each of 0 to 299 exactly
            // once, in shuffled order.
            string[] lines = Enumerable.Range(0, 300).Select(i => ((i * 7919) % 300).ToString() + " x").ToArray();
            File.WriteAllLines("in.txt", lines);
            GV gv = new GV();
            // A 400-byte buffer holds only part of the roughly 2 KB of lines, so several sorted
            // runs must be merged.
            gv.WinSortMemoryBufferSize = 400;
            gv.TempSortFolder = "runs";
            Sort sort = new Sort(gv);
            // files below the sort unit (500 MB) are sorted in memory: lower it to take the external path
            typeof(Sort).GetField("_sortUnitSize", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(sort, 0L);
            sort.sort("in.txt", "out.txt");
            // Ordinal order puts "10 x" before "2 x".
            Assert.Equal(lines.OrderBy(l => l, StringComparer.Ordinal), File.ReadAllLines("out.txt"));
            // The run files must be removed once they are merged.
            Assert.Empty(Directory.GetFiles("runs"));
        }

        [Fact]
        public void ABadSwitchOrAMissingFileStopsTheProgram()
        {
            TextWriter err = Console.Error;
            StringWriter log = new StringWriter();
            // Standard error is captured to check the messages; the finally block restores it so
            // later tests write to the console again.
            Console.SetError(log);
            try
            {
                Assert.Equal(1, Program.Main(new[] { "-SrcTxt", "src.txt" }));
                Assert.Equal(1, Program.Main(new[] { "-NumThread", "two" }));
                Assert.Equal(1, Program.Main(new[] { "-SrcText", "none.txt", "-TarText", "tgt.txt", "-AlignTableFile", "align.txt" }));
            }
            finally
            {
                Console.SetError(err);
            }
            Assert.Contains("unknown switch or missing value: -SrcTxt", log.ToString());
            Assert.Contains("bad value for -NumThread", log.ToString());
            Assert.Contains("Error: cannot find none.txt", log.ToString());
            // A failing run must stop before it writes any table.
            Assert.False(File.Exists("PhraseTable.txt"));
        }
    }
}
