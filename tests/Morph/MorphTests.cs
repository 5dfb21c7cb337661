/*
 * Exercises transliteration, letter-to-phone decoding, translation tables, abbreviation alignment
 * and tree-built derivations. xUnit makes a new instance for each test, so each test gets its own
 * temporary directory in m_dir, and Dispose deletes it. Tests that train models copy or write
 * their input there, save their models there and read the models back. When TestPaths.RemakeModels
 * is set, the transliterator theory writes over the committed model instead. Dispose also resets
 * the logger's file name before deleting the directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common.Collections;
using Common.IO;
using Common.Morph;
using Common.Parsing;
using Common.Parsing.ChartCellPruning;
using Common.Text;
using Common.Utils;
using Microsoft.Research.Nlp;
using Xunit;

namespace Tests.Morph
{
    public class MorphTests : IDisposable
    {
        readonly string m_dir = Directory.CreateTempSubdirectory("morph").FullName;

        public void Dispose()
        {
            Logger.LogFileName = null;
            Directory.Delete(m_dir, true);
        }

        /// <summary>
        /// The committed transliteration models and their training files live here; the theory
        /// copies training input from this folder and compares its result with the model stored
        /// here.
        /// </summary>
        static string XlitDir { get { return Path.Combine(TestPaths.ModelDir, "en", "KatakanaTransliterator"); } }

        [Fact]
        public void KatakanaTransliteratorRomanizesKatakanaAndSpellsRomajiInKatakana()
        {
            var host = HostFactory.CreateHost(TestPaths.ModelDir);
            var name = new AnalysisName("Katakana_Transliterator");
            // Each entry of the demanded list reads "percent: spelling", and the list is ordered
            // best first.
            var romaji = StringSerialization.Deserialize<List<string>>(host.CreateAnalysis("en", "ロンドン").Demand(name));
            // The best romanization must be a percentage with exactly two decimals, followed by
            // the single spelling "rondon".
            Assert.Matches(@"^\d+\.\d\d%: rondon$", romaji[0]);
            var katakana = StringSerialization.Deserialize<List<string>>(host.CreateAnalysis("en", "Piano").Demand(name));
            Assert.True(katakana.Count > 1);
            Assert.EndsWith("%: ピアノ", katakana[0]);
            // The text before each '%' is parsed as a number, and the sum must be 100 at zero
            // decimal places, so the percentages add up to 100 after rounding.
            Assert.Equal(100, katakana.Sum(s => double.Parse(s.Substring(0, s.IndexOf('%')))), 0);
        }

        // one test per committed model: trains it from the training files beside it (SPLAT_REMAKE_MODELS=1 writes it back)
        [Theory]
        [InlineData("kata2rom", "シカゴ", "shikago", "sikago")]
        [InlineData("rom2kata", "kanon", "カノン", "カンオン")]
        public void TransliteratorTrainsSavesLoadsAndPrefersTheLikelierSpelling(string model, string input, string best, string other)
        {
            // Training reads copies in the temporary directory rather than the files beside the
            // committed model.
            foreach (string ext in new[] { ".align", ".dev", ".words" })
                File.Copy(Path.Combine(XlitDir, model + ext), Path.Combine(m_dir, model + ext));
            var xlit = new MLETransliterator(10, 2, 1, 2, 3);
            string train = Path.Combine(m_dir, model);
            Assert.Equal(100, xlit.Train(train + ".align", train + ".dev", train + ".words", 3));
            // With RemakeModels set, the save goes over the committed model in XlitDir, and the
            // check against the committed model further down then compares the model with itself.
            string file = Path.Combine(TestPaths.RemakeModels ? XlitDir : m_dir, model);
            xlit.Save(file);
            var loaded = new MLETransliterator();
            loaded.Load(file);
            var nbest = loaded.Decode(input, 10);
            Assert.Equal(best, nbest[0].First);
            Assert.Contains(other, nbest.Skip(1).Select(p => p.First));
            // The in-memory model and the reloaded one must give identical n-best lists, so Save
            // and Load keep everything Decode uses.
            Assert.Equal(xlit.Decode(input, 10), nbest);
            var committed = new MLETransliterator();
            committed.Load(Path.Combine(XlitDir, model));
            // A freshly trained model must decode exactly like the committed one, so training must
            // be repeatable. A committed model that no longer matches makes this fail until it is
            // remade.
            Assert.Equal(nbest, committed.Decode(input, 10));
        }

        // letters to phones: c is s before i and k elsewhere
        static IEnumerable<string> LetterPhoneLines()
        {
            // 'c' has no entry here because its phone is chosen by the vowel after it.
            var phones = new Dictionary<char, string> { { 'b', "b" }, { 't', "t" }, { 'p', "p" }, { 's', "s" }, { 'a', "ae" }, { 'i', "ih" }, { 'o', "aa" } };
            // Gives 5 × 3 × 4 = 60 lines, such as "c i b\ts ih b" and "c a b\tk ae b".
            foreach (char c in "cbtps")
                foreach (char v in "iao")
                    foreach (char f in "btps")
                        yield return string.Format("{0} {1} {2}\t{3} {4} {5}", c, v, f, c != 'c' ? phones[c] : v == 'i' ? "s" : "k", phones[v], phones[f]);
        }

        [Fact]
        public void LetterToPhonemeAlignsTrainsDecodesAndReloads()
        {
            // The file names in this block are relative, so they resolve in whatever directory is
            // current while the hold lasts.
            using (new DirectoryHold(m_dir))
            {
                var lines = LetterPhoneLines().ToList();
                File.WriteAllLines("train.txt", lines);
                // The index is consonant × 12 + vowel × 4 + final. Index 1 is "c i t", 5 is "c a
                // t", 10 is "c o p" and 20 is "b o b".
                File.WriteAllLines("dev.txt", new[] { lines[1], lines[5], lines[10], lines[20] });
                var l2p = new L2PDecoder(2, 1, 1, 10);
                l2p.AlignTrainingFile("train.txt", "train.align", 2);
                Assert.Contains("[c ==> s, i ==> ih]", File.ReadAllText("train.align"));
                Assert.Equal(1.0, l2p.Train("train.align", "dev.txt", 3, 0, null));
                // "s ih p" comes first because c maps to s before i; the k reading of c, learned
                // before a and o, ranks second.
                Assert.Equal(new[] { "s ih p", "k ih p" }, l2p.Decode("c i p", 2).Select(p => p.First));
                Assert.Equal("k aa b", l2p.Decode("c o b", 1)[0].First);
                l2p.Save("l2p");
                var loaded = new L2PDecoder(2, 1, 1, 10);
                // Save("l2p") wrote these two files, named from its argument plus the two
                // suffixes.
                loaded.Load("l2p.ttable", "l2p.model", 10);
                Assert.Equal(l2p.Decode("c i p", 2), loaded.Decode("c i p", 2));

                // the joint n-gram model is only tested on the dev set
                new L2PDecoder(2, 1, 1, 10).TrainJointNgram("train.align", "dev.txt", 3, 2);
                Logger.LogFileName = null;
                // Three of the four dev lines must be decoded correctly at rank 1.
                Assert.Contains("Dev set accuracy at 1 is 3 / 4", File.ReadAllText("train_3_1_1_0.log"));
            }
        }

        [Fact]
        public void TranslationTableCountsPhrasePairsAndPruningDropsDerivationsWithARareOne()
        {
            var voc = new Vocab();
            var fh = new FeatureHandler(0, 0, false, "null", voc);
            var derivs = new[] { "[a ==> x], [b ==> y]", "[a ==> x], [b ==> y]", "[a ==> z], [b ==> y]" }.Select(s =>
            {
                var d = new Derivation();
                d.ReadFromAlign(s, fh);
                return d;
            }).ToList();
            var table = new TranslationTable(voc);
            // The returned counts map each phrase pair to how often it occurs across all the
            // derivations.
            var counts = table.LoadFromDerivations(derivs);
            // Three distinct pairs: a→x (seen twice), a→z (once) and b→y (three times).
            Assert.Equal(3, table.Count);
            Assert.Equal(new[] { "x", "z" }, table.GetTranslations(new Phrase("a", voc)).Select(p => p.PrettyPrint(voc)));
            Assert.Equal(3, counts[new Pair<Phrase, Phrase>(new Phrase("b", voc), new Phrase("y", voc))]);
            // With a threshold of 2, the third derivation is dropped because it holds a→z, seen
            // only once. With a threshold of 1, all three derivations stay.
            Assert.Equal(2, TranslationTable.PruneDerivationList(counts, derivs, 2).Count);
            Assert.Equal(3, TranslationTable.PruneDerivationList(counts, derivs, 1).Count);

            // a deletion (an empty target) reads back as written
            var deletion = new Derivation();
            deletion.ReadFromString("3,4\t0,0|7 1,1| ", fh);
            Assert.True(deletion.ContainsDeletion());
            var sw = new StringWriter();
            deletion.WriteToFile(sw);
            // The trailing line break that WriteToFile ends with is trimmed, so only the written
            // derivation is compared.
            Assert.Equal("3,4\t0,0|7 1,1| ", sw.ToString().TrimEnd('\r', '\n'));
        }

        [Fact]
        public void AbbreviationsAlignLetterByLetterToTheLetterNames()
        {
            var voc = new Vocab();
            var abbrev = new L2PAbbreviationUtils(voc);
            // Each letter aligns to the phones of its spoken name ("i" to ay, "b" to b iy, "m" to
            // eh m). A name of several phones is joined with '_'.
            Assert.Equal("i|ay b|b_iy m|eh_m", abbrev.Align("i b m", "ay b iy eh m").GraphPhoneString(voc));
            // When the phones run out before the last letter's name is complete, there is no
            // alignment and the result is null.
            Assert.Null(abbrev.Align("i b m", "ay b iy"));
        }

        [Fact]
        public void DerivationFromATreeMarksTheWordsWhereWiderConstituentsStartOrEnd()
        {
            var tree = new ParseTree("(TOP (S (NP (DT the) (NN dog)) (VP (VBD saw) (NP (PRP it)))))");
            tree.RebuildLeftRight();
            var voc = new Vocab();
            // DerivFromTree is reached by reflection in the assembly that holds SpanTagger.
            // Passing true makes GetType throw if the type is absent.
            Type type = typeof(SpanTagger).Assembly.GetType("Common.Parsing.ChartCellPruning.DerivFromTree", true);
            object builder = Activator.CreateInstance(type, new FeatureHandler(0, 0, false, "null", voc));
            // Calls BuildDerivFromTree with the tree and the Dtype member named by the string.
            Func<string, Derivation> build = which => (Derivation)type.GetMethod("BuildDerivFromTree").Invoke(builder, new[] { tree, Enum.Parse(type.GetNestedType("Dtype"), which) });
            Derivation start = build("START");
            Assert.Equal("the dog saw it", start.SourceSent().Print(voc));
            // O marks a word where a constituent of two or more words starts ("the" starts NP and
            // S, "saw" starts VP). A word that starts only itself, like "dog", or a one-word NP,
            // like "it", gets C.
            Assert.Equal("O C O C", start.Output(voc));
            // The same rule applied to ends: "dog" ends the subject NP and "it" ends VP and S, so
            // those two get O.
            Assert.Equal("C O C O", build("END").Output(voc));
        }
    }
}
