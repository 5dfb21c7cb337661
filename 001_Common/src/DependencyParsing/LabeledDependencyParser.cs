/*
 * Pairs an unlabeled head predictor with an edge labeler. Parse first predicts a head for each
 * token, then labels those arcs. Both models can be trained from labeled sentences, or saved to
 * and loaded from one binary stream. The raw-text Parse tokenizes and tags the input, builds a
 * 1-based Sentence, and then runs the same two steps.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using Common.DependencyParsing.DependencyLabeling;
using Common.IO;
using Common.Text;
using Common.Utils;

namespace Common.DependencyParsing
{
	// Trainable dependency parser that uses arbitrary features to factor the
	// graph when assigning edge scores.  The parser returns a tuple of
	// (arc head index, arc label).  Arc label is optional, may be null.

	public class LabeledDependencyParser
	{
		private Func<IFeaturizer> _featurizer;
		private CompactParamVector _params;
		private WeightedFeaturizedParser _parser;
		private DependencyLabeler _labeler;

		/// <summary>
		/// Each item is a sentence with its heads and labels. data is enumerated several times, so
		/// it must yield the same items each time. The labeler gets everything after the first 250
		/// sentences as one set and those first 250 as the other.
		/// </summary>
		public static LabeledDependencyParser Train(IEnumerable<Tuple<Sentence, int[], string[]>> data)
		{
			Func<IFeaturizer> featurizer = () => new McDonaldFeatures();

			CompactParamVector param;
			using (var t = new Timer("Training unlabeled parser"))
				param = DepParseTrainer.Train(data, featurizer);

			DependencyLabeler labeler;
			using(var t = new Timer("Training edge labeler"))
				labeler = DependencyLabeler.Train(
					data.Skip(250), data.Take(250), 20, 10, 1, 100.0);

			return new LabeledDependencyParser(featurizer, param, labeler);
		}

		public LabeledDependencyParser(Func<IFeaturizer> featurizer, CompactParamVector param, DependencyLabeler labeler)
		{
			_featurizer = featurizer;
			_params = param;
			_parser = new WeightedFeaturizedParser(_featurizer, _params);
			_labeler = labeler;
		}

		public LabeledDependencyParser(string filename)
		{
			using (var sb = new SerializationBuffer(filename, FileAccess.Read))
				LoadBinary(sb);
		}

		public LabeledDependencyParser(SerializationBuffer sb)
		{
			LoadBinary(sb);
		}

		public void Save(string filename)
		{
			using (var sb = new SerializationBuffer(filename, FileAccess.Write))
				SaveBinary(sb);
		}

		/// <summary>
		/// The write order is format tag, feature-set name, parameters, labeler. LoadBinary reads
		/// back in that exact order, so the two must change together.
		/// </summary>
		public void SaveBinary(SerializationBuffer sb)
		{
			sb.WriteString("LabeledDependencyParser_v1");
			sb.WriteString("McDonaldFeatures");
			_params.Save(sb);
			_labeler.SaveBinary(sb);
		}

		private void LoadBinary(SerializationBuffer sb)
		{
			// Stops with an exception before reading any model data if either header string
			// doesn't match.
			if (sb.ReadString() != "LabeledDependencyParser_v1")
				throw new Exception("bad file format");
			if (sb.ReadString() != "McDonaldFeatures")
				throw new Exception("unsupported features");

			// McDonaldFeatures is rebuilt here because it is the only feature-set name the check
			// above accepts.
			_featurizer = () => new McDonaldFeatures();
			_params = new CompactParamVector(sb);
			_parser = new WeightedFeaturizedParser(_featurizer, _params);
			_labeler = new DependencyLabeler(sb);
		}

		public Tuple<Sentence, int[], string[]> Parse(string rawSentence, Func<string[], string[]> tagger,
				bool useTreebankToker = true)
		{
			// Tokens are split on single spaces. The tagger should return one tag per word,
			// because Zip below stops at the shorter list.
			var tokens = useTreebankToker ? TreebankToker.TokenizeSentence(rawSentence) : rawSentence;
			var words = tokens.Split(' ');
			var tags = tagger(words);

			// make a sentence, patching some odd constructions in treebank format
			var s = new Sentence();
			// Turns the bracket escapes back into literal characters. The patch is applied to tags
			// as well as words.
			Func<string, string> patch = word =>
			{
				switch (word)
				{
					case "-LRB-": return "(";
					case "-RRB-": return ")";
					case "-LSB-": return "[";
					case "-RSB-": return "]";
					case "-LCB-": return "{";
					case "-RCB-": return "}";
				}
				return word;
			};

			// Index is s.Count+1 before the Add, so tokens are numbered from 1.
			foreach (var t in words.Zip(tags, (w, t) => Tuple.Create(w, t)))
				s.Add(new Sentence.Token() {Index = s.Count + 1, Word = patch(t.Item1), PartOfSpeech = patch(t.Item2)});

			var parse = Parse(s);
			return Tuple.Create(s, parse.Item1, parse.Item2);
		}

		public Tuple<int[], string[]> Parse(Sentence s)
		{
			// Labels are predicted for the heads just chosen, so labeling depends on the parse.
			var predHeadTags = _parser.Parse(s);
			var parseLabels = _labeler.Label(s, predHeadTags);

			return Tuple.Create(predHeadTags, parseLabels);
		}
	}
}
