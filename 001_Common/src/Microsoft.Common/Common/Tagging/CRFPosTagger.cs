namespace Common.Tagging
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    using Common.Collections;
    using Common.IO;
    using Common.MachineLearning.ConditionalRandomField;
    using Common.Text;

    /// <summary>
    /// CRF Based POS tagger
    /// Features: words
    /// State transition states: HPOS
    /// CRF has some improvements over POS tagger in current CMM model.
    /// </summary>
    [Serializable]
    public class CRFPosTagger
    {
        /// <summary>
        /// Null until Train runs on this instance, so TagSequence and TagSentence need Train to be
        /// called first.
        /// </summary>
        private CRFN<string, string> _crfTagger;

        /// <summary>
        /// Tag a sentence with POS tags.
        /// </summary>
        /// <param name="sIn">Input sentence.</param>
        /// <param name="sSeparator">Separator.</param>
        /// <returns>Input sentence with POS tags.</returns>
        public string TagSentence(string sIn, string sSeparator)
        {
            string[] rgTokensIn = WhitespaceTokenize.TokenizeToArray(sIn);
            // Empty or all-whitespace input returns here, before the final ToString(0, sb.Length -
            // 1), which would get a length of -1 on an empty builder.
            if (rgTokensIn.Length == 0)
                return string.Empty;
            string[] rgTagsOut = TagSequence(rgTokensIn);

            if (rgTokensIn.Length != rgTagsOut.Length)
            {
                throw new Exception("Number of tags and tokens do not match");
            }

            // The capacity is only a guess of about six extra chars per tag. The builder grows if
            // separators or tags are longer.
            StringBuilder sb = new StringBuilder(sIn.Length + (rgTagsOut.Length * 6));
            for (int i = 0; i < rgTokensIn.Length; i++)
            {
                sb.Append(rgTokensIn[i]);
                sb.Append(sSeparator);
                sb.Append(rgTagsOut[i]);
                sb.Append(" ");
            }

            // Drops the trailing space from the last pair. For tokens "a b", separator "/" and
            // tags DT, NN the result is "a/DT b/NN".
            return sb.ToString(0, sb.Length - 1);
        }

        /// <summary>
        /// Tag sequence
        /// </summary>
        /// <param name="rgTokens">List of tokens to tag</param>
        /// <returns>Tagged tokens</returns>
        public string[] TagSequence(string[] rgTokens)
        {
            return _crfTagger.ViterbiTag(rgTokens.ToList()).ToArray();
        }

        /// <summary>
        /// Train POS tagger.
        /// </summary>
        /// <param name="inputFile">Training sentences with POS tags.</param>
        /// <param name="order">
        ///     Markov Model order, only 1 is supported right now.
        /// </param>
        /// <param name="featureExtractor">Feature extractor supplied during training.</param>
        public void Train(string inputFile, int order, IPredicateExtractor<string> featureExtractor)
        {
            // First read the input and re-format it.
            List<List<Pair<string, string>>> taggedInput = new List<List<Pair<string, string>>>();
            ReformatInput(inputFile, taggedInput);

            _crfTagger = new CRFN<string, string>(order);
            _crfTagger.Train(taggedInput, featureExtractor, "<S>", "</S>", "<s>", "</s>");
        }

        private static void ReformatInput(string inputFile, List<List<Pair<string, string>>> lTaggedInput)
        {
            foreach (string line in FileEnum.GetLines(inputFile))
            {
                string[] tokens, tags;
                // Each line is one sentence of space-separated token|tag pairs. A blank line gives
                // an empty sentence list, not a skipped line.
                CmmPosTagger.SplitTokensAndTags(line, out tokens, out tags);

                List<Pair<string, string>> pairedTokens = new List<Pair<string, string>>();
                for (int i = 0; i < tokens.Length; i++)
                {
                    pairedTokens.Add(new Pair<string, string>(tokens[i], tags[i]));
                }

                lTaggedInput.Add(pairedTokens);
            }
        }
    }
}
