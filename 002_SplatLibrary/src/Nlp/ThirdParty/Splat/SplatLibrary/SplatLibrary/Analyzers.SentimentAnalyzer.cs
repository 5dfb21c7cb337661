/*
 * Classifies English text with a maximum-entropy model and reports the winning sentiment label
 * with its probability. The constructor loads the model and initializes a private feature
 * extractor. Analyze trims the input and has the extractor strip URL-like words, tokenize, and
 * turn the text into n-gram features. Classify converts those features into a class distribution,
 * and Analyze keeps the highest-probability class. The Factory, exported through MEF, builds each
 * analyzer from the model directory's Sentiment subfolder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using ClassifierLib;
using Common.Collections;
using Common.MachineLearning;
using Common.NLP;
using DataExtraction;
using ExtractorLib;
using Microsoft.Research.Nlp.Analyzers;
using Microsoft.Research.Nlp.Interfaces;
using Microsoft.Research.Nlp.Serialization;
using TextFilter;

namespace Microsoft.Research.Nlp.Analyzers
{
    internal class SentimentAnalyzer : IAnalyzer
    {
        private SimpleMaxent m_classifier;
        private SampleExtractor m_extractor;

        /// <summary>
        /// The single analysis name this analyzer provides and its factory advertises; Analyze
        /// stores its result under it.
        /// </summary>
        private static readonly AnalysisName name =
              new AnalysisName("Sentiment", "PosNeg", "MaxEntClassifier");

        public IEnumerable<string> Languages
        {
            get
            {
                yield return "en";
            }
        }

        /// <summary>
        /// modelDir is already the Sentiment folder, because the Factory appends it, so a root of
        /// models reads models/Sentiment/sentiment.model. Init must run before Extract, since it
        /// creates the tokenizer and DataExtractor that Extract uses.
        /// </summary>
        public SentimentAnalyzer(string modelDir)
        {
            m_classifier = new SimpleMaxent();
            m_classifier.Load(Path.Combine(modelDir, @"sentiment.model"));

            m_extractor = new SampleExtractor();
            m_extractor.Init();
        }

        public IEnumerable<AnalysisName> Name
        {
            get
            {
                yield return name;
            }
        }

        public void Analyze(IAnalysisBag b)
        {
            string text = b.Input.Trim();

            RawVector rv = m_extractor.Extract(text, "unknown");
            List<Pair<int, double>> list = Classify(rv);

            // Each distribution pair is (class index, probability). Argmax gets the probability as
            // the value and the index as its backtrace, so Backtrace picks the label from
            // TargetVocab and Value becomes the reported probability. For example, pairs (0, 0.3)
            // and (1, 0.7) give TargetVocab[1] with 0.7.
            Argmax<double, int> argmax = new Argmax<double, int>();

            foreach (var pair in list)
            {
                argmax.Update(pair.Second, pair.First);
            }

            b.Provide(name, StringSerialization.Serialize(
                new SentimentResult
                {
                    Classification = m_classifier.TargetVocab[argmax.Backtrace],
                    Probability = argmax.Value
                }
            ));
        }

        /// <summary>
        /// Builds the space-separated event string: two fixed leading fields, then each feature key
        /// with any bin_@ prefix removed, in key order. For example, keys bin_@great and bin_@fun
        /// give "unknown 1 great fun". The event is mapped through the model's target and feature
        /// vocabularies and scored by MEModel.Distribution.
        /// </summary>
        public List<Pair<int, double>> Classify(RawVector rv)
        {
            List<string> feats = new List<string>();
            feats.Add("unknown");
            feats.Add("1");
            SimpleMaxent.Event e;
            foreach (var f in rv.Values.Keys)
            {
                var cur_f = f;
                if (f.StartsWith("bin_@"))
                {
                    cur_f = f.Substring("bin_@".Length);
                }
                // all features in sentiment are bin-features so far..
                feats.Add(cur_f);
            }

            e = new SimpleMaxent.Event(string.Join(" ", feats.ToArray()),
                m_classifier.TargetVocab, m_classifier.BinaryFeatureVocab,
                m_classifier.RealValuedFeatureVocab);

            return m_classifier.MEModel.Distribution(e);
        }

        /// <summary>
        /// Serialized payload of the sentiment analysis: the winning label and its model
        /// probability.
        /// </summary>
        [DataContract]
        public class SentimentResult
        {
            [DataMember]
            public string Classification;
            [DataMember]
            public double Probability;
        }

        /// <summary>
        /// Advertises the analysis for English only; CreateAnalyzer ignores the language and always
        /// loads from the Sentiment subfolder of modelDir.
        /// </summary>
        [Export(typeof(IAnalyzerFactory))]
        class Factory : IAnalyzerFactory
        {
            public IEnumerable<Tuple<string, AnalysisName>> Analyses
            {
                get { yield return Tuple.Create("en", name); }
            }

            public IAnalyzer CreateAnalyzer(string language, string modelDir)
            {
                return new SentimentAnalyzer(Path.Combine(modelDir, "Sentiment"));
            }
        }

        /// <summary>
        /// Turns raw text into a RawVector of features: Init configures the DataExtractor once, and
        /// Extract runs it for each input.
        /// </summary>
        private class SampleExtractor
        {
            public UIState UI;
            private DataExtractor de;
            Tokenizer.SimpleTokenizer st;
            char[] blank;

            public void Init()
            {
                st = new Tokenizer.SimpleTokenizer(true);
                UI = new ZeroUiState();
                de = new DataExtractor();
                de.b_doclevel = false;

                de.b_binary = false;

                // The extractor's filter and extractor lists are emptied so that only the
                // composite filter and n-gram extractor added below run.
                de.m_alPreFilterExtractors.Clear();
                de.m_alPostFilterExtractors.Clear();
                de.m_alFilters.Clear();
                NormalizeWhitespaceFilter norm_filter = new NormalizeWhitespaceFilter();
                NormalizeQuote norm_quote = new NormalizeQuote();
                NormalizeNumbersFilter num_filter = new NormalizeNumbersFilter();
                LowercaseFilter lower_filter = new LowercaseFilter();
                // Filters are added in this order: whitespace, quotes, numbers, then lowercasing,
                // all wrapped in one composite filter.
                CompositeFilter comb_filt = new CompositeFilter();
                comb_filt.AddFilter(norm_filter);
                comb_filt.AddFilter(norm_quote);
                comb_filt.AddFilter(num_filter);
                comb_filt.AddFilter(lower_filter);
                de.m_alFilters.Add(comb_filt);

                MultipleNGramExtractorSentence ngramfe = new MultipleNGramExtractorSentence();
                // The list {1, 2} configures the sentence n-gram extractor, which is the only
                // extractor left after the clears.
                ngramfe.m_extractor_arg2 = new List<int> { 1, 2 };
                de.m_alPostFilterExtractors.Add(ngramfe);
            }

            public RawVector Extract(string str_in, string str_label)
            {
                string str_tmp;
                List<String> os_toks;

                // Steps run in order: URL-like words are removed (which also lowercases the text),
                // '=' becomes the literal word equalsign, the text is tokenized, and the tokens
                // are rejoined with single spaces for GetRawVectorFromSentence.
                str_tmp = RemoveURLs(str_in);
                str_tmp = str_tmp.Replace("=", "equalsign");
                os_toks = st.Tokenize(str_tmp);
                str_tmp = String.Join(" ", os_toks.ToArray());

                return de.GetRawVectorFromSentence(str_tmp);
            }

            private string RemoveURLs(string text)
            {
                var words = text.ToLowerInvariant().Split(blank,
                      StringSplitOptions.RemoveEmptyEntries);
                var sb = new StringBuilder();

                foreach (var word in words)
                {
                    if (!word.StartsWith(@"http") &&
                         !word.Contains(@".com") &&
                         !word.Contains(@"www."))
                    {
                        sb.Append(word);
                        sb.Append(@" ");
                    }
                }

                return sb.ToString().Trim();
            }
        }
    }
}
