using System;

namespace Common.NamedEntityRecognition
{
    /// <summary>
    /// Which predicates the named-entity tagger's extractor emits for each word (all on by default).
    /// </summary>
    [Serializable]
    public class NERPredOptions
    {
        public bool UseWord = true;
        public bool UsePrevWord = true;
        public bool UsePrevWordShape = true;
        public bool UseNextWord = true;
        public bool UseNextWordShape = true;
        public bool UseInitCapital = true;
        public bool UseHyphen = true;
        public int CharNGrams = 3;
    }
}
