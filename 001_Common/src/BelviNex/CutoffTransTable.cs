/*
 * Keeps the best-ranked entries of a group. It sorts entry lines by the numbers in their third
 * field, largest first, and truncates the list to gv.NumKeepTop.
 */
using System;
using System.Collections.Generic;

namespace BelviNex
{
    class CutoffTransTable
    {
        private GV gv;

        public CutoffTransTable(GV _gv)
        {
            gv = _gv;
        }

        /// <summary>
        /// A positive nTop overwrites gv.NumKeepTop on the shared GV object, so the new limit also
        /// applies to every later call.
        /// </summary>
        public List<string> ToCutoff(List<string> entries, int nTop)
        {
            if (nTop > 0)
                gv.NumKeepTop = nTop;
            return ToCutoff(entries);
        }
        public List<string> ToCutoff(List<string> entries)
        {
            // The list is sorted and cut in place, and the same list instance is returned.
            entries.Sort(compareEntries);   

            if (entries.Count > gv.NumKeepTop)
                entries.RemoveRange(gv.NumKeepTop, entries.Count - gv.NumKeepTop);

            return entries;
        }

        /// <summary>
        /// Compares up to four space- or tab-separated numbers of the third field, larger first, so
        /// '0.5 0.2' sorts after '0.5 0.3'. A missing field or a non-number ends the comparison as
        /// equal.
        /// </summary>
        private int compareEntries(string entryA, string entryB)
        {
            string strRankA = entryA.Split(new string[] { gv.PhraseSeperator }, StringSplitOptions.None)[2];
            string strRankB = entryB.Split(new string[] { gv.PhraseSeperator }, StringSplitOptions.None)[2];

            string[] arrValue1 = strRankA.Split(new char[] { ' ', '\t' }); 
            string[] arrValue2 = strRankB.Split(new char[] { ' ', '\t' });

            for (int i = 0; i < 4; i++)
            {
                try
                {
                    float v1 = float.Parse(arrValue1[i]);
                    float v2 = float.Parse(arrValue2[i]);
              
                    if (v1 > v2)
                        return -1;
                    if (v1 < v2)
                        return 1;
                }
                catch
                {
                    return 0;
                }
            }
            return 0;
        }
    }
}
