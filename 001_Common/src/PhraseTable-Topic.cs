/*
 * Builds one phrase table per topic in three passes. First, every phrase pair from each alignment
 * is written with that sentence's topic vector to a temporary file, while per-topic source and
 * target phrase totals are summed. Next, the file is sorted by an external program. Last, runs of
 * identical pairs are merged, and one scored line per topic is written to each output file. The
 * i-th line of the topic file goes with the i-th alignment, so the two inputs must be in the same
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

using Common.Utils;
using Common.Collections;
using Common.IO;
using Common.MT.WordAlignment;
using Common.MT.PhraseExtraction;


namespace Common.MT.PhraseExtraction {
	// creates one phrase table file <PhrasePairFile>_<i> per topic i
	// e.g. if we have tag.sentpairs and topic vectors of
	//      size 5, we get tag.sentpairs_0 ... tag.sentpairs_4
	public class WeightedPhraseTableBuilder {

		/// <summary>
		/// Per-topic totals of every extracted occurrence: source totals divide a pair's weight to
		/// give pst and target totals to give pts.
		/// </summary>
		private PhraseTopicCounter m_pcSource = new PhraseTopicCounter();
		private PhraseTopicCounter m_pcTarget = new PhraseTopicCounter();

		public WeightedPhraseTableBuilder(string sPhrasePairFile,
						  IEnumerable<WordAlignedPair> alignments,
						  IPhraseExtractor ipe,
						  ISizeChecker isc,
						  List<IPhraseScorer> lips,
						  bool fIncludeAlignment,
						  string topicFile) {
			// Load topic file
			List<float[]> probs = loadTopicFile(topicFile);

			// Extract all phrases
			using (new Timer("Extracting phrases"))
				GetAllPhrases(alignments, ipe, isc, sPhrasePairFile, probs);

			// Sort PhrasePairInfo file
			string sPhrasePairSorted = sPhrasePairFile + ".sorted";
			using (new Timer("Sorting phrases")) {
				Sort(sPhrasePairFile, sPhrasePairSorted);
				// Only the sorted copy remains after this step.
				File.Delete(sPhrasePairFile);
			}

			// The topic count comes from the first topic vector, so an empty topic file throws
			// here.
			int numTopics = probs[0].Length;

			using (new Timer("Creating phrase table")) {
				// Open output files
				StreamWriter[] swFiles = new StreamWriter[numTopics];
				for (int i = 0; i < numTopics; i++) {
					swFiles[i] = new StreamWriter(sPhrasePairFile + "_" + i.ToString());
				}

				foreach (WeightedPhrasePairInfo ppi in EnumPhrasePairInfo(sPhrasePairSorted)) {
					for (int i = 0; i < numTopics; i++) {
						// Skip phrases with 0 probability
						if (m_pcSource[ppi.SourcePhrase][i] == 0 ||
							m_pcTarget[ppi.TargetPhrase][i] == 0)
							continue;

						// Example: a pair weight of 1 against a source total of 4 gives pst 0.25.
						double pst = (double)ppi.Counts[i]/m_pcSource[ppi.SourcePhrase][i];
						double pts = (double)ppi.Counts[i]/m_pcTarget[ppi.TargetPhrase][i];

						//skip to new topic if inverse probabilty is zero
						if (pst == 0 || pts == 0)
							continue;

						string sScorings = string.Format("{0} {1}", pst, pts);
						foreach (IPhraseScorer ips in lips) {
							sScorings += string.Format(" {0}", ips.ScorePhrase(ppi));
						}
						// A fixed final field is appended to every score list.
						sScorings += " 2.71828";

						if (fIncludeAlignment) {
							swFiles[i].WriteLine("{0} ||| {1} ||| {2} ||| {3}",
											 ppi.SourcePhrase, ppi.TargetPhrase,
											 ppi.MostCommonAlignment, sScorings);
						} else {
							swFiles[i].WriteLine("{0} ||| {1} ||| {2}",
											 ppi.SourcePhrase, ppi.TargetPhrase, sScorings);
						}

					}
				}

				//Close Files
				for (int i = 0; i < numTopics; i++) {
					swFiles[i].Close();
				}
			} // Timer
		}


		//Loads document topic inference vectors
		private List<float[]> loadTopicFile(string topicFile) {
			List<float[]> p = new List<float[]>();
			foreach (string line in FileEnum.GetLines(topicFile)) {
				p.Add(getFloatVector(line));
			}
			return p;
		}

		private IEnumerable<WeightedPhrasePairInfo> EnumPhrasePairInfo(string sPhrasePairSorted) {
			WeightedPhrasePairInfo ppi = null;
			// Each (line, count) entry scales that line's topic weights by the count. Consecutive
			// entries with the same source and target are summed into one pair, which relies on
			// the sort placing equal pairs next to each other.
			foreach (Pair<string, int> entry in CountEnum<String>.E(FileEnum.GetLines(sPhrasePairSorted))) {
				if (ppi == null) {
					ppi = new WeightedPhrasePairInfo(entry.First, (int)entry.Second);
				} else if (!ppi.UpdateThisPhrase(entry.First, new WeightedPhrasePairInfo(entry.First, entry.Second).Counts)) {
					yield return ppi;
					ppi = new WeightedPhrasePairInfo(entry.First, (int)entry.Second);
				}
			}
			if (ppi != null) {
				yield return ppi;
			}
		}

		/// <summary>
		/// Phrase pair parsed from a ' ||| '-separated line whose third field is a space-separated
		/// topic vector. Counts holds those weights multiplied by the line's count.
		/// </summary>
		public class WeightedPhrasePairInfo : PhrasePairInfo {

			private static string[] rgsSplit = new string[] { " ||| " };
			public float[] Counts;

			public WeightedPhrasePairInfo(string s, int iCount) {
				string[] rgs = s.Split(rgsSplit, StringSplitOptions.None);
				SourcePhrase      = rgs[0];
				TargetPhrase      = rgs[1];
				SourceWords       = SourcePhrase.Split(' ');
				TargetWords       = TargetPhrase.Split(' ');
				Counts = getFloatVector(rgs[2]);
				for (int i = 0; i < Counts.Length; i++) {
					Counts[i] *= iCount;
				}
			}

			/// <summary>
			/// Adds iCounts element-wise when s has the same source and target phrases and returns
			/// true; otherwise it changes nothing and returns false. iCounts must be no longer than
			/// Counts.
			/// </summary>
			public bool UpdateThisPhrase(string s, float[] iCounts) {
				string[] rgs = s.Split(rgsSplit, StringSplitOptions.None);
                if (rgs[0].Equals(this.SourcePhrase) && rgs[1].Equals(this.TargetPhrase)) {
                    for (int i = 0; i < iCounts.Length; i++) {
                        this.Counts[i] += iCounts[i];
                    }
					return true;
				}
				return false;
			}
		}

		// gets all phrases in all alignments and inserts a line into the PhrasePairInfo
		// file for each combination of source and target phrases in each alignment.
		private void GetAllPhrases(IEnumerable<WordAlignedPair> alignments,
						   IPhraseExtractor ipe, ISizeChecker isc,
						   string sPhrasePairFile, List<float[]> probs) {
			Encoding WriterEncoding = new UTF8Encoding(false);
			using (StreamWriter swPhrases = new StreamWriter(sPhrasePairFile, false, WriterEncoding)) {
				int iAlignmentCount = 0;
				foreach (WordAlignedPair a in alignments) {
					if (((++iAlignmentCount) % 1000) == 0) {
						Logger.WriteLine("Alignment {0}", iAlignmentCount);
					}
					isc.NewAlignment(a);
					// Boundary-unaligned variants are always requested here, and every box is
					// checked against the size limits again before it is written.
					foreach (PhraseBound pb in ipe.Phrases(a, isc, true)) {
						if (isc.FitsWithinLimits(a, pb)) {
							// iAlignmentCount is incremented before use, so index iAlignmentCount
							// - 1 picks the current alignment's topic vector.
							WritePhrase(a, pb, swPhrases, probs[iAlignmentCount - 1]);
						}
					}
				}
			}
		}

		private void WritePhrase(WordAlignedPair a, PhraseBound pb, StreamWriter swPhrases, float[] prob) {
			string sSource = GetPhrase(a, true, pb.Source);
			string sTarget = GetPhrase(a, false, pb.Target);

			// Totals grow once per extracted occurrence, so a pair extracted twice adds its vector
			// twice.
			m_pcSource.Increment(sSource, prob);
			m_pcTarget.Increment(sTarget, prob);

			string s = "";
			// Each weight is preceded by a space, which supplies the space after the last '|||' in
			// the written line.
			foreach (float i in prob) {
				s = s + " " + i;
			}

			// format:
			// 	source-phrase ||| target phrase ||| prob
			swPhrases.WriteLine("{0} ||| {1} |||{2}", sSource, sTarget, s);
		}

		/// <summary>
		/// Lists the Align links inside the box as "i-j", with indices relative to the box start
		/// and sorted with PairCompare. For example, links (3,5) and (4,5) in a box starting at
		/// (3,5) give "0-0 1-0".
		/// </summary>
		private string GetAlign(WordAlignedPair a, PhraseBound pb) {
			List<Pair<int, int>> lAligns = new List<Pair<int, int>>();
			foreach (WordAlignedPair.Association assoc in a.Associations) {
				if (assoc.Type != WordAlignedPair.Association.AscType.Align) {
					continue;
				}
				if (assoc.Source >= pb.Source.First &&
				    assoc.Source < pb.Source.Second &&
				    assoc.Target >= pb.Target.First &&
				    assoc.Target < pb.Target.Second) {
					lAligns.Add(new Pair<int, int>(assoc.Source - pb.Source.First,
										   assoc.Target - pb.Target.First));
				}
			}
			lAligns.Sort(new PairCompare<int, int>());
			StringBuilder sbAlign = new StringBuilder();
			bool first = true;
			foreach (Pair<int, int> pair in lAligns) {
				if (first) {
					first = false;
				} else {
					sbAlign.Append(' ');
				}
				sbAlign.AppendFormat("{0}-{1}", pair.First, pair.Second);
			}
			return sbAlign.ToString();
		}

		/// <summary>
		/// Joins the words of a half-open span with single spaces; fSource selects the side.
		/// </summary>
		private string GetPhrase(WordAlignedPair a, bool fSource, Pair<int, int> pair) {
			StringBuilder sb = new StringBuilder();
			for (int i = pair.First; i < pair.Second; i++) {
				if (i != pair.First) {
					sb.Append(' ');
				}
				sb.Append(fSource ? a.Source(i) : a.Target(i));
			}
			return sb.ToString();
		}

		private static void Sort(string sIn, string sOut) {
			// Runs asort.exe with the output path before the input path; any nonzero exit code
			// throws.
			if (Shell.Run("asort.exe", string.Format("-e 300 -o \"{0}\" \"{1}\"", sOut, sIn)) != 0) {
				throw new Exception("Sort failed!");
			}
		}

		/// <summary>
		/// Empty tokens, such as those from doubled spaces, keep 0 in their slot but still count
		/// toward the length. An unparsable token is logged and also stays 0. float.Parse here
		/// follows the current culture.
		/// </summary>
		private static float[] getFloatVector(string s) {
			string[] topics = s.Split(' ');
			float[] p = new float[topics.Length];
			for (int i = 0; i < topics.Length; i++) {
				if (topics[i].Length == 0) continue;
				try {
					p[i] = float.Parse(topics[i]);
				} catch {
					Logger.WriteLine("Invalid number: " + topics[i]);
				}
			}
			return p;
		}
	}
}
