/*
 * Trains a trigram model on a four-sentence corpus and writes it as ARPA text into a temporary
 * directory. The tests then check that other components score like the trainer: the ARPA reader, a
 * quantized reader, a sampler, a cache and the command-line tools. xUnit builds a new instance for
 * every test, so each test gets a fresh directory and model, and Dispose deletes the directory.
 * Captured redirects the console streams and the Logger flag around a tool call, so the tool's
 * printed report can be asserted on. Console redirection affects the whole process, which is why
 * the class sits in a non-parallel collection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Common.IO;
using Common.LanguageModeling;
using Common.Numeric;
using Common.Text;
using Common.Utils;
using Xunit;

namespace Tests.LanguageModels
{
    // The LM tools report through Logger to the console, which other tests switch: run these alone.
    [CollectionDefinition("Console", DisableParallelization = true)]
    public class ConsoleCollection { }

    [Collection("Console")]
    public class LanguageModelTests : IDisposable
    {
        /// <summary>
        /// Each sentence is padded with two &lt;s&gt; and one &lt;/s&gt; (the count of 3 for
        /// "&lt;s&gt; &lt;s&gt; the" below shows this). That gives 9 unigram types (seven words
        /// plus both markers), 13 bigrams counting "&lt;s&gt; &lt;s&gt;", and 14 trigrams, which
        /// are the ARPA header counts asserted below.
        /// </summary>
        static readonly string[] Corpus = { "the dog ran", "the cat ran", "a dog sat", "the dog sat down" };

        /// <summary>
        /// A GUID name gives every test instance its own directory, so files from different tests
        /// never overwrite each other.
        /// </summary>
        readonly string m_dir = Path.Combine(Path.GetTempPath(), "lm-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Shared with m_lm, and saved ahead of the model in the binary file, because the model is
        /// read back against a vocabulary that is already loaded.
        /// </summary>
        readonly Vocab m_vocab = new Vocab();
        readonly LanguageModel m_lm;

        // a trigram model of the corpus, also written as corpus.arpa
        public LanguageModelTests()
        {
            // The directory must exist before the corpus is written into it. corpus.txt must exist
            // before OtherArpa and TrainFromFile can read it.
            Directory.CreateDirectory(m_dir);
            File.WriteAllLines(F("corpus.txt"), Corpus);
            m_lm = new LanguageModel(m_vocab, 3);
            m_lm.Train(Corpus.Select(s => s.Split(' ')));
            // Written after Train, so corpus.arpa holds the trained model that most tests read
            // back.
            m_lm.ToArpa(F("corpus.arpa"));
        }

        /// <summary>
        /// Recursive delete removes every file the test wrote, including the ones written by the
        /// tools.
        /// </summary>
        public void Dispose() { Directory.Delete(m_dir, true); }

        string F(string name) { return Path.Combine(m_dir, name); }

        // the corpus model with another discount, written as other.arpa
        string OtherArpa()
        {
            // Uses its own Vocab and a Discount of 0.5, so its scores differ from the main
            // model's. The cache test relies on that difference to tell where an answer came from.
            var other = new LanguageModel(new Vocab(), 3) { Discount = 0.5 };
            other.TrainFromFile(F("corpus.txt"));
            other.ToArpa(F("other.arpa"));
            return F("other.arpa");
        }

        /// <summary>
        /// Ids are looked up in the model's own vocabulary. Each model read from a file has its own
        /// ids, so a query must be tokenized per model.
        /// </summary>
        static int[] Ids(ILanguageModel lm, string s) { return VocabUtils.TokenizeToArray(s, lm.Vocab); }

        /// <summary>
        /// Sends both stdout and stderr to one StringWriter, so the returned text holds both
        /// streams interleaved. The finally block restores all three streams and the Logger flag
        /// even if the action throws.
        /// </summary>
        static string Captured(TextReader stdin, Action a)
        {
            TextWriter err = Console.Error, @out = Console.Out;
            TextReader @in = Console.In;
            bool toConsole = Logger.WriteToConsole;
            var sw = new StringWriter();
            Console.SetError(sw);
            Console.SetOut(sw);
            Console.SetIn(stdin);
            // Forced on so Logger output reaches the captured writer, whatever the previous test
            // left it set to.
            Logger.WriteToConsole = true;
            try { a(); }
            finally { Console.SetError(err); Console.SetOut(@out); Console.SetIn(@in); Logger.WriteToConsole = toConsole; }
            return sw.ToString();
        }

        [Fact]
        public void TrainerDiscountsCountsAndWritesArpaCountsAndBinary()
        {
            var fromFile = new LanguageModel(new Vocab(), 3);
            fromFile.TrainFromFile(F("corpus.txt"));
            fromFile.ToArpa(F("file.arpa"));
            // Training from the file and training from in-memory token arrays must produce
            // byte-identical ARPA text.
            Assert.Equal(File.ReadAllText(F("corpus.arpa")), File.ReadAllText(F("file.arpa")));
            string arpa = File.ReadAllText(F("corpus.arpa"));
            Assert.Contains(string.Join(Environment.NewLine, "ngram 1=9", "ngram 2=13", "ngram 3=14"), arpa);
            Assert.Contains("-0.59279800\tthe dog ran" + Environment.NewLine, arpa);

            // "the dog" is followed by ran and sat: p(ran | the dog) = (1 - 0.7) / 2 + (2 * 0.7 / 2) p(ran | dog)
            Assert.Equal(0.15 + 0.7 * m_lm.NGramProbability(new[] { "dog", "ran" }), m_lm.NGramProbability(new[] { "the", "dog", "ran" }), 12);

            // Each line of the counts file holds a raw count, a tab, then the n-gram, including
            // the padded "<s> <s> the" trigram.
            m_lm.ToCounts(F("corpus.counts"));
            string counts = File.ReadAllText(F("corpus.counts"));
            Assert.Contains("3\t<s> <s> the", counts);
            Assert.Contains("2\tdog sat", counts);

            // The vocabulary is written before the model and read back in the same order. The
            // model's constructor takes the already loaded vocabulary.
            using (var sb = new SerializationBuffer(F("lm.bin"), FileAccess.Write))
            {
                m_vocab.SaveBinary(sb);
                m_lm.SaveBinary(sb);
            }
            var vocab = new Vocab();
            LanguageModel back;
            using (var sb = new SerializationBuffer(F("lm.bin"), FileAccess.Read))
            {
                vocab.LoadBinary(sb);
                back = new LanguageModel(sb, vocab);
            }
            // The three queries cover a stored trigram, an unseen trigram that backs off, and a
            // single word. The reload must match exactly, with no tolerance.
            foreach (string q in new[] { "the dog ran", "a cat ran", "sat" })
                Assert.Equal(m_lm.NGramLogprob(q.Split(' ')), back.NGramLogprob(q.Split(' ')));
        }

        [Fact]
        public void ArpaModelScoresLikeTheTrainerAndWritesItselfBack()
        {
            var arpa = new ArpaLM(F("corpus.arpa"));
            // The order comes from the number of n-gram sections in the file.
            Assert.Equal(3, arpa.NGramOrder);
            // known trigram, backed-off trigram, unigram, and a query longer than the order
            foreach (string q in new[] { "the dog ran", "a cat ran", "down", "<s> <s> the dog" })
                Assert.Equal(m_lm.NGramLogprob(q.Split(' ')), arpa.NGramLogprob(Ids(arpa, q)), 5);
            // A trigram model uses only the last three words, so an extra leading <s> changes
            // nothing.
            Assert.Equal(arpa.NGramLogprob(Ids(arpa, "<s> the dog")), arpa.NGramLogprob(Ids(arpa, "<s> <s> the dog")));
            Assert.True(arpa.IsTokenOOV("zebra"));
            // an unknown word gets the floor and the OOV penalty, after its context's back-off weight as an unseen known word
            arpa.OOVPenalty = 0.5;
            // Natural logs: ln(1e-99) for the floor plus ln(0.5) for the penalty.
            Assert.Equal(Math.Log(1e-99) + Math.Log(0.5), arpa.NGramLogprob(Ids(arpa, "zebra")), 9);
            // Neither "the ran" nor "the zebra" is stored, so each difference is the log back-off
            // weight of "the", and the two must match.
            Assert.Equal(arpa.NGramLogprob(Ids(arpa, "the ran")) - arpa.NGramLogprob(Ids(arpa, "ran")),
                arpa.NGramLogprob(Ids(arpa, "the zebra")) - arpa.NGramLogprob(Ids(arpa, "zebra")), 9);
            // A penalty of 1 adds ln(1) = 0, which restores plain scoring for the rest of the
            // test.
            arpa.OOVPenalty = 1;

            CultureInfo saved = CultureInfo.CurrentCulture;
            // German formatting uses a comma as the decimal separator. The two writers must ignore
            // it, or the files would not parse back.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");   // the numbers are written the same in every culture
            try
            {
                arpa.WriteModel(F("written.arpa"));
                m_lm.ToArpa(F("de.arpa"));
            }
            finally
            {
                // Restored in finally so a failed write does not leave other tests running under
                // German formatting.
                CultureInfo.CurrentCulture = saved;
            }
            // The text keeps about six decimals, so the reread model matches to 6 places, not
            // exactly.
            var back = new ArpaLM(F("written.arpa"));
            foreach (string q in new[] { "the dog ran", "a cat ran", "ran" })
                Assert.Equal(arpa.NGramLogprob(Ids(arpa, q)), back.NGramLogprob(Ids(back, q)), 6);
            var de = new ArpaLM(F("de.arpa"));
            Assert.Equal(arpa.NGramLogprob(Ids(arpa, "the dog ran")), de.NGramLogprob(Ids(de, "the dog ran")), 6);

            var grams = ArpaLM.ReadArpaTxt(F("written.arpa")).ToList();
            Assert.Equal(new[] { 9, 13, 14 }, grams[0].ngramItems);
            // The first item is the header with the section sizes; after it comes one item per
            // n-gram line, 9 + 13 + 14 = 36.
            Assert.Equal(36, grams.Count - 1);
            var theDogRan = grams.Single(g => !g.fHeader && string.Join(" ", g.wordseq) == "the dog ran");
            // The log10 value is kept as unparsed text, so it is parsed with the invariant culture
            // here.
            Assert.Equal(-0.592798, double.Parse(theDogRan.log10p, CultureInfo.InvariantCulture), 5);
            // In the ARPA format, lines of the highest order carry no back-off weight.
            Assert.False(theDogRan.fBackoff);
        }

        [Fact]
        public void QuantizedArpaModelReadsItsCodewordsFromTheCodebook()
        {
            // the same model with each value replaced by the index of its codeword (ln values)
            string[] lines = File.ReadAllLines(F("corpus.arpa"));
            // Converts the file's log10 values to natural logs, the scale the codebook and
            // NGramLogprob use.
            Func<string, double> ln = s => double.Parse(s, CultureInfo.InvariantCulture) * Math.Log(10);
            var values = new List<double>();
            // Field 1 of a tab-separated line is the word sequence, so every other field
            // (probability and any back-off) goes into the training values.
            foreach (string[] f in lines.Where(l => l.Contains('\t')).Select(l => l.Split('\t')))
                values.AddRange(f.Where((x, i) => i != 1).Select(ln));
            var vq = new VQ1(values);
            // Builds 16 codewords, so each stored value becomes an index from 0 to 15.
            vq.BuildCodebook(16);
            vq.WriteCodebook(F("lm.cb"), true);
            // Lines without a tab (headers, section names, blanks) are copied as they are. On
            // n-gram lines every numeric field is replaced by its codeword index.
            File.WriteAllLines(F("quantized.arpa"), lines.Select(l => !l.Contains('\t') ? l
                : string.Join("\t", l.Split('\t').Select((x, i) => i == 1 ? x : vq.ComputeVQ(ln(x)).ToString()))));

            var exact = new ArpaLM(F("corpus.arpa"));
            // The codebook path tells the reader that the numbers are indices to look up, not
            // log10 values.
            var quantized = new ArpaLM(F("quantized.arpa"), new Vocab(), F("lm.cb"));
            double p = exact.NGramLogprob(Ids(exact, "the dog ran"));
            // A stored trigram reads a single quantized value, so its score is exactly the
            // codeword that the exact log-probability maps to.
            Assert.Equal(vq.CODEBOOK[vq.ComputeVQ(p)], quantized.NGramLogprob(Ids(quantized, "the dog ran")), 6);
            // A backed-off query adds several quantized values, so it can only be near the exact
            // score, within 0.5.
            Assert.InRange(quantized.NGramLogprob(Ids(quantized, "a cat ran")), exact.NGramLogprob(Ids(exact, "a cat ran")) - 0.5, exact.NGramLogprob(Ids(exact, "a cat ran")) + 0.5);
            // Both words of "the dog" form a stored bigram, so the whole context is known.
            Assert.Equal(2, quantized.LongestKnownContextSuffix(Ids(quantized, "the dog")));
        }

        [Fact]
        public void SamplerMakesSentencesOfTheModelsWords()
        {
            var sampler = new ArpaLMSampler(F("corpus.arpa"), 7);
            var words = new HashSet<string>(Corpus.SelectMany(s => s.Split(' ')));
            // Twenty draws make it very likely that at least one reproduces a corpus sentence,
            // which the next assert requires.
            var sentences = Enumerable.Range(0, 20).Select(i => VocabUtils.Untokenize(sampler.GenerateSentence(), sampler.Vocab)).ToList();
            Assert.All(sentences, s => Assert.Subset(words, new HashSet<string>(s.Split(' '))));
            Assert.Contains(sentences, s => Corpus.Contains(s));

            // childless nodes after the last one with children, and a lower-order line without a back-off
            File.WriteAllLines(F("tail.arpa"), new[] { "\\data\\", "ngram 1=4", "ngram 2=2", "", "\\1-grams:",
                "-1\t</s>\t0", "-1\t<s>\t0", "-0.5\ta\t0", "-0.5\tb\t0", "", "\\2-grams:", "-0.1\t<s> a", "-0.1\ta </s>", "", "\\end\\" });
            var tail = new ArpaLMSampler(F("tail.arpa"), 7);
            // From b, which starts no bigram, generation must still yield a result in the asserted
            // range rather than fail on the nodes without children.
            Assert.InRange(tail.GenerateRandom(new[] { tail.Vocab["b"] }), 1, 4);
            File.WriteAllLines(F("nobo.arpa"), new[] { "\\data\\", "ngram 1=4", "ngram 2=2", "", "\\1-grams:",
                "-1\t</s>\t0", "-1\t<s>\t0", "-0.5\ta", "-0.5\tb\t0", "", "\\2-grams:", "-0.1\t<s> a", "-0.1\tb </s>", "", "\\end\\" });
            var nobo = new ArpaLMSampler(F("nobo.arpa"), 7);
            // Repeated because each draw is random; the unigram a has no back-off field.
            for (int i = 0; i < 20; i++)
                Assert.InRange(nobo.GenerateRandom(new[] { nobo.Vocab["a"] }), 1, 4);
        }

        [Fact]
        public void GatherCountsWritesEachBigramOnceWithItsCount()
        {
            File.WriteAllLines(F("counts.txt"), new[] { "the dog ran", "the dog ran", "the dog", "the cat" });
            // Order 2 gathers bigrams only, so every record below holds two ids.
            new GatherCounts(F("counts.txt"), F("counts.bin"), 2);
            // ids: <s> 0, </s> 1, then by frequency the 2, dog 3, ran 4, cat 5; every number fits in one byte.
            // Each record: shared prefix length, first differing id minus the previous record's, the rest, the count.
            string[] names = { "<s>", "</s>", "the", "dog", "ran", "cat" };
            byte[] b = File.ReadAllBytes(F("counts.bin"));
            var counts = new Dictionary<string, int>();
            // Starts at all zeros, so the first record's difference is taken from id 0.
            int[] prev = new int[2];
            // Decoding example: after prev = [2, 3] ("the dog"), the bytes 0, 1, 4, 2 share no
            // prefix, give 3 + 1 = 3... more precisely gram[0] = 3 + 1 is not used here: gram[0] =
            // prev[0] + 1 = 3, gram[1] = 4, count 2, which is "dog ran" 2.
            for (int i = 0; i < b.Length; )
            {
                // Cloning keeps the shared prefix positions at the previous record's ids; only
                // positions from k on are overwritten.
                int[] gram = (int[])prev.Clone();
                int k = b[i++];
                gram[k] = prev[k] + b[i++];
                for (k++; k < 2; k++)
                    gram[k] = b[i++];
                counts[names[gram[0]] + " " + names[gram[1]]] = b[i++];
                prev = gram;
            }
            // Every distinct bigram appears exactly once. "the dog" is counted 3 times because the
            // file has three sentences starting "the dog".
            Assert.Equal(new Dictionary<string, int> {
                { "<s> the", 4 }, { "the dog", 3 }, { "the cat", 1 }, { "dog </s>", 1 }, { "dog ran", 2 },
                { "ran </s>", 2 }, { "cat </s>", 1 } }, counts);
        }

        [Fact]
        public void LmToolsScoreSentencesCompareModelsAndSearchOrders()
        {
            string[] test = { "the dog sat", "dog the ran" };
            File.WriteAllLines(F("test.txt"), test);
            // OtherArpa also writes other.arpa, which CompareLMs reads below, so this call has to
            // come first.
            ILanguageModel arpa = LMTests.LoadLM(F("corpus.arpa")), otherArpa = LMTests.LoadLM(OtherArpa());
            Func<ILanguageModel, string, double> score = (lm, s) => LanguageModelUtils.SentenceLogprob(lm, s.Split(' '));

            // DebugLM reads its queries from standard input, here a single line.
            string debug = Captured(new StringReader("the dog ran\n"), () => LMTests.DebugLM(F("corpus.arpa")));
            // 0.255389 is 10 to the power -0.592798, the trigram's value in the ARPA file.
            Assert.Contains("p = 0.255389, log(p) = -0.592798", debug);

            // a sentence scores its words and the end marker, each given the two before it
            Assert.Equal(arpa.NGramLogprob(Ids(arpa, "<s> <s> the")) + arpa.NGramLogprob(Ids(arpa, "<s> the dog"))
                + arpa.NGramLogprob(Ids(arpa, "the dog sat")) + arpa.NGramLogprob(Ids(arpa, "dog sat </s>")), score(arpa, "the dog sat"), 9);
            double total = score(arpa, test[0]) + score(arpa, test[1]);
            string perp = Captured(Console.In, () => LMTests.CalcPerp(F("corpus.arpa"), F("test.txt")));
            // The divisor 6 is the word count of the two test sentences. The end-marker terms are
            // included in total but are not counted in the divisor.
            Assert.Contains("Perplexity: " + Math.Exp(-total / 6), perp);

            // The tool prints each model's summed logprob for the test file, with three decimals.
            string compared = Captured(Console.In, () => LMTests.CompareLMs(F("corpus.arpa"), F("other.arpa"), F("test.txt")));
            Assert.Contains(string.Format("Total logprob: {0:0.000}\t{1:0.000}", total, score(otherArpa, test[0]) + score(otherArpa, test[1])), compared);

            // three words have six orders, all within the beam: the best and the worst are found
            var orders = new[] { "the dog sat", "the sat dog", "dog the sat", "dog sat the", "sat the dog", "sat dog the" };
            // The worst order is the one with the lowest sentence logprob.
            string worst = orders.OrderBy(o => score(arpa, o)).First();
            string evaluated = Captured(Console.In, () => LMTests.EvalOrders(F("corpus.arpa"), F("test.txt")));
            Assert.Contains(string.Format("Best : {0:0.000}\tthe dog sat", score(arpa, "the dog sat")), evaluated);
            Assert.Contains(string.Format("Worst: {0:0.000}\t{1}", score(arpa, worst), worst), evaluated);
            // For the scrambled sentence "dog the ran", the best order is "the dog ran".
            Assert.Contains(string.Format("Best : {0:0.000}\tthe dog ran", score(arpa, "the dog ran")), evaluated);
            // Only "dog the ran" scores below another order of its own words; "the dog sat" is
            // already the best, so exactly one error is counted.
            Assert.Contains("Model errors : 1", evaluated);
        }

        [Fact]
        public void TrainingParametersTurnOffUselessPruningAndRejectBadValues()
        {
            var p = new ParamTrainLM { MaxOrder = 3, NGramMinFreq = new[] { 1, 1, 1 } };
            p.CheckLegalParam();
            // With every minimum frequency at 1 nothing could be pruned, so the check turns
            // pruning off.
            Assert.False(p.CountBasedPruning);
            // The array is printed with a space after every element, including the last.
            Assert.Contains("NGramMinFreq = 1 1 1 ", p.ToString());
            Assert.Contains("WbrEncoding = utf-16", p.ToString());

            p = new ParamTrainLM { MaxOrder = 3, NGramMinFreq = new[] { 1, 2, 2 } };
            p.CheckLegalParam();
            // Thresholds above 1 on the higher orders turn on both pruning and back-off
            // renormalization.
            Assert.True(p.CountBasedPruning && p.RenormBackoff);

            // Rejected because the thresholds decrease with order. Assert.Throws needs exactly
            // Exception, not a subclass.
            Assert.Throws<Exception>(() => new ParamTrainLM { MaxOrder = 3, NGramMinFreq = new[] { 1, 2, 1 } }.CheckLegalParam());
            // Rejected because the unigram threshold is above 1.
            Assert.Throws<Exception>(() => new ParamTrainLM { MaxOrder = 2, NGramMinFreq = new[] { 2, 2 } }.CheckLegalParam());
            // Rejected because three thresholds are given for an order-2 model.
            Assert.Throws<Exception>(() => new ParamTrainLM { MaxOrder = 2, NGramMinFreq = new[] { 1, 1, 1 } }.CheckLegalParam());
            // Rejected because a Discount of 1 is not accepted.
            Assert.Throws<Exception>(() => new ParamTrainLM { Discount = 1 }.CheckLegalParam());
        }

        [Fact]
        public void CacheAnswersLikeItsModelAndKeepsItsAnswersThroughSaveAndLoad()
        {
            var arpa = new ArpaLM(F("corpus.arpa"));
            string[] queries = { "the dog", "a cat ran", "the zebra", "<s> <s> the dog" };
            // false selects the synchronous mode; the asynchronous one, with its prefetch thread,
            // is tested at the end.
            var cache = new LanguageModelCache(arpa, false);
            foreach (string q in queries)
            {
                Assert.Equal(arpa.NGramLogprob(Ids(arpa, q)), cache.NGramLogprob(Ids(arpa, q)));
                // The second call is served from the cache, and it must equal both the first
                // answer and the model's own.
                Assert.Equal(arpa.NGramLogprob(Ids(arpa, q)), cache.NGramLogprob(Ids(arpa, q)));
            }
            Assert.True(cache.PrefetchNgram(Ids(arpa, "the cat ran")));
            Assert.Equal(arpa.NGramLogprob(Ids(arpa, "the cat ran")), cache.NGramLogprob(Ids(arpa, "the cat ran")));
            cache.Save(F("cache.txt"));
            cache.SaveBinary(F("cache.bin"));

            // caches over another model, loaded from the files, still give the first model's answers
            var otherArpa = new ArpaLM(OtherArpa(), arpa.Vocab, null);
            var fromText = new LanguageModelCache(otherArpa, false);
            fromText.Load(F("cache.txt"));
            var fromBinary = new LanguageModelCache(otherArpa, false);
            fromBinary.LoadBinary(F("cache.bin"));
            foreach (string q in queries.Concat(new[] { "the cat ran" }))
            {
                Assert.Equal(cache.NGramLogprob(Ids(arpa, q)), fromText.NGramLogprob(Ids(arpa, q)));
                Assert.Equal(cache.NGramLogprob(Ids(arpa, q)), fromBinary.NGramLogprob(Ids(arpa, q)));
            }
            // Shows the loaded answers come from the file, not from the other model under the
            // cache.
            Assert.NotEqual(otherArpa.NGramLogprob(Ids(arpa, "a cat ran")), fromText.NGramLogprob(Ids(arpa, "a cat ran")));

            // a bulk load with packed ids answers from the slot of its own n-gram
            var packed = new LanguageModelCache(new ArpaLM(F("corpus.arpa")), false) { UsePackedID = true };
            foreach (string q in new[] { "the dog", "a cat ran", "the" })
                packed.NGramLogprob(Ids(packed, q));
            double[] probs;
            // probs is filled in the order of the request list, so probs[0] belongs to "a cat
            // ran".
            packed.bulkLoad(new List<int[]> { Ids(packed, "a cat ran") }, out probs);
            Assert.Equal(arpa.NGramLogprob(Ids(arpa, "a cat ran")), probs[0]);

            // the prefetch thread of the asynchronous mode answers, and Dispose stops it
            var asyncCache = new LanguageModelCache(new ArpaLM(F("corpus.arpa")), true);
            int[] ids = Ids(asyncCache, "the cat ran");
            asyncCache.PrefetchNgram(ids);
            Assert.Equal(arpa.NGramLogprob(Ids(arpa, "the cat ran")), asyncCache.NGramLogprob(ids));
            // Flushes and disposes the asynchronous cache, which ends its prefetch thread, then
            // disposes the synchronous one.
            asyncCache.FlushCache();
            asyncCache.Dispose();
            cache.Dispose();
        }
    }
}
