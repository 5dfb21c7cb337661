using System.Collections.Generic;

namespace BelviNex
{
    // The language-specific filters FilterController applies to the translations of one source phrase. Their rules
    // and word lists are not in the sources: each passes the entries on unchanged, the plainest behaviour its caller
    // accepts (it replaces the group with what comes back).

    /// <summary>Merges the translations of a C2E group that differ in morphology (when MophoMerge &gt; 0): unchanged.</summary>
    class MophoMerger
    {
        public MophoMerger(GV _gv)
        {
        }

        public List<string> mergeEntries(List<string> entries)
        {
            return entries;
        }
    }

    /// <summary>Drops C2E translations by a stop word list (when FilterByStopwords is set): unchanged.</summary>
    class FilterC2EStopwordsTrans
    {
        public FilterC2EStopwordsTrans(GV _gv)
        {
        }

        public List<string> ToProcessBasedOnStopwords(List<string> entries)
        {
            return entries;
        }
    }

    /// <summary>Drops noisy E2C translations (when FilterByStopwords is set): unchanged.</summary>
    class FilterNoiseE2C
    {
        public FilterNoiseE2C(GV _gv)
        {
        }

        public List<string> PerformFilter(List<string> entries)
        {
            return entries;
        }
    }

    /// <summary>Drops noisy J2E translations (always, for J2E): unchanged.</summary>
    class FilterNoiseJ2E
    {
        public FilterNoiseJ2E(GV _gv)
        {
        }

        public List<string> PerformFilter(List<string> entries)
        {
            return entries;
        }
    }
}
