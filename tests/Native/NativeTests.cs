/*
 * Tests jobs that run through native code: chunking and AMR parsing through a shared analysis
 * host, sentence splitting, a binary language model, and Unicode normalization. Analyses are made
 * with CreateAnalysis and read with Demand, which returns serialized strings that are deserialized
 * into lists or a Tokenization. The binary model test trains a trigram model, writes it as ARPA
 * text with a matching vocabulary file, and requires the binary reader to score every query like
 * ArpaLM.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Common.LanguageModeling;
using Common.Text;
using Microsoft.Research.Nlp;
using Xunit;

namespace Tests.Native
{
    // The jobs that call native code: on Linux the stand-ins of stubs/native answer them.
    public class NativeTests
    {
        /// <summary>
        /// Built once for the class from the model directory and shared by every test here.
        /// </summary>
        static readonly AnalysisHost Host = HostFactory.CreateHost(TestPaths.ModelDir);

        [Fact]
        public void ChunkerBracketsTheTokensOfEachSentence()
        {
            var bag = Host.CreateAnalysis("en", "The dog chased a cat. It ran up the tree.");
            // Chunks come back as one bracketed string per sentence, with punctuation outside any
            // chunk.
            Assert.Equal(new[] { "[NP The dog] [VP chased] [NP a cat] .", "[NP It] [VP ran] [PP up] [NP the tree] ." },
                StringSerialization.Deserialize<List<string>>(bag.Demand(new AnalysisName("Chunker"))));
        }

        [Fact]
        public void AmrGivesOneGraphPerSentenceAndTokensRealignedToTheInput()
        {
            // Two spaces separate the sentences, so the second one starts at offset 21 + 2 = 23,
            // checked below.
            const string input = "The dog chased a cat.  It ran up the tree.";
            var bag = Host.CreateAnalysis("en", input);
            Assert.Equal(new[] { "(c / chase-01 :ARG0 (d / dog) :ARG1 (c2 / cat))", "(r / run-02 :ARG0 (i / it) :ARG1 (t / tree))" },
                StringSerialization.Deserialize<List<string>>(bag.Demand(new AnalysisName("AMR"))));
            var tokens = StringSerialization.Deserialize<Tokenization>(bag.Demand(new AnalysisName("Tokens", "NLPWIN")));
            Assert.Equal(new[] { 0, 23 }, tokens.Select(s => s.Offset));
            Assert.Equal(new[] { "It", "ran", "up", "the", "tree", "." }, tokens[1].Tokens.Select(t => t.RawToken));
            // Offsets and lengths point into the original input, spaces included, so each slice
            // must equal its raw token.
            foreach (var token in tokens.SelectMany(s => s.Tokens))
                Assert.Equal(input.Substring(token.Offset, token.Len), token.RawToken);
        }

        [Fact]
        public void SentenceSeparatorSplitsAfterFinalPunctuationAndSpace()
        {
            var separator = new Common.Text.SentenceSeparator("enu");
            // Neither "3.5" nor "p.m." ends a sentence. Each sentence keeps the space after its
            // final punctuation.
            Assert.Equal(new[] { "It rained at 3.5 p.m. ", "Did we stay? ", "Yes." },
                separator.FindSentences("It rained at 3.5 p.m. Did we stay? Yes."));
            // The closing quote stays with the first sentence. Hi "there." plus one space is 12
            // characters, and "Bye" with its three trailing spaces is 6.
            var bounds = separator.FindSentenceBoundaries("Hi \"there.\" Bye   ");
            Assert.Equal(new[] { 0, 12 }, bounds.Select(b => b.StartingPosition));
            Assert.Equal(new[] { 12, 6 }, bounds.Select(b => b.SentenceLength));
            Assert.All(bounds, b => Assert.True(b.IsSentence));
        }

        [Fact]
        public void BinaryModelScoresLikeTheArpaModel()
        {
            // A unique temporary directory, removed in finally even if an assert fails.
            string dir = Path.Combine(Path.GetTempPath(), "binarylm-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string arpaFile = Path.Combine(dir, "lm.arpa"), vocabFile = Path.Combine(dir, "lm.vocab");
                var trainer = new LanguageModel(new Vocab(), 3);
                trainer.Train(new[] { "the dog ran", "the cat ran", "a dog sat", "the dog sat down" }.Select(s => s.Split(' ')));
                trainer.ToArpa(arpaFile);
                // the vocabulary: the unknown word (id 0), then the 1-grams in the ARPA file's order
                File.WriteAllLines(vocabFile, new[] { "<unk>" }.Concat(File.ReadLines(arpaFile).SkipWhile(l => l != "\\1-grams:").Skip(1)
                    .TakeWhile(l => l.Trim() != "").Select(l => l.Split('\t')[1])));
                var arpa = new ArpaLM(arpaFile);
                // Opens from the ARPA file, the order and the vocabulary file. Disposed by the
                // using statement.
                using (var binary = new BinaryLM(arpaFile, 3, vocabFile))
                {
                    Assert.Equal(3, binary.NGramOrder);
                    // known trigram, backed-off trigram, unigram, a query longer than the order, an unknown word (the floor, after the back-off)
                    foreach (string q in new[] { "the dog ran", "a cat ran", "down", "<s> the dog sat", "the zebra" })
                        Assert.Equal(arpa.NGramLogprob(VocabUtils.TokenizeToArray(q, arpa.Vocab)), binary.NGramLogprob(q.Split(' ')), 5);
                    // A four-word sequence is scored as the sum of its two full trigram windows,
                    // "the dog sat" and "dog sat down".
                    Assert.Equal(binary.NGramLogprob(new[] { "the", "dog", "sat" }) + binary.NGramLogprob(new[] { "dog", "sat", "down" }),
                        binary.GetNGramLogprob(new[] { "the", "dog", "sat", "down" }), 9);
                    Assert.False(binary.IsTokenOOV("dog"));
                    Assert.Equal(binary.Vocab["<s>"], binary.BeginBoundaryMarkerID);
                    // with the caller's own vocabulary, whose ids differ from the model's
                    var caller = new Vocab();
                    foreach (string w in new[] { "ran", "the", "dog", "cat", "sat", "a", "down", "<s>", "</s>" })
                        caller.Encode(w);
                    // The caller's vocabulary assigns ids in another order; the mapped model must
                    // still return the same scores by word.
                    using (var mapped = new BinaryLM(arpaFile, 3, vocabFile, caller))
                    {
                        Assert.Equal(binary.NGramLogprob(new[] { "the", "dog", "ran" }), mapped.NGramLogprob(new[] { "the", "dog", "ran" }), 9);
                        Assert.Equal(binary.GetNGramLogprob(new[] { "the", "dog", "sat", "down" }), mapped.GetNGramLogprob(new[] { "the", "dog", "sat", "down" }), 9);
                    }
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void UnicodeNormalizerComposesDecomposesAndFoldsDigits()
        {
            // Form C composes e plus a combining acute into the single character é.
            Assert.Equal("\u00e9", new UnicodeNormalizer(NormalizationForm.FormC).Normalize("e\u0301"));
            // Form D splits é apart but keeps the fi ligature, which only compatibility forms
            // expand.
            Assert.Equal("e\u0301\ufb01", new UnicodeNormalizer(NormalizationForm.FormD).Normalize("\u00e9\ufb01"));
            // Form KC composes é and expands both the ligature and superscript two into plain
            // characters.
            Assert.Equal("\u00e9fi2", new UnicodeNormalizer(NormalizationForm.FormKC).Normalize("e\u0301\ufb01\u00b2"));
            Assert.Equal("e\u0301fi", new UnicodeNormalizer(NormalizationForm.FormKD).Normalize("\u00e9\ufb01"));
            // folding turns every decimal digit (outside the BMP too) into its ASCII digit
            Assert.Equal("\u00e9 34 0", UnicodeNormalizer.DoNormalize("e\u0301 \u0663\u0664 \U0001d7d8", true));
            // Without the flag, the digits are left as they are.
            Assert.Equal("\u0663\u0664", UnicodeNormalizer.DoNormalize("\u0663\u0664"));
        }
    }
}
