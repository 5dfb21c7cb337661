/*
 * Offers two ways to prune a phrase table. SimplePhrasePruningForPIT streams a table whose lines
 * are grouped by source phrase, scores each line as a weighted sum of its features and writes only
 * entries that reach a beam fraction of the group's best score. The PrunePhraseTable instance
 * instead filters line by line: pairs seen fewer times than a confidence count may be dropped by a
 * Fisher exact test on their counts or by a lexical score threshold. The sentence-count helpers
 * count sentences from alignment files, three lines per sentence, giving the number a caller
 * passes to the constructor.
 */
namespace Common.MT.PhraseExtraction
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Text;
    using Common.Collections;
    using Common.IO;
    using Common.MT.PhrasalDecoder;
    using Common.Text;
    using Common.Utils;

    [Serializable]
    public class PrunePhraseTable
    {
        private FisherExactTest FisherTester;
        private readonly int ConfidenceCount;
        private readonly double PruneThreshold;
        private readonly bool PruneRare;
        private readonly bool PruneFisher;
        private readonly bool PruneLex;

        public PrunePhraseTable(int nSents, int Confidence, double prune, bool Fisher, bool Lex)
        {
            this.ConfidenceCount = Confidence;
            this.PruneThreshold = prune;
            this.PruneRare = false;
            this.PruneFisher = Fisher;
            this.PruneLex = Lex;
            // With no sentence count, the Fisher test cannot be set up, so it is turned off
            // whatever the caller asked for.
            if (nSents <= 0)
                this.PruneFisher = false;
            if (this.PruneFisher)
            {
                Logger.WriteLine("Init Fisher Exact test   ..");
                this.FisherTester = new FisherExactTest(nSents);
                Logger.WriteLine("Done init Fisher exact test ");
            }
        }

        public static void SimplePhrasePruningForPIT(string InputPhraseTable, string OutputPhraseTable, string Underscore_Separated_Weights, int maxTargetPhrase, int minSourceSpan,
            float beam, string sourceEncoding, string targetEncoding)
        {
            StreamReader reader = GZHelper.OpenReaderMaybeGZ(InputPhraseTable, Encoding.GetEncoding(sourceEncoding));
            StreamWriter writer = GZHelper.OpenWriterMaybeGZ(OutputPhraseTable, Encoding.GetEncoding(sourceEncoding));
            // The minimum length and the weights are static on SimplePhraseEntry. They must be set
            // before any entry is built, and they are shared by every call.
            SimplePhraseEntry.SetMinimalSourcePhraseLength(minSourceSpan);
            SimplePhraseEntry.SetWeights(Array.ConvertAll(
                Underscore_Separated_Weights.Split(new char[] { '_' }, StringSplitOptions.RemoveEmptyEntries), delegate(string x) { return float.Parse(x); }));
            // Holds at most maxTargetPhrase entries for the current source phrase.
            var priq = new FixedSizePrioQueue<SimplePhraseEntry>(maxTargetPhrase);
            string line;
            int numlines = 0, numkept = 0;
            while ((line = reader.ReadLine()) != null)
            {
                var sentry = new SimplePhraseEntry(line);
                numlines++;
                if (numlines % 10000 == 0) Console.Error.Write('.');
                // Discarded lines are neither queued nor written.
                if (sentry.Discard) continue;
                if (priq.IsEmpty)
                {
                    priq.Enqueue(sentry);
                }
                else
                {
                    var head = priq.PeekAtBest();
                    // Output depends on the input keeping all lines of one source phrase together.
                    // A source phrase that shows up again later is handled as a separate group.
                    if (sentry.SourcePhrase != head.SourcePhrase) // New source phrase, output old ones
                    {
                        // prune and write the entries in priq
                        float threshold = head.score * beam;
                        foreach (SimplePhraseEntry item in priq)
                        {
                            if (item.score >= threshold)
                            {
                                writer.WriteLine(item.FullLine);
                            }
                            numkept++;
                        }
                        priq.Clear();
                    }
                    priq.Enqueue(sentry);
                }
            }
            // The last group has no following source change to flush it, so it is written here.
            if (!priq.IsEmpty)
            {
                // prune and write the entries of the last source phrase
                float threshold = priq.PeekAtBest().score * beam;
                foreach (SimplePhraseEntry item in priq)
                {
                    if (item.score >= threshold)
                    {
                        writer.WriteLine(item.FullLine);
                    }
                    numkept++;
                }
                priq.Clear();
            }
            Logger.WriteLine("Read {0} lines, pruned {1} lines", numlines, numlines - numkept);
            reader.Close();
            writer.Close();
        }

        private class SimplePhraseEntry : IComparable<SimplePhraseEntry>
        {
            static float[] weights;
            static int min_source_length = 0;
            public string SourcePhrase;
            public string FullLine;
            static string[] phrase_delim = new string[] { "|||" };
            static char[] weight_delim = new char[] { ' ', '\t' };
            public float score;
            public bool Discard; // Malformed or too short

            public static void SetWeights(float[] _weights)
            {
                weights = _weights;
            }
            public static void SetMinimalSourcePhraseLength(int length)
            {
                min_source_length = length;
            }

            public SimplePhraseEntry(string fullLine)
            {
                FullLine = fullLine;
                // The split uses "|||" without spaces, so fields keep their padding. For example,
                // "a b ||| x ||| 0.5 0.2" gives the source "a b ", and comparing sources stays
                // consistent because every line is split the same way.
                string[] fields = fullLine.Split(phrase_delim, StringSplitOptions.None);
                if (fields.Length < 3)
                {
                    Discard = true;
                    return;
                }
                SourcePhrase = fields[0];

                // The word count split drops empty entries, so padding spaces do not change it. A
                // minimum of 0 or 1 skips the check.
                if (min_source_length > 1)
                {
                    if (SourcePhrase.Split(weight_delim, StringSplitOptions.RemoveEmptyEntries).Length < min_source_length)
                    {
                        Discard = true;
                        return;
                    }
                }
                string[] prob = fields[2].Split(weight_delim, StringSplitOptions.RemoveEmptyEntries);
                // A line whose feature count differs from the number of weights is discarded
                // instead of scored.
                if (prob.Length != weights.Length)
                {
                    Discard = true;
                    return;
                }
                // The score is a plain dot product. For example, weights [1, 0.5] and features "-2
                // -4" give -4.
                score = 0.0f;
                for (int i = 0; i < weights.Length; i++)
                {
                    score += weights[i] * float.Parse(prob[i]);
                }
                Discard = false;
            }

            #region IComparable<SimplePhraseEntry> Members

            int IComparable<SimplePhraseEntry>.CompareTo(SimplePhraseEntry other)
            {
                // Orders entries by score alone.
                return score.CompareTo(other.score);
            }

            #endregion

        }

        public static int GetSentenceCountFromAlignList(string alignFile)
        {
            // A list file names one alignment file per line, optionally followed by a repeat
            // factor. For example, "a.txt 2" where a.txt has 300 lines adds 100 × 2 = 200
            // sentences. Blank lines are skipped.
            if (PhraseTableBuilder.IsList(alignFile))
            {
                int count = 0;
                foreach (string line in File.ReadAllLines(alignFile))
                {
                    string[] words = WhitespaceTokenize.TokenizeToArray(line);
                    if (words.Length == 0) continue;
                    int multiple = 1;
                    if (words.Length > 1)
                    {
                        multiple = int.Parse(words[1], CultureInfo.InvariantCulture);
                    }
                    count += multiple * GetSentenceCountFromAlign(words[0]);
                }
                return count;
            }
            else
            {
                return GetSentenceCountFromAlign(alignFile);
            }
        }

        public static int GetSentenceCountFromAlign(string alignFile)
        {
            using (StreamReader sr = GZHelper.OpenReader(alignFile, m_enc, true))
            {
                int cnt = 0;

                while (sr.ReadLine() != null)
                {
                    cnt++;
                }

                // Each sentence takes exactly three lines, so 9 lines give 3 sentences and 10
                // lines throw.
                if ((cnt % 3) != 0)
                {
                    throw new Exception("Immature end of alignment file!!");
                }

                return (cnt / 3);
            }
        }

        private static readonly Encoding m_enc = PhraseTableBuilder.ptEncoding;

        public void Prune(string InputPhraseTable, string OutputPhraseTable, bool fCompressed)
        {
            int Kept = 0;
            int Total = 0;

            Logger.WriteLine("Start Pruning.......");


            using (StreamReader InputTable = GZHelper.OpenReader(InputPhraseTable, m_enc, fCompressed))
            {
                using (StreamWriter outTable = GZHelper.OpenWriter(OutputPhraseTable, m_enc, fCompressed))
                {
                    string line;
                    while ((line = InputTable.ReadLine()) != null)
                    {
                        Total++;
                        // Each line is parsed only for the test. A kept line is written out
                        // exactly as it was read.
                        OnePhrasePair phraseEntry = PhraseEnum.ParsePhraseLine(line);
                        if (!this.isPrunePhrase(phraseEntry))
                        {
                            outTable.WriteLine(line);
                            Kept++;
                        }

                        if (Total % 1000000 == 0)
                        {
                            Logger.WriteLine("Total phrases: {0}, kept: {1}", Total, Kept);
                        }
                    }
                }
            }

            Logger.WriteLine("Total phrases: {0}, kept: {1}", Total, Kept);
        }

        public bool isPrunePhrase(OnePhrasePair phraseEntry)
        {
            // Pairs whose joint count reaches ConfidenceCount are always kept. Below it, each
            // enabled test in turn can mark the pair for removal.
            if (phraseEntry.iJoint < this.ConfidenceCount)
            {
                if (this.PruneRare && this.isRareCount(phraseEntry))
                    return true;
                if (this.PruneFisher)
                {
                    Triple<int, int, int> cts = new Triple<int, int, int>(phraseEntry.iSource, phraseEntry.iTarget, phraseEntry.iJoint);
                    if (this.FisherTester.isFisherRareEvent(cts))
                        return true;
                }
                if (this.PruneLex)
                {
                    if (this.LexScorePrune(phraseEntry))
                        return true;
                }
            }

            return false;
        }

        private bool LexScorePrune(OnePhrasePair phrase)
        {
            double score = 0.0;
            // The lexical values are used here as raw probabilities and turned into negative logs.
            // For example, 0.1 gives about 2.303 and 0.01 gives about 4.605, a difference of
            // 2.303.
            double f_score = -1.0 * Math.Log(phrase.dRevModel1);
            double e_score = -1.0 * Math.Log(phrase.dFwdModel1);
            double f_e_diff = Math.Abs(f_score - e_score);
            int f_len = OnePhrasePair.WordCount(phrase.sSrc);
            int e_len = OnePhrasePair.WordCount(phrase.sTgt);
            // A pair seen once with more than one word on either side also adds both negative
            // logs. With the values above, that gives 2.303 + 2.303 + 4.605 = 9.21. Otherwise only
            // the difference counts.
            if (phrase.iJoint == 1)
            {
                if (e_len > 1 || f_len > 1)
                {
                    score = f_e_diff + f_score + e_score;
                }
                else
                {
                    score = f_e_diff;
                }
            }
            else
            {
                score = f_e_diff;
            }

            // Adds the log of the larger marginal count over the smaller. For example, counts 4
            // and 2 add ln 2, about 0.693, so unbalanced marginal counts raise the score.
            score += phrase.iSource > phrase.iTarget ? Math.Log((double)phrase.iSource / phrase.iTarget) : Math.Log((double)phrase.iTarget / phrase.iSource);

            if (score > this.PruneThreshold)
                return true;
            else
                return false;
        }

        private bool isRareCount(OnePhrasePair phrase)
        {
            // A pair is rare when it was seen once and both its source and target have more than
            // one word.
            int f_len = OnePhrasePair.WordCount(phrase.sSrc);
            int e_len = OnePhrasePair.WordCount(phrase.sTgt);

            // The interesting part is: JointCount is minimum while phrase pints are large (more than one word).
            if (phrase.iJoint == 1 && f_len > 1 && e_len > 1)
                return true;
            else
                return false;
        }
    }
}
