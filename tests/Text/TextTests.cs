/*
 * Tests the shared text utilities: sentence splitting; Treebank, BLEU and Europarl tokenizers with
 * spans back into the source; word-breaker configuration files; edit distance; Unicode script
 * tables; XML tag numbering for translation; locale-based normalization rules; and helpers for
 * number vocabularies, regex replacement and file encoding checks. Span turns the inclusive ranges
 * reported by the tokenizers into substrings for comparison.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common.Text;
using Microsoft.MT.Common.Tokenization;
using Xunit;
using SentenceSeparator = Common.Text.SentSep.SentenceSeparator;

namespace Tests.Text
{
    public class TextTests
    {
        /// <summary>
        /// Range bounds are inclusive, hence the +1: Min 8 and Max 9 give two characters.
        /// </summary>
        static string Span(string s, Common.Range<int> r)
        {
            return s.Substring(r.Min, r.Max - r.Min + 1);
        }

        [Fact]
        public void SentencesEndAtEndPunctuationButNotAfterAbbreviations()
        {
            const string text = "Mr. Smith went to Washington. He said \"hi.\" (Then he left.) Dr. Jones stayed, e.g. for tea.";
            // Mr., Dr. and e.g. don't end a sentence. A closing quote or parenthesis after the
            // period stays with its sentence, and an opening parenthesis starts the next one.
            Assert.Equal(new[] { "Mr. Smith went to Washington.", "He said \"hi.\"", "(Then he left.)", "Dr. Jones stayed, e.g. for tea." },
                new SentenceSeparator("english").FindSentences(text));
        }

        [Fact]
        public void SentenceSplittingLosesNoTextWhenABulletGuessIsTakenBack()
        {
            var separator = new SentenceSeparator("english");
            // Short inputs that open with a letter, a parenthesis, or a letter and a closing
            // parenthesis; for each of them the detailed pieces must cover the whole text.
            foreach (string text in new[] { "x", "(x)", "A) The end" })
            {
                int end = 0;
                foreach (var b in separator.FindSentencesDetailed(text))
                {
                    // Every piece starts where the previous one ended, and the last ends at the
                    // text length, so no character is skipped or counted twice.
                    Assert.Equal(end, b.iStart);
                    end = b.iStart + b.cchProc;
                }
                Assert.Equal(text.Length, end);
            }
            // A parenthesized single letter stays one sentence.
            Assert.Equal(new[] { "(x)" }, separator.FindSentences("(x)"));
        }

        [Fact]
        public void TreebankTokensPointBackIntoTheirText()
        {
            const string s = "He said \"I can't go (today).\"";
            // Quotes become `` and '' by position, can't splits as ca n't, and parentheses become
            // -LRB- and -RRB-.
            Assert.Equal("He said `` I ca n't go -LRB- today -RRB- . ''", TreebankToker.TokenizeSentence(s));
            var tokens = TreebankToker.TokenizeWithBackpointers(s);
            Assert.Equal(new[] { "He", "said", "``", "I", "ca", "n't", "go", "-LRB-", "today", "-RRB-", ".", "''" }, tokens.Select(t => t.LexicalItem));
            // OriginalSpan points at the source characters, so each rewritten token maps back to
            // the straight quote or parenthesis it came from.
            Assert.Equal(new[] { "He", "said", "\"", "I", "ca", "n't", "go", "(", "today", ")", ".", "\"" }, tokens.Select(t => Span(s, t.OriginalSpan)));

            const string spaced = "Don't  stop [now]!";
            // Maps already-tokenized Treebank output onto raw text, skipping the double space and
            // mapping the bracket codes back onto [ and ]. Do and n't share the source word Don't
            // but get separate spans.
            var mapped = TreebankToker.AdjustTokenRangeWithBackMapping(spaced, new[] { "Do", "n't", "stop", "-LSB-", "now", "-RSB-", "!" });
            Assert.Equal(new[] { "Do", "n't", "stop", "[", "now", "]", "!" }, mapped.Select(t => Span(spaced, t.OriginalSpan)));

            // The clitic 'll is split off they'll.
            Assert.Equal("they 'll", TreebankToker.TokenizeWord("they'll", true));
            var pointed = TreebankToker.TokenizeWithTokenPointers("I can't go.");
            Assert.Equal(new[] { "I", "ca", "n't", "go", "." }, pointed.Select(t => t.LexicalItem));
            // OriginalToken indexes the space-separated source word: can't yields ca and n't, both
            // 1, and go. yields go and the period, both 2.
            Assert.Equal(new[] { 0, 1, 1, 2, 2 }, pointed.Select(t => t.OriginalToken));
        }

        [Fact]
        public void BleuAndEuroparlTokenizersSplitOffPunctuation()
        {
            // BleuToker keeps It's and 3.5 whole but splits the hyphen of 9-1 and each period of
            // the ellipsis.
            Assert.Equal("Hello , world ! It's 3.5 ( or 9 - 1 ) . . . ok .", BleuToker.Tokenize("Hello, world! It's 3.5 (or 9-1)... ok."));
            const string s = "I can't say \"yes\", 1,000 people... and 3.5 more.";
            // Unlike the Treebank tokenizer, Europarl splits can't as can 't, and it keeps 1,000,
            // 3.5 and the ellipsis whole.
            Assert.Equal("I can 't say \" yes \" , 1,000 people ... and 3.5 more .", new EuroparlToker("en", false).Tokenize(s));
            // With true, quotes, the comma and the final period are dropped, while the ellipsis
            // stays.
            Assert.Equal("I can 't say yes 1,000 people ... and 3.5 more", new EuroparlToker("en", true).Tokenize(s));
            // French keeps the elided l' whole, while the constructor without a language makes the
            // apostrophe a token of its own.
            Assert.Equal("l' homme", new EuroparlToker("fr", false).Tokenize("l'homme"));
            Assert.Equal("l ' homme", new EuroparlToker(false).Tokenize("l'homme"));
        }

        [Fact]
        public void WordBreakerConfigSurvivesDumpAndReadAndFallsBack()
        {
            string dir = Directory.CreateTempSubdirectory("wb").FullName;
            string config = Path.Combine(dir, "wb.txt"), dump = Path.Combine(dir, "dump.txt"), again = Path.Combine(dir, "again.txt");
            // Four entries on four non-blank lines, three of them starred, which is what
            // DefaultCount counts. Each line gives a name, then a tokenizer type and a name after
            // a dot, then any dependencies.
            File.WriteAllText(config, "ENU* NLG.ENU dep1 dep2\nENU EuroParl.ENU\n\nFRA* NLG.FRA\nIVL* Noop.IVL\n");
            TokenizationInfo info;
            using (var sr = new StreamReader(config))
                info = TokenizationInfo.ReadFromStream(sr);
            WBInfo.DumpAll(info, dump);
            // Dumping, reading the dump back and dumping again must give identical text.
            WBInfo.DumpAll(WBInfo.ReadAll(dump), again);
            Assert.Equal(File.ReadAllText(dump), File.ReadAllText(again));
            Assert.Equal(4, info.Count());
            Assert.Equal(3, info.DefaultCount());

            // Lookup ignores case. Asking for the Default type returns the starred NLG entry with
            // its dependencies and the culture tied to ENU.
            WBInfo enu = info.GetWbInfo("enu", TokenizerType.Default);
            Assert.Equal(TokenizerType.NLG, enu.TokenizerType);
            Assert.Equal(new[] { "dep1", "dep2" }, enu.Dependencies);
            Assert.Equal("en-US", enu.CultureInfo.Name);
            // FRA has only an NLG entry, so a request for EuroParl returns that one.
            Assert.Equal(TokenizerType.NLG, info.GetWbInfo("FRA", TokenizerType.EuroParl).TokenizerType);
            // An unknown language gets the starred IVL entry.
            Assert.Equal(TokenizerType.Noop, info.GetDefaultWbInfo("XYZ").TokenizerType);

            var canadian = new WBInfo(System.Globalization.CultureInfo.GetCultureInfo("fr-CA"), "FRC", TokenizerType.EuroParl, new List<string>(), false);
            // Propagating a fr-CA EuroParl entry reports 2. FRA's EuroParl lookup then returns a
            // backoff entry whose fallback is FRC.
            Assert.Equal(2, WBInfo.PropagateUp(canadian, info, false));
            WBInfo french = info.GetWbInfo("FRA", TokenizerType.EuroParl);
            Assert.True(french.IsBackoff);
            Assert.Equal("FRC", french.FallbackInternalName);

            // A language unknown to the tables throws a plain Exception that wraps the
            // ArgumentException.
            var bad = Assert.Throws<Exception>(() => WBInfo.ReadFromString("XXX NLG.XXX", out bool isDefault));
            Assert.IsType<ArgumentException>(bad.InnerException);
            // A name with no type after it returns null rather than throwing.
            Assert.Null(WBInfo.ReadFromString("ENU", out bool alone));
            Assert.Equal("FRC", WBInfo.ReadFromString("FRA EuroParl.FRC", out bool fr).FallbackInternalName);   // the configured fallback
        }

        [Fact]
        public void EditDistanceCountsInsertionsDeletionsAndSubstitutions()
        {
            // Substitute k by s, substitute e by i and insert g: 3 edits, in either direction.
            Assert.Equal(3, EditDistance.Distance("kitten", "sitting"));
            Assert.Equal(3, EditDistance.Distance("sitting", "kitten"));
            // Against an empty string the distance is the other string's length.
            Assert.Equal(3, EditDistance.Distance("", "abc"));
            // DistanceT compares whole elements: dropping b costs 1, and a supplied comparer
            // decides what counts as equal.
            Assert.Equal(1, EditDistance.DistanceT(new[] { "a", "b", "c" }, new[] { "a", "c" }));
            Assert.Equal(0, EditDistance.DistanceT(new[] { "A", "b" }, new[] { "a", "B" }, StringComparer.OrdinalIgnoreCase));
            // With no substitutions allowed, one differing letter costs a deletion and an
            // insertion; the normalized result is 0.5 here and 0 for equal input.
            Assert.Equal(0.5, EditDistance.NormDistNoSubs("abc".ToCharArray(), "abd".ToCharArray()));
            Assert.Equal(0.0, EditDistance.NormDistNoSubs("abc".ToCharArray(), "abc".ToCharArray()));
            var m = EditDistance.DistanceMatrix("ab", "abc");
            // Row i stands for the first i letters of ab and column 3 for all of abc, so the
            // empty, one- and two-letter prefixes lie 3, 2 and 1 edits away.
            Assert.Equal(new[] { 3, 2, 1 }, new[] { m[0, 3], m[1, 3], m[2, 3] });
        }

        [Fact]
        public void ScriptsComeFromTheUnicodeTables()
        {
            Assert.Equal(new[] { Unicode.Script.Latin, Unicode.Script.Cyrillic, Unicode.Script.Han, Unicode.Script.Arabic, Unicode.Script.Common, Unicode.Script.Katakana },
                "aЖ中ع1ア".Select(Unicode.GetScript));
            // The string overload reads the surrogate pair as one Han code point; U+0378 is
            // unassigned and gives Unknown.
            Assert.Equal(Unicode.Script.Han, Unicode.GetScript("\U00020000"));
            Assert.Equal(Unicode.Script.Unknown, Unicode.GetScript('\u0378'));
            // GetScripts gives one entry per UTF-16 char, so both halves of the pair report Han.
            Assert.Equal(new[] { Unicode.Script.Latin, Unicode.Script.Han, Unicode.Script.Han }, Unicode.GetScripts("a\U00020000"));
            Assert.Equal(Unicode.Script.Cyrillic, Unicode.ParseScriptName("Cyrl"));
            // Names parse from either the four-letter code or the full name; an unknown name fails
            // TryParse and makes Parse throw.
            Assert.Equal(Unicode.ParseScriptName("Tamil"), Unicode.ParseScriptName("Taml"));
            Assert.False(Unicode.TryParseScriptName("Klingon", out Unicode.Script none));
            Assert.Throws<ArgumentException>(() => Unicode.ParseScriptName("Klingon"));

            // Words split where the script changes as well as at spaces, so hello世界Москваabc gives
            // four words.
            Assert.Equal(new[] { "hello", "世界", "Москва", "abc", "123", "مرحبا" }, Unicode.WordbreakByScript("hello世界Москваabc 123 مرحبا"));
            var cyrillic = new HashSet<Unicode.Script> { Unicode.Script.Cyrillic };
            Assert.True("Москва!".IsThisScript(cyrillic));
            Assert.False("Hello".IsThisScript(cyrillic));
            // Digits, spaces and punctuation count as matching by default; passing false makes a
            // string made only of them fail.
            Assert.True("12 !".IsThisScript(cyrillic));
            Assert.False("12 !".IsThisScript(cyrillic, false));
            // Han text maps to CHS rather than JPN, kana maps to JPN, and Latin text gives null.
            Assert.Equal(new[] { "CHS", "ARA", null, "JPN", "RUS" }, new[] { "東京", "مرحبا", "hello", "カタカナ", "привет" }.Select(SpecialScripts.IsAnyScript));
            Assert.True(SpecialScripts.IsSpecialLang("KOR", out HashSet<Unicode.Script> korean) && korean.Contains(Unicode.Script.Hangul));
        }

        [Fact]
        public void XmlTagsAreNumberedForTranslationAndPutBack()
        {
            var xp = new XMLProcessor("Click <b1>Save</b1> and <x2/> then  <i3>exit", "enu", "fra");
            // Tags are renumbered c0, c1 and c2 in order of appearance and padded with spaces, the
            // double space collapses, and the unclosed i3 marks the input as unbalanced.
            Assert.Equal("Click <c0> Save </c0> and <c1/> then <c2> exit", xp.NormalizeXMLTags(out XMLProcessor.ErrorCode e));
            Assert.Equal(XMLProcessor.ErrorCode.unbalanced, e);
            // The numbered tags are renamed back to the originals and their padding removed; the
            // same set of tags reports identical.
            Assert.Equal("Cliquez <b1>Enregistrer</b1> et <x2/> puis <i3>quitter", xp.RecoverXMLTags("Cliquez <c0> Enregistrer </c0> et <c1/> puis <c2> quitter", out e));
            Assert.Equal(XMLProcessor.ErrorCode.identical, e);
            // The never-issued c5 is dropped and the doubled c0 is kept once, while the closing
            // tag, c1 and c2 are missing; the three flags come back combined.
            Assert.Equal("Cliquez Enregistrer <b1>", xp.RecoverXMLTags("Cliquez <c5> Enregistrer <c0> <c0>", out e));
            Assert.Equal(XMLProcessor.ErrorCode.deleted | XMLProcessor.ErrorCode.inserted | XMLProcessor.ErrorCode.duplicated, e);

            // no spaces are put around a tag next to Han characters
            var chinese = new XMLProcessor("<b1>中文</b1>测试", "chs", "enu");
            // NormSent is filled by the constructor, without a call to NormalizeXMLTags.
            Assert.Equal("<c0> 中文 </c0> 测试", chinese.NormSent);
            Assert.Equal("<b1>Chinese</b1> test", chinese.RecoverXMLTags("<c0> Chinese </c0> test", out e));
            // The lone high surrogate becomes a space, runs of spaces then collapse and the
            // trailing space is trimmed, while the valid pair stays.
            Assert.Equal("a b c\U0001F600", XMLProcessor.RemoveUnpairedSurrogate("a\uD800b  c\U0001F600 "));
        }

        [Fact]
        public void TextNormalizerAppliesTheShippedRulesByLocale()
        {
            var normalizer = new TextNormalizer();
            // Init loads the shipped rules; Apply finds them by locale, given as a culture name,
            // an internal code or a language name.
            normalizer.Init();
            string o;
            Assert.True(normalizer.Apply("He said \u201Chi\u201D and \u2018bye\u2019", "en-us", out o));
            Assert.Equal("He said \"hi\" and 'bye'", o);
            // The result is not a change flag: this text is rewritten yet false comes back, while
            // the unchanged French text under English still returns true.
            Assert.False(normalizer.Apply("two  spaces", "ENU", out o));
            Assert.Equal("two spaces", o);
            // The French rules turn the no-break and narrow no-break spaces before ? and ! into
            // plain spaces.
            Assert.True(normalizer.Apply("Quoi\u00A0? Oui\u202F!", "fr-fr", out o));
            Assert.Equal("Quoi ? Oui !", o);
            Assert.True(normalizer.Apply("Quoi\u00A0?", "English", out o));
            Assert.Equal("Quoi\u00A0?", o);
            foreach (string chinese in new[] { "zh-tw", "CHS" })
            {
                // Both Chinese locales turn the full-width comma and colon into ASCII ones.
                Assert.True(normalizer.Apply("你好\uFF0C世界\uFF1A是", chinese, out o));
                Assert.Equal("你好,世界:是", o);
            }
            var lines = new List<string> { "a  b", "\u201Cq\u201D" };
            // The list overload rewrites the list in place and returns one result per line.
            Assert.Equal(new[] { false, true }, normalizer.Apply(lines, "en-gb"));
            Assert.Equal(new[] { "a b", "\"q\"" }, lines);
            Assert.Throws<InvalidDataException>(() => normalizer.Apply("x", "klingon", out o));
            // alignment is judged on what each match is replaced by
            Assert.True(new TextNormalizer.ReplaceRule(@"(\w)_(\w)", "$1-$2", true).Apply("a_b", out o));
            // Here the match a_b becomes a-b of the same length, whereas xx becomes the single y.
            Assert.False(new TextNormalizer.ReplaceRule("x+", "y", true).Apply("x xx", out o));
        }

        [Fact]
        public void NumberVocabRegexReplaceAndFileTestHelpers()
        {
            var numbers = new NumberVocab();
            // The reserved symbols take 0 and 1, a number string encodes to its own value, and the
            // reverse indexer gives the number back as text.
            Assert.Equal(new[] { 0, 1, 42 }, new[] { numbers["<UNK>"], numbers["<s>"], numbers.Encode("42") });
            Assert.Equal("7", numbers[7]);
            Assert.Throws<Exception>(() => numbers.Unlock());

            bool changed = false;
            var rr = new RegexReplace(@"(\d+)", "<$1>");
            Assert.Equal("a<1>b<22>", rr.Replace("a1b22", ref changed));
            Assert.True(changed);
            Assert.Equal("abc", rr.Replace("abc", ref changed));
            // The ref flag is overwritten on each call, not only set: the unmatched input leaves
            // it false although it was true before.
            Assert.False(changed);

            string dir = Directory.CreateTempSubdirectory("bom").FullName;
            string utf16 = Path.Combine(dir, "u16"), utf8 = Path.Combine(dir, "u8"), plain = Path.Combine(dir, "plain");
            File.WriteAllBytes(utf16, new byte[] { 0xFF, 0xFE, 0x41, 0 });
            File.WriteAllBytes(utf8, new byte[] { 0xEF, 0xBB, 0xBF, 0x41 });
            File.WriteAllBytes(plain, new byte[] { 0x41 });
            // The three files differ only in their leading bytes. Only the first counts as
            // Unicode, only the second as UTF-8, and the one-byte file as neither.
            Assert.Equal(new[] { true, false, false }, new[] { utf16, utf8, plain }.Select(FileTest.IsUnicode));
            Assert.Equal(new[] { false, true, false }, new[] { utf16, utf8, plain }.Select(FileTest.IsUTF8));
        }
    }
}
