using System;

using Common.MT.PhraseExtraction.Hierarchical;


namespace Common.MT.PhraseExtraction {
    /// <summary>
    /// Serializable, so field names and types are part of the serialized form of stored or
    /// transferred instances.
    /// </summary>
    [Serializable]
    public class DumpParam {
        public  DumpParam(){}

        // Using tree-let like pruning or not.
        public bool TreeletLikePruning = false;

        public bool UseTransLength = false;

        public bool TwoTables = false;

        // Prunning equal weighted rules.
        public int EqualWeightPruning = 0;
        /// <summary>
        /// Only the sign matters: any positive value maps to allchans, zero or negative to none.
        /// </summary>
        public equal_wt_pruning EqPrune { get {
            equal_wt_pruning ret = equal_wt_pruning.none;
            if (EqualWeightPruning > 0) ret = equal_wt_pruning.allchans;
            return ret;
        } }

        public bool DumpString = true;

        // This option affects the order in which phrases are dumped, before being 
        // mereged by PhraseTable.LexCompare function.
        public bool StrictOrder = true;

        // This should always be true for Hiero translation.
        // If you plan to extract a grammar or chart rules, this should be true.
        // If you plan to call this extractor for other tasks, feel free to change it.  
        public bool Fwd = true;
        
        // Number of TM partitions. Testsets can only be decoded
        // using a grammar with the correct number of partitions
        public int NumPartitions = 30;
    }
}
