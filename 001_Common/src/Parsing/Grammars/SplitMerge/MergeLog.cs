/*
 * Rebuilds, from a split-merge training log, how many substates each nonterminal of the coarse
 * grammar has after each cycle. The constructor seeds cycle 0 with one substate per state, then
 * reads the log line by line. Each run of consecutive merge lines becomes one MergeRecord, and the
 * first other line after a run freezes that record against the one before it to get the new
 * counts. GetRecord and GetDimension then answer how many substates a label has in a given cycle.
 */
using System;
using System.Collections.Generic;

namespace Common.Parsing.SplitMerge
{
    public class MergeLog
    {
        #region Structs

        /// <summary>
        /// State holds the label, MergedStates holds the substate indices named by merge lines, and
        /// NumSubStates is only meaningful after Freeze.
        /// </summary>
        public class StateMergeRecord
        {
            public int NumSubStates;
            public List<int> MergedStates;
            public int State;
            public StateMergeRecord(int iState, int iNumSubStates)
            {
                State = iState;
                NumSubStates = iNumSubStates;
                MergedStates = new List<int>();
            }

            internal void AddSplit(int iIndex)
            {
                MergedStates.Add(iIndex);
            }
        }

        public class MergeRecord
        {
            public MergeRecord(int iStates, int iTop)
            {
                m_merges = new StateMergeRecord[iStates];
                // States 0 and 1 are left null, so States skips them and only labels from IStart
                // up carry a count.
                for (int state = IStart; state < iStates; state++)
                    m_merges[state] = new StateMergeRecord(state, 1);
                m_iTop = iTop;
            }

            int Count { get { return m_merges.Length; } }

            public void AddMergePoint(int iState, int iIndex)
            {
                m_merges[iState].AddSplit(iIndex);
            }

            StateMergeRecord[] m_merges;
            int m_iTop;
            const int IStart = 2;

            internal void Freeze(MergeRecord prevRec)
            {
                foreach (StateMergeRecord rec in m_merges)
                {
                    // Each cycle doubles every substate and each merge line removes one. A state
                    // with 4 substates in the previous cycle and 3 merge lines ends with 4*2-3 =
                    // 5. The top symbol is skipped, so it keeps the count of 1 it was created
                    // with.
                    if (rec != null && rec.State != m_iTop)
                        rec.NumSubStates = prevRec.m_merges[rec.State].NumSubStates * 2 - rec.MergedStates.Count;
                }
            }

            public IEnumerable<StateMergeRecord> States
            {
                get
                {
                    foreach (StateMergeRecord rec in m_merges)
                    {
                        if (rec != null)
                            yield return rec;
                    }
                }
            }

            internal int GetDimension(int p)
            {
                // A label of -1 means there is no child, and labels past the array are treated as
                // unsplit, so both report one substate.
                if (p == -1) return 1;
                if (p >= m_merges.Length) 
                    return 1;
                return m_merges[p].NumSubStates;
            }
        }

        #endregion

        public MergeLog(IBinaryGrammar coarse, string sLogFile)
        {
            m_coarse = coarse;
            m_cycles = new List<MergeRecord>();
            MergeRecord a = new MergeRecord(m_coarse.MaxNonterm, m_coarse.TopSymbol);
            m_cycles.Add(a);
            bool bStartedMerge = false;
            MergeRecord mr = null;
            foreach (string sLine in Common.IO.FileEnum.GetLines(sLogFile))
            {
                if (sLine.StartsWith(" == Merging "))
                {
                    // Only the first merge line of a run opens a new record; later lines in the
                    // same run add to it.
                    if (!bStartedMerge)
                    {
                        mr = new MergeRecord(m_coarse.MaxNonterm, m_coarse.TopSymbol);
                        m_cycles.Add(mr);
                        bStartedMerge = true;
                    }
                    // A token such as X[3] gives symbol X and index 3. A token without brackets is
                    // the whole symbol with index 0.
                    string[] spl = sLine.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                    int iLeft = spl[2].LastIndexOf('[');
                    int iRight = spl[2].LastIndexOf(']');
                    string symbol = iLeft == -1 ? spl[2] : spl[2].Substring(0, iLeft);
                    int iState = m_coarse.Vocab[symbol];
                    int iIndex = 0;
                    if (iLeft != -1) iIndex = Int32.Parse(spl[2].Substring(iLeft + 1, iRight - iLeft - 1));

                    mr.AddMergePoint(iState, iIndex);
                }
                else
                {
                    // A non-merge line closes the open run by freezing it against the record just
                    // before it in m_cycles. Lines outside a run are skipped.
                    if (bStartedMerge)
                    {
                        bStartedMerge = false;
                        mr.Freeze(m_cycles[m_cycles.Count-2]);
                    }
                    else
                    {
                        continue;
                    }
                }
            } 
            // A log that ends on a merge line still has its last record frozen.
            if (bStartedMerge)
                mr.Freeze(m_cycles[m_cycles.Count-2]);
        }

        public MergeRecord GetRecord(int p)
        {
            return m_cycles[p];
        }

        public int NumCycles { get { return m_cycles.Count; } }

        List<MergeRecord> m_cycles;
        IBinaryGrammar m_coarse;
    }
}
