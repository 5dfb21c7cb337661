/*
 * Loads a trained semi-Markov CRF named-entity model for one language and labels lists of words
 * with it. Dictionaries and vocabulary classes are read from BASEPATH/lang.
 * ExtractNamedEntityChunks wraps the words in a Sentence, decodes the best segmentation and
 * returns it as start, length and label triples.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Common.Collections;

namespace Common.MachineLearning.SemiMarkovConditionalRandomField
{
	public class SemiCRFNER
	{
		SimpleNERMonoExampleFactory m_factory;
		SemiCRF<string, string, Sentence> m_semiCRf;
		SemiCRFMonolingual m_testing = new SemiCRFMonolingual();
		GlobalTagger m_globalTagger;
		/// <summary>
		/// Shared by all instances and read in the constructor, so it must be set before
		/// construction.
		/// </summary>
		public static string BASEPATH = ".";

		public SemiCRFNER(string modelFile, string lang)
		{
			// Static settings: they change every EmissionMonoFeatureExtractor in the process, not
			// only this one.
			EmissionMonoFeatureExtractor.m_minFeatures = false;
			EmissionMonoFeatureExtractor.m_baseEntityFeaturesOnly = false;

			string subdir = Path.Combine(BASEPATH, lang);

			m_globalTagger = new GlobalTagger(lang, Path.Combine(subdir, "titles.dict"), Path.Combine(subdir, "phrases.dict"));

			string[] outputLabels = new string[] { "GPE", "ORG", "PER", "DATE" };
			string[] inputLabels = new string[] { "O" };
			m_factory = new SimpleNERMonoExampleFactory(4, new List<string>(outputLabels), new List<string>(inputLabels));

			EmissionMonoFeatureExtractor emissionFeatures = new EmissionMonoFeatureExtractor(Path.Combine(subdir, lang+".vocab.classes"), lang, m_globalTagger);
			TransitionMonoFeatureExtractor transitionFeatures = new TransitionMonoFeatureExtractor(false);
			m_semiCRf = new SemiCRF<string, string, Sentence>(emissionFeatures, transitionFeatures, m_factory, "<sos>");
			Console.WriteLine(" - Reading in model");
			m_semiCRf.ReadModel(modelFile);
		}

		public List<Triple<int, int, string>> ExtractNamedEntityChunks(List<string> words)
		{
			StringBuilder b = new StringBuilder();
			foreach (string w in words)
			{
				// Appending ": " gives each token an empty tag after its last colon, matching the
				// "word:tag" form Sentence expects; the final space is trimmed below.
				b.Append( w + ": ");
			}
			string text = "";
			if (b.Length > 0) {
				text = b.ToString(0, b.Length - 1);
			}
			// Null wiki tags become all empty, so every span up to Sentence.maxEntityLength
			// becomes a candidate.
			Sentence s = new Sentence(text, null, m_globalTagger);
			Pair<List<Segment<string>>, SemiCRFGlobalContext<string, Sentence>> example = m_testing.ParseExample(s);

			List<Segment<string>> yGuessed = m_semiCRf.GuessedLabels(example.Second);

			// --------- extract spans out of the most likely labels ----------
			List<Triple<int, int, string>> spans = new List<Triple<int,int,string>>();			

			foreach (Segment<string> label in yGuessed)
			{
				// Turns the inclusive end into a length: segment 2..4 becomes (2, 3, label).
				spans.Add(new Triple<int, int, string>(label.startPos, label.endPos-label.startPos+1, label.label));
			}

			return spans;
		}

	}
}
