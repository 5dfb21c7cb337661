namespace Common.Tagging
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Text.RegularExpressions;

    using MachineLearning;
    using MachineLearning.ConditionalMarkovModel;
    using Text;
    using Utils;

    /// <summary>
    /// Conditional Markov Model based part of speech tagger.
    /// </summary>
    public class CmmPosTagger
    {
        /// <summary>
        /// Only a plain space separates pairs; tabs and other whitespace stay inside a token.
        /// </summary>
        private static readonly char[] _testSplitChars = new[] { ' ' };

        private SequenceModel _model;
        
        /// <summary>
        /// This is a feature extractor class for CommonWord POS tagger. If null the default feature extractor is used.
        /// </summary>
        public static Common.Tagging.FeatureExtractor s_RichFeatureExtractor;

        /// <summary>
        /// Gets or sets beam width for POS tagging.
        /// </summary>
        public int BeamWidth { get; set; }

        /// <summary>
        /// Gets or sets beam threshold for POS tagging.
        /// </summary>
        public double BeamThreshold { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether we should normalize scores or not. True by default, since with default word breaker CMM trained model 
        /// is normalized.
        /// </summary>
        public bool SkipNormalization
        {
            // Forwards straight to the model. The constructor sets it to true before any caller
            // can change it.
            get { return _model.SkipNormalization; }
            set { _model.SkipNormalization = value; }
        }

        /// <summary>
        /// Initializes a new instance of the CmmPosTagger class.
        /// Constructor.
        /// </summary>
        /// <param name="file">Trained mode file.</param>       
        /// <param name="compressed">Compressed or deflated file.</param>       
        public CmmPosTagger(string file, bool compressed)
            : this(new SequenceModelData(file, compressed))
        {
        }

        /// <summary>
        /// Initializes a new instance of the CmmPosTagger class.
        /// </summary>
        /// <param name="data">Model data.</param>
        public CmmPosTagger(SequenceModelData data)
        {
            // The static extractor is read once, here. Assigning s_RichFeatureExtractor later does
            // not change this instance. Train and FeaturizeInput read the same field.
            if (s_RichFeatureExtractor != null)
            {
                _model = new SequenceModel(
                    data, 
                    new SequenceModel.RichFeatureExtractor(s_RichFeatureExtractor.GetFeatures));
            }
            else
            {
                _model = new SequenceModel(
                    data,
                    new SequenceModel.FeatureExtractor(FeatureExtractor.ExtractFromSingleToken));
            }

            // Reasonable defaults.
            BeamWidth = 7;
            // BeamWidth and BeamThreshold are passed to every Apply and ApplyToLattice call and
            // can be changed between calls.
            BeamThreshold = 1.0;

            // Typically the training would have been skipped normalization, hence the default value of true.
            _model.SkipNormalization = true;
        }

        /// <summary>
        /// Apply CMM POS tagger.
        /// </summary>
        /// <param name="tokens">Tokens to tag.</param>
        /// <returns>Returns search graph. This can be used to create lattices. The function does not empty search graph.</returns>
        public SequenceModel.SearchGraph TagSequenceLattice(string[] tokens)
        {
            return _model.ApplyToLattice(tokens, BeamWidth, BeamThreshold);
        }

        /// <summary>
        /// Apply CMM POS tagger.
        /// </summary>
        /// <param name="tokens">Tokens to tag.</param>
        /// <returns>Returns output labels as string array.</returns>
        public string[] TagSequence(string[] tokens)
        {
            double score;
            // This overload drops the sequence score.
            return _model.Apply(tokens, BeamWidth, BeamThreshold, out score);
        }

        /// <summary>
        /// Apply CMM POS tagger.
        /// </summary>
        /// <param name="tokens">Tokens to tag.</param>
        /// <param name="score">Output score of this sequence.</param>
        /// <returns>Returns output labels as string array.</returns>
        public string[] TagSequence(string[] tokens, out double score)
        {
            return _model.Apply(tokens, BeamWidth, BeamThreshold, out score);
        }

        /// <summary>
        /// Tag a sentence with POS tags.
        /// </summary>
        /// <param name="sIn">Input sentence.</param>
        /// <param name="sSeperator">Separator.</param>
        /// <returns>Input sentence with POS tags.</returns>
        public string TagSentence(string sIn, string sSeperator)
        {
            string[] rgTokensIn = WhitespaceTokenize.TokenizeToArray(sIn);
            string[] rgTagsOut = TagSequence(rgTokensIn);

            // The tokens and tags are paired by index below, so their counts must match.
            if (rgTokensIn.Length != rgTagsOut.Length)
            {
                throw new Exception("Number of tags and tokens do not match");
            }
            
            StringBuilder sb = new StringBuilder(sIn.Length + (rgTagsOut.Length * 6));
            for (int i = 0; i < rgTokensIn.Length; i++)
            {
                sb.Append(rgTokensIn[i]);
                sb.Append(sSeperator);
                sb.Append(rgTagsOut[i]);
                sb.Append(" ");
            }

            // Drops the trailing space added after the last pair.
            return sb.ToString(0, sb.Length - 1);
        }

        /// <summary>
        /// Train POS tagger.
        /// </summary>
        /// <param name="inputFile">Training sentences with POS tags.</param>
        /// <param name="order">
        ///     Markov Model order, only 1 is supported right now.
        /// </param>
        /// <param name="prior">
        ///     Prior added to the observations of a (state,action) pair.
        /// </param>
        /// <param name="outcomeThresh">
        ///     Threshold on the number of occurences of a particular nextFeature for that nextFeature is considered a valid 
        ///     feature for the state.
        /// </param>       
        /// <param name="outputModelFile">Trained model file name.</param>       
        /// <param name="compress">If we should compress output model file, or keep it as deflated model.</param>
        public static void Train(string inputFile, int order, double prior, int outcomeThresh, string outputModelFile, bool compress)
        {
            // save featurized file
            var featurizedInputFile = inputFile + ".featurized";
            // The featurized file is inputFile + ".featurized". An existing file with that name is
            // overwritten and then deleted. The finally block removes it even when featurizing,
            // loading, training or saving throws.
            try
            {
                using (new Timer("Featurizing input"))
                {
                    FeaturizeInput(inputFile, featurizedInputFile);
                }

                Data trainData;
                using (new Timer("Loading dataset"))
                {
                    trainData = new Data(featurizedInputFile);
                }

                ModelTrainer trainer;
                using (new Timer("Training model"))
                {
                    // Chooses the extractor the same way as the constructor and FeaturizeInput, so
                    // all three follow the current value of s_RichFeatureExtractor.
                    if (s_RichFeatureExtractor != null)
                    {
                        trainer = new ModelTrainer(
                            trainData,
                            new SequenceModel.RichFeatureExtractor(
                                s_RichFeatureExtractor.GetFeatures),
                            order,
                            prior,
                            outcomeThresh);
                    }
                    else
                    {
                        trainer = new ModelTrainer(
                            trainData,
                            new SequenceModel.FeatureExtractor(
                                FeatureExtractor.ExtractFromSingleToken),
                            order,
                            prior,
                            outcomeThresh);
                    }
                }

                using (new Timer("Saving model"))
                {
                    // compress picks between the compressed and deflated model formats. The
                    // constructor's compressed flag has to match when the model is loaded.
                    trainer.ModelData.WriteModel(outputModelFile, compress);
                }
            }
            finally
            {
                // delete temp file
                if (File.Exists(featurizedInputFile))
                {
                    File.Delete(featurizedInputFile);
                }
            }
        }

        /// <summary>
        /// Convert POS training data to CMM format.
        /// </summary>
        /// <param name="inputFile">Training data with Pos tags, each line is a LM sentence, tokens and tags are separated by "|".</param>
        /// <param name="outputFile">Trained POS data</param>
        public static void FeaturizeInput(string inputFile, string outputFile)
        {
            // Output has one line per token, "tag<TAB>token<TAB>features", with a blank line after
            // each sentence.
            using (StreamReader reader = new StreamReader(inputFile))
            using (StreamWriter writer = new StreamWriter(outputFile))
            {
                while (!reader.EndOfStream)
                {
                    // Trimmed blank lines are skipped, so they never produce an empty sentence
                    // block.
                    string line = reader.ReadLine().Trim();
                    if (line.Length > 0)
                    {
                        string[] tokens;
                        string[] tags;

                        SplitTokensAndTags(line, out tokens, out tags);
                        
                        for (int i = 0; i < tokens.Length; i++)
                        {
                            string features = string.Empty;

                            if (s_RichFeatureExtractor != null)
                            {
                                // The tag array is padded with LeftTagContext markers before the
                                // tags and RightTagContext markers after them. For 3 tags with
                                // contexts 2 and 1 it holds 6 entries.
                                List<string> tagSequenceList = new List<string>();

                                if (s_RichFeatureExtractor.LeftTagContext > 0)
                                {
                                    for (int left = 0; left < s_RichFeatureExtractor.LeftTagContext; left++)
                                    {
                                        tagSequenceList.Add("<s>");
                                    }
                                }

                                tagSequenceList.AddRange(tags);

                                if (s_RichFeatureExtractor.RightTagContext > 0)
                                {
                                    for (int right = 0; right < s_RichFeatureExtractor.RightTagContext; right++)
                                    {
                                        tagSequenceList.Add("<s>");
                                    }
                                }

                                foreach (string feature in s_RichFeatureExtractor.GetFeatures(new TokenSequence(tokens), i, tagSequenceList.ToArray(), i + s_RichFeatureExtractor.LeftTagContext - s_RichFeatureExtractor.RightTagContext))
                                {
                                    // The reason we need to replace "=" is that CMM uses "=" as separator.  
                                    // If we do not do this CMM will filter them out in Data.ExtractFeatures.
                                    string processedFeature = feature.Replace("=", "_EQ_");
                                    // Each feature is followed by a tab, so the line ends with a
                                    // trailing tab.
                                    features += processedFeature + "\t";
                                }
                            }
                            else
                            {
                                // The default extractor already returns one tab-separated string
                                // for the token.
                                features = FeatureExtractor.ExtractFromSingleToken(tokens[i]);
                            }

                            writer.WriteLine("{0}\t{1}\t{2}", tags[i], tokens[i], features);
                        }

                        // The empty line marks the end of the sentence.
                        writer.WriteLine();
                    }
                }
            }
        }

        /// <summary>
        /// Measure precision. Loads the model and uses the Oracle tags to verify predictions.
        /// </summary>
        /// <param name="inputFile">Input file should be in POS tag format i.e. word separated by "|" followed by tag.</param>
        /// <param name="precision">Precision.</param>
        /// <param name="totalSentences">Total number of sentences.</param>
        /// <param name="totalTags">Total number of tags.</param>
        /// <param name="correctTags">Correct number of tags.</param>
        public void MeasurePrecision(string inputFile, out double precision, out int totalSentences, out long totalTags, out long correctTags)
        {
            totalTags = 0;
            correctTags = 0;
            totalSentences = 0;
            // This value is never returned as is: it is either overwritten below or an exception
            // is thrown.
            precision = 1.0;

            using (StreamReader reader = new StreamReader(inputFile))
            {
                while (!reader.EndOfStream)
                {
                    // Every line counts as a sentence, blank ones included. A blank line adds zero
                    // tags.
                    totalSentences++;

                    string[] tokens;
                    string[] goldTags;
                    // Lines go through SplitTokensAndTags untrimmed, so each word in them must
                    // contain '|'.
                    SplitTokensAndTags(reader.ReadLine(), out tokens, out goldTags);
                    string[] tags = TagSequence(tokens);

                    totalTags += goldTags.Length;
                    for (int i = 0; i < goldTags.Length; i++)
                    {
                        // Tags are compared ignoring case. tags is indexed by gold position, so
                        // the tagger must return at least one tag per token.
                        if (string.Equals(goldTags[i], tags[i], StringComparison.OrdinalIgnoreCase))
                        {
                            correctTags++;
                        }
                    }
                }
            }

            // Throwing here avoids 0/0, which would give NaN.
            if (totalTags == 0)
            {
                throw new ArgumentException("Input file is not in the right format or does not have data. Could not find any Oracle tags.");
            }

            // For example, 95 correct tags out of 100 gives 0.95.
            precision = (double)(correctTags) / totalTags;
        }

        /// <summary>
        /// Split tokens and tags from a given line.
        /// </summary>
        /// <param name="inputString">Input line.</param>
        /// <param name="tokens">Tokens.</param>
        /// <param name="tags">Tags.</param>
        public static void SplitTokensAndTags(string inputString, out string[] tokens, out string[] tags)
        {
            // Each token format: token|tag ==> separate them and store in different arrays
            string[] words = inputString.Split(_testSplitChars, StringSplitOptions.RemoveEmptyEntries);

            // Empty entries are removed first, so repeated spaces never yield empty tokens.
            tokens = new string[words.Length];
            tags = new string[words.Length];
            for (int i = 0; i < words.Length; i++)
            {
                // Split token, POS tag
                var tkns = words[i].Split('|');
                // The word is split at every '|'. "a|b|c" gives token "a" and tag "b", and a word
                // with no '|' makes tkns[1] throw IndexOutOfRangeException.
                tokens[i] = tkns[0];
                tags[i] = tkns[1];
            }
        }

        /// <summary>
        /// Feature extractor for POS tagger. Right now we have a simple feature extractor described below.
        /// </summary>
        public class FeatureExtractor
        {
            private static readonly char[] SplitChars = new[] { ' ' };

            /// <summary>
            /// Index 0 is never used: the prefix and suffix loop runs from 1 to 4.
            /// </summary>
            private static readonly string[] PrefixFeatureNames = new[] { "pref0", "pref1", "pref2", "pref3", "pref4" };
            private static readonly string[] SuffixFeatureNames = new[] { "suff0", "suff1", "suff2", "suff3", "suff4" };
                        
            /// <summary>
            /// These patterns overlap, so GetCaseSignature checks them in a fixed order and the
            /// first match wins.
            /// </summary>
            private static Regex _caseSignatureLower = new Regex(@"^[\p{Ll}][\p{Ll},.\\/\\-]*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
            private static Regex _caseSignatureCapitalized = new Regex(@"^[\p{Lu}][\p{Ll},.\\/\\-]*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
            private static Regex _caseSignatureMixed = new Regex(@"^[\p{Lu}][\p{L},.\\/\\-]*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
            private static Regex _caseSignatureAllCaps = new Regex(@"^[\p{Lu}][\p{Lu},.\\/\\-]*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
            private static Regex _caseSignatureAlphanumeric = new Regex(@"^[\p{N}\p{L}][\p{N}\p{L},.\\/\\-]*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
            private static Regex _caseSignatureNumbers = new Regex(@"^[\p{N}.]*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
            private static Regex _caseSignaturePunctuation = new Regex(@"^[\p{P}]+$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

            /// <summary>
            /// Extract from sequence when tokens are given as a single string.
            /// </summary>
            /// <param name="tokens">Tokens string.</param>
            /// <returns>Returns features as a string array.</returns>
            public static string[] ExtractFromSequence(string tokens)
            {
                // A whitespace-only string passes this check, splits to nothing, and gets null
                // from the array overload.
                if (string.IsNullOrEmpty(tokens))
                {
                    throw new ArgumentException("Input string can not be null or empty.");
                }

                return ExtractFromSequence(tokens.Split(SplitChars, StringSplitOptions.RemoveEmptyEntries));
            }

            /// <summary>
            /// Extract from sequence when tokens are given as a string array.
            /// </summary>
            /// <param name="tokens">Tokens array.</param>
            /// <returns>Returns features as a string array.</returns>
            public static string[] ExtractFromSequence(string[] tokens)
            {
                if (tokens.Length == 0)
                {
                    // Returns null, not an empty array, when there are no tokens.
                    return null;
                }

                var rgFeatures = new string[tokens.Length];
                for (int i = 0; i < tokens.Length; i++)
                {
                    rgFeatures[i] = ExtractFromSingleToken(tokens[i]);
                }

                return rgFeatures;
            }

            /// <summary>
            /// Extract from single token.
            /// 
            /// This is for POS tagging -- for NER we should also have word shapes etc. Note that NER tagger and POS tagger are mutually
            /// exclusive to each other, at least for now if we decide to use same software to tag each one of the tasks.
            /// 
            /// Features see this paper: http://nlp.stanford.edu/pubs/emnlp2009-pos.pdf (Section 4.1)
            /// </summary>
            /// <param name="token">Token.</param>
            /// <returns>Returns a set of features for this word.</returns>
            public static string ExtractFromSingleToken(string token)
            {
                // The reason we need to replace "=" is that CMM uses "=" as separator.  
                // If we do not do this CMM will filter them out in ExtractFeatures.
                token = token.Replace("=", "_EQ_");

                // The result looks like "Dogs<TAB>LC:dogs<TAB>casesig:Aa<TAB>pref1:D<TAB>suff1:s
                // ... pref4:Dogs<TAB>suff4:Dogs".
                StringBuilder features = new StringBuilder();
                
                // Word
                features.Append(token);
                features.Append("\t");
                features.Append("LC:");
                features.Append(token.ToLowerInvariant());
                features.Append("\t");
                features.Append("casesig:");
                features.Append(GetCaseSignature(token));

                // Tokens shorter than 4 chars get one prefix and suffix per char. For example,
                // "is" yields pref1, suff1, pref2 and suff2, and an empty token yields none.
                int max = (token.Length > 4) ? 4 : token.Length;
                for (int i = 1; i <= max; i++)
                {
                    features.Append("\t");
                    features.Append(PrefixFeatureNames[i]);
                    features.Append(":");
                    features.Append(token.Substring(0, i));
                    features.Append("\t");
                    features.Append(SuffixFeatureNames[i]);
                    features.Append(":");
                    features.Append(token.Substring(token.Length - i, i));
                }

                return features.ToString();
            }

            private static string GetCaseSignature(string token)
            {
                // Clitics!
                if (token.Equals("'s", StringComparison.Ordinal) ||
                    token.Equals("'re", StringComparison.Ordinal) ||
                    token.Equals("n't", StringComparison.Ordinal))
                {
                    // Clitics start or continue with an apostrophe, which the lowercase pattern
                    // rejects, so they are forced to the lowercase signature here.
                    return "aa";
                }

                if (_caseSignatureLower.IsMatch(token))
                {
                    return "aa";
                }

                // A single capital letter such as "I" matches here, before the all-caps check, and
                // gets "Aa".
                if (_caseSignatureCapitalized.IsMatch(token))
                {
                    return "Aa";
                }

                if (_caseSignatureAllCaps.IsMatch(token))
                {
                    return "AA";
                }

                // Any mix of letters and digits that starts with one lands here, so plain digits
                // such as "42" get "A9", not "11".
                if (_caseSignatureAlphanumeric.IsMatch(token))
                {
                    return "A9";
                }

                if (_caseSignatureMixed.IsMatch(token))
                {
                    return "AaAa";
                }

                if (_caseSignaturePunctuation.IsMatch(token))
                {
                    return "punc";
                }

                // Only tokens the earlier checks rejected get this far, such as ".5". The pattern
                // also matches the empty string, so an empty token gets "11".
                if (_caseSignatureNumbers.IsMatch(token))
                {
                    return "11";
                }

                if (token.Equals("%", StringComparison.Ordinal))
                {
                    return "%";
                }

                // '$' is a currency symbol, not \p{P}, so the punctuation check does not catch it.
                if (token.Equals("$", StringComparison.Ordinal))
                {
                    return "$";
                }

                return "other";
            }
        }
    }
}
