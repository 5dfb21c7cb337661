/*
 * Tests the language lookup tables, a small keyword search index, a dictionary-based query
 * translator and a model host's text analyses, each against hand-made inputs whose expected
 * results are traced in the assertions. Language lookups go through the shared Mapper instance and
 * static LanguageInfoMapper calls, while search and translation read small files that Temp writes
 * to disk. The one test that sets DATADIR clears it and deletes its folder in a finally block, so
 * later tests see no override file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Common.Collections;
using Common.Indexing;
using LanguageMapper;
using MachineTranslation.Training;
using Microsoft.Research.Nlp;
using Xunit;

namespace Tests.Text
{
    public class LanguageSearchTests
    {
        /// <summary>
        /// Each call makes its own temp subdirectory, so two tests can both write "stop.txt"
        /// without overwriting each other's file.
        /// </summary>
        static string Temp(string name, string text)
        {
            string path = Path.Combine(Directory.CreateTempSubdirectory("text").FullName, name);
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void MapperFindsLanguagesByEveryKindOfName()
        {
            Mapper m = Mapper.Instance;
            // The padding and upper case show that external abbreviations are trimmed and matched
            // without regard to case.
            LanguageMap us = m.FindLanguageByExternalAbbreviation(" EN-US ");
            Assert.Equal("ENU", us.InternalName);
            Assert.Equal("English (United States)", us.FullName);
            Assert.Equal("en-US", us.Culture.Name);
            Assert.Same(us, m.FindLanguageByInternalAbbreviation("enu"));
            Assert.Same(us, m.FindLanguageByLCID(1033));
            // en-GB points to en-US as its default entry, and its neutral entry is the same object
            // that the full name "english" finds.
            Assert.Same(us, m.FindLanguageByExternalAbbreviation("en-gb").DefaultLang);
            Assert.Same(m.FindLanguageByFullName("english"), m.FindLanguageByExternalAbbreviation("en-gb").NeutralLang);
            // the default entry wins, also where .NET has no culture for it
            Assert.Equal("zh-cn", m.FindLanguageByInternalAbbreviation("CHS").ExternalName);
            // An empty internal abbreviation resolves to the IVL entry rather than throwing.
            Assert.Equal("IVL", m.FindLanguageByInternalAbbreviation("").InternalName);

            Assert.Throws<ArgumentException>(() => m.FindLanguageByExternalAbbreviation("xx-yy"));
            Assert.Throws<ArgumentException>(() => m.FindLanguageByInternalAbbreviation("QQQ"));
            Assert.Throws<ArgumentException>(() => m.FindLanguageByFullName("Klingon"));
            Assert.Throws<ArgumentException>(() => m.FindLanguageByLCID(99999));
            // Failed lookups throw an exception but do not set the mapper's error state.
            Assert.False(m.AreThereErrors());

            // an override entry in other case takes the place of the built-in one
            string data = Directory.CreateTempSubdirectory("map").FullName;
            Directory.CreateDirectory(Path.Combine(data, "languageinfo"));
            // The override row is tab-separated, and it maps EN-GB to the internal name ENG in
            // place of the built-in entry.
            File.WriteAllText(Path.Combine(data, "languageinfo", "langs_override.csv"), "EN-GB\ten\tENG\tEnglish (United Kingdom)\t0\n");
            Environment.SetEnvironmentVariable("DATADIR", data);
            // A new Mapper is built after DATADIR is set, so the lookup reads the override file
            // rather than going through the shared instance.
            try { Assert.Equal("ENG", new Mapper().FindLanguageByExternalAbbreviation("en-gb").InternalName); }
            finally { Environment.SetEnvironmentVariable("DATADIR", null); Directory.Delete(data, true); }
        }

        [Fact]
        public void LanguageInfoMapperTakesLettersCodesCultureAndDisplayNames()
        {
            // Setting an invariant UI culture means display-name lookups do not depend on the
            // machine's language.
            CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
            Assert.Equal("E", LanguageInfoMapper.GetLanguageInfo("ENU").SingleLetter);
            Assert.Equal(LanguageInfoMapper.GetLanguageInfo("ENU").LCID, LanguageInfoMapper.GetLanguageInfo("E").LCID);
            Assert.Equal(1033, LanguageInfoMapper.GetLanguageInfo("en-US").LCID);
            Assert.Equal(1033, LanguageInfoMapper.GetLanguageInfo("English (United States)").LCID);
            // The second argument comes back as MappingRule, and "Japanese" resolves to the
            // neutral LCID 17.
            LanguageInfo japanese = LanguageInfoMapper.GetLanguageInfo("Japanese", "rule");
            Assert.Equal(new object[] { 17, "J", "rule" }, new object[] { japanese.LCID, japanese.SingleLetter, japanese.MappingRule });
            Assert.Equal("G", LanguageInfoMapper.GetLanguageInfo(1031).SingleLetter);
            Assert.Throws<ArgumentException>(() => LanguageInfoMapper.GetLanguageInfo("Q"));
            Assert.Throws<ArgumentException>(() => LanguageInfoMapper.GetLanguageInfo("QQQ"));
            Assert.Throws<ArgumentException>(() => LanguageInfoMapper.GetLanguageInfo("Klingon"));
        }

        [Fact]
        public void IndexedDocSetRanksTheMatchingDocumentFirst()
        {
            var stop = new StopWordList(Temp("stop.txt", "the\na\nof\n"));
            var docs = new[] { new Pair<string, string>("cats", "the cat sat on the mat with a cat"), new Pair<string, string>("dogs", "the dog chased a ball"),
                new Pair<string, string>("birds", "a bird sang of the sky"), new Pair<string, string>("mixed", "the cat and the dog") };
            var tfidf = new IndexedDocSet<string>(docs, stop, null, IndexedDocSet<string>.RankingFunction.TF_IDF);
            // Only "cats" and "mixed" contain "cat", so two results come back even though the
            // limit is three.
            Assert.Equal(new[] { "cats", "mixed" }, tfidf.QueryFromString("cat", 3).Select(p => p.First));
            // "dogs" matches both query terms and "mixed" matches only "dog", so "dogs" ranks
            // first.
            Assert.Equal(new[] { "dogs", "mixed" }, tfidf.QueryFromString("dog ball", 3).Select(p => p.First));
            Assert.Equal(new[] { "dogs" }, tfidf.QueryFromString("dog ball", 1).Select(p => p.First));
            // "the" is a stop word, so the query holds no terms and nothing matches.
            Assert.Empty(tfidf.QueryFromString("the", 3));
            var one = new IndexedDocSet<string>(new[] { new Pair<string, string>("only", "cat sat") }, stop, null, IndexedDocSet<string>.RankingFunction.TF_IDF);
            Assert.Empty(one.QueryFromString("cat", 3));   // a term in every document weighs nothing

            // With no ranking argument, the constructor uses its default ranking function.
            var bm25 = new IndexedDocSet<string>(docs, stop);
            // "zebra" occurs in no document and only "birds" holds "sky" or "bird", so one hit
            // with a positive score comes back.
            var birds = bm25.QueryFromString("sky bird zebra", 3);
            Assert.Equal("birds", Assert.Single(birds).First);
            Assert.True(birds[0].Second > 0);
            Assert.Equal(4, bm25.DocCount);
        }

        [Fact]
        public void QueryTranslatorTranslatesAndCountsOverlap()
        {
            var stop = new StopWordList(Temp("stop.txt", "the\n"));
            // Vocabulary lines are "id word" and table lines are "source target probability". The
            // 0.1 threshold drops the 1→3 link at 0.01.
            var qt = new QueryTranslator(Temp("src.voc", "1 casa\n2 perro\n3 el\n"), Temp("tgt.voc", "1 house\n2 home\n3 dog\n4 the\n"),
                Temp("back.tt", "1 1 0.6\n1 2 0.3\n2 3 0.9\n3 4 0.8\n1 3 0.01\n"), null, Encoding.UTF8, stop, 0.1, true);
            // Tracing the call: "el" maps to "the", which the stop list removes. "perro" maps to
            // "dog", "casa" maps to "house" and then "home", and "gato" has no entry, so it passes
            // through unchanged. Each output word is preceded by a space.
            Assert.Equal(" dog house home gato", qt.TransateQuery("el perro casa gato"));
            qt.PassthroughUntranslated = false;
            Assert.Equal(" dog house home", qt.TransateQuery("el perro casa gato"));

            int src, tgt, content;
            // Once links below the threshold are dropped, source 1 maps to targets 1 and 2, source
            // 2 to 3, and source 3 to 4. Here every id on both sides is covered, and target 4
            // ("the") is the one excluded from the content count.
            qt.VocabOverlap(new[] { 1, 2, 3 }, new[] { 1, 3, 4 }, out src, out tgt, out content, false);
            Assert.Equal(new[] { 3, 3, 2 }, new[] { src, tgt, content });
            // The source list is counted per token, so the repeated 1 counts twice. Target 4 is
            // reached by no kept translation.
            qt.VocabOverlap(new[] { 1, 1, 2 }, new[] { 2, 4 }, out src, out tgt, out content, false);
            Assert.Equal(new[] { 2, 1, 1 }, new[] { src, tgt, content });
            qt.VocabOverlap(new[] { 1, 4, 4 }, new[] { 1 }, out src, out tgt, out content, false);   // 4 has no translations
            Assert.Equal(new[] { 1, 1, 1 }, new[] { src, tgt, content });
        }

        [Fact]
        public void ContentWordsAndBaseFormsComeFromTheHost()
        {
            var host = HostFactory.CreateHost(TestPaths.ModelDir);
            var bag = host.CreateAnalysis("en", "The teacher quickly ran home. Zorblax saw the children's happiness!");
            // The function words "The" and "the", the punctuation and "'s" are dropped, while the
            // unknown word "Zorblax" is kept.
            var content = StringSerialization.Deserialize<List<List<string>>>(bag.Demand(new AnalysisName("ContentWords")));
            Assert.Equal(new[] { "teacher quickly ran home", "Zorblax saw children happiness" }, content.Select(s => string.Join(" ", s)));
            var bases = StringSerialization.Deserialize<List<List<string>>>(bag.Demand(new AnalysisName("Base Forms")));
            // Each base form carries its token index. "saw" gives both "see" and "saw" at index 1,
            // so an index can repeat.
            Assert.Equal(new[] { "0-the 1-teach 2-quick 3-run 4-home 5-.", "0-zorblax 1-see 1-saw 2-the 3-child 4-'s 5-happy 6-!" }, bases.Select(s => string.Join(" ", s)));
        }

    }
}
