/*
 * Gathers reordering counts from a phrase table. The sixth field of each line holds
 * count:orientation entries, which are summed into twelve orientation counters keyed by the token
 * count of the second field. The result is written as a readable table with one row per
 * orientation and one column per phrase length, after a line naming the backoff type. Lines with
 * an empty second field are logged and skipped.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;

using Common.Collections;
using Common.Utils;
using Common.IO;

namespace Common.MT.PhraseExtraction {
	public class SmoothReordering {

		public enum BackoffType { BackoffByLength = 0 };

		public static void GatherParams(string sPhraseTable, string sBackoffParams, bool fCompressedInput) {
			// Each phrase length gets an array of 12 counters, one per orientation index 0..11.
			AutoInitDict<int, int[]> mapStart = new AutoInitDict<int, int[]>(delegate() { return new int[12]; });

			// gather counts
			using (new Timer("Gathering counts")) {
				foreach (string s in FileEnum.GetLines(sPhraseTable, Encoding.UTF8, fCompressedInput)) {
					string[] rgs = s.Split(PhrasePairInfo.s_Delimiter, StringSplitOptions.None);
					if (rgs[1].Trim().Length == 0) {
						Logger.WriteLine("bad line: " + s);
						continue;
					}
					foreach (string s2 in rgs[5].Split(' ')) {
						string[] rgs2 = s2.Split(':');
						// An orientation index outside 0..11 throws when used below.
						int iMsd = int.Parse(rgs2[1]);
						int iCount = int.Parse(rgs2[0], System.Globalization.CultureInfo.InvariantCulture);
						mapStart[Text.WhitespaceTokenize.TokenCount(rgs[1])][iMsd] += iCount;
					}
				}
			}

			// print out params file in human-readable format
			int iLongestPhraseLength = 0;
			foreach (int i in mapStart.Keys) {
				iLongestPhraseLength = Math.Max(i, iLongestPhraseLength);
			}

			using (StreamWriter sw = new StreamWriter(sBackoffParams)) {
				sw.WriteLine(BackoffType.BackoffByLength);
				for (int i = 0; i < 12; i++) {
					Orientation or = (Orientation)i;
					// Each row is labeled by casting its index to Orientation, left-aligned in 30
					// characters; each count is right-aligned in 12.
					sw.Write("{0,-30}", or);
					for (int j = 1; j <= iLongestPhraseLength; j++) {
						sw.Write("{0,12}", mapStart[j][i].ToString());
					}
					sw.WriteLine();
				}
			}
		}
	}
}
