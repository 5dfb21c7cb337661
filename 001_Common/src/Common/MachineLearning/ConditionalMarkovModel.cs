/*
 * Reads a tab-separated data file into flat chunked arrays, with one row per line holding a target
 * id, an input id and a run of (feature id, value) pairs. Names become ids through three growing
 * vocabularies. Helpers parses "name" or "name=value" feature tokens and packs a history of past
 * outcomes into one feature id.
 */
using System;
using Common.Collections;
using Common.IO;
using Common.MachineLearning;
using Common.Text;
using System.Globalization;

namespace Common.MachineLearning.ConditionalMarkovModel {
	public class Data
	{
		public Vocab FeatureVocab;
		public Vocab TargetVocab;
		public Vocab InputVocab;

		public ChunkedArray<int> Targets;
		public ChunkedArray<int> Inputs;
		public ChunkedArray<int> Offsets;
		public ChunkedArray<Pair<int, double>> Features;

		public Data(string datafile)
		{
			FeatureVocab = new Vocab(false);
			TargetVocab = new Vocab(false);
			InputVocab = new Vocab(false);

			Targets = new ChunkedArray<int>(65536);
			Offsets = new ChunkedArray<int>(65536);
			Inputs = new ChunkedArray<int>(65536);

			// Offsets begins at 0 and gets one entry per row, so row k's features are
			// Features[Offsets[k]] up to Features[Offsets[k+1]].
			Offsets.Add(0);

			Features = new ChunkedArray<Pair<int, double>>(65536);

			foreach (string line in FileEnum.GetLines(datafile))
			{
				// A blank line adds a row with no features and -1 for both target and input.
				if (line.Length == 0)
				{
					Offsets.Add(Features.Count);
					Targets.Add(-1);
					Inputs.Add(-1);
				}
				else
				{
					// The fields are target, input (empty gives -1), then features; a non-empty
					// line needs at least two fields, or reading linearr[1] throws.
					string[] linearr = line.Split('\t');
					Targets.Add(TargetVocab.Encode(linearr[0]));
					if (!String.IsNullOrEmpty(linearr[1]))
						Inputs.Add(InputVocab.Encode(linearr[1]));
					else
						Inputs.Add(-1);
					for (int i = 2; i < linearr.Length; i++)
						Features.Add(Helpers.ParseFeature(linearr[i], FeatureVocab, false));
					Offsets.Add(Features.Count);
				}
			}
		}
	}

	internal class Helpers
	{
		public static Pair<int, double> ParseFeature(string p, Vocab v, bool fLookup)
		{
			// Splits at the first '='; a bare name gets value 1, and "len=2.5" gives (id of "len",
			// 2.5).
			int i = p.IndexOf('=');
			if (i == -1)
				return new Pair<int, double>(Lookup(v, p, fLookup), 1);
			else
				return new Pair<int, double>(Lookup(v, p.Substring(0, i), fLookup), Double.Parse(p.Substring(i + 1), CultureInfo.InvariantCulture));
		}

		private static int Lookup(Vocab v, string p, bool fLookup)
		{
			if (fLookup)
				return v.Lookup(p);
			else
				return v.Encode(p);
		}

		/// <summary>
		/// Reads Past as digits in base outcomes+1, with Past[0] lowest, then adds features as an
		/// offset: Past {2,1} with outcomes 3 and features 10 gives 2 + 4*1 + 10 = 16.
		/// </summary>
		public static int ComputeMarkovFeat(int[] Past, int outcomes, int features)
		{
			int i = 0;
			int m = 1;
			for (var j = 0; j < Past.Length; j++)
			{
				i += m * Past[j];
				m *= (outcomes + 1);
			}

			return i + features;
		}
	}
}
