/*
 * Parses a line of "word:tag" tokens plus per-token wiki tags into words, gold entities and
 * candidate entities. Gold entities come from runs of equal raw tags found by GetEntitiesFromTags.
 * Candidates are the spans of 1 to maxEntityLength tokens whose wiki tags hold at most one
 * distinct tag, each also indexed by start and length. Every Entity built here queries the same
 * global tagger for its phrase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Collections;

namespace Common.MachineLearning.SemiMarkovConditionalRandomField
{
    // internal classes
    // this class requires a Sentence, which is syntax: 
    // and associated possible spans...
    // re-format as words and tags...
    class Sentence
    {
        /// <summary>
        /// Static, so a change affects every Sentence built afterwards; no longer span is proposed.
        /// </summary>
        public static int maxEntityLength = 5;

        private string[] m_words;
        private string[] rawTags;
        public string[] Words
        {
            get { return m_words; }
            set { m_words = value; }
        }

        private List<Entity> m_possibleEntities;
        internal List<Entity> PossibleEntities
        {
            get { return m_possibleEntities; }
            set { m_possibleEntities = value; }
        }

        private List<Entity> m_goldEntities;
        internal List<Entity> GoldEntities
        {
            get { return m_goldEntities; }
            set { m_goldEntities = value; }
        }

        public IPhraseCountDictionary globalWikiTagger;

        /// <summary>
        /// One wiki tag per token; all empty strings when none were given.
        /// </summary>
        private string[] m_rawTgtTags;
        public string[] RawTgtTags
        {
            get { return m_rawTgtTags; }
            set { m_rawTgtTags = value; }
        }

        private Dictionary<Pair<int, int>, Entity> m_indexedEntities = new Dictionary<Pair<int, int>, Entity>();
        /// <summary>
        /// Looks up by (start, length), not (start, end), matching how the constructor stores
        /// candidates. Returns null when no candidate was built there, e.g. the span was too long
        /// or mixed two wiki tags.
        /// </summary>
        public Entity GetTargetEntityByIndex(int startPosition, int length)
        {
            Pair<int, int> indices = new Pair<int, int>(startPosition, length);
            Entity ret = null;
            if (!m_indexedEntities.TryGetValue(indices, out ret))
            {
                return null;
            }
            return ret;
        }

        /* Sentence constructor: given the raw tagged correct words and grabbing the Gold entity tags we should extract/propose all possible entity chunks from the source sentence */       
        public Sentence(string taggedwords, string[] wikitags, IPhraseCountDictionary gTagger)
        {
            string[] splitwords = taggedwords.Split(new char[0]);

            if (wikitags == null)
            {
                wikitags = new string[splitwords.Length];
                for (int i = 0; i < wikitags.Length; i++)
                {
                    wikitags[i] = "";
                }
            }
            RawTgtTags = wikitags;

            this.globalWikiTagger = gTagger;
            // Each token needs exactly one wiki tag; a count mismatch throws.
            if (splitwords.Length != wikitags.Length)
            {
                throw new System.Exception("Mismatched dimensions!");
            }

            m_words = new string[splitwords.Length];
            rawTags = new String[splitwords.Length];
            for (int i = 0; i < m_words.Length; i++)
            {
                string[] wordandTag = Entity.GetSplitPair(splitwords[i]);
                m_words[i] = wordandTag[0];
                rawTags[i] = wordandTag[1];
            }

            // extract rawtags from splitwords...
            List<string[]> extractedtags = GetEntitiesFromTags(rawTags);

            m_goldEntities = new List<Entity>();

            // Keeps the unsplit "word:tag" tokens, since Entity splits them itself.
            List<string> thesewords = new List<string>(splitwords);

            // iterate over extracted gold-standard tags
            foreach (string[] tagandbegin in extractedtags)
            {
                string[] ndxs = tagandbegin[0].Split(new char[0]);

                // The run starts at its first index and its index count fixes the inclusive end,
                // so "3 4 5" gives 3..5.
                int recheckS = int.Parse(ndxs[0]);

                // we create the Entity from the extracted positions...
                m_goldEntities.Add(new 
                    Entity(thesewords, RawTgtTags, recheckS, recheckS + ndxs.Length - 1, "", gTagger));
                
            }

            // populate possible entities: empirically set max to 5 --- this is inclusive of "O"s
            m_possibleEntities = new List<Entity>();
            // For n tokens, the loop tries n spans of length 1, n-1 of length 2 and so on up to
            // maxEntityLength; n=3 gives 3+2+1 = 6 spans before filtering.
            for (int symbolsLength = 1; symbolsLength < maxEntityLength+1; ++symbolsLength)
            {
                for (int tokenIndex = 0; tokenIndex < m_words.Length - (symbolsLength - 1); ++tokenIndex)
                {
                    List<string> alltags = new List<string>();
                    for (int j = tokenIndex; j < tokenIndex + symbolsLength; ++j)
                    {
                        alltags.Add(RawTgtTags[j]);
                    }

                    // Filters on wiki tags, not raw tags, and treats "O" as a tag, so a span
                    // mixing "O" and "PER" is rejected.
                    if (!ContainsMultipleEntities(alltags))
                    {
                        Entity thisOne = new Entity(thesewords, 
                            RawTgtTags,
                            tokenIndex, tokenIndex + symbolsLength - 1, "", globalWikiTagger);
                        m_possibleEntities.Add(thisOne);
                        m_indexedEntities.Add(new Pair<int,int>(tokenIndex, symbolsLength), thisOne);
                    }
                }
            }
        }

        /// <summary>
        /// Groups consecutive equal tags into runs and returns each run's space-separated indices
        /// and its tag without "B-". A differing tag, including a "B-" tag after a plain one,
        /// closes the run. Empty tags end a run without starting one, while any other tag, even
        /// "O", starts one. For example, ["B-PER","PER","","ORG"] gives ["0 1","PER"] and
        /// ["3","ORG"].
        /// </summary>
        public static List<string[]> GetEntitiesFromTags(string[] tagged)
        {
            List<string[]> entitynamesandtags = new List<string[]>();

            string currentEntityTag = "";
            int currentBegin = 0;

            for (int i = 0; i < tagged.Length; i++)
            {
                if (i == 0 && tagged[i] != "")
                {
                    currentBegin = 0;
                    currentEntityTag = tagged[i].Replace("B-", "");
                    continue;
                }
                if (currentEntityTag != tagged[i])
                {
                    // currentBegin is -1 while no run is open.
                    if (currentBegin > -1 && currentEntityTag != "")
                    {
                        string thisOne = currentBegin + "";
                        for (int j = currentBegin + 1; j < i; j++)
                        {
                            thisOne += " " + j;
                        }
                        entitynamesandtags.Add(new String[] {thisOne, currentEntityTag});
                    }
                    if (tagged[i] != "")
                    {
                        currentBegin = i;
                        currentEntityTag = tagged[i].Replace("B-", "");
                    }
                    else
                    {
                        currentBegin = -1;
                        currentEntityTag = "";
                    }
                }
            }
            // Emits a run still open at the end of the sentence.
            if (currentBegin > -1 && currentEntityTag != "")
            {
                string thisOne = currentBegin + "";
                for (int j = currentBegin + 1; j < tagged.Length; j++)
                {
                    thisOne += " " + j;
                }
                entitynamesandtags.Add(new String[] {thisOne, currentEntityTag});
            }
            return entitynamesandtags;
        }

        // if there are gaps of more than one, return false; contains multiple entities!...
        public static bool ContainsMultipleEntities(List<string> ts)
        {
            string oldTag = ts[0].Replace("B-", "");

            for (int i = 1; i < ts.Count; i++)
            {
                string thisTag = ts[i].Replace("B-", "");
                if (oldTag != "" && thisTag != "" && oldTag != thisTag)
                {
                    return true;
                }
                if (oldTag == "")
                {
                    oldTag = thisTag;
                } 
            }

            return false;
        }
    }
}
