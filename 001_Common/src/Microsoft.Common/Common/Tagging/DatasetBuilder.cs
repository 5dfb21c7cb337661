namespace Common.Tagging
{
    using System.Collections.Generic;
    using System.IO;

    using Common.Collections;
    using Common.IO;
    using Common.MachineLearning;
    using Common.Utils;

    /// <summary>
    /// A helper class to process tagging datasets, select features, and build instances/datasets.
    /// </summary>
    public class DatasetBuilder
    {
        /// <summary>
        ///     Create dataset based on data sources and cut off feature frequency used to select
        ///     features to include in dataset to learning.
        /// </summary>
        /// <param name="sFilespec">Data source specifications.</param>
        /// <param name="fe">Feature extractor.</param>
        /// <param name="iCountCutoff">Feature count cut off.</param>
        /// <returns>Training data-set.</returns>
        public static BinaryFeatureDataset CreateDataset(string sFilespec, FeatureExtractor fe, int iCountCutoff)
        {
            // Determine feature counts if countCutoff specified.
            Counter<string> cFeats = null;
            // Counting is an extra full pass over every matching file, done only for a positive
            // cutoff. Otherwise cFeats stays null.
            if (iCountCutoff > 0)
            {
                using (new Timer("Selecting features"))
                {
                    cFeats = CountFeatures(sFilespec, fe);
                }
            }

            // ExtractFeatures is an iterator, so files are read only as the result is enumerated.
            return new BinaryFeatureDataset(ExtractFeatures(sFilespec, fe, iCountCutoff, cFeats));
        }

        /// <summary>
        /// Count occurrences of each of the featured produced by a FeatureExtractor for each position in a sequence.
        /// </summary>
        /// <param name="sFilespec">File pattern.</param>
        /// <param name="fe">Feature extractor.</param>
        /// <returns>Returns counter for the features.</returns>
        private static Counter<string> CountFeatures(string sFilespec, FeatureExtractor fe)
        {
            Counter<string> cFeats = new Counter<string>();

            foreach (string sFile in FileEnum.GetFilesMatchingPattern(sFilespec))
            {
                foreach (string sLine in FileEnum.GetLines(sFile))
                {
                    TaggedSequence ts = new TaggedSequence(sLine);

                    // Counts are keyed by the same strings GetFeatures yields in ExtractFeatures,
                    // so both passes must build features identically.
                    for (int i = 0; i < ts.TokenSequence.Count; i++)
                    {
                        foreach (string s in GetFeatures(ts, i, fe))
                        {
                            cFeats.Increment(s);
                        }
                    }
                }
            }

            return cFeats;
        }

        /// <summary>
        /// Extract features.
        /// </summary>
        /// <param name="ts">Tagged sequence.</param>
        /// <param name="i">Token position.</param>
        /// <param name="fe">Feature extractor.</param>
        /// <returns>Enumerator over a list of features.</returns>
        private static IEnumerable<string> GetFeatures(TaggedSequence ts, int i, FeatureExtractor fe)
        {
            // Holds LeftTagContext + RightTagContext + 1 gold tags centred on i. With contexts 2
            // and 1, i = 0 and three tags, it is [PRE], [PRE], t0, t1.
            var tagFeatures = new string[fe.LeftTagContext + fe.RightTagContext + 1];
            for (int j = 0; j < fe.LeftTagContext + fe.RightTagContext + 1; j++)
            {
                var k = i + j - fe.LeftTagContext;
                tagFeatures[j] = k < 0 ? "[PRE]": k >= ts.TagSequence.Count ? "[POST]" : ts.TagSequence[k];
            }

            // The current token's tag sits at index LeftTagContext in the window.
            return fe.GetFeatures(ts.TokenSequence, i, tagFeatures, fe.LeftTagContext);
        }

        /// <summary>
        /// Extracts binary feature events from a token sequence using a feature extractor.
        /// </summary>
        /// <param name="sFilespec">File pattern.</param>
        /// <param name="fe">Feature extractor.</param>
        /// <param name="iCountCutoff">Count cut off.</param>
        /// <param name="cFeats">Counter for the features.</param>
        /// <returns>Returns an enumerator over the features extracted.</returns>
        private static IEnumerable<IBinaryFeatureEvent> ExtractFeatures(string sFilespec, FeatureExtractor fe, int iCountCutoff, Counter<string> cFeats)
        {
            foreach (string sFile in FileEnum.GetFilesMatchingPattern(sFilespec))
            {
                foreach (string sLine in FileEnum.GetLines(sFile))
                {
                    TaggedSequence ts = new TaggedSequence(sLine);

                    for (int i = 0; i < ts.TokenSequence.Count; i++)
                    {
                        DatasetBuilder.BinaryFeatureEvent e = new DatasetBuilder.BinaryFeatureEvent();
                        // The training target is the gold tag at the same position.
                        e.sTarget = ts.TagSequence[i];

                        foreach (string s in GetFeatures(ts, i, fe))
                        {
                            // A feature is kept when there is no cutoff or its count reaches the
                            // cutoff. Features starting with "w+0|" are kept whatever their count.
                            if (iCountCutoff == 0 || cFeats[s] >= iCountCutoff || s.StartsWith("w+0|"))
                            {
                                e.lsFeatures.Add(s);
                            }
                        }

                        yield return e;
                    }
                }
            }
        }

        /// <summary>
        ///     The features for a training instance.
        /// </summary>
        private class BinaryFeatureEvent : IBinaryFeatureEvent
        {
            /// <summary>
            /// Filled by ExtractFeatures before the event is yielded.
            /// </summary>
            public List<string> lsFeatures = new List<string>();
            public string sTarget;

            public IEnumerable<string> Features
            {
                get { return lsFeatures; }
            }

            public string Target
            {
                get { return sTarget; }
            }
        }
    }
}
