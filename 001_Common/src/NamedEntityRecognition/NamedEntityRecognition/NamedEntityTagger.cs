/*
 * Trains and applies a conditional random field for named-entity tagging. Train rewrites the
 * training tags into begin/inside form, builds a feature extractor and trains the CRF with
 * sentence boundary markers. Tagging runs Viterbi decoding and maps each tag to a NamedEntityType,
 * and the chunk methods group consecutive tokens of one type into phrases. The training data field
 * is used only during Train and is excluded from serialization.
 */
using Common.Collections;
using Common.MachineLearning;
using Common.MachineLearning.ConditionalRandomField;
using Common.Text;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Common.NamedEntityRecognition
{
    [Serializable]
    public class NamedEntityTagger
    {
        /// <summary>
        /// Set only by Train; the tagging methods rely on it.
        /// </summary>
        private CRF<string, string> nerCRF;
        [NonSerialized]
        private List<List<Pair<string, string>>> trainData;

        /// <summary>
        /// Rewrites tags in place. A non-O tag becomes B- when it differs from the previous word's
        /// original tag and I- otherwise, so PER PER O LOC becomes B-PER I-PER O B-LOC. prevTag
        /// holds the unprefixed tag and resets for each sentence, so two adjacent entities of the
        /// same type merge into one.
        /// </summary>
        private void ConvertToBIO()
        {
            for (int trainIdx = 0; trainIdx < trainData.Count; trainIdx++)
            {
                List<Pair<string, string>> trainSentence = trainData[trainIdx];
                string prevTag = "";
                for (int wordIdx = 0; wordIdx < trainSentence.Count; wordIdx++)
                {
                    string word = trainSentence[wordIdx].First;
                    string curTag = trainSentence[wordIdx].Second;
                    string newTag = curTag;
                    if (!curTag.Equals("O"))
                    {
                        if (prevTag.Equals(curTag))
                        {
                            newTag = "I-" + curTag;
                        }
                        else
                        {
                            newTag = "B-" + curTag;
                        }
                    }
                    prevTag = curTag;
                    trainSentence[wordIdx] = new Pair<string, string>(word, newTag);
                }
            }
        }

        [Serializable]
        private class NERPredExtractor : IPredicateExtractor<string>
        {
            private NERPredOptions opts;

            #region NER Feature Extraction Methods

            /// <summary>
            /// Maps ASCII letters to X or x and keeps digits and punctuation, so "McDonald-3"
            /// becomes "XxXxxxxx-3".
            /// </summary>
            private string GetWordShape(string word)
            {
                //Turn all upper case characters to X
                word = Regex.Replace(word, "[A-Z]", "X");
                //Turn all lower case characters to x
                word = Regex.Replace(word, "[a-z]", "x");
                return word;
            }

            /// <summary>
            /// Pads the word with # at both ends and emits every substring of length 1 through
            /// opts.CharNGrams. With a limit of 2, "ab" gives #, #a, a, ab, b, b#, #.
            /// </summary>
            private List<string> GetCharNGrams(string word)
            {
                word = "#" + word + "#";
                List<string> ngrams = new List<string>();
                for (int start = 0; start < word.Length; start++)
                {
                    for (int ngram = 1, end = word.Length; ngram <= opts.CharNGrams && start + ngram <= end; ngram++)
                    {
                        string cur = word.Substring(start, ngram);
                        ngrams.Add(cur);
                    }
                }
                return ngrams;
            }

            #endregion

            /// <summary>
            /// Builds one node feature list and one edge list for each position, and each edge list
            /// holds only BIAS. The first and last positions keep empty node lists.
            /// </summary>
            public void ExtractPredicates(List<string> input, out List<string>[] nodePredicates, out List<string>[] edgePredicates)
            {
                nodePredicates = new List<string>[input.Count];
                //First get the word shapes for this sequence
                string[] wordShapes = input.Select(w => GetWordShape(w)).ToArray();
                for (int pos = 0; pos < input.Count; pos++)
                {
                    string curWord = input[pos];
                    string curShape = wordShapes[pos];
                    List<string> curNodePreds = new List<string>();
                    nodePredicates[pos] = curNodePreds;

                    //Do not add features for the <S></S> tags
                    if (pos == 0 || pos + 1 == input.Count)
                        continue;

                    if (opts.UseWord)
                    {
                        curNodePreds.Add("word=" + input[pos]); 
                    }

                    if (opts.UsePrevWord && pos > 0)
                    {
                        curNodePreds.Add("prevWord=" + input[pos - 1]);
                    }

                    if (opts.UsePrevWordShape && pos > 0)
                    {
                        curNodePreds.Add("prevWordShape=" + wordShapes[pos - 1]);
                    }

                    if (opts.UseNextWord && pos + 1 < input.Count)
                    {
                        curNodePreds.Add("nextWord=" + input[pos + 1]);
                    }

                    if (opts.UseNextWordShape && pos + 1 < input.Count)
                    {
                        curNodePreds.Add("nextWordShape=" + wordShapes[pos + 1]);
                    }

                    // Checks the shape's first character, so any word starting with an uppercase
                    // ASCII letter qualifies.
                    if (opts.UseInitCapital && pos > 0 && curShape[0] == 'X')
                    {
                        curNodePreds.Add("HasInitCapital");
                    }

                    if (opts.CharNGrams > 0)
                    {
                        GetCharNGrams(curWord).ForEach(n => curNodePreds.Add("ngram=" + n));
                        GetCharNGrams(curShape).ForEach(n => curNodePreds.Add("shape-ngram=" + n));
                    }

                    // Tested on the shape, which keeps hyphens unchanged.
                    if (opts.UseHyphen && curShape.Contains("-"))
                    {
                        curNodePreds.Add("HasHyphen");
                    }

                    nodePredicates[pos] = curNodePreds;
                }
                edgePredicates = new List<string>[input.Count];
                for (int i = 0; i < input.Count; i++)
                {
                    edgePredicates[i] = new List<string>();
                    edgePredicates[i].Add("BIAS");
                }

            }
            
            internal NERPredExtractor(NERPredOptions opts)
            {
                this.opts = opts;
            }
        }
        
        public NamedEntityTagger()
        {
            
        }

        public void Train(List<List<Pair<string, string>>> trainData)
        {
            this.trainData = trainData;
            // Must run before the extractor and CRF see the data, and it modifies the caller's
            // lists in place.
            ConvertToBIO();
            NERPredExtractor ext = new NERPredExtractor(new NERPredOptions());
            nerCRF = new CRF<string, string>();
            nerCRF.Train(trainData, ext, "<S>", "</S>", "<s>", "</s>");
        }

        /// <summary>
        /// Strips B- and I- and matches the first two letters, so "B-PER" and "I-PER" both give
        /// PERS. Any unrecognized tag also yields PERS.
        /// </summary>
        public NamedEntityType GetNERType(string t)
        {
            if (t.Equals("O"))
            {
                return NamedEntityType.NONE;
            }
            t = t.Replace("B-", "");
            t = t.Replace("I-", "");
            if (t.StartsWith("PE"))
            {
                return NamedEntityType.PERS;
            }
            else if (t.StartsWith("OR"))
            {
                return NamedEntityType.ORG;
            }
            else if (t.StartsWith("LO"))
            {
                return NamedEntityType.LOC;
            }
            else if (t.StartsWith("MI"))
            {
                return NamedEntityType.MISC;
            }
            else
            {
                return NamedEntityType.PERS;
            }
        }

        public List<NamedEntityType> GetNamedEntityTags(List<string> input)
        {
            IEnumerable<string> nerTags = nerCRF.ViterbiTag(input);
            IEnumerable<NamedEntityType> nerTypes = nerTags.Select(t => GetNERType(t));
            return nerTypes.ToList();
        }

        public List<NamedEntityType> GetNamedEntityTags(string input)
        {
            // Tokenizes with the Treebank tokenizer, then splits on whitespace before tagging.
            List<string> tokens = new List<string>(WhitespaceTokenize.Tokens(TreebankToker.TokenizeSentence(input)));
            return GetNamedEntityTags(tokens);
        }

        public List<Pair<string, NamedEntityType>> ExtractNamedEntityChunks(List<string> words)
        {
            List<NamedEntityType> tags = GetNamedEntityTags(words);
            return ExtractNamedEntityChunks(words, tags);
        }

        /// <summary>
        /// Walks tokens and tags in parallel, closing the open chunk whenever the type changes away
        /// from a non-NONE type. For example, "John Smith visited Paris" tagged PERS PERS NONE LOC
        /// yields ("John Smith", PERS) and ("Paris", LOC). Because B- and I- are already stripped,
        /// two adjacent entities of one type come out as a single chunk.
        /// </summary>
        public List<Pair<string, NamedEntityType>> ExtractNamedEntityChunks(List<string> words, List<NamedEntityType> tags)
        {
            List<Pair<string, NamedEntityType>> chunks = new List<Pair<string, NamedEntityType>>();
            List<string> chunk = new List<string>();
            NamedEntityType prevNER = NamedEntityType.NONE;
            for (int wordIdx = 0; wordIdx < words.Count; wordIdx++)
            {
                string word = words[wordIdx];
                // tags must have at least as many entries as words.
                NamedEntityType ner = tags[wordIdx];
                bool inPrev = !prevNER.Equals(NamedEntityType.NONE);
                bool inCur = !ner.Equals(NamedEntityType.NONE);
                if (inPrev && !ner.Equals(prevNER))
                {
                    string chunkStr = String.Join(" ", chunk.ToArray());
                    chunks.Add(new Pair<string, NamedEntityType>(chunkStr, prevNER));
                    chunk = new List<string>();
                }
                if (inCur)
                {
                    chunk.Add(word);
                }
                prevNER = ner;
            }
            // Flushes a chunk that is still open at the end of the sentence.
            if (chunk.Count > 0)
            {
                string chunkStr = String.Join(" ", chunk.ToArray());
                chunks.Add(new Pair<string, NamedEntityType>(chunkStr, prevNER));
            }
            return chunks;
        }

        public List<Pair<string, NamedEntityType>> ExtractNamedEntityChunks(string text)
        {
            // Tokenizes the same way as GetNamedEntityTags(string), but keeps the tokens to label
            // the chunks.
            List<string> words = new List<string>(WhitespaceTokenize.Tokens(TreebankToker.TokenizeSentence(text)));
            List<NamedEntityType> tags = GetNamedEntityTags(words);
            return ExtractNamedEntityChunks(words, tags);
        }
    }
}
