/*
 * Parses sentences coarse to fine and trains the split-merge grammars that parsing uses. Parsing
 * runs CKY with the coarse grammar and prunes the chart into a hypergraph. Then, for each fine
 * grammar, it relabels edges, runs inside–outside and prunes again, and the best tree is read with
 * the finest grammar. Training builds hypergraphs from treebank lines and alternates EM, merging
 * and splitting over several rounds. Each round's counts go to a writer callback and the file list
 * to a config callback, which the file-based entry point uses to write count files and a loadable
 * config.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Common.IO;
using Common.Collections;
using Common.Text;
using Common.Utils;
using System.Text.RegularExpressions;
using System.Linq;

namespace Common.Parsing.SplitMerge
{
	// Parser methods
	public class SplitMergeParser
	{
		/// <summary>
		/// Tokenizes s, treating spans written as $TAG words$ as words constrained to TAG and all
		/// other text as unconstrained. For each token, one constraint (or null) is appended to the
		/// caller's tagConstraints, parallel to the returned list.
		/// </summary>
		public static List<Text.TreebankToker.TokenInfo> TokenizeWithTagConstraints(string s, List<string> tagConstraints)
		{
			List<Text.TreebankToker.TokenInfo> terminals = new List<Text.TreebankToker.TokenInfo>();
			Action<string, string, int> tokenizeSpan = (str, constraints, offset) =>
			{
				// "$$" is collapsed to "$" before tokenizing, so each token's span is shifted by
				// offset. The offset then grows by one after any token containing '$', to map
				// later tokens back to s. Example: "$$5 x" becomes "$5 x", and "x" at 3 maps to 4
				// in s.
				foreach (Text.TreebankToker.TokenInfo t in Text.TreebankToker.TokenizeWithBackpointers(str.Replace("$$", "$")))
				{
					terminals.Add(new Text.TreebankToker.TokenInfo() { LexicalItem = t.LexicalItem, OriginalSpan = new Range<int>(t.OriginalSpan.Min + offset, t.OriginalSpan.Max + offset) });
					tagConstraints.Add(constraints);
					if (t.LexicalItem.Contains('$'))
						offset++;
				}
			};
			int lastConsumedIndex = 0;
			// Matches a lone '$', a tag, one space, text without '$' and a lone closing '$'; group
			// 1 is the tag and group 2 the text.
			Regex regex = new Regex(@"\$(?!\$)(\S+) ([^$]+)\$(?!\$)");
			foreach (Match match in regex.Matches(s))
			{
				if (match.Index > lastConsumedIndex)
				{
					tokenizeSpan(s.Substring(lastConsumedIndex, match.Index - lastConsumedIndex), null, lastConsumedIndex);
				}
				// Tagged text is tokenized with its own start index as offset, so its spans stay
				// in the coordinates of s.
				tokenizeSpan(s.Substring(match.Groups[2].Index, match.Groups[2].Length), match.Groups[1].Value, match.Groups[2].Index);
				lastConsumedIndex = (match.Index + match.Length);
			}
			if (lastConsumedIndex < s.Length)
			{
				tokenizeSpan(s.Substring(lastConsumedIndex), null, lastConsumedIndex);
			}
			return terminals;
		}

		/// <summary>
		/// Created on the first parse and reused by every later call in the process.
		/// </summary>
		static SparseInsideOutside sio = null;

		public static ParseTree Coarse2FineParse(int[] rgiTerminals, SplitGrammarConfig spgCfg, long iIndex)
		{
			return Coarse2FineParse(new ParserInput() {Terminals=rgiTerminals, Config=spgCfg, Index=iIndex}).BestParse;			
		}

		public static ParseTree Coarse2FineParse(int[] rgiTerminals, bool[] rgbCannotStart, bool[] rgbCannotEnd, SplitGrammarConfig spgCfg, long iIndex)
		{
			return Coarse2FineParse(new ParserInput() { Terminals = rgiTerminals, CannotStart = rgbCannotStart, CannotEnd = rgbCannotEnd, Config = spgCfg, Index = iIndex }).BestParse;			
		}

		/// <summary>
		/// Fields left unset, such as CannotStart, CannotEnd or TagConstraints, are passed to CKY
		/// as null.
		/// </summary>
		public class ParserInput
		{
			public SplitGrammarConfig Config;
			public int[] Terminals;
			public string[] TagConstraints;
			public bool[] CannotStart;
			public bool[] CannotEnd;
			public long Index = -1;
		}

		/// <summary>
		/// PackedForest is kept even when BestParse is null; its IsEmpty flag marks a sentence with
		/// no parse.
		/// </summary>
		public class ParserResult
		{
			public ParserInput Input;
			public ParseTree BestParse;
			public HyperGraph PackedForest;
		}

		public static ParserResult Coarse2FineParse(ParserInput input)
		{
			ParserResult result = new ParserResult();
			result.Input = input;
			result.PackedForest = ParseToGraph(input);

			if (result.PackedForest.IsEmpty)
			{
				result.BestParse = null;
			}
			else
			{
				// The best tree is read with the last and finest grammar; FineArray.Last() throws
				// when the config lists no FINE grammar.
				SparseSplitGrammar g = input.Config.FineArray.Last();
				result.BestParse = result.PackedForest.Parse(g);
				if (result.BestParse != null)
				{
					TransformInternalToTreebank(ref result.BestParse, input.Config.Coarse);
					// Tree terminals are paired with input ids in order. Each Lex that differs
					// from the coarse vocabulary's entry for its id is overwritten, so the tree
					// carries the input's words.
					foreach (Pair<ParseTree.Terminal, int> pair in PairEnum.E(result.BestParse.Terminals, input.Terminals))
					{
						if (pair.First.Lex != input.Config.Coarse.Vocab[pair.Second])
							pair.First.Lex = input.Config.Coarse.Vocab[pair.Second];
					}
				}
			}
			return result;
		}

		private static HyperGraph ParseToGraph(ParserInput input)
		{
			SplitGrammarConfig config = input.Config;
			IVocab voc = config.Coarse.Vocab;			

			// Coarse
			CKY.Chart chart;
			double dCoarseScore;
			CKY cky = new CKY(config.Coarse);
			double dCoarseThreshold = config.CoarseThreshold;

			try
			{
				chart = cky.ParseToChart(input.Terminals, input.CannotStart, input.CannotEnd, input.TagConstraints);
				// The coarse threshold is negative because the config negates it. The same value
				// added to the top score is passed to the hypergraph: a top of -50 and a threshold
				// of -10 give -60.
				chart.ViterbiPrune(dCoarseThreshold, 1e-12);
				chart.ExpandUnaryChains(config.Coarse.UnaryMap);
				dCoarseScore = chart.Nodes[chart.Top].Score;
			}
			catch (Exception)
			{
				return HyperGraph.NoParse(); //no parse
			}
			HyperGraph hg = new HyperGraph(chart, dCoarseScore + dCoarseThreshold, config.Coarse);
			SparseSplitGrammar[] rgSparse = config.FineArray;
			double[] rgdThreshold = config.FineThresholds;
			if (sio == null)
				sio = new SparseInsideOutside(voc, SparseInsideOutside.Ring.Sum);

			// Each step first maps every edge's ProdId onto that step's grammar, then runs
			// inside–outside with it. Pruning uses that step's threshold from the index-aligned
			// threshold array, except the last step, which prunes at -1e6.
			for (int iStep = 0; iStep < rgSparse.Length; ++iStep)
			{
				foreach (HyperGraph.Edge e in hg.Edges)
				{
					e.ProdId = rgSparse[iStep].CoarseLookup(e, voc);
				}

				if (iStep < rgSparse.Length - 1)
				{
					sio.ExpectedCounts(rgSparse[iStep], hg);
					hg.Prune(rgdThreshold[iStep]);
				}
				else
				{
					sio.ExpectedCounts(rgSparse[iStep], hg);
					hg.Prune(-1e6);
				}
			}
			return hg;
		}

		// static helpers
		private static void TransformInternalToTreebank(ref ParseTree tree, IBinaryGrammar sg)
		{
			// Undoes the left binarization used internally and collapses preterminals; any failure
			// is rethrown wrapped, keeping the original as inner exception.
			try
			{
				// Transform
				tree.UnLeftBinarize();
				tree.CollapsePreTerminals();
			}
			catch (Exception e)
			{
				throw new Exception("Error transforming internal to treebank", e);
			}
		}

		/// <summary>
		/// Trains from a treebank file, one tree per line, logging to log.txt. It supplies
		/// callbacks that write one count file per round and a config listing them.
		/// </summary>
		public static void SplitMergeEM(string sInFile, int iNumSplits, int iNumThreads)
		{
			Logger.LogFileName = "log.txt";
			SplitMergeEM_Train(FileEnum.GetLines(sInFile), iNumSplits, iNumThreads,
				//Write gramamr
				(spcTotal, voc, iSplits) =>
				{
					// Count files go to the current directory, named from the input's base name
					// plus 2^round; for input "train.txt", round 2 writes "train.4.counts".
					string sGramFile = System.IO.Path.GetFileNameWithoutExtension(sInFile) + "." + Math.Pow(2, iSplits) + ".counts";
					using (TextWriter tw = new StreamWriter(sGramFile))
					{
						int iNumProds = 0;
						int iNumProds2 = 0;
						foreach (SplitProd sp in spcTotal.Counts())
						{
							foreach (AtomRule ar in sp.AtomRules(voc))
							{
								// Only rules above 1e-12 are written; the log reports both the
								// counted and the written totals.
								if (ar.Weight > 1e-12)
								{
									iNumProds++;
									tw.WriteLine(ar.Print());
								}
								iNumProds2++;
							}
						}
						Logger.WriteLine("Counted {0} merged productions", iNumProds2);
						Logger.WriteLine("Wrote {0} productions", iNumProds);
					}
					return sGramFile;
				},
				//Write config file
				(lsGrammarFiles) =>
				{
					string sConfigFile = Path.ChangeExtension(sInFile, "config");
					double dPruneThreshold = 10.0;

					using (TextWriter tw = new StreamWriter(sConfigFile))
					{
						tw.WriteLine("%% GRAMMAR_TYPE \t FILE_NAME \t PRUNE_THRESHOLD");
						tw.WriteLine("%% Setting all thresholds to 10, you can definitely go faster than this.");
						tw.WriteLine("%% Finer grammars can have much lower values (~5 or 4)");
						// The first round's counts become the coarse grammar through
						// GrammarFromCountFile, and later count files are listed as FINE in round
						// order, so at least one round is needed. Thresholds are written as
						// positive 10 and negated on load, and the "%%" lines match neither type,
						// so the loader ignores them.
						string sTmpSplitFile = Path.ChangeExtension(lsGrammarFiles[0], "grammar");
						GrammarFromCountFile(lsGrammarFiles[0], sTmpSplitFile);
						tw.WriteLine("COARSE\t{0}\t{1}", sTmpSplitFile, dPruneThreshold);
						for (int i = 1; i < lsGrammarFiles.Count; ++i)
							tw.WriteLine("FINE\t{0}\t{1}", lsGrammarFiles[i], dPruneThreshold);
					}
				});
		}

		/// <summary>
		/// writeGrammar receives each round's counts, the vocabulary and the round index and
		/// returns a file name; writeConfig receives all those names in round order after the last
		/// round.
		/// </summary>
		public static void SplitMergeEM_Train(IEnumerable<string> trees, int iNumSplits, int iNumThreads, Func<SplitProdCounts, Vocab, int, string> writeGrammar, Action<List<string>> writeConfig)
		{
			Vocab voc = new Vocab();
			SplitGrammar initGrammar = new SplitGrammar(voc);
			InsideOutside inOut = new InsideOutside(voc);
			List<HyperGraph> hgs = new List<HyperGraph>();
			bool bSmooth = true;

			/////////////////////////
			// Gather Setup Counts //
			/////////////////////////
			using (new Timer("Building hypergraphs"))
			{			
				// Each tree has empty subtrees stripped, is left-binarized and has unary cycles
				// collapsed. RebuildDecisionData is then run with voc and initGrammar before the
				// tree is turned into a hypergraph.
				foreach (string sLine in trees)
				{
					ParseTree tree = new ParseTree(sLine);
					tree.StripEmptySubtrees();
					tree.LeftBinarize();
					tree.CollapseUnaryCycles();
					tree.RebuildDecisionData(voc, initGrammar);
					HyperGraph hg = new HyperGraph(tree);
					hgs.Add(hg);
				}
			}

			int NUM_ROUNDS = iNumSplits;

			SplitProdCounts spcOut = null;
			List<string> lsGrammars = new List<string>();
			for (int i = 0; i < NUM_ROUNDS; ++i)
			{
				/////////////////
				// Train Model //
				/////////////////

				double dLastExpectation = double.NegativeInfinity;
				SplitGrammar lastGrammar = null;
				double dEta = 1.0;
				bool bMaximzePerformed = true; // hack for end problems

				// Round 0 runs two EM iterations and later rounds sixty.
				int iMaxIters = 2;
				if (i != 0)
					iMaxIters = 60;

				using (new Timer("EM Round"))
				{
					for (int iter = 0; iter < iMaxIters; ++iter)
					{
						// New counts are gathered on each iteration from every hypergraph, using
						// iNumThreads threads.
						spcOut = new SplitProdCounts(0.0);
						ThreadedExpectation.RunThreads(initGrammar, inOut, hgs, spcOut, iNumThreads);

						//UCSM Hack to work around numerical limits.
						if ((spcOut.Mass - dLastExpectation) / Math.Abs(spcOut.Mass) < 0.00000001)
						{
							//Haven't seen a better score in a single model
							//Go back to an old model and keep trying
							if (lastGrammar != null && !bMaximzePerformed)
							{
								Logger.WriteLine("Reset on iteration {0}, dTotal = {1}, dLast = {2}, dEta = {3}", iter, spcOut.Mass, dLastExpectation, dEta);
								dEta = 1.0;
								spcOut = new SplitProdCounts(0.0);
								ThreadedExpectation.RunThreads(lastGrammar, inOut, hgs, spcOut, iNumThreads);
							}
						}
						else
						{
							// After an improvement dEta grows 10% per iteration, but it is held at
							// 1 in the last five iterations. In round 0, with two iterations, it
							// is therefore always 1.
							if (iter < iMaxIters - 5)
								dEta *= 1.1;
							else
								dEta = 1.0;
						}

						if (iter % 1 == 0 || iter == iMaxIters - 1)
							Logger.WriteLine("Iteration " + iter + " -- Total mass: " + spcOut.Mass);

						// With dEta at 1 the counts are maximized straight into initGrammar.
						// Otherwise lastGrammar, copied from initGrammar on first need, is
						// maximized and initGrammar is updated from it with step dEta, and the
						// flag records that no plain maximization happened.
						if (Math.Abs(dEta - 1.0) <= 0.00000001)
						{
							initGrammar.Maximize(spcOut, voc);
							bMaximzePerformed = true;
						}
						else
						{
							if (lastGrammar == null)
								lastGrammar = new SplitGrammar(initGrammar);
							lastGrammar.Maximize(spcOut, voc);
							initGrammar.Update(lastGrammar, dEta, voc);
							bMaximzePerformed = false;
						}
						dLastExpectation = spcOut.Mass;

						// Hierarchical Smoothing at the end of every training round
						if (i > 0 && bSmooth)
						{
							initGrammar.HierachicalSmooth();
							if (lastGrammar != null)
								lastGrammar.HierachicalSmooth();
						}
					}
				}

				int iTotalSub = 0;
				foreach (SplitProd sp in spcOut.Counts())
				{
					foreach (SubProd sub in sp.SubProds)
					{
						iTotalSub++;
					}
				}
				Logger.WriteLine("Counted {0} split productions", iTotalSub);

				///////////
				// Merge //
				///////////
				using (new Timer("Merging"))
				{
					// Merging happens from round 1 on and is followed by five EM passes. Only the
					// first four maximize, so the final spcOut holds expected counts under the
					// grammar as last maximized, and writeGrammar saves those.
					if (i > 0)
					{
						spcOut = null;
						initGrammar.Merge(hgs, inOut, iNumThreads, voc);
						// After merging grammar, EM is evil
						int NUM_POST_ROUNDS = 5;
						using (new Timer("Post merge EM"))
						{
							for (int iter = 0; iter < NUM_POST_ROUNDS; ++iter)
							{
								spcOut = new SplitProdCounts(0.0);
								ThreadedExpectation.RunThreads(initGrammar, inOut, hgs, spcOut, iNumThreads);
								Logger.WriteLine("Iteration " + iter + " -- Total mass: " + spcOut.Mass);
								if (iter < NUM_POST_ROUNDS - 1)
								{
									initGrammar.Maximize(spcOut, voc);
									if (bSmooth)
										initGrammar.HierachicalSmooth();
								}
							}
						}
					}
				}

				//On this cycle, store the last grammar to write to disk
				if (i == 0)
				{
					// Store weights.
					foreach (SplitProd sp in initGrammar.SplitProds)
						sp.Prod.Weight = sp.Weights[0, 0, 0];
				}

				{
					Logger.WriteLine("\n=== Grammar ===");

					lsGrammars.Add(writeGrammar(spcOut, voc, i));

					// Diagnostic log of the top 5 left children per annotation of G_DT and the top
					// 10 for G_NN.
					TopKSplits(initGrammar, voc, "G_DT", (int)Math.Pow(2, i), 5);
					Logger.WriteLine();
					TopKSplits(initGrammar, voc, "G_NN", (int)Math.Pow(2, i), 10);
					Logger.WriteLine();

					Logger.WriteLine("=== Grammar ===\n");
				}
				/////////////
				// Splitting
				/////////////
				if (i < NUM_ROUNDS - 1)
				{
					using (new Timer("Splitting"))
					{
						initGrammar.Split();
					}
				}
			}

			writeConfig(lsGrammars);
		}

		private static void TopKSplits(SplitGrammar g, IVocab voc, string sSym, int iSplits, int k)
		{
			// One list per parent annotation is sized from the first production whose parent is
			// sSym; if there is none, nothing is logged.
			List<Pair<int, double>>[] rgv = null;
			foreach (SplitProd sp in g.SplitProds)
			{
				if (voc[sp.Prod.ParentLabel] == sSym)
				{
					rgv = new List<Pair<int, double>>[sp.ParentD];
					for (int i = 0; i < rgv.Length; ++i)
						rgv[i] = new List<Pair<int, double>>();
					break;
				}
			}

			if (rgv != null)
			{
				foreach (SplitProd sp in g.SplitProds)
				{
					if (voc[sp.Prod.ParentLabel] == sSym)
					{
						for (int i = 0; i < sp.ParentD; ++i)
						{
							// Collects (left child label, weight at [i,0,0]) for each annotation
							// i; the weights are logs, which is why Math.Exp is applied when
							// printing.
							rgv[i].Add(new Pair<int, double>(sp.Prod.LeftChildLabel, sp.Weights[i, 0, 0]));
						}
					}
				}

				for (int i = 0; i < rgv.Length; ++i)
				{
					// Sorting ascending and then reversing gives descending weight before up to k
					// entries are printed.
					rgv[i].Sort(new SecondPairComparer<int, double>());
					rgv[i].Reverse();
					Logger.WriteLine("{0}_{1}", sSym, i);
					for (int j = 0; j < Math.Min(k, rgv[i].Count); ++j)
					{
						Logger.Write("{0} {1}; ", voc[rgv[i][j].First], Math.Exp(rgv[i][j].Second).ToString("#0.000"));
					}

					Logger.WriteLine();
				}
			}
		}

		public static void GrammarFromCountFile(string inFile, string gramOut)
		{
			// The file is closed only after the whole conversion has been written.
			using (var sw = new StreamWriter(gramOut))
			GrammarFromCountFile(
				FileEnum.GetLines(inFile), 
				(output) => { sw.WriteLine(output); });			
		}

        /// <summary>
        /// Reads lines "parent\tleft\tright\tweight", where a right field of a single space means
        /// no right child. It then writes mass lines "symbol\tmass" followed by one line per rule.
        /// </summary>
        public static void GrammarFromCountFile(IEnumerable<string> inputLines, Action<string> writer)
        {
            List<AtomRule> atom = new List<AtomRule>();
            Dictionary<string, double> allWords = new Dictionary<string, double>();
            Dictionary<string, double> lowWords = new Dictionary<string, double>();
            Dictionary<string, AtomRule> names = new Dictionary<string, AtomRule>();

            // Read in grammar
			foreach (string sString in inputLines)
				{
					string[] rgArr = sString.Split('\t');
					if (rgArr[2] == " ")
						rgArr[2] = null;
					atom.Add(new AtomRule(rgArr[0], rgArr[1], rgArr[2], Double.Parse(rgArr[3], System.Globalization.CultureInfo.InvariantCulture)));
				}
				// Build Nonterminal Counts
                foreach (AtomRule ar in atom)
				{
					double cur;
                    // allWords sums the weight of all rules per parent symbol.
                    if (allWords.TryGetValue(ar.Parent, out cur))
                    {
                        allWords[ar.Parent] = cur + ar.Weight;
                    }
                    else
                    {
                        allWords.Add(ar.Parent, ar.Weight);
                    }
				}

				// Build Terminal Counts
                foreach (AtomRule ar in atom)
                {
                    // A rule with no right child and a left not starting with "G_" is a
                    // preterminal, so its left is a word; lowWords sums weight per word.
                    if (ar.Right == null && !ar.Left.StartsWith("G_"))
                    {
                        double cur;
                        if (lowWords.TryGetValue(ar.Left, out cur))
                        {
                            lowWords[ar.Left] = cur + ar.Weight;
                        }
                        else
                        {
                            lowWords.Add(ar.Left, ar.Weight);
                        }
                    }
				}

                // Change Unkowns to proper tag
                foreach (AtomRule ar in atom)
				{
					string sTerm = ar.Left;
					// A word whose total is below the smoothing bound plus 0.0001 also passes its
					// weight to its word class. The class's mass grows, and a rule parent→class
					// with the same weight is added, merged with other such rules by signature.
					// The original word rules are kept.
					if (ar.Right == null && !sTerm.StartsWith("G_") &&
						lowWords[sTerm] < (MLEGrammar.SMOOTHLEQ() + 0.0001)) // HACK
					{
						string sWordClass = MLEGrammar.WordClass(sTerm);
                        double curW;
                        if (lowWords.TryGetValue(sWordClass, out curW))
                        {
                            lowWords[sWordClass] = curW + ar.Weight;
                        }
                        else
                        {
                            lowWords.Add(sWordClass, ar.Weight);
                        }

                        AtomRule newAtom = new AtomRule(ar.Parent, sWordClass, ar.Right, ar.Weight);
						string sSig = newAtom.Sig();
						AtomRule tmp;
                        if (names.TryGetValue(sSig, out tmp))
                        {
                            tmp.Weight += ar.Weight;
                        }
                        else
                        {
                            names.Add(sSig, newAtom);
                        }
					}
				}
                foreach (AtomRule ar in names.Values)
                {
                    atom.Add(ar);
                }

				// Write Nonterminal Mass
				foreach (KeyValuePair<string, double> kvp in allWords)
                {
                    // Parent masses are written first, then word and word-class masses, each in
                    // dictionary order.
                    writer(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}\t{1}", kvp.Key, kvp.Value));
                }
                foreach (KeyValuePair<string, double> kvp in lowWords)
                {
                    writer(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}\t{1}", kvp.Key, kvp.Value));
                }

				// Write Grammar
                atom.Sort();
				// Rules are sorted and written as "P *PRETERM* word w", "P C w" for unary or "P L
				// R w" for binary; input "G_NP\tG_DT\tG_NN\t3.5" writes "G_NP G_DT G_NN 3.5".
				foreach (AtomRule ar in atom)
				{
					StringBuilder sb = new StringBuilder(ar.Parent);
					sb.Append(" ");
					if (ar.Right == null && !ar.Left.StartsWith("G_"))
					{
						// Pre terminal rule
						sb.Append("*PRETERM* ");
						sb.Append(ar.Left);
					}
					else if (ar.Right == null)
					{
						// Unary
						sb.Append(ar.Left);
					}
					else
					{
						// Binary
						sb.Append(ar.Left);
						sb.Append(" ");
						sb.Append(ar.Right);
					}
					sb.Append(" ");
					sb.Append(ar.Weight.ToString(System.Globalization.CultureInfo.InvariantCulture));
					writer(sb.ToString());
				}
			
		}
	}
}
