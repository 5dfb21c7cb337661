/*
 * Builds a phrase table from word-aligned sentence pairs in stages that communicate through
 * intermediate files named by PhraseTableBuilderFileNames with stage numbers. InitialExtract
 * writes one tab-weighted line per extracted phrase pair. GatherCounts sorts it, collapses
 * identical pairs and adds a total per first field (Merge1), swapping the first two fields. It
 * then sorts again and adds a total per new first field (Merge2). RetrieveAlignOrient can
 * optionally copy alignments and orientations from an existing table, and FinalizeFeatures turns
 * the counts into probabilities, lexical weights and edge signatures. The Like/DontLike counters
 * and the translation-length dictionaries are instance state filled during extraction and read
 * during finalization, so these calls must run in that order on one instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Common.Collections;
using Common.IO;
using Common.MT.PhrasalDecoder;
using Common.MT.WordAlignment;
using Common.Numeric;
using Common.Text;
using Common.Utils;
using static Common.Utils.SortFile;
using Microsoft.MT.Common.Tokenization;

namespace Common.MT.PhraseExtraction {
	/// <summary>
	/// Instance state is shared between stages, so one builder should carry a table from extraction
	/// to finalization rather than being reused across tables.
	/// </summary>
	[Serializable]
	public class PhraseTableBuilder {
		/// <summary>
		/// Read by nearly every method to choose pruning, feature and format options; changing it
		/// between stages can make later stages misread earlier files.
		/// </summary>
		public ParamPhraseExtraction Param;
		/// <summary>
		/// Created only when PruneBadPhrases is set, and FinalizePhrasePair tests that flag before
		/// calling it, so it stays null otherwise.
		/// </summary>
		public PhrasalDecoderHooks m_hook;
		public PrunePhraseTable m_AdvPruning;
		/// <summary>
		/// Counters of kept and rejected phrase pairs; InitialExtract and FinalizeFeatures each
		/// reset them to zero before their own pass.
		/// </summary>
		public int Like, DontLike;
		public CountDiscounting discounter;

		// word and its translation length stats
		protected Dictionary<string, OneVarStats> m_SrcTransLength;
		protected Dictionary<string, OneVarStats> m_TgtTransLength;

		// factoid dictionary
		protected Dictionary<string, FactoidType> m_FactoidDict;
		/// <summary>
		/// Maps each factoid type's decoder string to its type; it is null unless UseFactoid is at
		/// least Full, and it is passed to WordAlignedPair.Alignments during extraction.
		/// </summary>
		public Dictionary<string, FactoidType> FactoidDict { get { return m_FactoidDict; } }

		// translation length feature file
		protected string sFilenameSourceTranslationLength = Path.Combine(Directory.GetCurrentDirectory(), "srcTrans.len");
		/// <summary>
		/// Both paths are fixed against the working directory at construction time, so a later
		/// directory change does not move the output.
		/// </summary>
		protected string sFilenameTargetTranslationLength = Path.Combine(Directory.GetCurrentDirectory(), "tgtTrans.len");

		// we need to be able to give the phrase table builder a context ID number that will be used for logging purposes
		public string m_contextId = "PhraseTableBuilder_ContextId";

		/// <summary>
		/// Encodes words to integer ids for the trie in DrainQueue; it is shared across all groups,
		/// so ids stay stable for the whole pass.
		/// </summary>
		private Vocab m_vocab = new Vocab();

		/// <summary>
		/// Translation-length dictionaries are created only for a serial build, because
		/// EnumGetAllPhrases and AddTranslationLength index into them directly.
		/// </summary>
		public PhraseTableBuilder(ParamPhraseExtraction param) {
			Param = param;

			// set up phrase pruning information
			if (Param.PruneBadPhrases) {
				// need to create m_hook directly from param
				m_hook = new PhrasalDecoderHooks(param.SourceLanguage, param.TargetLanguage);
			}
			// only needed for serial pharse table build
			if (Param.UseTranslationLengthFeature || Param.PruneTranslationLength) {
				if (!param.UseDryadLinq) {
					m_SrcTransLength = new Dictionary<string, OneVarStats>();
					m_TgtTransLength = new Dictionary<string, OneVarStats>();
				}
			}
			// build a factoid dictionary
			if (Param.UseFactoid >= FResult.Symbols.Full) {
				// A throwaway factoid is rendered to learn the decoder string for each type; if
				// two types render to the same string, the later enum value wins.
				m_FactoidDict = new Dictionary<string, FactoidType>();
				foreach (FactoidType ft in Enum.GetValues(typeof(FactoidType))) {
					if (Factoid.IsAFactoid(ft)) {
						Factoid sample = new Factoid(ft, "dumb", "dumb", 0);
						string mappedFactoid = sample.RawDecoderString(Param.UseFactoid);
						m_FactoidDict[mappedFactoid] = ft;
					}
				}
			}
		}

		/// <summary>
		/// Runs the extractor over one alignment file, or over every file named in a ".list" file,
		/// and writes stage-1 intermediate lines through InitialOutput.
		/// </summary>
		public void InitialExtract(string sOutput, string bidiInput, bool fCompressed) {
			IPhraseExtractor pe = new OptimizedPhraseExtractor();
			ISizeChecker sc = new WordSizeChecker(Param.PhraseLen);

			PhraseTableBuilderFileNames ptbfn = new PhraseTableBuilderFileNames(sOutput, fCompressed);
			string sIntermediateFile = ptbfn.IntermediateFile(1, false);
			Param.WriteToFile(ptbfn.ParameterFile());

			Like = DontLike = 0;

			// either file of alignments, or file listing a bunch of other files
			// or file with just one alignment in it
			bool fList = IsList(bidiInput);
			using (new Timer("Extracting phrases")) {
				using (StreamWriter sw = GZHelper.OpenWriter(sIntermediateFile, ptEncoding, fCompressed)) {
					// Each list line holds a file name, an optional integer weight (default 1) and
					// an optional POS file. For example, "a.txt 3" extracts from a.txt with every
					// phrase counted three times.
					if (fList) {
						string[] rgsFiles = File.ReadAllLines(bidiInput);
						for (int i = 0; i < rgsFiles.Length; i++) {
							string[] rgToks = WhitespaceTokenize.TokenizeToArray(rgsFiles[i]);
							string file = null;
							string posFile = null;
							int weight = 1;
							if (rgToks.Length >= 1)	file = rgToks[0];
							if (rgToks.Length >= 2)	weight = int.Parse(rgToks[1], CultureInfo.InvariantCulture);
							if (rgToks.Length >= 3) posFile = rgToks[2];
							foreach (OnePhrasePair sPhrase in EnumGetAllPhrases(WordAlignedPair.Alignments(file, posFile, FactoidDict), pe, sc, weight)) {
								sw.WriteLine(InitialOutput(sPhrase));
							}
						}
					} else {
						foreach (OnePhrasePair sPhrase in EnumGetAllPhrases(WordAlignedPair.Alignments(bidiInput, null, FactoidDict), pe, sc, 1)) {
							sw.WriteLine(InitialOutput(sPhrase));
						}
					}
				}
			}

			// If no phrase pair was considered, this is 0/0 in double arithmetic and logs NaN
			// rather than throwing.
			double percentPruned = (double)DontLike / (double)(DontLike + Like);
			Logger.WriteLine("ContextID:{3}\t{0}/{1}={2:0.0%} phrase pairs pruned.", DontLike, Like + DontLike, percentPruned, m_contextId);
		}

		private void Delete(string s) {
			File.Delete(s);
		}

		// given one file containing counts for extracted phrases, output a file containing LHS and RHS with counts
		// multipleFiles is true when the inital extraction has been done with multiple processes writing
		// different files, however the current MT build system does not support this, so this option will not be exposed to command line
		public string GatherCounts(string sPhrasePairFile, bool fCompressed) {
			return GatherCounts(sPhrasePairFile, fCompressed, false);
		}

		/// <summary>
		/// Pipeline: sort stage 1, then Merge1 adds the first-field total and swaps fields, then
		/// sort, then Merge2 adds the second total. Each intermediate file is deleted as soon as
		/// the next one exists.
		/// </summary>
		public string GatherCounts(string sPhrasePairFile, bool fCompressed, bool multipleFiles) {
			return GatherCounts(sPhrasePairFile, fCompressed, multipleFiles, false);
		}

		public string GatherCounts(string sPhrasePairFile, bool fCompressed, bool multipleFiles, bool useFloat) {
			PhraseTableBuilderFileNames ptbfn = new PhraseTableBuilderFileNames(sPhrasePairFile, fCompressed);
			string pass1InitialOutput = ptbfn.IntermediateFile(1, false, multipleFiles);
			string sPass1 = ptbfn.IntermediateFile(1, true); // the default file name

			// With multiple files, each stage-1 shard is sorted on its own and then merged, so
			// Merge1 still sees one globally sorted stream.
			if (multipleFiles) {
				using (new Timer("Sorting pass1 pairs")) 
					foreach (string file in FileEnum.GetFilesMatchingPattern(pass1InitialOutput)) {
						SortFile.InternalSort(file, ptbfn.IntermediateFileSorted(file), fCompressed); 
					}
				string mergeTempName = ptbfn.IntermediateFile(1, true, multipleFiles); // the file to write temp merging results to
				using (new Timer("Merging sorted pass1 pairs"))
					SortFile.MergeFiles(mergeTempName, sPass1, fCompressed); 
			}
			else {
				using (new Timer("Sorting pass1 pairs"))
					SortFile.InternalSort(pass1InitialOutput, sPass1, fCompressed); // no multiple files, no need to merge
			}

			// Merge1 writes the former second field first, so this second sort regroups lines by
			// it for Merge2.
			string pass2Unsorted = ptbfn.IntermediateFile(2, false);
			string pass2 = ptbfn.IntermediateFile(2, true);
			using (new Timer("Merging RHS counts")) {
				if (useFloat)
					Merge1Float(sPass1, pass2Unsorted, null, fCompressed);
				else
					Merge1(sPass1, pass2Unsorted, null, fCompressed);
				
				Delete(sPass1); // done with intermediate file
			}
			
			using (new Timer("Sorting pass2 pairs")) {
				SortFile.InternalSort(pass2Unsorted, pass2, fCompressed);
				Delete(pass2Unsorted); // done with intermediate file
			}
			
			// The returned stage-3 file has lines "A ||| B ||| aligns ||| orients ||| joint totalB
			// totalA", where totalB comes from Merge1 and totalA from Merge2.
			string sBigram = ptbfn.IntermediateFile(3, false);
			using (new Timer("Merging LHS counts")) {
				Merge2(pass2, sBigram, fCompressed, useFloat);
				Delete(pass2); // done with intermediate file
			}
			return sBigram;
		}

		public void RetrieveAlignOrient(string sPhrasePairFile, string originalPhraseTable, bool fCompressed, bool keepUnretrievable) {
			RetrieveAlignOrient(sPhrasePairFile, originalPhraseTable, fCompressed, keepUnretrievable, false);
		}

		public void RetrieveAlignOrient(string sPhrasePairFile, string originalPhraseTable, bool fCompressed, bool keepUnretrievable, bool keepOriginalProbabilities) {
			RetrieveAlignOrient(sPhrasePairFile, originalPhraseTable, fCompressed, keepUnretrievable, keepOriginalProbabilities, 0);
		}

		/// <summary>
		/// Both the stage-3 count file and the sorted original table must be in the order
		/// OrdinalComparer(1) uses, because matching is a single forward merge-join over the two
		/// files.
		/// </summary>
		public void RetrieveAlignOrient(string sPhrasePairFile, string originalPhraseTable, bool fCompressed, bool keepUnretrievable, bool keepOriginalProbabilities, int singleWordTranslations) {
			PhraseTableBuilderFileNames ptbfn = new PhraseTableBuilderFileNames(sPhrasePairFile, fCompressed);
			string sIn = ptbfn.IntermediateFile(3, false);
			string sOut = ptbfn.IntermediateFile(4, false);
			string sOriginalSorted = ptbfn.SortedOriginalTableFile();
			using (new Timer("Sorting original phrase table.")) {
				Logger.WriteLine("ContextID:{0}\tsorted table: {1}", m_contextId, sOriginalSorted);
				SortFile.InternalSort(originalPhraseTable, sOriginalSorted, fCompressed);
			}
			int cRetrieved = 0;
			int cUnretrieved = 0;
			int cSingleWordTranslations = 0;
			int cDistinctSingleWordTranslations = 0;
			using (new Timer("Retrieving alignments and orientations.")) {
				using (StreamWriter sw = GZHelper.OpenWriter(sOut, ptEncoding, fCompressed)) {
					// The table enumerator only moves forward, so each count line can match table
					// lines at or after the previous match.
					IEnumerator<string> phraseTableEnum = FileEnum.GetLinesMaybeGZ(sOriginalSorted, ptEncoding).GetEnumerator();
					PhraseTableLineParse ptlp = new PhraseTableLineParse();
					IComparer<string> pttc = new OrdinalComparer(1);
					HashSet<string> wordsProcessed = null;
					if (singleWordTranslations > 0)
						wordsProcessed = new HashSet<string>();
					foreach (string phraseCountLine in FileEnum.GetLinesMaybeGZ(sIn, ptEncoding)) {
						CountFileLineParse cflp = new CountFileLineParse(phraseCountLine, Param);
						string line = string.Empty;
						// Skips table lines whose pair sorts before the current count line. The
						// starting empty parse lets the first comparison pull the first table
						// line.
						while (pttc.Compare(ptlp.sPhrasePairOnly, cflp.sPhrasePairOnly) < 0 && phraseTableEnum.MoveNext()) {
							ptlp = new PhraseTableLineParse(phraseTableEnum.Current);
						}
						// Both sides must agree exactly; a table line whose pair sorts after this
						// one stays current for the next count line.
						if (pttc.Compare(ptlp.sLhs, cflp.sLhs) == 0 && pttc.Compare(ptlp.sRhs, cflp.sRhs) == 0) {
							cRetrieved++;
							if (singleWordTranslations > 0 && !cflp.sLhs.Contains(' '))
								wordsProcessed.Add(cflp.sLhs);
							// With original probabilities kept, the table's own line is copied as
							// it stands and the new counts are dropped.
							if (keepOriginalProbabilities) {
								sw.WriteLine(ptlp.sPhrasePair);
								continue;
							} else {
								ptlp.CompleteParsing();
								line = string.Format("{0} ||| {1} ||| {2} ||| {3} ||| {4} ", cflp.sLhs, cflp.sRhs, ptlp.sAligns, ptlp.sOrients, cflp.sCounts);
							}
						} else {
							// Unmatched count lines are written, with their own alignments and
							// orientations, only when keepUnretrievable is set and original
							// probabilities are not kept.
							cUnretrieved++;
							if (!keepUnretrievable && !keepOriginalProbabilities) {
								continue;
							} else if (keepOriginalProbabilities) {
								continue;
							} else {
								line = string.Format("{0} ||| {1} ||| {2} ||| {3} ||| {4} ", cflp.sLhs, cflp.sRhs, cflp.sAligns, cflp.sOrients, cflp.sCounts);
							}
						}
						sw.WriteLine(line);
					}
					// A second full pass over the sorted table adds the top singleWordTranslations
					// entries for each one-word first field that the count file never matched.
					// This relies on equal first fields being adjacent after the sort.
					if (singleWordTranslations > 0) {
						phraseTableEnum = FileEnum.GetLinesMaybeGZ(sOriginalSorted, ptEncoding).GetEnumerator();
						string previousLhs = "";
						// Keys sort by descending score and then by phrase, so iterating yields
						// best-first. SortedList.Add throws if the same score and phrase repeat
						// for one word.
						SortedList<Tuple<double, string>, PhraseTableLineParse> singleWordTranslationsOneWord = new SortedList<Tuple<double,string>,PhraseTableLineParse>(new TupleComparer());
						while (phraseTableEnum.MoveNext()) {
							ptlp = new PhraseTableLineParse(phraseTableEnum.Current);
							// 1-token source only, do not process word already done before
							if (!ptlp.sLhs.Contains(' ') && !wordsProcessed.Contains(ptlp.sLhs)) {
								// The distinct counter grows at each change of first field among
								// qualifying lines, and the held entries of the previous word are
								// flushed.
								if (ptlp.sLhs != previousLhs) {
									cDistinctSingleWordTranslations++;
									FlushSingleWords(singleWordTranslationsOneWord, sw, keepOriginalProbabilities, singleWordTranslations, ref cSingleWordTranslations);
								}
								ptlp.ComputeScore();
								// will not overwrite, sorted in descending order
								singleWordTranslationsOneWord.Add(new Tuple<double, string>(ptlp.score, ptlp.sRhs), ptlp);
							}
							previousLhs = ptlp.sLhs;
						}
						// flush any remaining word
						FlushSingleWords(singleWordTranslationsOneWord, sw, keepOriginalProbabilities, singleWordTranslations, ref cSingleWordTranslations);
					}
				}
			}
			Logger.WriteLine("ContextID:{0}\t{1} retrieved, {2} unretrieved", m_contextId, cRetrieved, cUnretrieved);
		    if (singleWordTranslations > 0)
		        Logger.WriteLine("ContextID:{0}\tsingle word translations written: {1} distinct, {2} altogether.", m_contextId, cDistinctSingleWordTranslations, cSingleWordTranslations);
		    // The count file is kept under a separate name. The merged output then replaces either
		    // the final table or the stage-3 file that FinalizeFeatures reads.
		    File.Copy(sIn, ptbfn.CountsNoAlignOrientFile(), true); 
			File.Delete(sIn);
			if (keepOriginalProbabilities) {
				File.Copy(sOut, sPhrasePairFile, true);
			} else {
				File.Copy(sOut, sIn, true);
			}
			File.Delete(sOut);
		}

		/// <summary>
		/// Writes at most singleWordTranslations entries from the score-ordered list, then clears
		/// it for the next word; an empty list writes nothing.
		/// </summary>
		private void FlushSingleWords(SortedList<Tuple<double, string>, PhraseTableLineParse> singleWordTuples, StreamWriter sw,
			  bool keepOriginalProbabilities, int singleWordTranslations, ref int singleWordTranslationsCount) {
			if (singleWordTuples.Count <= 0)
				return;
			int count = 0;
			foreach (var tuple in singleWordTuples) {
				if (keepOriginalProbabilities) {
					sw.WriteLine(tuple.Value.sPhrasePair);
				} else {
					var entry = tuple.Value;
					// The count order is reversed here. FinalizePhrasePair writes counts as
					// marginal, conditional, joint, and swapping positions 0 and 2 restores
					// joint-first order, e.g. "5 3 2" becomes "2 3 5".
					entry.CompleteParsing();
					// counts for single word translations have to be swapped for backward direction
					string[] countsParts = entry.sCounts.Split(' ');
					// Count(src,tgt) Count(src) Count(tgt)
					string modifiedCounts = string.Format("{0} {1} {2}", countsParts[2], countsParts[1], countsParts[0]);
					string line = string.Format("{0} ||| {1} ||| {2} ||| {3} ||| {4} ", entry.sLhs, entry.sRhs, entry.sAligns, entry.sOrients, modifiedCounts);
					sw.WriteLine(line);
				}
				singleWordTranslationsCount++;
				count++;
				// The limit is checked after writing, so a limit of 1 still writes one entry per
				// word.
				if (count >= singleWordTranslations)
					break;
			}
			singleWordTuples.Clear();
		}

		public void FinalizeFeatures(string sPhrasePairFile, string sBidiMaybeList, bool fCompressed) {
			FinalizeFeatures(sPhrasePairFile, sBidiMaybeList, fCompressed, false, 0.0f);
		}

		/// <summary>
		/// Reads the stage-3 count file, writes the finished table to sPhrasePairFile, and deletes
		/// the stage-3 file afterwards.
		/// </summary>
		public void FinalizeFeatures(string sPhrasePairFile, string sBidiMaybeList, bool fCompressed, bool useFloat, float inverseDiscount) {
			PhraseTableBuilderFileNames ptbfn = new PhraseTableBuilderFileNames(sPhrasePairFile, fCompressed);
			string sIn = ptbfn.IntermediateFile(3, false);

			// Set up count discounting: this sets up M1-M3 from the Foster paper
			if (!useFloat) {
				// The discounter is built from the whole count file before any line is scored;
				// float counts skip discounting entirely.
				discounter = new CountDiscounting(sIn, Param);
			}

			WordTranslationLexicon wtl = null;
			using (new Timer("Creating word translation lexicon from alignments")) {
				WordTranslationLexicon.BidiInputType inputType = WordTranslationLexicon.BidiInputType.bidi1;
				object              inputObj  = null;
				if (IsList(sBidiMaybeList)) {
					inputType = WordTranslationLexicon.BidiInputType.bidiList;
					inputObj  = sBidiMaybeList;
				} else {
					inputObj = new Tuple<string, int>(sBidiMaybeList, 1);
				}
				// The word lexicon is rebuilt from the same bidi input used for extraction, with
				// sNull standing for unaligned words.
				wtl = new WordTranslationLexicon(inputObj, inputType, sNull, int.MaxValue, this);
			}
			Like = DontLike = 0;
			using (new Timer("Finalizing scores")) {
				using (StreamWriter sw = GZHelper.OpenWriter(sPhrasePairFile, ptEncoding, fCompressed)) {
					foreach (string sInput in FileEnum.GetLinesMaybeGZ(sIn, ptEncoding)) {
						// A line that throws is logged and dropped, so one malformed line does not
						// stop the pass.
						try {
							string sT = FinalizePhrasePair(sInput, wtl, useFloat, inverseDiscount);
							if (sT != null) {
								sw.WriteLine(sT);
							}
						} catch (Exception e) {
							Logger.WriteLine("ContextID:{0}\tWARNING: Exception parsing {1}", m_contextId, e.ToString());
						}
					}
				}
			}
			Delete(sIn);
			Logger.WriteLine("ContextID:{0}\t{1} likes, {2} don't likes", m_contextId, Like, DontLike);
		}

		public string FinalizePhrasePair(string sPhrasePair, WordTranslationLexicon wtl) {
			return FinalizePhrasePair(sPhrasePair, wtl, false, 0.0f);
		}

		/// <summary>
		/// Returns null for a pruned pair. Otherwise it returns "A ||| B ||| scores ||| counts |||
		/// aligns ||| orients ||| edge", with length scores and POS appended when enabled.
		/// </summary>
		public string FinalizePhrasePair(string sPhrasePair, WordTranslationLexicon wtl, bool useFloat, float inverseDiscount) {
			CountFileLineParse obj = new CountFileLineParse(sPhrasePair, Param);
			if (Param.PruneBadPhrases && !m_hook.IsGoodPhrasePair(obj.sLhs, obj.sRhs)) {
				DontLike++;
				return null;
			}
			// The count field holds joint, then the total for the second field, then the total for
			// the first field, as written by Merge1 and Merge2.
			string[] toks         = obj.sCounts.Split(' ');
			// in the usual case when we don't use float, this is a no-op: should have no impact on speed
			float    cJoint       = useFloat ? float.Parse(toks[0]) : int.Parse(toks[0]);
			float    cConditional = useFloat ? float.Parse(toks[1]) : int.Parse(toks[1]);
			float    cMarginal    = useFloat ? float.Parse(toks[2]) : int.Parse(toks[2]);
			// The MinJointCount filter returns null without touching DontLike, so these drops are
			// not in the logged counts.
			if (Param.MinJointCount > cJoint) {
				return null;
			}
			double pwGtf = 0.0; // phrase translation-generation probabilities from Uszkoreit and Brants (2008)
			double pwFtg = 0.0;

			string[] rgsTgt = obj.sLhs.Split(' ');
			string[] rgsSrc = obj.sRhs.Split(' ');

			// Drops pairs seen at most once when both sides have two or more words.
			if (Param.PruneManyToManySingletons && cJoint <= 1 && rgsTgt.Length >= 2 && rgsSrc.Length >= 2) {
				DontLike++;
				return null;
			}

			// translation length feature, only computed if we want them
			double lengthBetaBwd = 0.0;
			double lengthBetaFwd = 0.0;
			// The first field's words are looked up in the source-length table and the second
			// field's words in the target-length table; every word must have been registered
			// during extraction in this instance.
			if (Param.UseTranslationLengthFeature || Param.PruneTranslationLength) {
				OneVarStats oneLen = PhraseTranslationLength(rgsTgt, m_SrcTransLength);
				// test irregular translation length, assume that target is Asian languages
				if (Param.PruneTranslationLength && AbnormalLength(oneLen, rgsSrc.Length)) {
					Logger.WriteLine("ContextID:{0}\tPruned: {1}", m_contextId, sPhrasePair);
					DontLike++;
					return null;
				}
				// The density of the other side's actual length under the summed normal
				// distribution gives the length feature.
				lengthBetaBwd = oneLen.ComputeNormDensity(rgsSrc.Length);
				oneLen = PhraseTranslationLength(rgsSrc, m_TgtTransLength);
				if (Param.PruneTranslationLength && AbnormalLength(oneLen, rgsTgt.Length)) {
					Logger.WriteLine("ContextID:{0}\tPruned: {1}", m_contextId, sPhrasePair);
					DontLike++;
					return null;
				}
				lengthBetaFwd = oneLen.ComputeNormDensity(rgsTgt.Length);
			}
			Like++;

			// The alignment field is a list of "weight:alignment" entries written by
			// CounterToString; the heaviest alignment is kept for the edge signature.
			var   wordMapArgmax = new Argmax<int, string>();
			foreach (Pair<int, string> pr in ParseAlign(obj.sAligns)) {
				wordMapArgmax.Update(pr.First, pr.Second);	// only needed when WordXXAlignDump is called.

				// Lexical weights are computed for every alignment variant and the maximum on each
				// side is kept, independent of how often each variant occurred.
				LexicalScores(rgsTgt, rgsSrc, pr.Second, wtl, out double d, out double e);
				pwGtf = Math.Max(pwGtf, d);
				pwFtg = Math.Max(pwFtg, e);
			}
			if ((pwFtg == 0.0) || (pwGtf == 0.0))
				Logger.WriteLine($"ContextID:{m_contextId}\tWARNING: lexical weighting score of zero for {sPhrasePair}");
			// The length arguments follow the order expected by ComputeEdgeSignature, so changing
			// them changes which side is tested for crossings.
			EdgeSignature es = ComputeEdgeSignature(wordMapArgmax.Backtrace, rgsTgt.Length, rgsSrc.Length);
			// Example without discount: joint 2, first-field total 8 and second-field total 4 give
			// p_f_given_e = 0.25 and p_e_given_f = 0.5 when inverseDiscount is 0.
			double cJointDiscounted = cJoint;
			if (!useFloat) {
				cJointDiscounted = discounter.ComputeDiscountedCount((int)cJoint, rgsSrc.Length);
			}
			double p_f_given_e = cJointDiscounted / ((double)cMarginal + inverseDiscount);
			double p_e_given_f = cJointDiscounted / ((double)cConditional + inverseDiscount);
			string sLine = "";
			if (fPhraseCount) // this is just for debugging purposes
				sLine = $"{obj.sLhs} ||| {obj.sRhs} ||| {p_f_given_e:g4} {p_e_given_f:g4} {pwGtf:g4} {pwFtg:g4} 2.7 ||| {(int)cMarginal} {(int)cConditional} {(int)cJoint} ||| " +
						$"{obj.sAligns} ||| {obj.sOrients} ||| {es.ToString()}";
			else
				sLine = $"{obj.sLhs} ||| {obj.sRhs} ||| {p_f_given_e:g4} {p_e_given_f:g4} {pwGtf:g4} {pwFtg:g4} ||| " +
						$"{(int)cMarginal} {(int)cConditional} {(int)cJoint} ||| {obj.sAligns} ||| {obj.sOrients} ||| {es.ToString()}";
			// obj.iDiv2 marks the second divider of the input, which sits at the same place in
			// this line because the first two fields are unchanged. Searching from just past it
			// finds the end of the score block, so the two length scores are appended to the
			// scores.
			if (Param.UseTranslationLengthFeature) {
				// add score
				int divPos = FindDivider(sLine, obj.iDiv2 + 5);
				sLine = sLine.Insert(divPos, $" {lengthBetaBwd:g4} {lengthBetaFwd:g4}");
			}
			if (Param.UseSyntaxNGram) {
				sLine = sLine + OnePhrasePair.Div + obj.sPos;
			}
			return sLine;
		}

		// compute mean and variance from OneVarStats from an array of words, with variance bounded
		// this asserts that src and tgt phrases are independent
		// is not normalized to any target length
		public OneVarStats PhraseTranslationLength(string[] Words, Dictionary<string, OneVarStats> dict) {
			// Means and variances of independent per-word lengths add up. For example, words with
			// means 1.2 and 0.8 give mean 2.0; the variance is floored at minVar so the density
			// stays finite.
			double sum = 0.0;
			double var = 0.0;
			foreach (string word in Words) {
				// The indexer throws for a word that was never registered, which FinalizeFeatures
				// catches as a bad line.
				OneVarStats single = dict[word];
				sum += single.Mean;
				var += single.Var;
			}
			// bound var by minVar
			var = Math.Max(var, minVar);
			return new OneVarStats(1, sum, var);
		}

		// test if length is too large or too small compared to pruneRange * Stdev
		public bool AbnormalLength(OneVarStats normDist, int length) {
			// Bounds are floored before the comparison. For example, mean 3 and stdev 0.5 with
			// pruneRange 2 give the range [2, 4], so length 5 is abnormal and 4 is not.
			int iLower = (int)Math.Floor(normDist.Mean - pruneRange * normDist.Stdev);
			int iUpper = (int)Math.Floor(normDist.Mean + pruneRange * normDist.Stdev);
			return (length < iLower) || (length > iUpper);
		}

		/// <summary>
		/// Values fit in two bits, which EdgeSignature packs into one byte.
		/// </summary>
		public enum ElementsCrossed : byte {
			None = 0,
			Unaligned = 1,
			Aligned = 2,
		}

		/// <summary>
		/// Describes, for each direction, whether the source words beyond the last linked target
		/// word's span are absent, unaligned or include aligned words.
		/// </summary>
		public struct EdgeSignature {
			public ElementsCrossed ForwardCrossings;
			public ElementsCrossed BackwardCrossings;

			public EdgeSignature(string s) {
				int div = s.IndexOf('/');
				ForwardCrossings = (ElementsCrossed)int.Parse(s.Substring(0, div));
				BackwardCrossings = (ElementsCrossed)int.Parse(s.Substring(div + 1));
			}

			/// <summary>
			/// Inverse of AsByte: the low two bits are backward and the next two forward. For
			/// example, 9 decodes to forward 2 and backward 1.
			/// </summary>
			public EdgeSignature(byte b) {
				BackwardCrossings = (ElementsCrossed)(b % 4);
				b /= 4;
				ForwardCrossings = (ElementsCrossed)(b % 4);
			}

			/// <summary>
			/// Packs forward*4 + backward; for example, Aligned forward and Unaligned backward give
			/// 9, written "2/1" by ToString.
			/// </summary>
			public byte AsByte() {
				return (byte)((byte)ForwardCrossings * 4 + (byte)BackwardCrossings);
			}

			public override string ToString() {
				return string.Format("{0}/{1}", (byte)ForwardCrossings, (byte)BackwardCrossings);
			}
		}
		/// <summary>
		/// Alignment is "a-b" pairs separated by commas. At least one target position must carry a
		/// link, or the backward scan for the last linked target runs below zero and throws.
		/// </summary>
		public static EdgeSignature ComputeEdgeSignature(string sAlign, int iSrcLen, int iTgtLen) {
			List<Pair<int, int>> rgA = new List<Pair<int, int>>();
			foreach (string s in sAlign.Split(',')) {
				int iDiv = s.IndexOf('-');
				rgA.Add(new Pair<int, int>(int.Parse(s.Substring(0, iDiv)), int.Parse(s.Substring(iDiv + 1))));
			}
			var alignRanges = new AlignRanges(rgA, iSrcLen, iTgtLen);
			// Only the last target position with any link matters; unaligned trailing target words
			// are skipped.
			int iLast = iTgtLen - 1;
			while (alignRanges.Target[iLast].Empty)
				iLast--;
			EdgeSignature sig = new EdgeSignature();
			sig.ForwardCrossings = ElementsCrossed.None;
			// If that target word's farthest linked source is not the final source word, the words
			// past it are Unaligned, upgraded to Aligned if any of them has a link.
			if (alignRanges.Target[iLast].Max != iSrcLen - 1) {
				sig.ForwardCrossings = ElementsCrossed.Unaligned;
				for (int i = alignRanges.Target[iLast].Max + 1; i < iSrcLen; i++)
					if (!alignRanges.Source[i].Empty) {
						sig.ForwardCrossings = ElementsCrossed.Aligned;
						break;
					}
			}
			sig.BackwardCrossings = ElementsCrossed.None;
			// Mirrors the forward test on the left side, checking whether the nearest linked
			// source reaches position 0.
			if (alignRanges.Target[iLast].Min != 0) {
				sig.BackwardCrossings = ElementsCrossed.Unaligned;
				for (int i = alignRanges.Target[iLast].Min - 1; i >= 0; i--)
					if (!alignRanges.Source[i].Empty) {
						sig.BackwardCrossings = ElementsCrossed.Aligned;
						break;
					}
			}
			return sig;
		}
		/// <summary>
		/// Splits "3:0-0,1-1 1:0-1" into (3,"0-0,1-1") and (1,"0-1"); an entry without a colon gets
		/// weight 1, and a colon at position 0 is not treated as a separator.
		/// </summary>
		public static List<Pair<int, string>> ParseAlign(string sAlignAll) {
			List<Pair<int, string>> rgA = new List<Pair<int, string>>();
			foreach (string s in sAlignAll.Split(' ')) {
				int iWeight = 1;
				string sAlign = s;
				int iWeightSep = s.IndexOf(':');
				if (iWeightSep > 0) {
					iWeight = int.Parse(s.Substring(0, iWeightSep));
					sAlign = s.Substring(iWeightSep + 1);
				}
				rgA.Add(new Pair<int, string>(iWeight, sAlign));
			}
			return rgA;
		}

		/// <summary>
		/// Alignment pairs index rgsLhs by their first number and rgsRhs by their second.
		/// </summary>
		public void LexicalScores(string[] rgsLhs, string[] rgsRhs, string sAlign, IWordTranslationLexicon wtl, out double dFwdLex, out double dBwdLex) {
			List<Pair<int, int>> rgA = new List<Pair<int, int>>();
			foreach (string s in sAlign.Split(',')) {
				int iDiv = s.IndexOf('-');
				rgA.Add(new Pair<int, int>(int.Parse(s.Substring(0, iDiv)), int.Parse(s.Substring(iDiv + 1))));
			}
			dFwdLex = 1.0;
			// For each rhs word, its factor is the average probability over the lhs words linked
			// to it. For example, links with 0.4 and 0.2 give 0.3, and the phrase score is the
			// product of these factors.
			for (int j = 0; j < rgsRhs.Length; j++) {
				int nDenom = 0;
				double dNum = 0.0;
				foreach (Pair<int, int> pr in rgA) {
					if (pr.Second == j) {
						nDenom++;
						dNum += wtl.ProbTargetGivenSource(rgsLhs[pr.First], rgsRhs[j]);
					}
				}
				// An unlinked word uses its probability against sNull, so a phrase's score stays
				// defined when some words are unaligned.
				if (nDenom == 0) {
					dFwdLex *= wtl.ProbTargetGivenSource(sNull, rgsRhs[j]);
				} else {
					dNum    /= nDenom;
					dFwdLex *= dNum;
				}
			}
			dBwdLex = 1.0;
			// Mirror pass giving the lhs-side product with the rhs as the conditioning side.
			for (int j = 0; j < rgsLhs.Length; j++) {
				int nDenom = 0;
				double dNum = 0.0;
				foreach (Pair<int, int> pr in rgA) {
					if (pr.First == j) {
						nDenom++;
						dNum += wtl.ProbSourceGivenTarget(rgsLhs[j], rgsRhs[pr.Second]);
					}
				}
				if (nDenom == 0) {
					dBwdLex *= wtl.ProbSourceGivenTarget(rgsLhs[j], sNull);
				} else {
					dNum    /= nDenom;
					dBwdLex *= dNum;
				}
			}
		}

		/// <summary>
		/// Ordinal prefix test; a shorter s1 is never a match.
		/// </summary>
		private bool MyStartsWith(string s1, string s2) {
			if (s1.Length < s2.Length)
				return false;
			return string.CompareOrdinal(s1.Substring(0, s2.Length), s2) == 0;
		}

		/// <summary>
		/// Splits at the last tab, so the count is whatever follows it and earlier tabs stay in the
		/// key.
		/// </summary>
		public Pair<string, int> ParseCountSuffix(string s) {
			string sPre;
			int n = int.Parse(GetCountSuffix(s, out sPre));
			return new Pair<string, int>(sPre, n);
		}

		public Pair<string, float> ParseCountSuffixFloat(string s) {
			string sPre;
			float n = float.Parse(GetCountSuffix(s, out sPre));
			return new Pair<string, float>(sPre, n);
		}

		/// <summary>
		/// Both parts are trimmed; a line with no tab throws rather than being read as count zero.
		/// </summary>
		private string GetCountSuffix(string s, out string prefix) {
			int iABar = s.LastIndexOf('\t');
			if (iABar == -1) {
				throw new Exception("Failure in GetCountSuffix: line did not contain a tab!");
			}
			prefix = s.Substring(0, iABar).Trim();
			string suffix = s.Substring(iABar + 1).Trim();
			return suffix;
		}

		/// <summary>
		/// Sums counts over runs of equal keys, so the input must be sorted for equal keys to be
		/// adjacent. For example, (x,1),(x,2),(y,1) yields (x,3),(y,1); empty input yields nothing.
		/// </summary>
		public IEnumerable<Pair<string, int>> SumCounts(IEnumerable<Pair<string, int>> e) {
			IEnumerator<Pair<string, int>> en = e.GetEnumerator();
			if (en.MoveNext()) {
				string sCur = en.Current.First;
				int iSum = en.Current.Second;
				
				while (en.MoveNext()) {
					Pair<string, int> p = en.Current;
					if (string.CompareOrdinal(sCur, p.First) != 0) {
						yield return new Pair<string, int>(sCur, iSum);
						sCur = p.First;
						iSum = 0;
					}
					iSum += p.Second;
				}
				yield return new Pair<string, int>(sCur, iSum);
			}
		}

		/// <summary>
		/// Float twin of the integer summer, with the same run-grouping rule.
		/// </summary>
		public IEnumerable<Pair<string, float>> SumCounts(IEnumerable<Pair<string, float>> e) {
			IEnumerator<Pair<string, float>> en = e.GetEnumerator();
			if (en.MoveNext()) {
				string sCur = en.Current.First;
				float fSum = en.Current.Second;

				while (en.MoveNext()) {
					Pair<string, float> p = en.Current;
					if (string.CompareOrdinal(sCur, p.First) != 0) {
						yield return new Pair<string, float>(sCur, fSum);
						sCur = p.First;
						fSum = 0;
					}
					fSum += p.Second;
				}
				yield return new Pair<string, float>(sCur, fSum);
			}
		}


		/// <summary>
		/// Groups the summed pairs by their first field and writes each pair with its joint count
		/// and the group's total. The first two fields are swapped on output so the next sort
		/// groups by the other side.
		/// </summary>
		public void Merge1(string sPass1Sorted, string sPass2, string sSampleFile, bool fCompressed) {
			Queue<Pair<string, int>> q = new Queue<Pair<string, int>>();
			string sPrev = null;

			// Keeps a sample of group-start keys; it is written only when a sample file name is
			// given.
			SamplingCollection<string> sc = new SamplingCollection<string>(100);

			using (StreamWriter sw = GZHelper.OpenWriter(sPass2, ptEncoding, fCompressed)) {
				int iCount = 0;
				// Chain: parse tab counts, sum identical lines, then collapse each pair's
				// alignment and orientation variants into one line.
				foreach (Pair<string, int> t in PredomAlign(SumCounts(FileEnum.GetLines(sPass1Sorted, ptEncoding, fCompressed).Map(ParseCountSuffix)))) {
					// SamePrefix with a null sPrev is false, so the first item starts a group and
					// its DrainQueue call sees an empty queue with total zero.
					if (!SamePrefix(t.First, sPrev)) {
						sc.AddToSample(sPrev);
						DrainQueue(sw, q, iCount);
						sPrev = t.First;
						iCount = 0;
					}
					q.Enqueue(t);
					iCount += t.Second;
				}
				DrainQueue(sw, q, iCount);
			}
			if (sSampleFile != null) {
				WriteSampleFile(sSampleFile, ptEncoding, fCompressed, sc);
			}
		}

		// float version
		public void Merge1Float(string sPass1Sorted, string sPass2, string sSampleFile, bool fCompressed) {
			// Float twin of Merge1; counts are summed and written as float strings.
			Queue<Pair<string, float>> q = new Queue<Pair<string, float>>();
			string sPrev = null;

			SamplingCollection<string> sc = new SamplingCollection<string>(100);

			using (StreamWriter sw = GZHelper.OpenWriter(sPass2, ptEncoding, fCompressed)) {
				float fCount = 0;
				foreach (Pair<string, float> t in PredomAlign(SumCounts(FileEnum.GetLines(sPass1Sorted, ptEncoding, fCompressed).Map(ParseCountSuffixFloat)))) {
					if (!SamePrefix(t.First, sPrev)) {
						sc.AddToSample(sPrev);
						DrainQueue(sw, q, fCount);
						sPrev = t.First;
						fCount = 0;
					}
					q.Enqueue(t);
					fCount += t.Second;
				}
				DrainQueue(sw, q, fCount);
			}
			if (sSampleFile != null) {
				WriteSampleFile(sSampleFile, ptEncoding, fCompressed, sc);
			}
		}

		/// <summary>
		/// Everything from the first " ||| " on is cut off, so only the first field is written,
		/// followed by an empty field marker.
		/// </summary>
		private void WriteSampleFile(string sSampleFile, Encoding ptEncoding, bool fCompressed, SamplingCollection<string> sc) {
			using (StreamWriter sw = GZHelper.OpenWriter(sSampleFile, ptEncoding, fCompressed)) {
				foreach (string sLine in sc.SampledSet) {
					// remove counts
					int iCount = sLine.IndexOf(" ||| ");
					string sOut = sLine;
					if (iCount != -1) {
						sOut = sLine.Substring(0, iCount);
					}
					sw.WriteLine(sOut + " ||| ");
				}
			}
		}

		/// <summary>
		/// True only when both strings agree up to and including the first "|||". For example, "a b
		/// ||| x" and "a b ||| y" match, while "a ||| x" and "a b ||| x" differ; null or empty
		/// input is never a match.
		/// </summary>
		private bool SamePrefix(string p, string sCur) {
			if (string.IsNullOrEmpty(p) || string.IsNullOrEmpty(sCur)) {
				return false;
			}
			int iMatched = 0;
			for (int i = 0, cp = Math.Min(p.Length, sCur.Length); i < cp; i++) {
				if (p[i] != sCur[i]) {
					return false;
				}
				if (p[i] == '|') {
					iMatched++;
				} else {
					iMatched = 0;
				}
				if (iMatched == 3) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Writes every queued pair of one group with its joint count followed by the group total;
		/// iCount is that total.
		/// </summary>
		private void DrainQueue(StreamWriter sw, Queue<Pair<string, int>> q, int iCount) {
			// Returns without writing or clearing when the total is zero, which is the case on the
			// first call before any group exists.
			if (iCount == 0) {
				return;
			}
			if (Param.PruneDeletionSingletons) {
				// A phrase pair gets a singleton tag if:
				// * Its count is one and
				// * there's another phrase pair that is more frequent that contains this phrase pair
				// By going in decreasing count order, the toplevel phrase pairs are processed first.
				var ht      = new HashTrie();
				var d = new AutoInitDict<int, int>(0);

				// Going from most to least frequent lets phrases with count above 5 enter the trie
				// before any singleton is checked against them.
				foreach (Pair<string, int> t in q.OrderByDescending(x => x.Second)) {
					ParseLine(t.First, out string sTgt, out string sSrc, out string sAlign);
					string sTag = "";
					int[] toks  = sTgt.Split(' ').Select(s => m_vocab.Encode(s)).ToArray();
					// A pair seen once is tagged " X" when some contiguous span of its words
					// equals a phrase already stored from this group with count above 5. For
					// example, with "the house" stored at 9, a singleton "the house ." is tagged.
					if (t.Second == 1 && MaxCountSubstring(ht, d, toks).Value > 5) {
						sTag = " X";
					}
					// Stores the phrase's full word path with its count; prefixes along the path
					// keep count 0 unless stored themselves.
					if (t.Second > 5) {
						int node = toks.Aggregate( ht.Root, (cur, id) => ht.Add(cur, id));
						d[node] = t.Second;
					}

					// The tag follows the total, so the line ends in "X", which DrainQueue2 later
					// uses to drop it.
					WritePhrase(sw, sTgt, sSrc, sAlign, t.Second.ToString(), iCount + sTag);
				}
				q.Clear();
			} else {
				// Without singleton pruning, the queue keeps its arrival order, which is sorted
				// order.
				while (q.Count > 0) {
					Pair<string, int> t = q.Dequeue();
					ParseLine(t.First, out string sLhs, out string sRhs, out string sAlign);
					WritePhrase(sw, sLhs, sRhs, sAlign, t.Second.ToString(), iCount.ToString());
				}
			}
		}

		private void DrainQueue(StreamWriter sw, Queue<Pair<string, float>> q, float fCount) {
			if (fCount == 0) {
				return;
			}
			if (Param.PruneDeletionSingletons) {
				// A phrase pair gets a singleton tag if:
				// * Its count is one and
				// * there's another phrase pair that is more frequent that contains this phrase pair
				// By going in decreasing count order, the toplevel phrase pairs are processed first.
				var ht = new HashTrie();
				var d = new AutoInitDict<int, float>(0);
				foreach (Pair<string, float> t in q.OrderByDescending(x => x.Second)) {
					ParseLine(t.First, out string sTgt, out string sSrc, out string sAlign);
					string sTag = "";
					int[] toks = sTgt.Split(' ').Select(s => m_vocab.Encode(s)).ToArray();
					// Float version tags at counts up to 1 rather than exactly 1, since fractional
					// counts can fall below one.
					if (t.Second <= 1 && MaxCountSubstring(ht, d, toks).Value > 5) {
						sTag = " X";
					}
					if (t.Second > 5) {
						int node = toks.Aggregate(ht.Root, (cur, id) => ht.Add(cur, id));
						d[node] = t.Second;
					}
					WritePhrase(sw, sTgt, sSrc, sAlign, t.Second.ToString(), fCount + sTag);
				}
				q.Clear();
			} else {
				while (q.Count > 0) {
					Pair<string, float> t = q.Dequeue();
					ParseLine(t.First, out string sLhs, out string sRhs, out string sAlign);
					WritePhrase(sw, sLhs, sRhs, sAlign, t.Second.ToString(), fCount.ToString());
				}
			}
		}

		/// <summary>
		/// The first field goes to sRhs and the second to sLhs, so callers passing (sTgt, sSrc)
		/// receive the second field as sTgt.
		/// </summary>
		private void ParseLine(string phraseLine, out string sLhs, out string sRhs, out string sAlign) {
			int iDiv1 = FindDivider(phraseLine);
			int iDiv2 = FindDivider(phraseLine, iDiv1 + DIV_LEN);
			sRhs  = phraseLine.Substring(0, iDiv1);
			sLhs  = phraseLine.Substring(iDiv1 + DIV_LEN, iDiv2 - iDiv1 - DIV_LEN);
			sAlign = phraseLine.Substring(iDiv2 + DIV_LEN);
		}
		/// <summary>
		/// Writes the two phrases in the order given; with ParseLine's outputs this puts the former
		/// second field first.
		/// </summary>
		private void WritePhrase(StreamWriter sw, string sLhs, string sRhs, string sAlign, string count, string marginalCount) {
			sw.WriteLine($"{sLhs} ||| {sRhs} ||| {sAlign} ||| {count} {marginalCount}");
		}

		/*
		 *  return The most frequent substring in words that contains all the given character positions.
		 *               Returns the count and a (start,end) pair, where end is not inclusive.
		 */
		[CLSCompliant(false)]
		public static Argmax<int, Range<int>> MaxCountSubstring(HashTrie ht, AutoInitDict<int, int> d, int[] words) {
			// Tries every start position and walks the trie as far as the words allow. Count 0
			// with an empty range is the result when nothing matches, and ranges exclude their
			// end.
			var arg = new Argmax<int, Range<int>>();
			arg.Update(0, new Range<int>());
			for (int i = 0; i < words.Length; i++) {
				int cur = ht.Root;
				for (int j = i; j < words.Length; j++) {
					cur = ht.Walk(cur, words[j]);
					if (cur == ht.Nil) break;
					arg.Update(d[cur], new Range<int>(i, j + 1));
				}
			}
			return arg;
		}
		/// <summary>
		/// Float-count twin; only the count type differs.
		/// </summary>
		[CLSCompliant(false)]
		public static Argmax<float, Range<int>> MaxCountSubstring(HashTrie ht, AutoInitDict<int, float> d, int[] words) {
			var arg = new Argmax<float, Range<int>>();
			arg.Update(0.0f, new Range<int>());
			for (int i = 0; i < words.Length; i++) {
				int cur = ht.Root;
				for (int j = i; j < words.Length; j++) {
					cur = ht.Walk(cur, words[j]);
					if (cur == ht.Nil) break;
					arg.Update(d[cur], new Range<int>(i, j + 1));
				}
			}
			return arg;
		}
		/// <summary>
		/// Joins the pair with its alignment and orientation histograms, each as "count:value"
		/// items, and adds the syntax histogram only when syntax n-grams are on.
		/// </summary>
		private string TargetSourceLine(string sCurPair, Counter<string> csAlign, Counter<int> ciOrient, Counter<string> csSync) {
			string a = $"{sCurPair}{OnePhrasePair.Div}{CounterToString(csAlign)}{OnePhrasePair.Div}{CounterToString(ciOrient)}";
			if (Param.UseSyntaxNGram) {
				a += OnePhrasePair.Div + CounterToString(csSync);
			}
			return a;
		}

		private string fTargetSourceLine(string sCurPair, FractionalCounter<string> csAlign, FractionalCounter<int> ciOrient, FractionalCounter<string> csSync) {
			string a = $"{sCurPair}{OnePhrasePair.Div}{CounterToString(csAlign)}{OnePhrasePair.Div}{CounterToString(ciOrient)}";
			if (Param.UseSyntaxNGram) {
				a += OnePhrasePair.Div + CounterToString(csSync);
			}
			return a;
		}

		/// <summary>
		/// Merges consecutive lines that share the same pair but differ in alignment, orientation
		/// or syntax into one line carrying histograms, summing their counts.
		/// </summary>
		private IEnumerable<Pair<string, int>> PredomAlign(IEnumerable<Pair<string, int>> e) {
			string sCurPair = "";
			int iSum = 0;
			var csAlign = new Counter<string>();
			var ciOrient = new Counter<int>();
			var csSynCounter = new Counter<string>();
			foreach (Pair<string, int> p in e) {
				string sPair, sAlign, sSync;
				int iOrient;
				try {
					SplitApart(p.First, out sPair, out sAlign, out iOrient, out sSync);
				} catch (Exception ex) {
					Logger.WriteLine("ContextID:{0}\tERROR: {1}", m_contextId, ex.ToString());
					continue;
				}
				// A line whose orientation fails to parse comes back from SplitApart with empty
				// fields and is counted under an empty pair.
				if (string.CompareOrdinal(sPair, sCurPair) != 0) {
					if (iSum > 0) {
						yield return new Pair<string, int>(TargetSourceLine(sCurPair, csAlign, ciOrient, csSynCounter), iSum);
					}
					sCurPair = sPair;
					csAlign.Clear();
					ciOrient.Clear();
					csSynCounter.Clear();
					iSum = 0;
				}
				iSum += p.Second;
				csAlign.Increment(sAlign, p.Second);
				ciOrient.Increment(iOrient, p.Second);
				csSynCounter.Increment(sSync, p.Second);
			}
			if (iSum > 0) {
				yield return new Pair<string, int>(TargetSourceLine(sCurPair, csAlign, ciOrient, csSynCounter), iSum);				
			}
		}

		/// <summary>
		/// Float version uses a first-item flag instead of a positive-sum check, so a group is
		/// emitted even when its float total is zero.
		/// </summary>
		private IEnumerable<Pair<string, float>> PredomAlign(IEnumerable<Pair<string, float>> e) {
			string sCurPair = "";
			bool fFirst = true;
			float fSum = 0.0f;
			var csAlign = new FractionalCounter<string>();
			var ciOrient = new FractionalCounter<int>();
			var csSynCounter = new FractionalCounter<string>();
			foreach (Pair<string, float> p in e) {
				string sPair, sAlign, sSync;
				int iOrient;
				try {
					SplitApart(p.First, out sPair, out sAlign, out iOrient, out sSync);
				} catch (Exception ex) {
					Logger.WriteLine("ContextID:{0}\tERROR: {1}", m_contextId, ex.ToString());
					continue;
				}
				// Seeds the first group directly; later groups are flushed when the pair text
				// changes.
				if (fFirst) {
					fFirst = false;
					sCurPair = sPair;
					csAlign.Increment(sAlign, p.Second);
					ciOrient.Increment(iOrient, p.Second);
					csSynCounter.Increment(sSync, p.Second);
					fSum = p.Second;
				} else {
					if (string.CompareOrdinal(sPair, sCurPair) != 0) {
						yield return new Pair<string, float>(fTargetSourceLine(sCurPair, csAlign, ciOrient, csSynCounter), fSum);
						sCurPair = sPair;
						csAlign.Clear();
						ciOrient.Clear();
						csSynCounter.Clear();
						fSum = 0.0f;
					}
					fSum += p.Second;
					csAlign.Increment(sAlign, p.Second);
					ciOrient.Increment(iOrient, p.Second);
					csSynCounter.Increment(sSync, p.Second);
				}
			}
			if (!fFirst) { // make sure the counter is not empty
				yield return new Pair<string, float>(fTargetSourceLine(sCurPair, csAlign, ciOrient, csSynCounter), fSum);
			}
		}

		/// <summary>
		/// Items are "value:key" strings sorted by OrdinalComparer(1) and joined with spaces,
		/// giving output such as "3:0-0 1:0-1".
		/// </summary>
		public static string CounterToString<T, V>(Dictionary<T, V> c) {
			List<string> l = c.Select(x => $"{x.Value}:{x.Key}").ToList();
			l.Sort(new OrdinalComparer(1));
			return string.Join(" ", l.ToArray());
		}

		/// <summary>
		/// Missing dividers throw, which PredomAlign catches and skips. A failed substring or
		/// number parse is logged here and returns empty fields instead.
		/// </summary>
		private void SplitApart(string s, out string sPair, out string sAlign, out int iOrient, out string sSync) {
			sSync = string.Empty;
			int d = SecondDiv(s);
			if (d == -1) {
				throw new Exception("(SecondDiv) ill formed line: " + s);
			}
			int e = FindDivider(s, d + 5);
			if (e == -1) {
				throw new Exception("(ThirdDiv) ill formed line: " + s);
			}
			int f = -1;
			if (Param.UseSyntaxNGram) {
				f = FindDivider(s, e + 5);
				if (f == -1) {
					throw new Exception("(FourthDiv) ill formed line: " + s);
				}
			}
			// The constant 5 here and in the divider searches is the length of " ||| ".
			try {
				sPair = s.Substring(0, d);
				sAlign = s.Substring(d + 5, e - d - 5);
				if (f == -1) {
					iOrient = int.Parse(s.Substring(e + 5));
				} else {
					iOrient = int.Parse(s.Substring(e + 5, f - e - 5));
					sSync = s.Substring(f + 5);
				}
			} catch (Exception ee) {
				Logger.WriteLine("ContextID:{0}\tIgnored exception {1}", m_contextId, ee.ToString());
				sPair = "";
				sAlign = "";
				iOrient = 0;
				sSync = "";
			}
		}

		/// <summary>
		/// Compares the text before the second divider; differing divider positions decide at once.
		/// </summary>
		private bool SamePair(string s1, string s2) {
			int p1 = SecondDiv(s1), p2 = SecondDiv(s2);
			if (p1 != p2)
				return false;
			return string.CompareOrdinal(s1.Substring(0, p1), s2.Substring(0, p2)) == 0;
		}

		/// <summary>
		/// Returns -1 when either divider is absent, because FindDivider passes -1 through.
		/// </summary>
		public static int SecondDiv(string s) {
			return FindDivider(s, FindDivider(s) + 5);
		}

		public static int FindDivider(string s) {
			return FindDivider(s, 0);
		}
		
		/// <summary>
		/// Searches for " ||| " from iPos. The loop stops six characters before the end, so a
		/// divider must have at least one character after it to be found.
		/// </summary>
		public static int FindDivider(string s, int iPos) {
			if (iPos == -1)
				return -1;
			for (int i = iPos; i < s.Length - 5; i++)
				if (s[i] == ' ' && s[i + 1] == '|' && s[i + 2] == '|' && s[i + 3] == '|' && s[i + 4] == ' ')
					return i;
			return -1;
		}

		public void Merge2(string sPass2Sorted, string sPhraseCountsFile, bool fCompressed) {
			Merge2(sPass2Sorted, sPhraseCountsFile, fCompressed, false);
		}

		/// <summary>
		/// Groups lines by first field, sums their joint counts and appends that total to each line
		/// of the group.
		/// </summary>
		public void Merge2(string sPass2Sorted, string sPhraseCountsFile, bool fCompressed, bool useFloat) {
			IEnumerable<string> e = FileEnum.GetLines(sPass2Sorted, ptEncoding, fCompressed);
			var q = new Queue<string>();
			string sCurRHS = null;

			using (var sw = GZHelper.OpenWriter(sPhraseCountsFile, ptEncoding, fCompressed)) {
				// The total is held as a float in both modes, so integer totals are printed
				// through float formatting.
				float iCount = useFloat ? 0 : 0;
				foreach (string s in e) {
					// A group is the run of sorted lines sharing text up to the first "|||".
					if (!SamePrefix(s, sCurRHS)) {
						DrainQueue2(sw, q, iCount);
						sCurRHS = s;
						iCount = useFloat ? 0 : 0;
					}
					q.Enqueue(s);
					// Lines tagged " X" are still added into the group total before DrainQueue2
					// drops them.
					iCount += useFloat ? JointCountFloat(s) : JointCount(s);
				}
				DrainQueue2(sw, q, iCount);
			}
		}

		/// <summary>
		/// Reads the joint count that Merge1 placed after the last divider, ahead of its total.
		/// </summary>
		private int JointCount(string s) {
			int iLastSpace = -1;
			int iFirstColon = JointCountParseLine(s, out iLastSpace);
			return int.Parse(s.Substring(iFirstColon + 1, iLastSpace - iFirstColon - 1));
		}

		private float JointCountFloat(string s) {
			int iLastSpace = -1;
			int iFirstColon = JointCountParseLine(s, out iLastSpace);
			return float.Parse(s.Substring(iFirstColon + 1, iLastSpace - iFirstColon - 1));
		}

		/// <summary>
		/// Scans backward until the character before the cursor is "|". The leftmost space seen
		/// after that divider marks the end of the joint count; for "... ||| 4 9", the substring is
		/// "4".
		/// </summary>
		private int JointCountParseLine(string s, out int iLastSpace) {
			iLastSpace = -1;
			int iFirstColon = s.Length - 1;
			// The space right after the divider is never recorded, because the loop breaks on it
			// before the space test.
			for (; iFirstColon > 0; iFirstColon--) {
				if (s[iFirstColon - 1] == '|') {
					break;
				} else if (s[iFirstColon] == ' ') {
					iLastSpace = iFirstColon;
				}
			}
			if (iFirstColon == 0 || iLastSpace == -1) {
				throw new Exception("no joint count in line " + s);
			}
			return iFirstColon;
		}

		private void DrainQueue2(StreamWriter sw, Queue<string> q, int iCount) {
			DrainQueue2(sw, q, iCount.ToString());
		}

		private void DrainQueue2(StreamWriter sw, Queue<string> q, float fCount) {
			DrainQueue2(sw, q, fCount.ToString());
		}

		/// <summary>
		/// With singleton pruning on, lines whose last character is "X" are dropped here; other
		/// lines get the total appended after a space.
		/// </summary>
		private void DrainQueue2(StreamWriter sw, Queue<string> q, string sCount) {
			while (q.Count > 0) {
				string t = q.Dequeue();
				if (!Param.PruneDeletionSingletons || t[t.Length - 1] != 'X') {
					sw.WriteLine(t + " " + sCount);
				}
			}
		}

		/// <summary>
		/// Opens a writer in the table encoding for a phrase-count file path; whether it compresses
		/// depends on GZHelper's handling of the name.
		/// </summary>
		public static StreamWriter GetPhraseCountsWriter(string sPhrasePairFile) {
			return GZHelper.OpenWriterMaybeGZ(sPhrasePairFile, ptEncoding);
		}

		/// <summary>
		/// When true, FinalizePhrasePair writes a fifth constant score of 2.7 in a debug layout.
		/// </summary>
		public static readonly bool fPhraseCount = false;

		private static readonly int DIV_LEN = OnePhrasePair.Div.Length;
		/// <summary>
		/// Token that stands for an unaligned word in lexical scoring and in the word lexicon.
		/// </summary>
		public static readonly string sNull = "[NULL]";
		/// <summary>
		/// UTF-8 without a byte-order mark, so the first line of each file sorts and parses like
		/// every other line.
		/// </summary>
		public static readonly Encoding ptEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

		// minimum variance to prevent infinite numerical density
		public static readonly double minVar  = 0.01;

		// prune outside [mean-n*var, mean+n*var]
		public static readonly double pruneRange  = 2.0;

		/// <summary>
		/// True only for a name ending in ".list", in any case, that also exists on disk; anything
		/// else is read as a single alignment file.
		/// </summary>
		public static bool IsList(string bidiFile) {
			return !string.IsNullOrEmpty(bidiFile) && bidiFile.ToLower().EndsWith(".list") && File.Exists(bidiFile);
		}

		/// <summary>
		/// Produces "first ||| second ||| alignment ||| orientation[ ||| pos]" followed by a tab
		/// and the joint count. Only the last key of each dictionary is used, which suffices when
		/// each holds one entry.
		/// </summary>
		public string InitialOutput(OnePhrasePair sPhrase) {
			// assume one alignment
			string sAlign = "";
			foreach (string s in sPhrase.sAlign.Keys) {
				sAlign = s;
			}

			int iOrient = 0;
			foreach (Orientation o in sPhrase.sOrient.Keys) {
				iOrient = (byte)o;
			}

			string sFirst = $"{sPhrase.sTgt}{OnePhrasePair.Div}{sPhrase.sSrc}{OnePhrasePair.Div}{sAlign}{OnePhrasePair.Div}{iOrient}";
			if (Param.UseSyntaxNGram) {
				string sSync = null;
				foreach (string s in sPhrase.sPos.Keys) {
					sSync = s;
				}
				sFirst = sFirst + OnePhrasePair.Div + sSync;
			}
			// The tab-separated count is what ParseCountSuffix later splits off at the last tab.
			sFirst += string.Format("\t{0}", sPhrase.iJoint);
			return sFirst;
		}

		/// <summary>
		/// Lazy iterator: the per-word length files are written only after the caller enumerates
		/// every alignment.
		/// </summary>
		public IEnumerable<OnePhrasePair> EnumGetAllPhrases(IEnumerable<WordAlignedPair> alignments, IPhraseExtractor ipe, ISizeChecker isc, int weight) {
			foreach (WordAlignedPair ap in alignments) {
				// get translation length stats for serial phrase table build
				if (Param.UseTranslationLengthFeature || Param.PruneTranslationLength) {
					if (!Param.UseDryadLinq) {
						// Every token is registered before its phrases are extracted, so
						// AddTranslationLength's indexer always finds it.
						for (int i = 0; i < ap.SourceTokens; i++) {
							string s = ap.Source(i);
							if (!m_SrcTransLength.ContainsKey(s)) {
								m_SrcTransLength[s] = new OneVarStats();
							}
						}
						for (int i = 0; i < ap.TargetTokens; i++) {
							string s = ap.Target(i);
							if (!m_TgtTransLength.ContainsKey(s)) {
								m_TgtTransLength[s] = new OneVarStats();
							}
						}
					}
				}

				foreach (OnePhrasePair pr in ExtractPhrases(ipe, isc, ap, weight)) {
					yield return pr;
				}
			}
			// write out the translation length stats
			if (Param.UseTranslationLengthFeature || Param.PruneTranslationLength) {
				// The files are written at the end because the statistics are complete only after
				// all alignments are seen.
				if (!Param.UseDryadLinq) { // not suitable for LINQ
					WriteWordTranslationLength(m_SrcTransLength, sFilenameSourceTranslationLength);
					WriteWordTranslationLength(m_TgtTransLength, sFilenameTargetTranslationLength);
				}
			}
		}

		/// <summary>
		/// Expects "word count mean variance" per line; lines without exactly four tokens are
		/// skipped, and a repeated word keeps its last line.
		/// </summary>
		public static Dictionary<string, OneVarStats> LoadWordTranslationLength(string sFile, double minVar) {
			Dictionary<string, OneVarStats> dict = new Dictionary<string, OneVarStats>();
			using (var sr = new StreamReader(sFile, Encoding.UTF8)) {
				string line;
				while ((line = sr.ReadLine()) != null) {
					string[] toks = WhitespaceTokenize.TokenizeToArray(line);
					if (toks.Length == 4) {
						int    iCount = int.Parse(toks[1], CultureInfo.InvariantCulture);
						double dMean  = double.Parse(toks[2], CultureInfo.InvariantCulture);
						double dVar   = double.Parse(toks[3], CultureInfo.InvariantCulture);
						// The negative check below changes anything only when the caller passes a
						// negative minVar.
						dVar = Math.Max(dVar, minVar);
						if (dVar < 0.0) {
							dVar = 0.0;
						}
						OneVarStats dist = new OneVarStats(iCount, dMean, dVar);
						dict[toks[0]] = dist;
					}
				}
			}
			return dict;
		}

		/// <summary>
		/// Writes one line per word in word order so the file is stable across runs; its format
		/// matches what LoadWordTranslationLength reads.
		/// </summary>
		public static void WriteWordTranslationLength(Dictionary<string, OneVarStats> TransLength, string sFilename) {
			using (var sw = new StreamWriter(sFilename, false, Encoding.UTF8)) {
				var l = new List<Pair<string, OneVarStats>>();
				foreach (string sW in TransLength.Keys) {
					OneVarStats o = TransLength[sW];
					l.Add(new Pair<string, OneVarStats>(sW, o));
				}
				l.Sort(new FirstPairComparer<string, OneVarStats>());
				foreach (Pair<string, OneVarStats> pr in l) {
					string       sW = pr.First;
					OneVarStats  o  = pr.Second;
					// A word that never appeared in a kept phrase has count 0, and its mean is
					// written as 0.
					if (o.Count == 0) {
						// fix count = 0 write 0, 0
						sw.WriteLine("{0} 0 {1:g4} {2:g4}", sW, 0.0, o.Var);
					} else {
						sw.WriteLine("{0} {1} {2:g4} {3:g4}", sW, o.Count, o.Mean, o.Var);
					}
				}
			}
			Logger.WriteLine("TransLength info for {0} unique words in {1}", TransLength.Count, sFilename);
		}


		/// <summary>
		/// Yields only extracted pairs that fit the size limits and survive WritePhrase's filters.
		/// </summary>
		public IEnumerable<OnePhrasePair> ExtractPhrases(IPhraseExtractor ipe, ISizeChecker isc, WordAlignedPair a, int weight) {
			var arFull = new AlignRanges(a);
			isc.NewAlignment(a);
			// Corner data is built only for hierarchical reordering, the only orientation path
			// that uses it.
			PhraseCorners pc = Param.HierarchicalLexReordering ? new PhraseCorners(ipe, a) : null;
			foreach (PhraseBound pb in ipe.Phrases(a, isc, true)) {
				if (isc.FitsWithinLimits(a, pb)) {
					OnePhrasePair ret = WritePhrase(a, arFull, pb, pc, weight);
					if (ret != null) {
						if (Param.UseTranslationLengthFeature || Param.PruneTranslationLength) {
							if (!Param.UseDryadLinq) {
								// Statistics are added only for kept pairs, once per occurrence,
								// so frequent phrases weigh more.
								AddTranslationLength(a, pb);  // serial phrase table only when .Add() is called
							}
						}
						yield return ret;
					}
				}
			}
		}

		/// <summary>
		/// Each source word gets the target-to-source length ratio and each target word the
		/// inverse. For example, 2 source and 3 target words give 1.5 per source word and about
		/// 0.667 per target word.
		/// </summary>
		protected void AddTranslationLength(WordAlignedPair a, PhraseBound pb) {
			int srcLen = pb.Source.Second - pb.Source.First; // length of source phrase
			int tgtLen = pb.Target.Second - pb.Target.First; // length of target phrase
			double srcPerTgt = (double)tgtLen / (double)srcLen; // target translation length of a source word in the phrase
			double tgtPerSrc = (double)srcLen / (double)tgtLen; // source translation length of a target word in the phrase

			for (int idx = pb.Source.First; idx < pb.Source.Second; idx++) {
				string word = a.Source(idx);
				m_SrcTransLength[word].AddItem(srcPerTgt);
			}
			for (int idx = pb.Target.First; idx < pb.Target.Second; idx++) {
				string word = a.Target(idx);
				m_TgtTransLength[word].AddItem(tgtPerSrc);
			}
		}

		/// <summary>
		/// Returns null for pairs that would break the " ||| " line format or fail LikeIt. Only
		/// LikeIt failures count in DontLike.
		/// </summary>
		public OnePhrasePair WritePhrase(WordAlignedPair a, AlignRanges ar,
        PhraseBound pb, PhraseCorners pc, int weight) {
			string sSrc = GetSourcePhrase(a, pb.Source);
			Tuple<string, string> posTgt = GetTargetPhraseWithPos(a, pb.Target);
			string sTgt = posTgt.Item1;
			// A phrase containing "|||" would corrupt every later split on the field divider.
			if (sSrc.Contains("|||") || sTgt.Contains("|||")) {
				return null;
			}

			// Like and DontLike count phrase pair extractions, not distinct pairs.
			if (!LikeIt(a, pb, sSrc, sTgt)) {
				DontLike++;
				return null;
			}
			Like++;

			string sAlign = GetAlign(a, pb);
			// Only the forward orientation is computed here.
			Orientation o = Param.HierarchicalLexReordering ? GetHierOrientation(ar, pb, pc, true) : GetOrientation(ar, pb);
			return new OnePhrasePair(sSrc, sTgt, sAlign, o, posTgt.Item2, weight);
		}

		/// <summary>
		/// Upgrades a plain Monotone result to MonotoneGlobal when the corners report the cell
		/// before the phrase as globally monotone.
		/// </summary>
		private Orientation GetHierOrientation(AlignRanges ar, PhraseBound pb, PhraseCorners pc, bool forward) {
			Orientation ori = GetHierOrientation(ar, pb, pc, forward, false);
			if (ori == Orientation.Monotone) {
				if (forward && pc.IsGloballyMonotone(pb.Target.First - 1, pb.Source.First - 1))
					ori = Orientation.MonotoneGlobal;
			}
			return ori;
		}

		/// <summary>
		/// Tests whether a phrase block ends at the diagonal neighbor (Monotone) or the
		/// anti-diagonal neighbor (Swap) of the phrase's corner. Otherwise it tests which side of
		/// the phrase the nearest block before it lies on.
		/// </summary>
		private Orientation GetHierOrientation(AlignRanges ar, PhraseBound pb, PhraseCorners pc, bool forward, bool local) {
			int tf = pb.Target.First;
			int tl = pb.Target.Second - 1;
			int sf = pb.Source.First;
			int sl = pb.Source.Second - 1;

			// Check for monotonicity and DB orientation:
			if ((forward && pc.HasPhraseAt(tf - 1, sf - 1, PhraseEdge.bottom, local)) ||
				(!forward && pc.HasPhraseAt(tl + 1, sl + 1, PhraseEdge.top, local)))
				return Orientation.Monotone;

			// Check for swap orientation:
			if ((forward && pc.HasPhraseAt(tf - 1, sl + 1, PhraseEdge.bottom, local)) ||
				(!forward && pc.HasPhraseAt(tl + 1, sf - 1, PhraseEdge.top, local)))
				return Orientation.Swap;

			// Check for discontinuity:
			PhraseBound? boundV = forward ? pc.PhraseBoundAt(tf - 1, PhraseEdge.bottom, local) : pc.PhraseBoundAt(tl + 1, PhraseEdge.top, local);
			// No block touching the previous target row counts as forward discontinuity.
			if (boundV == null)
				return Orientation.DiscontinuousForward;
			Pair<int, int> srcPair = boundV.Value.Source;
			// A neighboring block starting to the left of this phrase's source is forward;
			// otherwise it is backward.
			if ((forward && srcPair.First < sf) || (!forward && srcPair.Second - 1 > sl))
				return Orientation.DiscontinuousForward;

			// Else:
			return Orientation.DiscontinuousBackward;
		}

		/// <summary>
		/// Orientation is decided relative to the nearest aligned target word before the phrase,
		/// using that word's source span.
		/// </summary>
		private Orientation GetOrientation(AlignRanges ar, PhraseBound pb) {
			int iTgt = pb.Target.First - 1;
			// Unaligned target words directly before the phrase are skipped.
			while (iTgt >= 0 && ar.Target[iTgt].Empty)
				iTgt--;
			// No aligned target word before the phrase: ForwardAdjacent at source start, otherwise
			// a jump graded by whether earlier source words are linked.
			if (iTgt == -1) {
				if (pb.Source.First == 0) {
					if (pb.Target.First != 0)
						return Orientation.ForwardAdjacent;
					return Orientation.ForwardAdjacent;
				}
				// JumpWillBeAligned means a skipped source word links to a target at or after the
				// phrase end.
				for (int i = pb.Source.First - 1; i >= 0; i--)
					if (!ar.Source[i].Empty && ar.Source[i].Max >= pb.Target.Second)
						return Orientation.ForwardJumpWillBeAligned;
				for (int i = pb.Source.First - 1; i >= 0; i--)
					if (!ar.Source[i].Empty)
						return Orientation.ForwardJumpAligned;
				return Orientation.ForwardAdjacent;
			}
			// The phrase lies to the right of the previous target word's source span; for example,
			// span max 2 with the phrase starting at 3 is ForwardAdjacent.
			if (pb.Source.First > ar.Target[iTgt].Max) {
				if (ar.Target[iTgt].Max + 1 == pb.Source.First)
					return Orientation.ForwardAdjacent;
				for (int i = ar.Target[iTgt].Max + 1; i < pb.Source.First; i++)
					if (!ar.Source[i].Empty && ar.Source[i].Max >= pb.Target.Second)
						return Orientation.ForwardJumpWillBeAligned;
				for (int i = ar.Target[iTgt].Max + 1; i < pb.Source.First; i++)
					if (!ar.Source[i].Empty)
						return Orientation.ForwardJumpAligned;
				return Orientation.ForwardAdjacent;
			} else if (pb.Source.Second <= ar.Target[iTgt].Min) {
				// Mirror case for a phrase lying to the left; touching the span's minimum is
				// BackwardAdjacent.
				if (pb.Source.Second == ar.Target[iTgt].Min)
					return Orientation.BackwardAdjacent;
				for (int i = ar.Target[iTgt].Min - 1; i >= pb.Source.Second; i--)
					if (!ar.Source[i].Empty && ar.Source[i].Max >= pb.Target.Second)
						return Orientation.BackwardJumpWillBeAligned;
				for (int i = ar.Target[iTgt].Min - 1; i >= pb.Source.Second; i--)
					if (!ar.Source[i].Empty)
						return Orientation.BackwardJumpAligned;
				return Orientation.BackwardAdjacent;
			}
			// Other covers a phrase source overlapping the previous target word's source span.
			return Orientation.Other;
		}

		/// <summary>
		/// Compares, for each symbol kind, the net count of begin minus end symbols on each side;
		/// any mismatch rejects the pair.
		/// </summary>
		public static bool PairsMatched(string srcPhrase, string tgtPhrase, bool checkTag) {
			int[] srcStack = new int[FResult.NumSyms];
			int[] tgtStack = new int[FResult.NumSyms];
			int b;
			foreach (char c in srcPhrase) {
				if ((b = FResult.IsBeginSymbol(c)) >= 0) {
					srcStack[b]++;
				} else if ((b = FResult.IsEndSymbol(c)) >= 0) {
					srcStack[b]--;
				}
			}
			foreach (char c in tgtPhrase) {
				if ((b = FResult.IsBeginSymbol(c)) >= 0) {
					tgtStack[b]++;
				} else if ((b = FResult.IsEndSymbol(c)) >= 0) {
					tgtStack[b]--;
				}
			}
			// if parity does not match
			for (int i = 0; i < srcStack.Length; i++) {
				// Only the net balance per kind is compared, not the order in which symbols
				// appear.
				if (srcStack[i] != tgtStack[i])
					return false;
			}
			// src and tgt tags must match
			if (checkTag) {
				// With tag checking, the matched tag strings must form the same multiset on both
				// sides, compared by sorting and joining.
				MatchCollection srcMatch = WordAlignedPair.s_A0Tag.Matches(srcPhrase);
				MatchCollection tgtMatch = WordAlignedPair.s_A0Tag.Matches(tgtPhrase);
				if (srcMatch.Count != tgtMatch.Count)
					return false;
				// do the hard work
				List<string> srcList = new List<string>();
				List<string> tgtList = new List<string>();
				foreach (Match mch in srcMatch) {
					srcList.Add(mch.Value);
				}
				srcList.Sort();
				string srcJoin = string.Join(" ", srcList.ToArray());
				foreach (Match mch in tgtMatch) {
					tgtList.Add(mch.Value);
				}
				tgtList.Sort();
				string tgtJoin = string.Join(" ", tgtList.ToArray());
				return (srcJoin == tgtJoin);
			}
			return true;
		}

		/// <summary>
		/// Rejects pairs whose factoid markup would be inconsistent once the phrase is cut from its
		/// sentence.
		/// </summary>
		public bool LikeIt(WordAlignedPair a, PhraseBound pb, string sSrc, string sTgt) {
			if (!PairsMatched(sSrc, sTgt, false)) {
				// inconsistent factoid-tags
				return false;
			}

			FactoidType srcType = FactoidType.none;
			FactoidType tgtType = FactoidType.none;
			int iSrcFactoids = 0, iTgtFactoids = 0;
			var rgSrcFactoids = a.SourceFactoids;
			var rgTgtFactoids = a.TargetFactoids;
			// Any tag-type factoid or a second factoid on a side rejects the pair at once.
			for (int i = pb.Source.First; i < pb.Source.Second; i++) {
				if (rgSrcFactoids[i] != FactoidType.none) {
					if (Factoid.IsTag(rgSrcFactoids[i]))
						return false;
					iSrcFactoids++;
					if (iSrcFactoids > 1)
						return false;
					srcType = rgSrcFactoids[i];
				}
			}
			for (int i = pb.Target.First; i < pb.Target.Second; i++) {
				if (rgTgtFactoids[i] != FactoidType.none) {
					if (Factoid.IsTag(rgTgtFactoids[i]))
						return false;
					iTgtFactoids++;
					if (iTgtFactoids > 1)
						return false;
					tgtType = rgTgtFactoids[i];
				}
			}
			// A source factoid needs exactly one target factoid of the same type; with no source
			// factoid, the target must have none.
			if (iSrcFactoids == 1) {
				return (iTgtFactoids == 1 && srcType == tgtType);
			} else {
				return iTgtFactoids == 0;
			}
		}

		/// <summary>
		/// Keeps only Align-type links inside both spans and shifts them to phrase-relative
		/// positions. For example, source span from 3 and target span from 7 turn link (4,7) into
		/// "1-0".
		/// </summary>
		private string GetAlign(WordAlignedPair a, PhraseBound pb) {
			var l = new List<Pair<int, int>>();
			foreach (var assoc in a.Associations) {
				if (assoc.Type == WordAlignedPair.Association.AscType.Align && assoc.Source >= pb.Source.First && assoc.Source < pb.Source.Second && assoc.Target >= pb.Target.First && assoc.Target < pb.Target.Second) {
					l.Add(new Pair<int, int>(assoc.Source - pb.Source.First, assoc.Target - pb.Target.First));
				}
			}
			// Sorting gives one spelling per alignment, so identical alignments group together in
			// later merges.
			l.Sort(new PairCompare<int, int>());
			return string.Join(",", l.Select( x => $"{x.First}-{x.Second}").ToArray());
		}

		private string GetSourcePhrase(WordAlignedPair a, Pair<int, int> pair) {
			string[] rgs = new string[pair.Second - pair.First];
			for (int i = pair.First; i < pair.Second; i++)
				rgs[i - pair.First] = a.Source(i);
			return string.Join(" ", rgs);
		}

		/// <summary>
		/// POS tags are taken from the target positions of the phrase, joined with commas, and are
		/// empty when the pair has none.
		/// </summary>
		private Tuple<string, string> GetTargetPhraseWithPos(WordAlignedPair a, Pair<int, int> pair) {
			string[] rgs = new string[pair.Second - pair.First];
			for (int i = pair.First; i < pair.Second; i++) {
				rgs[i - pair.First] = a.Target(i);
			}
			string  sTarget = string.Join(" ", rgs);
			string  sPos    = string.Empty;
			if (a.Pos != null) {
				// Dedup collapses only adjacent repeats, so "NN,NN,VB,NN" becomes "NN,VB,NN".
				if (Param.DedupPosTags) {
					var list = new List<string>();
					for (int i = pair.First; i < pair.Second; i++) {
						string nextPos = a.Pos[i];
						if (list.Count == 0) {
							list.Add(nextPos);
						} else if (list[list.Count - 1] != nextPos) {
							list.Add(nextPos);
						}
					}
					sPos = string.Join(",", list.ToArray());
				} else {
					// This overload joins rgs.Length entries of a.Pos starting at the phrase's
					// first target position.
					sPos = string.Join(",", a.Pos, pair.First, rgs.Length);
				}
			}
			return new Tuple<string, string>(sTarget, sPos);
		}

		private string GetTargetPhrase(WordAlignedPair a, Pair<int, int> pair) {
			return GetTargetPhraseWithPos(a, pair).Item1;
		}

		/// <summary>
		/// Orders higher scores first and breaks ties with the phrase string, so equal-score
		/// entries get distinct keys when their phrases differ.
		/// </summary>
		private class TupleComparer : IComparer<Tuple<double, string>> {
			private IComparer<string> cmp;
			public TupleComparer() {
				cmp = new OrdinalComparer(1);
			}
			public int Compare(Tuple<double, string> x, Tuple<double, string> y) {
				if (x.Item1 > y.Item1)
					return -1;
				else if (x.Item1 < y.Item1)
					return 1;
				return cmp.Compare(x.Item2, y.Item2);
			}
		}
	}
}
