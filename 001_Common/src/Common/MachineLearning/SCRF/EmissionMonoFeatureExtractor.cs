/*
 * Generates the emission feature strings and real-valued features that score one candidate segment
 * of a sentence under a given label in a semi-Markov CRF. GetBoolFeatures reads the segment's
 * start, length and label and looks up any target entity covering exactly that span. It combines
 * that entity with word shape, word clusters, per-token wiki tags and neighbouring-word
 * information, each joined to the label after "&". Word clusters are loaded once from a file in
 * the constructor and looked up by exact word. Word-type results are cached per position, and the
 * cache is emptied whenever a different sentence context arrives, so one sentence's candidates
 * should be processed before the next sentence's.
 */
using Common.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
namespace Common.MachineLearning.SemiMarkovConditionalRandomField
{
    class EmissionMonoFeatureExtractor : IFeatureGenerator<SemiCRFExample<string, string, Sentence>>
    {
        /// <summary>
        /// The sentence context whose values currently sit in m_positionFeatureCache;
        /// GetBoolFeatures compares against it to detect a new sentence.
        /// </summary>
        Sentence m_lastPair = null;

        private void ClearCache(Sentence currentSent)
        {
            System.Console.Error.WriteLine("Clearing cache");
            m_positionFeatureCache.Clear();
        }

        /// <summary>
        /// Returns the cached value for a feature name and position, or null when absent. It also
        /// creates the empty inner map for a new feature name, which Add relies on, so Value must
        /// be called before Add for that name.
        /// </summary>
        private String Value(String featName, int position)
        {
            System.Collections.Generic.Dictionary<int, String> v = null;
            if (!m_positionFeatureCache.TryGetValue(featName, out v))
            {
                v = new System.Collections.Generic.Dictionary<int, string>();
                m_positionFeatureCache.Add(featName, v);
            }
            String value = null;
            if (v.TryGetValue(position, out value))
                return value;
            else
                return null;
        }

        /// <summary>
        /// Dictionary.Add throws if the position already holds a value, so this is only called
        /// after Value returned null for it.
        /// </summary>
        private void Add(String featName, int position, String value)
        {
            m_positionFeatureCache[featName].Add(position, value);
        }
        string[] tags = { "PER", "GPE", "ORG", "DATE" };
        private IPhraseCountDictionary gTagger;
        public int[] clengths = new int[] { 20 };
        private Dictionary<string, string> m_wordJClusters = new Dictionary<string, string>();
        public string lang;

        /// <summary>
        /// Maps a feature name to a map from token position to value; positions are only meaningful
        /// for the sentence held in m_lastPair.
        /// </summary>
        private Dictionary<string, Dictionary<int, String>> m_positionFeatureCache = new Dictionary<string, Dictionary<int, string>>();

        /// <summary>
        /// Each line of the cluster file gives a word and its cluster as its first two space- or
        /// tab-separated tokens, and a word repeated in the file makes Add throw. A null path
        /// leaves the map empty, so every lookup yields "UNK".
        /// </summary>
        public EmissionMonoFeatureExtractor(string jclusterPath, string lang, IPhraseCountDictionary gTagger)
        {
            this.gTagger = gTagger;
            this.lang = lang;
            if (jclusterPath != null)
            {
                foreach (string line in FileEnum.GetLines(jclusterPath))
                {
                    string[] parts = line.Split(" \t".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                    m_wordJClusters.Add(parts[0], parts[1]);
                }
            }
        }
        public string JClusterName(string word)
        {
            string cluster = "UNK";
            if (!m_wordJClusters.TryGetValue(word, out cluster))
                return "UNK";
            return cluster;
        }
        /// <summary>
        /// Returns the first length characters of the word's cluster, or the whole cluster with
        /// "shrt" appended when it is shorter; e.g. cluster "0110" with length 20 gives "0110shrt".
        /// Unknown words give "UNK".
        /// </summary>
        public string JClusterName(int length, string word)
        {
            string cluster = "UNK";
            if (!m_wordJClusters.TryGetValue(word, out cluster))
                return "UNK";
            if (cluster.Length < length)
                return cluster + "shrt";
            return cluster.Substring(0, length);
        }
        public string JClusterName(SemiCRFExample<string, string, Sentence> instance, int position, int length)
        {
            string word = Word(instance, position, 0);
            return JClusterName(length, word);
        }
        /// <summary>
        /// The length argument is ignored here, so the full cluster string is returned, unlike the
        /// prefix produced by JClusterName.
        /// </summary>
        public string JCluster(SemiCRFExample<string, string, Sentence> instance, int position, int length)
        {
            string word = Word(instance, position, 0);
            return JClusterName(word);
        }
        /// <summary>
        /// Positions left of the sentence map to "&lt;sos&gt;" and positions at or past inputLength
        /// map to "&lt;eos&gt;", so neighbour features can look past either edge.
        /// </summary>
        public string WikiTag(SemiCRFExample<string, string, Sentence> instance, int position, int other)
        {
            if (position >= 0 && position < instance.context.inputLength)
                return instance.context.otherContext.RawTgtTags[position];
            if (position < 0)
                return "<sos>";
            return "<eos>";

        }
        public string Word(SemiCRFExample<string, string, Sentence> instance, int position, int other)
        {
            if (position >= 0 && position < instance.context.inputLength)
                return instance.context.inputSequence[position];
            if (position < 0)
                return "<sos>";
            return "<eos>";
        }
        public string LCWord(SemiCRFExample<string, string, Sentence> instance, int position, int other)
        {
            return Word(instance, position, other).ToLower();
        }
        public string Suffix(SemiCRFExample<string, string, Sentence> instance, int position, int other)
        {
            string word = Word(instance, position, other);
            return Suffix(word, other);
        }
        public string WordType(SemiCRFExample<string, string, Sentence> instance, int position, int other)
        {
            string word = Word(instance, position, other);
            return WordType(word);
        }
        /// <summary>
        /// Keeps the last length characters, e.g. "running" with 3 gives "ing"; words no longer
        /// than length come back unchanged.
        /// </summary>
        public string Suffix(string word, int length)
        {
            if (word.Length <= length)
                return word;
            return word.Substring(word.Length - length);
        }
        /// <summary>
        /// Maps upper- and lower-case letters in the listed Latin and Cyrillic ranges to X and x
        /// and digits to D, leaving other characters as they are; e.g. "Hello42" becomes "XxxxxDD".
        /// </summary>
        public string WordType(string word)
        {
            word = Regex.Replace(word, "[A-Z]", "X");
            word = Regex.Replace(word, "[a-z]", "x");
            word = Regex.Replace(word, "[А-Я]", "X");
            word = Regex.Replace(word, "[а-я]", "x");
            word = Regex.Replace(word, "[0-9]", "D");
            return word;
        }

        /// <summary>
        /// Applies the extractor at every position of the segment and joins the results, each
        /// followed by ":"; e.g. wiki tags A and B over a two-token segment give "A:B:".
        /// </summary>
        private string AllFeats(GetFeature extractor, int otherParam, SemiCRFExample<string, string, Sentence> instance)
        {
            StringBuilder myStr = new StringBuilder();
            for (int position = instance.startPosition; position <= instance.startPosition + instance.length - 1; position++)
            {
                myStr.Append(extractor(instance, position, otherParam));
                myStr.Append(":");
            }
            return myStr.ToString();
        }
        private delegate string GetFeature(SemiCRFExample<string, string, Sentence> instance, int position, int otherParam);
        /// <summary>
        /// Static, so these switches apply to every extractor instance at once.
        /// </summary>
        public static
            bool m_baseEntityFeaturesOnly = false;
        public static bool m_minFeatures = false;

        /// <summary>
        /// Every feature is a string ending in "&amp;" plus the candidate label, so each label gets
        /// its own weight. Entity features come first, then first-word features. Unless
        /// m_baseEntityFeaturesOnly is set, span-wide, per-token, neighbour and whole-segment
        /// pattern features follow.
        /// </summary>
        public IEnumerable<string> GetBoolFeatures(SemiCRFExample<string, string, Sentence> instance)
        {
            if (instance.context.otherContext != m_lastPair)
            {
                ClearCache(instance.context.otherContext);
                m_lastPair = instance.context.otherContext;
            }

            // Entity features appear only when a target entity spans exactly this start and
            // length.
            var entity = instance.context.otherContext.GetTargetEntityByIndex(instance.startPosition, instance.length);
            if (entity != null)
            {
                var tag = entity.index;
                var wikitag = entity.GetTagByWiki();
                // Match features are emitted only for entity labels, never for "O".
                if (instance.currentLabel != "O")
                {
                    if (instance.currentLabel.Equals(entity.GetTagByWiki()))
                    {
                        yield return "Wiki-tag-match";
                    }
                    if (instance.currentLabel.Equals(entity.globalTaggerTag))
                    {
                        yield return "Wikiglobal-tag-match";
                    }
                    if (entity.globalTagProbs.ContainsKey(instance.currentLabel))
                        yield return "Wikiglobal-possible-tag";
                }
                yield return "Wikitarget" + entity.GetTagByWiki() + "&" + instance.currentLabel;
                if (!m_minFeatures)
                    yield return "Wikiglobal" + entity.globalTaggerTag + "&" + instance.currentLabel;

            }

            if (!m_minFeatures && instance.currentLabel != "O")
            {
                // Checks the first character of the segment's first word: an upper-case start, or
                // a digit start when the label is DATE.
                string firstW = Word(instance, instance.startPosition, 0);
                if (char.IsUpper(firstW[0]))
                {
                    yield return "First-w-upper";
                }
                if (char.IsNumber(firstW[0]) && instance.currentLabel.Equals("DATE"))
                {
                    yield return "First-w-num-date";
                }
            }

            // yield break ends the sequence here, so only entity and first-word features are
            // produced.
            if (m_baseEntityFeaturesOnly)
            {
                yield break;
            }

            yield return "LenLab=" + instance.length + "&" + instance.currentLabel;

            // These read RawTgtTags directly rather than through WikiTag, so they assume the
            // segment lies inside the sentence.
            string firstWikiTag = instance.context.otherContext.RawTgtTags[instance.startPosition];
            string lastWikiTag = instance.context.otherContext.RawTgtTags[instance.startPosition + instance.length - 1];
            yield return "FWWikiTag=" + firstWikiTag + "&" + instance.currentLabel;
            yield return "LWWikiTag=" + lastWikiTag + "&" + instance.currentLabel;

            string cChar;
            int value;
            for (int position = instance.startPosition; position <= instance.startPosition + instance.length - 1; position++)
            {
                string currentWord = Word(instance, position, 0);
                yield return "WLenLab=" + currentWord.Length + "&" + instance.currentLabel;

                string wordTypeFeat = "WT=";
                // The word type depends only on the position, so it is computed once per position
                // per sentence and reused across all candidate lengths and labels.
                string wordType = Value(wordTypeFeat, position);
                if (wordType == null)
                {
                    wordType = WordType(instance, position, 0);
                    Add(wordTypeFeat, position, wordType);
                }
                yield return "WT=" + wordType + "&" + instance.currentLabel;
                yield return "WWikiTag=" + WikiTag(instance, position, 0) + "&" + instance.currentLabel;

                foreach (int length in clengths)
                {
                    value = length;
                    cChar = JClusterName(instance, position, value);
                    yield return "BC" + value + "=" + cChar + "&" + instance.currentLabel;
                }
                yield return "JC=" + JCluster(instance, position, 0) + "&" + instance.currentLabel;
                yield return "ISBRACKET=" + IsBracket(Word(instance, position, 0)).ToString() + "&" + instance.currentLabel;
            }

            string currentWord2;
            int length2, position2;
            // Negative offsets count back from the first token and positive ones forward from the
            // last; e.g. start 3 and length 2 give positions 2, 1, 5 and 6. Past an edge the word
            // is "<sos>" or "<eos>", so its length feature is 5.
            int[] cl = { -1, -2, 1, 2 };
            foreach (int wordOffset in cl)
            {
                position2 = instance.startPosition;
                if (wordOffset > 0)
                    position2 = instance.startPosition + instance.length - 1;
                position2 = position2 + wordOffset;
                currentWord2 = Word(instance, position2, 0);
                yield return wordOffset + "WLenLab=" + currentWord2.Length + "&" + instance.currentLabel;

                foreach (int length in clengths)
                {
                    length2 = length;
                    cChar = JClusterName(instance, position2, length2);
                    yield return wordOffset + "BC" + length2 + "=" + cChar + "&" + instance.currentLabel;
                }
                currentWord2 = WikiTag(instance, position2, 0);
                yield return wordOffset + "WWikiTag" + "=" + currentWord2 + "&" + instance.currentLabel;
                yield return wordOffset + "ISBRACKET=" + IsBracket(Word(instance, position2, 0)).ToString() + "&" + instance.currentLabel;

            }
            // Whole-segment patterns join the per-token cluster prefixes, wiki tags and full
            // clusters, e.g. "PC20=a:b:&PER".
            foreach (int length in clengths)
            {
                yield return "PC" + length + "=" + AllFeats(JClusterName, length, instance) + "&" + instance.currentLabel;
            }
            yield return "AllWikiTag" + "=" + AllFeats(WikiTag, 0, instance) + "&" + instance.currentLabel;
            yield return "PJC" + "=" + AllFeats(JCluster, 0, instance) + "&" + instance.currentLabel;

        }

        /// <summary>
        /// True when the string contains any round, curly or square bracket, e.g. "(a" is true and
        /// "a-b" is false.
        /// </summary>
        public bool IsBracket(string str)
        {
            string[] brackets = { "(", ")", "{", "}", "[", "]" };
            foreach (string bracket in brackets)
            {
                if (str.Contains(bracket))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Emits the entity's probability for the candidate label when a target entity covers
        /// exactly this span, plus the segment length as a number. Nothing at all is emitted under
        /// m_minFeatures.
        /// </summary>
        public IEnumerable<RealFeature> GetRealFeatures(SemiCRFExample<string, string, Sentence> instance)
        {
            if (m_minFeatures)
                yield break;
            var targetEntity = instance.context.otherContext.GetTargetEntityByIndex(instance.startPosition, instance.length);
            if (targetEntity != null)
                yield return new RealFeature("global-prob", targetEntity.GetProb(instance.currentLabel));
            yield return new RealFeature("Len", (float)instance.length);
        }
    }
}
