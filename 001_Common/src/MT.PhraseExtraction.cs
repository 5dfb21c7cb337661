/*
 * Holds the options for phrase extraction and a merge-on-insert store for phrase pairs.
 * ParamPhraseExtraction carries option defaults, can fill them from a config file, and sets itself
 * as Instance when constructed. SimplePhraseTableStorage keeps pairs sorted by source and then
 * target. Appending a pair that is already present merges its feature vector into the stored one:
 * the feature at index 1 goes through LogAdd, and every other feature keeps the larger value.
 * Features are decoded through a VQ codebook when one is loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using Common.MT.PhrasalDecoder; 

using Common.Numeric;
using Common.Text;
using Common.Utils;
using Microsoft.MT.Common.Tokenization;

namespace Common.MT.PhraseExtraction
{
    #region Parameters for PE
    [Serializable]
    public class ParamPhraseExtraction : ConfigFileHelper<ParamPhraseExtraction>
    {
        // Processing language pair
        [GlobalOption]
        public string SourceLanguage = "RUS";

        [GlobalOption]
        public string TargetLanguage = "ENU";

        // Phrase extraction limit on phrase length
        [GlobalOption]
        public int PhraseLen = 7;

        [GlobalOption]
        public bool PruneBadPhrases = true;

        // Remove many-to-many singletons
        [GlobalOption]
        public bool PruneManyToManySingletons = true;

        // To reduce phrase table size, minimum joint frequency of phrases.
        // Set to 1 to keep all phrase pairs.
        [GlobalOption]
        public int MinJointCount = 1;

        [GlobalOption]
        public bool PrunePhraseTableFisher;

        // phrase, words limit only the vocabulary
        [GlobalOption]
        public string LimitSourceVocab = String.Empty;

        [GlobalOption]
        public string LimitTargetVocab = String.Empty;

        [GlobalOption]
        public bool PrunePhraseTableLexical = true;

        // lexical probability threshold for phrase pair pruning
        [GlobalOption]
        public int PhraseLexPruneThreshold = 30;

        // confidence count for probability smoothing
        [GlobalOption]
        public int PhraseConfidenceCount = 3;

        [GlobalOption]
        public PhraseDiscountingType DiscountType = PhraseDiscountingType.AbsoluteDiscount;

        [GlobalOption]
        public double AbsoluteDiscount = .7;

        [GlobalOption]
        public int DiscountLimit = 10;

        [GlobalOption]
        public bool LengthBasedDiscount;

        [GlobalOption]
        public bool HierarchicalLexReordering = false;

        [GlobalOption]
        public bool UseTranslationLengthFeature = false;

        /// <summary>
        /// The only field here without the GlobalOption attribute.
        /// </summary>
        public bool UseDryadLinq = false;

        [GlobalOption]
        public bool PruneTranslationLength = false;

        [GlobalOption]
        public bool PruneExtremeProb = false;

        [GlobalOption]
        public FResult.representation UseFactoid;

        // Dedup POS tags
        [GlobalOption]
        public bool DedupPosTags = false;

        [GlobalOption]
        public bool TreeletLikePruning = false;

        [GlobalOption]
        public bool AdvancedPrunePhraseTable = false;

        [GlobalOption]
        public int MinVocabFreq = 0;

        [GlobalOption]
        public bool PruneDeletionSingletons = false;

        [GlobalOption]
        public bool UseSyntaxNGram = false;

        // optional config input
        public ParamPhraseExtraction() { Instance = this; }

        public ParamPhraseExtraction(string config): this(config, true) { }

        /// <summary>
        /// Instance is set before reading, so it refers to this object even if parsing fails. An
        /// ArgumentException from ReadConfigFile is logged and ignored when ignoreError is true,
        /// which is the default of the one-argument constructor, and rethrown otherwise. Errors
        /// from opening the file are not caught.
        /// </summary>
        public ParamPhraseExtraction(string config, bool ignoreError)
        {
            Instance = this;
            using (TextReader tr = new StreamReader(config))
            {
                try
                {
                    ReadConfigFile(tr);
                }
                catch (ArgumentException)
                {
                    if (ignoreError)
                        Logger.WriteLine("Ignore error in parsing ({0})", config);
                    else
                        throw;
                }
            }
        }
    }
    #endregion

    /// <summary>
    /// Data structure for phrase pairs (before looping for the features in the table)
    /// </summary>
    public class SimplePhrasePair : IComparable<SimplePhrasePair>
    {
        public string Source;
        public string Target;

        /// <summary>
        /// Orders by Source and then Target with culture-sensitive string comparison; the
        /// SortedDictionary in the storage uses this ordering as its comparer, so pairs that
        /// compare equal on both strings share one key.
        /// </summary>
        int IComparable<SimplePhrasePair>.CompareTo(SimplePhrasePair other)
        {
            int firstCompare = this.Source.CompareTo(other.Source);
            if (firstCompare == 0)
                return this.Target.CompareTo(other.Target);
            return firstCompare;
        }

        /// <summary>
        /// Ordinal equality on both strings; the sorted storage does not call it and relies on
        /// CompareTo.
        /// </summary>
        public bool Equals(SimplePhrasePair obj)
        {
            return (this.Source.Equals(obj.Source) && this.Target.Equals(obj.Target));
        }

        public SimplePhrasePair(string src, string tgt)
        {
            Source = src;
            Target = tgt;
        }
    }

    /// <summary>
    /// Storage for phrase pairs. 
    /// </summary>
    internal class SimplePhraseTableStorage
    {
        /// <summary>
        /// Keyed by pair, so each distinct source and target appears once, and enumeration follows
        /// the CompareTo order.
        /// </summary>
        public SortedDictionary<SimplePhrasePair, SimplePhraseTableEntry> OrderedStorage = new SortedDictionary<SimplePhrasePair, SimplePhraseTableEntry>();
        /// <summary>
        /// Null when no codebook path is given, which makes MergeEntry treat features as plain
        /// numbers.
        /// </summary>
        private SimpleVQ m_vqCodeBook;

        public SimplePhraseTableStorage(string vqCodebook)
        {
            if (!String.IsNullOrEmpty(vqCodebook))
            {
                m_vqCodeBook = new SimpleVQ();
                m_vqCodeBook.ReadCodebook(vqCodebook);
            }
        }

        /// <summary>
        /// The first occurrence stores both the features and additionalInfo; later occurrences
        /// merge only the features and keep the first additionalInfo.
        /// </summary>
        public void AppendPhrase(SimplePhrasePair phrasePair, string features, string additionalInfo)
        {
            SimplePhraseTableEntry entry;
            if (false == OrderedStorage.TryGetValue(phrasePair, out entry))
            {
                OrderedStorage.Add(phrasePair, new SimplePhraseTableEntry(features, additionalInfo));
            }
            else // there are entries in the table already
            {
                entry.MergeEntry(features, m_vqCodeBook);
            }
        }

        internal class SimplePhraseTableEntry
        {
            /// <summary>
            /// Features are split on spaces and tabs, with empty runs dropped.
            /// </summary>
            private static char[] feature_sep = {' ', '\t'};
            /// <summary>
            /// Shared by all entries for combining the conditional probability at index 1.
            /// </summary>
            private static LogAddTable m_logAddTable = new LogAddTable();
            

            public string Features;
            public string AdditionalInfo;

            public SimplePhraseTableEntry(string features, string additionalInfo)
            {
                Features = features;
                AdditionalInfo = additionalInfo;
            }

            /// <summary>
            /// Both vectors must have the same count, or a FormatException is thrown. Unquantized,
            /// '0.5 -1.2 3' merged with '0.7 -0.9 2' gives '0.7', then LogAdd(-1.2, -0.9), then
            /// '3'.
            /// </summary>
            public void MergeEntry(string features, SimpleVQ vqCB) //another table in vq is appended
            {
                string[] oldFeatures = Features.Split(feature_sep, StringSplitOptions.RemoveEmptyEntries);
                string[] newFeatures = features.Split(feature_sep, StringSplitOptions.RemoveEmptyEntries);
                if (oldFeatures.Length != newFeatures.Length)
                {
                    throw new FormatException("The size of feature vectors are different " + Features + " <-> " + features);
                }
                if (vqCB != null) // in the quantized form
                {
                    // Quantized features are codebook indices: index 1 is decoded through
                    // CODEBOOK, combined, and then re-quantized by ComputeVQ.
                    int[] oldIntFeatures = Array.ConvertAll(oldFeatures, x => int.Parse(x));
                    int[] newIntFeatures = Array.ConvertAll(newFeatures, x => int.Parse(x));

                    for (int i = 0; i < oldIntFeatures.Length; i++)
                    {
                        if (i == 1) //1 means the conditional prob, requires reconstruction first
                        {
                            double oldCondPro = vqCB.CODEBOOK[oldIntFeatures[i]];
                            double newCondPro = vqCB.CODEBOOK[newIntFeatures[i]];
                            double finalCondPro = m_logAddTable.LogAdd(oldCondPro, newCondPro);
                            oldIntFeatures[i] = vqCB.ComputeVQ(finalCondPro);
                        }
                        else
                        {
                            oldIntFeatures[i] = System.Math.Max(oldIntFeatures[i], newIntFeatures[i]); //vq is increasingly ordered
                        }
                    }
                    // The vector is rewritten with single spaces, so tab separators in the stored
                    // text are not kept.
                    Features = String.Join(" ", oldIntFeatures);
                }
                else
                {
                    double[] oldDoubleFeatures = Array.ConvertAll(oldFeatures, x => double.Parse(x));
                    double[] newDoubleFeatures = Array.ConvertAll(newFeatures, x => double.Parse(x));

                    for (int i = 0; i < oldDoubleFeatures.Length; i++)
                    {
                        if (i == 1) //1 means the conditional prob
                        {
                            double finalCondPro = m_logAddTable.LogAdd(oldDoubleFeatures[i], newDoubleFeatures[i]);
                            oldDoubleFeatures[i] = finalCondPro;
                        }
                        else
                        {
                            oldDoubleFeatures[i] = System.Math.Max(oldDoubleFeatures[i], newDoubleFeatures[i]);
                        }
                    }
                    // Values are reformatted with double's default formatting, so the text may
                    // differ from the input, for example '0.50' becomes '0.5'.
                    Features = String.Join(" ", oldDoubleFeatures);
                }
            }
        }
    }
}
