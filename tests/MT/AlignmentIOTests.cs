using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Common.Collections;
using Common.MT.PhraseExtraction;
using Common.MT.WordAlignment;
using Xunit;

namespace Tests.MT
{
    public class AlignmentIOTests : IClassFixture<MTCorpus>
    {
        readonly MTCorpus m_c;

        public AlignmentIOTests(MTCorpus c) { m_c = c; }

        // "a b c d" -> "w x y z": forward links c and d both to z; backward links are the diagonal
        const string Fore = "# Sentence pair (1) source length 4 target length 4  alignment score : 0.25\na b c d \nNULL ({ }) w ({ 1 }) x ({ 2 }) y ({ }) z ({ 3 4 }) \n";
        const string Back = "# Sentence pair (1) source length 4 target length 4  alignment score : 0.5\nw x y z \nNULL ({ }) a ({ 1 }) b ({ 2 }) c ({ 3 }) d ({ 4 }) \n";

        static WordAlignedPair Read(string s) { return WordAlignedPair.ReadAlignment(new StringReader(s)); }

        static string Links(WordAlignedPair wa)
        {
            return string.Join(" ", wa.BidiNonNullAssociations.Select(a => a.Source + "-" + a.Target).OrderBy(s => s));
        }

        static WordAlignedPair.Eval Eval(WordAlignedPair wa, WordAlignedPair gold)
        {
            var e = new WordAlignedPair.Eval();
            wa.EvaluateAlignment(gold, e);
            return e;
        }

        [Fact]
        public void AlignmentsAreReadSymmetrizedAndScoredAgainstAGoldStandard()
        {
            WordAlignedPair fore = Read(Fore), back = Read(Back);
            Assert.Equal("0-0 1-1 2-3 3-3", Links(fore));
            Assert.Equal(0.25, fore.AlignmentScore);

            // gold in the eval format (1-based "i j S|P", a blank line ends a pair): c-y sure, c-z possible
            File.WriteAllLines(m_c.F("src.txt"), new[] { "a b c d" });
            File.WriteAllLines(m_c.F("tgt.txt"), new[] { "w x y z" });
            File.WriteAllLines(m_c.F("gold.txt"), new[] { "1 1 S", "2 2 S", "3 3 S", "4 4 S", "3 4 P", "" });
            WordAlignedPair gold = WordAlignedPair.LoadEvalAlignments(m_c.F("src.txt"), m_c.F("tgt.txt"), m_c.F("gold.txt"), Encoding.UTF8).Single();
            File.WriteAllLines(m_c.F("gold-last.txt"), new[] { "1 1 S", "2 2 S", "3 3 S", "4 4 S", "3 4 P" });   // no blank line at the end
            Assert.Equal(Links(gold), Links(WordAlignedPair.LoadEvalAlignments(m_c.F("src.txt"), m_c.F("tgt.txt"), m_c.F("gold-last.txt"), Encoding.UTF8).Single()));

            WordAlignedPair inter = WordAlignedPair.Symmetrize(fore, back, WordAlignedPair.SymmetrizationAlgorithm.Intersection);
            WordAlignedPair union = WordAlignedPair.Symmetrize(fore, back, WordAlignedPair.SymmetrizationAlgorithm.Union);
            WordAlignedPair gdf = WordAlignedPair.Symmetrize(fore, back, WordAlignedPair.SymmetrizationAlgorithm.GrowDiagFinal);
            Assert.Equal("0-0 1-1 3-3", Links(inter));
            Assert.Equal("0-0 1-1 2-2 2-3 3-3", Links(union));
            Assert.Equal("0-0 1-1 2-2 3-3", Links(gdf));
            // Och and Ney: c-z has a neighbour (d-z), and then c-y would make c-z a corner
            Assert.Equal("0-0 1-1 2-3 3-3", Links(WordAlignedPair.Refined(fore, back)));

            // AER = 1 - (2 |A & S| + |A & P only|) / (|S| + |A|)
            Assert.Equal(1 - 6.0 / 7, Eval(inter, gold).AER(), 12);
            Assert.Equal(0.0, Eval(union, gold).AER(), 12);
            WordAlignedPair.Eval both = Eval(inter, gold) + Eval(gdf, gold);
            Assert.Equal(1 - 14.0 / 15, both.AER(), 12);
            Assert.Equal(1.0, both.Precision());
            Assert.Equal(7.0 / 8, both.Recall());

            // the forward and backward links kept as such, written with '/' and read back
            var combined = new WordAlignedPair(fore, back);
            var sw = new StringWriter();
            combined.WriteAlignment(sw);
            Assert.Contains("z ({ / 3 4 / 4 })", sw.ToString());
            WordAlignedPair again = Read(sw.ToString());
            Func<WordAlignedPair, IEnumerable<string>> all = wa => wa.Associations.Select(a => a.Type + ":" + a.Source + "-" + a.Target).OrderBy(s => s);
            Assert.Equal(all(combined), all(again));
            Assert.Equal(0.5, again.BackwardAlignScore);
            // Och and Ney's refinement joins them into Bidi links, as Refined does
            again.ComputeBidiAssocs();
            Assert.Equal("0-0 1-1 2-3 3-3", Links(again));

            // the same forward links in the Europarl "i-j" format
            File.WriteAllLines(m_c.F("fore.align"), new[] { "0-0 1-1 2-3 3-3" });
            Assert.Equal(Links(fore), Links(WordAlignedPair.AlignmentsFromEuroparlFormat(m_c.F("src.txt"), m_c.F("tgt.txt"), m_c.F("fore.align")).Single()));

            // a link to NULL (w) is neither counted as aligned nor imported
            var withNull = Read("# Sentence pair (1) source length 4 target length 4  alignment score : 0.25\na b c d \nNULL ({ 3 }) w ({ 1 }) x ({ 2 }) y ({ }) z ({ 4 }) \n");
            Assert.Equal(1, withNull.CountUnaligned(false));
            var to = new WordAlignedPair("a b c d", "w x y z");
            Assert.True(to.ImportAlignment(withNull, TextWriter.Null));
            Assert.Equal(3, to.Associations.Count);
        }

        [Fact]
        public void PhraseAlignmentClustersLinkedWordsAndComparesBrackets()
        {
            WordAlignedPair union = WordAlignedPair.Union(Read(Fore), Read(Back));
            var pa = new PhraseAlignment(union);
            // c is linked to y and z, and d to z: one phrase c d = y z
            Assert.Equal(new[] { "0 1 0 1", "1 2 1 2", "2 4 2 4" }, pa.Brackets.Select(b => b.SourceBegin + " " + b.SourceEnd + " " + b.TargetBegin + " " + b.TargetEnd));
            Assert.True(pa.IsWellFormed);

            string file = m_c.F("phrases.txt");
            using (var sw = new StreamWriter(file))
            {
                pa.Write(sw);
                new PhraseAlignment(WordAlignedPair.Intersection(Read(Fore), Read(Back))).Write(sw);
            }
            var read = PhraseAlignment.Enum(file).ToList();
            Assert.Equal(2, read.Count);
            Assert.Equal(pa.ToString(), read[0].ToString());
            // the intersection leaves c unaligned and y as a phrase of its own: not well formed
            Assert.False(read[1].IsWellFormed);

            PhraseAlignment.Eval e = new PhraseAlignment(WordAlignedPair.GrowDiagFinal(Read(Fore), Read(Back))).Compare(pa);
            Assert.Equal(2, e.CandidateNumbers.Agree);
            Assert.Equal(2, e.CandidateNumbers.Subsumed);
            Assert.Equal(0.5, e.Precision);
            Assert.Equal(2.0 / 3, e.Recall, 12);
            var inter = new PhraseAlignment(WordAlignedPair.Intersection(Read(Fore), Read(Back)));
            Assert.Equal(1.0, inter.Compare(inter).Precision);   // its target-only bracket agrees with itself

            // AlignRanges: the span of targets linked to each source word and back
            var ar = new AlignRanges(union);
            Assert.Equal(2, ar.Source[2].Min);
            Assert.Equal(3, ar.Source[2].Max);
            Assert.Equal(2, ar.Target[3].Min);
            Assert.Equal(3, ar.Target[3].Max);
            Assert.True(new AlignRanges(Read(Fore)).Target[2].Empty);
        }
    }
}
