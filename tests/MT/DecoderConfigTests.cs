/*
 * Tests the readers of decoder and treelet model configurations: which model files they find, how
 * they rewrite options, and how lambda weight files become weight strings. It also covers the
 * SdChange plan for copying model files to a share, the grouping of translation error codes, the
 * two collation passes over a treelet mapping table, and number checks on phrase pairs. Every file
 * is written under the MTCorpus fixture's directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Common.MT;
using Common.MT.PhrasalDecoder;
using Common.MT.TreeletExtraction;
using Microsoft.MT;
using Xunit;

namespace Tests.MT
{
    public class DecoderConfigTests : IClassFixture<MTCorpus>
    {
        readonly MTCorpus m_c;

        public DecoderConfigTests(MTCorpus c) { m_c = c; }

        [Fact]
        public void DecoderAndTreeletArgsReadTheirConfigsAndRewriteThem()
        {
            // The base name enu.deu.general is used below to locate the companion lambdas file.
            string config = m_c.F("enu.deu.general.decoder.config");
            File.WriteAllLines(config, new[]
            {
                "// phrasal decoder",
                "PhraseTable = enu_deu.phrases",
                "ModelWrapLanguageModels = deu.lm deu2.lm",
                "TruecaseModel = deu.mmtcm64",
                "LexicalizedReordering = true",
                "LexicalizedReorderingParameters = enu_deu.lrm",
                "BeamSize=20",
            });
            var args = new DecoderArgs(config);
            Assert.Equal(AModel.EngineType.phrasal, args.Engine);
            Assert.Equal("enu_deu.phrases", args.Map1);
            Assert.Equal(new[] { "deu.lm", "deu2.lm" }, args.LMs);
            Assert.Equal(new[] { "enu_deu.lrm" }, args.OtherModels);
            Assert.Equal("20", args.GetOptionValue("BeamSize"));
            // Existing keys are replaced in place, so BeamSize stays on the seventh line. Keys not
            // yet present, like NBest, are appended at the end.
            string[] lines = args.ToArgs(new Dictionary<string, string> { { "BeamSize", "50" }, { "NBest", "10" } });
            Assert.Equal("BeamSize = 50", lines[6]);
            Assert.Equal("NBest = 10", lines.Last());
            // Besides the named models the list holds derived files: the phrase table's .idx64,
            // the LM's .mmtmcb, and the config base name plus .lambdas.cmn.
            List<string> files = DecoderArgs.AllFilesInSearchgold(config, false);
            Assert.Contains("enu_deu.phrases.idx64", files);
            Assert.Contains("deu2.lm.mmtmcb", files);
            Assert.Contains(m_c.F("enu.deu.general") + ".lambdas.cmn", files);

            // lambdas: indexed weights are put back in order, the rest keep their names; normalized to a sum of 1
            string lambdas = m_c.F("lambdas.cmn");
            File.WriteAllLines(lambdas, new[] { "s v ChannelModel1 1", "s v ChannelModel0 2", "s v LanguageModel0 0.5", "s v WordPenalty -0.5" });
            // The indexed entries are ordered by their index: ChannelModel0 (2) before
            // ChannelModel1 (1), whatever order the file lists them in.
            Assert.Equal("2 1", DecoderArgs.ReadPDWeights(lambdas, false)["ChannelModelWeights"]);
            // Normalizing divides by the sum of absolute values, 1 + 2 + 0.5 + 0.5 = 4: 2/4 = 0.5,
            // 1/4 = 0.25, 0.5/4 = 0.125 and -0.5/4 = -0.125.
            Dictionary<string, string> w = DecoderArgs.ReadPDWeights(lambdas, true);
            Assert.Equal("0.5 0.25", w["ChannelModelWeights"]);
            Assert.Equal("0.125", w["LanguageModelWeights"]);
            Assert.Equal("-0.125", w["WordPenaltyWeight"]);
            File.WriteAllLines(lambdas, new[] { "s v LanguageModelOOVCount1 0.2", "s v LanguageModelOOVCount0 0.1" });
            Assert.Equal("0.1 0.2", DecoderArgs.ReadPDWeights(lambdas, false)["LanguageModelOOVCountWeights"]);

            string treelet = m_c.F("enu.deu.general.noninteractive.cmn");
            File.WriteAllLines(treelet, new[]
            {
                "// treelet",
                "mappingtable m main enu_deu.mapping",
                "t2s_lm x target0 y deu.lm",
                "truecase a b deu.tcm",
                "templates x enu.templates",
            });
            var targs = new TreeletArgs(treelet);
            Assert.Equal(AModel.EngineType.treelet, targs.Engine);
            Assert.Equal("enu_deu.mapping", targs.Map1);
            Assert.Equal(new[] { "deu.lm" }, targs.LMs);
            Assert.Equal("deu.tcm", targs.TCM);
            Assert.Equal(new[] { "enu.templates" }, targs.OtherModels);
            // The line that holds the key target0, the third line, is replaced by the given text.
            Assert.Equal("t2s_lm x target0 y other.lm", targs.ToArgs(new Dictionary<string, string> { { "target0", "t2s_lm x target0 y other.lm" } })[2]);
            // The first pair returned is skipped; the rest are the mapping table and the language
            // model's base name, deu.
            Assert.Equal(new[] { "enu_deu.mapping", "deu" }, DecoderArgs.GetModelBaseNameAndType(treelet).Select(p => p.First).Skip(1));
        }

        [Fact]
        public void SdChangeListsTheSourceDepotCommandsForTheModelFiles()
        {
            var id = new SystemId("ENU", "DEU", "General") { ArchiveDateFolder = "/archive/2012_02_24" };
            // Date is the last component of ArchiveDateFolder, and x_y_domain is the lowercased
            // names joined by underscores.
            Assert.Equal("2012_02_24", id.Date);
            Assert.Equal("enu_deu_general", id.x_y_domain);

            // Phrase tables go under mappingtables on the share and the other files under enu_deu.
            // The phrase table differs from its share copy, the lambdas file differs only by a
            // leading comment line, and the snt file has no share copy.
            string local = m_c.F("Models"), sg = m_c.F("Share");
            Directory.CreateDirectory(local);
            Directory.CreateDirectory(Path.Combine(sg, "mappingtables"));
            Directory.CreateDirectory(Path.Combine(sg, "enu_deu"));
            File.WriteAllText(Path.Combine(local, "enu_deu.phrases"), "new table");
            File.WriteAllText(Path.Combine(sg, "mappingtables", "enu_deu.phrases"), "old");
            File.WriteAllText(Path.Combine(local, "enu.deu.general.lambdas.cmn"), "s v LM 1");
            File.WriteAllText(Path.Combine(sg, "enu_deu", "enu.deu.general.lambdas.cmn"), "// same\ns v LM 1");
            File.WriteAllText(Path.Combine(local, "enu.deu.general.snt"), "1");

            var changes = new[] { "enu_deu.phrases", "enu.deu.general.lambdas.cmn", "enu.deu.general.snt" }
                .Select(f => new SdChange(sg, new ModelFile(id, Path.Combine(local, f)), SdChange.sd_action.add)).ToList();
            // The requested add becomes edit, none and add, according to what each file's share
            // copy holds.
            Assert.Equal(new[] { SdChange.sd_action.edit, SdChange.sd_action.none, SdChange.sd_action.add }, changes.Select(c => c.action));

            string sdFile = m_c.F("sd.cmd");
            // Only the two changes that need action are written and counted.
            Assert.Equal(2, SdChange.WriteSDFile(changes, sdFile));
            string phrases = Path.Combine(sg, "mappingtables", "enu_deu.phrases");
            // An edit is opened before the copy over the share file, and a new file is copied
            // before it is added.
            Assert.Equal(new[]
            {
                "sd edit " + phrases,
                "copy " + Path.Combine(local, "enu_deu.phrases") + " " + phrases,
                "copy " + Path.Combine(local, "enu.deu.general.snt") + " " + Path.Combine(sg, "enu_deu", "enu.deu.general.snt"),
                "sd add " + Path.Combine(sg, "enu_deu", "enu.deu.general.snt"),
            }, File.ReadAllLines(sdFile));
        }

        [Fact]
        public void TranslationErrorsSortIntoOkInputAndSystemErrors()
        {
            Assert.Equal(TranslationErrorType.Ok, TranslationErrorCodesExtensions.GetErrorType(TranslationErrorCode.TranslationOk));
            Assert.Equal(TranslationErrorType.Input, TranslationErrorCodesExtensions.GetErrorType(TranslationErrorCode.InputNotSpeakable));
            Assert.Equal(TranslationErrorType.System, TranslationErrorCodesExtensions.GetErrorType(TranslationErrorCode.ModelNotFound));
            // Severity is separate from the error type: a missing model is severe, a generic error
            // is not.
            Assert.True(TranslationErrorCode.ModelNotFound.IsErrorSevere());
            Assert.False(TranslationErrorCode.GenericError.IsErrorSevere());
            Assert.Equal("ModelNotFound", TranslationErrorCode.ModelNotFound.ToStringFast());
        }

        [Fact]
        public void TreeletTablePassesCountEachSideAndPruneRareMappings()
        {
            // source | target | sentence file; sorted by source, one line per occurrence
            string input = m_c.F("treelets");
            // Written as UTF-16, one line per occurrence, grouped by source.
            File.WriteAllLines(input, new[]
            {
                "{1 house N} | {1 haus N} | f.1",
                "{1 house N} | {1 haus N} | f.2",
                "{1 house N} | {1 heim N} | f.3",
                "{1 old A} | {1 alt A} | f.4",
            }, Encoding.Unicode);
            string pass1 = m_c.F("pass1");
            ALNparser.CollateTreeletTable_Pass1(input, pass1, false, false, false);
            // reversed (target first), with c(source) and c(source, target)
            string[] lines = File.ReadAllLines(pass1);
            // Each line is reversed to target first and gets c(source) and c(source, target):
            // house occurs 3 times, twice with haus. Each pair keeps the sentence file of its
            // first line.
            Assert.Equal(new[] { "{1 haus N} | {1 house N} | 3 2 | f.1", "{1 heim N} | {1 house N} | 3 1 | f.3", "{1 alt A} | {1 old A} | 1 1 | f.4" }, lines);
            // with the words: the sentence file is kept once, trimmed
            File.WriteAllLines(m_c.F("worded"), new[] { "house | {1 house N} | Haus | {1 haus N} | f.1" }, Encoding.Unicode);
            // The flag selects the five-field format that carries the surface words alongside the
            // treelets.
            ALNparser.CollateTreeletTable_Pass1(m_c.F("worded"), m_c.F("worded1"), true, false, false);
            Assert.Equal(new[] { "Haus | {1 haus N} | house | {1 house N} | 1 1 | f.1" }, File.ReadAllLines(m_c.F("worded1")));

            // pass 2 reads them sorted by target and writes c(target) | target | source | c(source) c(source, target)
            string sorted = m_c.F("sorted");
            // Pass 2 needs its input grouped by target, so the pass-1 lines are sorted ordinally.
            File.WriteAllLines(sorted, lines.OrderBy(l => l, StringComparer.Ordinal), Encoding.Unicode);
            string pass2 = m_c.F("pass2");
            // With SIZE_BOTH and a limit of 0 nodes, the heim and alt pairs, each seen once, are
            // pruned, and only haus remains with c(haus) = 2.
            ALNparser.CollateTreeletTable_Pass2(sorted, pass2, false, false, SingletonPruningType.SIZE_BOTH, 0, false, false);
            // singletons go when both sides are larger than the size limit (0 nodes here)
            Assert.Equal(new[] { "2 | {1 haus N} | {1 house N} | 3 2 | f.1" }, File.ReadAllLines(pass2));
        }

        [Fact]
        public void PhrasePruningRulesRejectPairsWhoseNumbersDisagree()
        {
            Assert.True(new PhrasePruningRules("33 dogs", "33 Hunde").AllRulesPass());
            // A number on one side with a different number on the other fails.
            Assert.False(new PhrasePruningRules("33", "es gibt 34 Hunde").AllRulesPass());
            // A number on the target side alone also fails.
            Assert.False(new PhrasePruningRules("dogs", "235 dogs").AllRulesPass());
            Assert.False(new PhrasePruningRules("page 3", "page 4").AllRulesPass());
            // digits of other scripts count as their values
            Assert.True(new PhrasePruningRules("٣٣", "33").AllRulesPass());
        }
    }
}
