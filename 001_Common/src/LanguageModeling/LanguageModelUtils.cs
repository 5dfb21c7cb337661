using System;
using System.Collections.Generic;
using Common.IO;
using Common.Text;
using Common.Utils;

namespace Common.LanguageModeling
{
    /// <summary>
    /// Scores whole sentences with a language model (natural log, the sentence framed by the boundary markers),
    /// turns log probabilities into perplexity, and compares two models on a test file.
    /// </summary>
    public static class LanguageModelUtils
    {
        /// <summary>
        /// Log probability of a tokenized sentence; the words are encoded in the model's vocabulary.
        /// </summary>
        public static double SentenceLogprob(ILanguageModel lm, IEnumerable<string> words)
        {
            List<int> ids = new List<int>();
            foreach (string word in words)
            {
                ids.Add(lm.Vocab.Encode(word));
            }
            return SentenceLogprob(lm, ids.ToArray(), false);
        }

        /// <summary>
        /// Log probability of a sentence of ids of the model's vocabulary: each word and the end marker given the
        /// words before it, the sentence preceded by NGramOrder - 1 begin markers.
        /// </summary>
        /// <param name="fVerbose">log the log probability of each word</param>
        public static double SentenceLogprob(ILanguageModel lm, int[] words, bool fVerbose)
        {
            int[] seq = Frame(lm, words);
            double logprob = 0;
            for (int i = lm.NGramOrder - 1; i < seq.Length; i++)
            {
                double lp = WordLogprob(lm, seq, i);
                if (fVerbose)
                {
                    Logger.WriteLine("{0}\t{1:0.000}", lm.Vocab[seq[i]], lp);
                }
                logprob += lp;
            }
            return logprob;
        }

        /// <summary>
        /// Perplexity of a text of count words whose total log probability (natural log) is logprob.
        /// </summary>
        public static double LogprobToPerplexity(double logprob, int count)
        {
            return Math.Exp(-logprob / count);
        }

        /// <summary>
        /// Logs the log probability of each line of the test file under both models, then the totals and the
        /// perplexities.
        /// </summary>
        public static void CompareModels(ILanguageModel lm1, ILanguageModel lm2, string sTestFile)
        {
            double total1 = 0, total2 = 0;
            int count = 0;
            foreach (string line in FileEnum.GetLines(sTestFile))
            {
                string[] words = WhitespaceTokenize.TokenizeToArray(line);
                double lp1 = SentenceLogprob(lm1, words);
                double lp2 = SentenceLogprob(lm2, words);
                Logger.WriteLine("{0:0.000}\t{1:0.000}\t{2}", lp1, lp2, line);
                total1 += lp1;
                total2 += lp2;
                count += words.Length;
            }
            Logger.WriteLine("Total logprob: {0:0.000}\t{1:0.000}", total1, total2);
            Logger.WriteLine("Perplexity: {0:0.000}\t{1:0.000}", LogprobToPerplexity(total1, count), LogprobToPerplexity(total2, count));
        }

        /// <summary>
        /// The words preceded by NGramOrder - 1 begin markers and followed by the end marker.
        /// </summary>
        internal static int[] Frame(ILanguageModel lm, int[] words)
        {
            int pre = lm.NGramOrder - 1;
            int[] seq = new int[pre + words.Length + 1];
            for (int i = 0; i < pre; i++)
            {
                seq[i] = lm.BeginBoundaryMarkerID;
            }
            Array.Copy(words, 0, seq, pre, words.Length);
            seq[seq.Length - 1] = lm.EndBoundaryMarkerID;
            return seq;
        }

        /// <summary>
        /// Log probability of seq[i] given the at most NGramOrder - 1 ids before it.
        /// </summary>
        internal static double WordLogprob(ILanguageModel lm, int[] seq, int i)
        {
            int start = Math.Max(0, i - lm.NGramOrder + 1);
            return lm.NGramLogprob(seq, start, i - start + 1);
        }
    }
}
