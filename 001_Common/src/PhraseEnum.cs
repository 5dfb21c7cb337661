/*
 * Reads phrase-table lines from a file through FileEnum.GetLinesMaybeGZ as UTF-8 and parses each
 * line into fields split on OnePhrasePair.Div: source, target, four probabilities, then optional
 * counts, alignment, orientation and a seventh field. GetPhrasePairs yields one OnePhrasePair per
 * good line. GetPhraseGroups folds consecutive lines that share a source phrase into one
 * PhraseGroup holding a PhraseRHS per target. Bad lines are logged and skipped rather than
 * stopping the enumeration.
 */
namespace Common.MT.PhrasalDecoder
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Text;
	using Common.Collections;
	using Common.IO;
	using Common.MT.PhraseExtraction;
	using Common.Text;
	using Common.Utils;

	public class PhraseRHS
	{
		public string sTarget;                                      // Target restriction for source terms
		public int nTargetCount;                                 // Target term count
		public int nJointCount;                                 // Joint count
		public float dFwdMLE;
		public float dRevMLE;
		public float dFwdModel1;
		public float dRevModel1;

		public PhraseRHS()
		{
		}
		/// <summary>
		/// The one-argument form sets every count and probability to 1.
		/// </summary>
		public PhraseRHS(string s)
		{
			sTarget = s;
			nTargetCount = nJointCount = 1;
			dFwdMLE = dFwdModel1 = dRevMLE = dRevModel1 = 1.0f;
		}
	}

	public class PhraseGroup
	{
		public string sSource;                                      // Source term
		public int nSourceCount;                                 // Source term count
		public List<PhraseRHS> listRHS = new List<PhraseRHS>();

		public PhraseGroup()
		{
		}
	}

	public class PhraseEnum
	{
		/// <summary>
		/// Takes the first four whitespace tokens in the order forward MLE, reverse MLE, forward
		/// Model1, reverse Model1, and ignores extra tokens. InvariantCulture makes "0.5" parse the
		/// same under any locale; a non-numeric token throws instead of returning false.
		/// </summary>
		private static bool ParseProbs(string sProbs, ref double dFwdMLE, ref double dRevMLE, ref double dFwdModel1, ref double dRevModel1)
		{
			string[] a = WhitespaceTokenize.TokenizeToArray(sProbs);
			if (a.Length < 4)
			{
				Logger.WriteLine("Bad line2: {0}", sProbs); return false;
			}
			dFwdMLE = Double.Parse(a[0], CultureInfo.InvariantCulture);
			dRevMLE = Double.Parse(a[1], CultureInfo.InvariantCulture);
			dFwdModel1 = Double.Parse(a[2], CultureInfo.InvariantCulture);
			dRevModel1 = Double.Parse(a[3], CultureInfo.InvariantCulture);
			return true;
		}

		/// <summary>
		/// Token order is source, target, joint.
		/// </summary>
		private static bool ParseCounts(string sCounts, ref int nSourceCount, ref int nTargetCount, ref int nJointCount)
		{
			string[] a = WhitespaceTokenize.TokenizeToArray(sCounts);
			if (a.Length < 3)
			{
				Logger.WriteLine("Bad line3: {0}", sCounts); return false;
			}
			nSourceCount = Int32.Parse(a[0]);
			nTargetCount = Int32.Parse(a[1]);
			nJointCount = Int32.Parse(a[2]);
			if (nSourceCount == 0 || nTargetCount == 0 || nJointCount == 0)
			{
				Logger.WriteLine("Bad line4: {0}", sCounts); return false;
			}
			// A joint count above either marginal is rejected; for example "5 3 4" fails because
			// the target count 3 is below the joint count 4.
			if (nSourceCount < nJointCount || nTargetCount < nJointCount)
			{
				Logger.WriteLine("Bad line5: {0}", sCounts); return false;
			}
			return true;
		}

		public static OnePhrasePair ParsePhraseLine(string sPhraseLine)
		{
			// RemoveEmptyEntries drops empty fields, so a blank field shifts every later field
			// down one index.
			string[] fields = sPhraseLine.Split(new string[] { OnePhrasePair.Div }, StringSplitOptions.RemoveEmptyEntries);
			if ((fields.Length < 3) || (String.IsNullOrWhiteSpace(fields[0].Trim())) || (String.IsNullOrWhiteSpace(fields[1].Trim())))
			{
				Logger.WriteLine("Bad line1: {0}", sPhraseLine);
				return null;
			}
			var opp = new OnePhrasePair(fields[0].Trim(), fields[1].Trim());
			if (!ParseProbs(fields[2], ref opp.dFwdMLE, ref opp.dRevMLE, ref opp.dFwdModel1, ref opp.dRevModel1))
				return null;
			if (fields.Length >= 4)
			{
				if (!ParseCounts(fields[3], ref opp.iSource, ref opp.iTarget, ref opp.iJoint))
					return null;
			}
			else
			{
				// Zero marks counts as absent, a value ParseCounts itself would reject.
				opp.iSource = opp.iTarget = opp.iJoint = 0;
			}
			// Parse optional fields - we might have something different in the fields after count
			//   or maybe even flags like ugc &c, so catch all
			//
			opp.sAlign = new Dictionary<string, int>();  // Default when no field exists
			opp.sOrient = new Dictionary<Orientation, int>();
			if (fields.Length >= 5)
			{
				// Each match carries an integer in First and a key in Second; a key seen more than
				// once has its integers summed.
				var alignMatchResult = PhraseTableBuilder.ParseAlign(fields[4]);
				foreach (var alignMatch in alignMatchResult)
				{
					string s = alignMatch.Second;
					if (!opp.sAlign.ContainsKey(s))
						opp.sAlign[s] = 0;
					opp.sAlign[s] += alignMatch.First;
				}
			}
			if (fields.Length >= 6)
			{
				var orientMatchResult = PhraseTableBuilder.ParseAlign(fields[5]);
				foreach (var orientMatch in orientMatchResult)
				{
					// The number is cut to a byte without overflow checks before the cast, so 257
					// becomes 1.
					var o = (Orientation)unchecked((byte)Int32.Parse(orientMatch.Second, CultureInfo.InvariantCulture));
					if (!opp.sOrient.ContainsKey(o))
						opp.sOrient[o] = 0;
					opp.sOrient[o] += orientMatch.First;
				}
			}
			if (fields.Length >= 7)
			{
				opp.re = fields[6];
			}
			return opp;
		}

		public static IEnumerable<OnePhrasePair> GetPhrasePairs(string sFilename)
		{
			foreach (string line in FileEnum.GetLinesMaybeGZ(sFilename, Encoding.UTF8))
			{
				var opp = ParsePhraseLine(line);
				if (opp != null)
				{
					yield return opp;
				}
			}
		}

		/// <summary>
		/// Any failure returns phrPrev unchanged, so the caller sees no new group and a group
		/// created for this line is dropped.
		/// </summary>
		private static PhraseGroup ParsePhraseLine(PhraseGroup phrPrev, string sPhraseLine)
		{
			string[] fields = sPhraseLine.Split(new string[] { OnePhrasePair.Div }, StringSplitOptions.RemoveEmptyEntries);
			if ((fields.Length < 3) || (String.IsNullOrWhiteSpace(fields[0].Trim())) || (String.IsNullOrWhiteSpace(fields[1].Trim())))
			{
				Logger.WriteLine("Bad line1: {0}", sPhraseLine);
				return phrPrev;
			}
			// Is this the start of a new group?
			var phr = ((phrPrev == null) || (phrPrev.sSource != fields[0].Trim()))
				? (new PhraseGroup() { sSource = fields[0].Trim() })  // Yes - new phrase group
				: phrPrev;  // No - re-use last one
			// Add a new RHS
			var rhs = new PhraseRHS();
			rhs.sTarget = fields[1].Trim();
			double dFwdMLE = 0.0, dRevMLE = 0.0, dFwdModel1 = 0.0, dRevModel1 = 0.0;
			if (!ParseProbs(fields[2], ref dFwdMLE, ref dRevMLE, ref dFwdModel1, ref dRevModel1))
				return phrPrev;
			rhs.dFwdMLE = (float)dFwdMLE;
			rhs.dRevMLE = (float)dRevMLE;
			rhs.dFwdModel1 = (float)dFwdModel1;
			rhs.dRevModel1 = (float)dRevModel1;
			if (fields.Length >= 4)
			{
				// Each line of a group writes its source count into the shared group, so the last
				// such line sets it.
				if (!ParseCounts(fields[3], ref phr.nSourceCount, ref rhs.nTargetCount, ref rhs.nJointCount))
					return phrPrev;
			}
			else
			{
				phr.nSourceCount = rhs.nTargetCount = rhs.nJointCount = 0;
			}
			phr.listRHS.Add(rhs);
			return phr;
		}

		public static IEnumerable<PhraseGroup> GetPhraseGroups(string sFilename)
		{
			PhraseGroup phrPrev = null;  // Previous LHS symbol
			foreach (string line in FileEnum.GetLinesMaybeGZ(sFilename, Encoding.UTF8))
			{
				PhraseGroup phrCurr = ParsePhraseLine(phrPrev, line);
				// A different reference means this line began a new group, so the finished
				// previous one is yielded; a failed line returns the same reference and yields
				// nothing.
				if ((!ReferenceEquals(phrCurr, phrPrev)) && (phrPrev != null))
					yield return phrPrev;  // New phrase
				phrPrev = phrCurr;
			}
			// The last group is never followed by a new one, so it is yielded after the loop.
			if (phrPrev != null)
				yield return phrPrev;
		}

	}  // PhraseEnum
}  // MT.PhrasalDecoder
