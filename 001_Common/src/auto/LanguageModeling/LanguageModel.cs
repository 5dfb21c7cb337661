/*
 * Static command-line helpers that load an ARPA language model and report on it. They cover
 * per-line probabilities read from standard input, total log probability and perplexity over a
 * test file, a comparison of two models, and an evaluation of word orderings. LoadLM caches each
 * model by its path in a static dictionary, so repeated calls in one process read the file only
 * once.
 */
using System;
using System.Collections.Generic;


namespace Common.LanguageModeling
{
	public class LMTests
	{
		public static Dictionary<string, ILanguageModel> s_cache = new Dictionary<string, ILanguageModel>();

		/// <summary>
		/// Reads standard input until end of stream. Each line is tokenized against the model's
		/// vocabulary, scored as a single n-gram, and printed with its base-10 log beside the
		/// probability.
		/// </summary>
		public static void DebugLM(string sLM)
		{
			var lm = LoadLM(sLM);

			string line;
			while ((line = Console.ReadLine()) != null)
			{
				var words = Text.VocabUtils.TokenizeToArray(line, lm.Vocab);
				double p = lm.NGramProbability(words);
				Console.WriteLine("p = {0:0.000000}, log(p) = {1:0.000000}", p, Math.Log10(p));
			}
		}


		/// <summary>
		/// Computes the total log probability and the perplexity of the LM on a test file.
		/// </summary>
		public static void CalcPerp(string sLM, string sTestFile)
		{
			var lm = LoadLM(sLM);
			double dLogProb = 0.0;
			int count = 0;
			// count ends as the number of whitespace tokens across all lines, and it is the length
			// used for the perplexity.
			foreach (string line in IO.FileEnum.GetLines(sTestFile))
			{
				var sentence = Text.WhitespaceTokenize.Tokens(line);
				dLogProb += LanguageModelUtils.SentenceLogprob(lm, sentence);
				foreach (var word in sentence)
				{
					++count;
				}
			}
			Common.Utils.Logger.WriteLine("Total logprob: {0}", dLogProb);
			Common.Utils.Logger.WriteLine("Perplexity: {0}", LanguageModelUtils.LogprobToPerplexity(dLogProb, count));
		}


		public static void CompareLMs(string sLM1, string sLM2, string sTestFile)
		{
			var lm1 = LoadLM(sLM1);
			var lm2 = LoadLM(sLM2);

			// Models of different orders end the process with exit code 1 instead of being
			// compared.
			if (lm1.NGramOrder != lm2.NGramOrder)
			{
				Common.Utils.Logger.WriteLine("n-gram order differs between the two models; bailing.");
				Environment.Exit(1);
			}

			string test = sTestFile;
				{
					Common.Utils.Logger.WriteLine(">>>>>>> {0}", test);

					LanguageModelUtils.CompareModels(lm1, lm2, test);

					Common.Utils.Logger.WriteLine();
					Common.Utils.Logger.WriteLine();
				}
		}


		/// <summary>
		/// Only sentences of at most 15 tokens are searched, but total counts every line read. The
		/// best ordering from the beam search is judged against the original sentence. An exact
		/// string match counts as correct, and a higher original log probability counts as a search
		/// error. A higher candidate score counts as a model error, and its score gap is added to
		/// loss. An equal score with different text is reported as odd.
		/// </summary>
		public static void EvalOrders(string sLM, string sTestFile)
		{
			var lm = LoadLM(sLM);

			int total = 0, searchErrors = 0, modelErrors = 0;
			double loss = 0;
			var bleu = new Common.MT.BLEU.BleuFeatures(4);

            foreach (string line in IO.FileEnum.GetLines(sTestFile))
			{
				++total;
				var vocab = (Text.Vocab)lm.Vocab;
				int[] sentence = Text.VocabUtils.TokenizeToArray(line, vocab);
				if (sentence.Length <= 15)
				{
					Common.Utils.Logger.WriteLine();
					Common.Utils.Logger.WriteLine("({0})", total);
					var alg = new OrderingBeamSearch(lm);
					var candidates = alg.BestOrderings(sentence, null);
					var worstCandidates = alg.BestOrderings(sentence, new OrderingBeamSearch.AntiComparer<OrderingBeamSearch.Candidate>());
					double logprob = LanguageModelUtils.SentenceLogprob(lm, sentence, false);
					bleu.Add(new Common.MT.BLEU.BleuFeatures(4, candidates[0].TargetString, new string[] { line }, Common.MT.BLEU.BleuFeatures.ReferenceLength.Shortest));
					Common.Utils.Logger.WriteLine("Orig : {0:0.000}\t{1}", logprob, line);
					Common.Utils.Logger.WriteLine("Best : {0}", candidates[0]);
					Common.Utils.Logger.WriteLine("Worst: {0}", worstCandidates[0]);

					if (candidates[0].TargetString == line)
					{
						Common.Utils.Logger.WriteLine(" --> looks correct.");
					}
					else if (logprob > candidates[0].Score)
					{
						Common.Utils.Logger.WriteLine(" --> Search error.");
						searchErrors++;
					}
					else if (candidates[0].Score > logprob)
					{
						Common.Utils.Logger.WriteLine(" --> Model error.");
						modelErrors++;
						loss += candidates[0].Score - logprob;
					}
					else
					{
						Common.Utils.Logger.WriteLine(" --> This is odd...");
					}

					Common.Utils.Logger.WriteLine("Total        : {0}", total);
					Common.Utils.Logger.WriteLine("Search errors: {0}", searchErrors);
					Common.Utils.Logger.WriteLine("Model errors : {0}", modelErrors);
					Common.Utils.Logger.WriteLine("Loss         : {0}", loss);
					Common.Utils.Logger.WriteLine("BLEU         :{0}", bleu);
					Common.Utils.Logger.WriteLine("=========================");
				}
			}
		}


		/// <summary>
		/// Returns the LM loaded from the cache or from disk.
		/// </summary>
		public static ILanguageModel LoadLM(string sLM)
		{
			// The key is the path string exactly as given, so two different spellings of the same
			// file load the model twice.
			if (!s_cache.ContainsKey(sLM))
			{
				using (new Common.Utils.Timer("Loading ARPA LM " + sLM))
				{
					s_cache[sLM] = new ArpaLM(sLM);
				}
			}
			return s_cache[sLM];
		}
	}
}
