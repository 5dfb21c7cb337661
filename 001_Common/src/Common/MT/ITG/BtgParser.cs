/*
 * Scores bilingual bracketing alignments between a source sequence and a target sequence of given
 * lengths. The constructor seeds an ItgChart with terminal scores. A bottom-up pass then keeps,
 * for each pair of spans, both the best (max) derivation score and the LogAdd-combined inside
 * score for concat and swap nodes, and a top-down pass computes outside scores. A cell is
 * addressed by a source span [s1, s3), a target span [t1, t3) and one of eight slots. Scores are
 * added, so higher is better and negative costs act as penalties. ViterbiScore and InsideScore are
 * ready once the constructor returns.
 */
using Common.LinearAlgebra;
using Common.Numeric;
using Common.Utils;
using System.Text;

namespace Common.MT.ITG
{
    /// <summary>
    /// Non-Recursive version of maximum entropy parser for BTGs
    /// </summary>
    public class BtgParser
    {
        /// <summary>
        /// Slots 0 and 1 hold inside scores for concat and swap nodes, 3 and 4 the Viterbi scores
        /// for the same, and 5 to 7 the outside scores. Slot 2 holds terminal scores and is named
        /// by both NT_VIT_C and NT_INS_C, so the Viterbi and inside passes read the same terminal
        /// cells.
        /// </summary>
        const int NT_INS_A = 0, NT_INS_B = 1, NT_INS_C = 2, NT_VIT_A = 3, NT_VIT_B = 4, NT_VIT_C = 2, NT_OUT_A = 5, NT_OUT_B = 6, NT_OUT_C = 7;
        protected int m_iSrcLen;
        protected int m_iTgtLen;

        protected ItgChart<double> m_chart;

        /// <summary>
        /// Score for pairing source word s with target word t, read as m_mTrans[s, t].
        /// </summary>
        protected Matrix<double> m_mTrans;
        /// <summary>
        /// Per-source-word score for a source word with no target word: a source span of one
        /// against an empty target span.
        /// </summary>
        protected double[] m_vSrcDel;
        /// <summary>
        /// Per-target-word score for a target word with no source word.
        /// </summary>
        protected double[] m_vTgtIns;
        /// <summary>
        /// Added once for each swap node built, in the inside, Viterbi and outside passes alike.
        /// </summary>
        protected double m_dSwapCost;
        /// <summary>
        /// Added once for each concat node built, in all three passes.
        /// </summary>
        protected double m_dConcatCost;

        /// <summary>
        /// Best single-derivation score for the whole pair: the max over the root's concat, swap
        /// and terminal Viterbi slots.
        /// </summary>
        protected double m_dViterbiScore;
        /// <summary>
        /// Root's concat, swap and terminal inside slots combined with LogAdd.
        /// </summary>
        protected double m_dInsideScore;

        /// <summary>
        /// Shared by all instances; the inside and outside passes use its LogAdd where the Viterbi
        /// pass takes a max.
        /// </summary>
        private static LogAddTable s_lat = new LogAddTable();

        /// <summary>
        /// mTrans must cover iSrcLen by iTgtLen, vSrcDel iSrcLen entries and vTgtIns iTgtLen
        /// entries, because Parse reads each of them by word index. The whole parse runs inside
        /// this constructor.
        /// </summary>
        public BtgParser(int iSrcLen, int iTgtLen, Matrix<double> mTrans, double[] vSrcDel, double[] vTgtIns, double dConcatCost, double dSwapCost)
        {
            m_iSrcLen = iSrcLen;
            m_iTgtLen = iTgtLen;
            // Every cell starts at negative infinity, so a span pair that no rule fills adds
            // nothing to a max.
            m_chart = new ItgChart<double>(iSrcLen, iTgtLen, 8, double.NegativeInfinity);
            m_mTrans = mTrans;
            m_vSrcDel = vSrcDel;
            m_vTgtIns = vTgtIns;
            m_dConcatCost = dConcatCost;
            m_dSwapCost = dSwapCost;

            Parse();
        }

        public double ViterbiScore
        {
            get { return m_dViterbiScore; }
        }

        public double InsideScore
        {
            get { return m_dInsideScore; }
        }

        /// <summary>
        /// Runs three phases in order: terminal seeding, bottom-up Viterbi and inside combination,
        /// then outside scores from the root downward.
        /// </summary>
        protected void Parse()
        {
            // Seeds slot 2 at each position with a word pair (one source word, one target word), a
            // deletion (empty target span) and an insertion (empty source span).
            for (int s = 0; s < m_iSrcLen; s++)
            {
                for (int t = 0; t < m_iTgtLen; t++)
                {
                    m_chart[s, s + 1, t, t + 1, NT_VIT_C] = m_mTrans[s, t];
                    m_chart[s, s + 1, t, t, NT_VIT_C] = m_vSrcDel[s];
                    m_chart[s, s, t, t + 1, NT_VIT_C] = m_vTgtIns[t];
                }
                // The inner loop stops before the last target boundary, so deletions whose empty
                // target span sits at m_iTgtLen are seeded here.
                m_chart[s, s + 1, m_iTgtLen, m_iTgtLen, NT_VIT_C] = m_vSrcDel[s];
            }
            for (int t = 0; t < m_iTgtLen; t++)
            {
                // Likewise, insertions whose empty source span sits at the final source boundary.
                m_chart[m_iSrcLen, m_iSrcLen, t, t + 1, NT_VIT_C] = m_vTgtIns[t];
            }

            // Cells are visited by increasing source span, then target span, so the sub-spans a
            // split reads are already filled. A split whose one part is the whole cell pairs it
            // with a part empty on both sides, which is never seeded and stays at negative
            // infinity.
            for (int iSrcSpan = 0; iSrcSpan <= m_iSrcLen; iSrcSpan++)
            {
                for (int iTgtSpan = 0; iTgtSpan <= m_iTgtLen; iTgtSpan++)
                {
                    for (int s1 = 0; s1 <= m_iSrcLen - iSrcSpan; s1++)
                    {
                        int s3 = s1 + iSrcSpan;
                        for (int t1 = 0; t1 <= m_iTgtLen - iTgtSpan; t1++)
                        {
                            int t3 = t1 + iTgtSpan;
                            CombineViterbi(s1, s3, t1, t3);
                            CombineInside(s1, s3, t1, t3);
                        }
                    }
                }
            }
            // The best whole-pair derivation may end in a concat node, a swap node or a single
            // terminal cell.
            m_dViterbiScore = double.NegativeInfinity;
            MaxEq(ref m_dViterbiScore, m_chart[0, m_iSrcLen, 0, m_iTgtLen, NT_VIT_A]);
            MaxEq(ref m_dViterbiScore, m_chart[0, m_iSrcLen, 0, m_iTgtLen, NT_VIT_B]);
            MaxEq(ref m_dViterbiScore, m_chart[0, m_iSrcLen, 0, m_iTgtLen, NT_VIT_C]);

            m_dInsideScore = double.NegativeInfinity;
            m_dInsideScore = s_lat.LogAdd(m_dInsideScore, m_chart[0, m_iSrcLen, 0, m_iTgtLen, NT_INS_A]);
            m_dInsideScore = s_lat.LogAdd(m_dInsideScore, m_chart[0, m_iSrcLen, 0, m_iTgtLen, NT_INS_B]);
            m_dInsideScore = s_lat.LogAdd(m_dInsideScore, m_chart[0, m_iSrcLen, 0, m_iTgtLen, NT_INS_C]);

            // The root's outside score is 0 in every slot, so each outside score below adds only
            // the costs and sibling inside scores on its path up to the root.
            m_chart[0, m_iSrcLen, 0, m_iTgtLen, NT_OUT_A] = 0.0;
            m_chart[0, m_iSrcLen, 0, m_iTgtLen, NT_OUT_B] = 0.0;
            m_chart[0, m_iSrcLen, 0, m_iTgtLen, NT_OUT_C] = 0.0;

            // Visits cells from the largest spans down, so the outside scores of enclosing cells
            // are set before smaller cells read them. The root is skipped because it was set just
            // above.
            for (int iSrcSpan = m_iSrcLen; iSrcSpan >= 0; iSrcSpan--)
            {
                for (int iTgtSpan = m_iTgtLen; iTgtSpan >= 0; iTgtSpan--)
                {
                    if (iSrcSpan != m_iSrcLen || iTgtSpan != m_iTgtLen)
                    {
                        for (int s1 = 0; s1 <= m_iSrcLen - iSrcSpan; s1++)
                        {
                            int s2 = s1 + iSrcSpan;
                            for (int t1 = 0; t1 <= m_iTgtLen - iTgtSpan; t1++)
                            {
                                int t2 = t1 + iTgtSpan;
                                ComputeOutside(s1, s2, t1, t2);
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Fills the inside concat slot (0) and swap slot (1) of one cell by LogAdd over every
        /// split point (s2, t2), including splits that leave one part empty in one dimension, then
        /// adds the rule cost once. Concat pairs the left source part with the left target part;
        /// swap pairs it with the right target part. A concat's right child is never a concat node
        /// and a swap's right child is never a swap node, so a run of either can be bracketed only
        /// one way.
        /// </summary>
        protected void CombineInside(int s1, int s3, int t1, int t3)
        {
            double d = double.NegativeInfinity;
            for (int s2 = s1; s2 <= s3; s2++) // concat
            {
                for (int t2 = t1; t2 <= t3; t2++)
                {
                    d = s_lat.LogAdd(d, m_chart[s1, s2, t1, t2, NT_INS_A] + m_chart[s2, s3, t2, t3, NT_INS_B]);
                    d = s_lat.LogAdd(d, m_chart[s1, s2, t1, t2, NT_INS_B] + m_chart[s2, s3, t2, t3, NT_INS_B]);
                    d = s_lat.LogAdd(d, m_chart[s1, s2, t1, t2, NT_INS_C] + m_chart[s2, s3, t2, t3, NT_INS_B]);
                    d = s_lat.LogAdd(d, m_chart[s1, s2, t1, t2, NT_INS_A] + m_chart[s2, s3, t2, t3, NT_INS_C]);
                    d = s_lat.LogAdd(d, m_chart[s1, s2, t1, t2, NT_INS_B] + m_chart[s2, s3, t2, t3, NT_INS_C]);
                    d = s_lat.LogAdd(d, m_chart[s1, s2, t1, t2, NT_INS_C] + m_chart[s2, s3, t2, t3, NT_INS_C]);
                }
            }
            m_chart[s1, s3, t1, t3, NT_INS_A] = d + m_dConcatCost;

            d = double.NegativeInfinity;
            for (int s2 = s1; s2 <= s3; s2++) // swap
            {
                for (int t2 = t1; t2 <= t3; t2++)
                {
                    d = s_lat.LogAdd(d, m_chart[s1, s2, t2, t3, NT_INS_A] + m_chart[s2, s3, t1, t2, NT_INS_A]);
                    d = s_lat.LogAdd(d, m_chart[s1, s2, t2, t3, NT_INS_B] + m_chart[s2, s3, t1, t2, NT_INS_A]);
                    d = s_lat.LogAdd(d, m_chart[s1, s2, t2, t3, NT_INS_C] + m_chart[s2, s3, t1, t2, NT_INS_A]);
                    d = s_lat.LogAdd(d, m_chart[s1, s2, t2, t3, NT_INS_A] + m_chart[s2, s3, t1, t2, NT_INS_C]);
                    d = s_lat.LogAdd(d, m_chart[s1, s2, t2, t3, NT_INS_B] + m_chart[s2, s3, t1, t2, NT_INS_C]);
                    d = s_lat.LogAdd(d, m_chart[s1, s2, t2, t3, NT_INS_C] + m_chart[s2, s3, t1, t2, NT_INS_C]);
                }
            }
            m_chart[s1, s3, t1, t3, NT_INS_B] = d + m_dSwapCost;
        }

        /// <summary>
        /// Same split enumeration as CombineInside, with MaxEq in place of LogAdd, writing slots 3
        /// and 4. Example with source a b and target b a: the swap split s2 = 1, t2 = 1 pairs
        /// terminal (0,1,1,2) with terminal (1,2,0,1). Both are matches scoring 0, so the root's
        /// swap slot gets 0 + 0 + swap cost.
        /// </summary>
        protected void CombineViterbi(int s1, int s3, int t1, int t3)
        {
            double d = double.NegativeInfinity;
            for (int s2 = s1; s2 <= s3; s2++) // concat
            {
                for (int t2 = t1; t2 <= t3; t2++)
                {
                    MaxEq(ref d, m_chart[s1, s2, t1, t2, NT_VIT_A] + m_chart[s2, s3, t2, t3, NT_VIT_B]);
                    MaxEq(ref d, m_chart[s1, s2, t1, t2, NT_VIT_B] + m_chart[s2, s3, t2, t3, NT_VIT_B]);
                    MaxEq(ref d, m_chart[s1, s2, t1, t2, NT_VIT_C] + m_chart[s2, s3, t2, t3, NT_VIT_B]);
                    MaxEq(ref d, m_chart[s1, s2, t1, t2, NT_VIT_A] + m_chart[s2, s3, t2, t3, NT_VIT_C]);
                    MaxEq(ref d, m_chart[s1, s2, t1, t2, NT_VIT_B] + m_chart[s2, s3, t2, t3, NT_VIT_C]);
                    MaxEq(ref d, m_chart[s1, s2, t1, t2, NT_VIT_C] + m_chart[s2, s3, t2, t3, NT_VIT_C]);
                }
            }
            m_chart[s1, s3, t1, t3, NT_VIT_A] = d + m_dConcatCost;

            d = double.NegativeInfinity;
            for (int s2 = s1; s2 <= s3; s2++) // swap
            {
                for (int t2 = t1; t2 <= t3; t2++)
                {
                    MaxEq(ref d, m_chart[s1, s2, t2, t3, NT_VIT_A] + m_chart[s2, s3, t1, t2, NT_VIT_A]);
                    MaxEq(ref d, m_chart[s1, s2, t2, t3, NT_VIT_B] + m_chart[s2, s3, t1, t2, NT_VIT_A]);
                    MaxEq(ref d, m_chart[s1, s2, t2, t3, NT_VIT_C] + m_chart[s2, s3, t1, t2, NT_VIT_A]);
                    MaxEq(ref d, m_chart[s1, s2, t2, t3, NT_VIT_A] + m_chart[s2, s3, t1, t2, NT_VIT_C]);
                    MaxEq(ref d, m_chart[s1, s2, t2, t3, NT_VIT_B] + m_chart[s2, s3, t1, t2, NT_VIT_C]);
                    MaxEq(ref d, m_chart[s1, s2, t2, t3, NT_VIT_C] + m_chart[s2, s3, t1, t2, NT_VIT_C]);
                }
            }
            m_chart[s1, s3, t1, t3, NT_VIT_B] = d + m_dSwapCost;
        }

        /// <summary>
        /// Computes one cell's outside score for each of its three roles by LogAdd over every
        /// parent it can sit under. As a left child, the parent extends right to s3, either in
        /// concat order (parent outside A) or swapped (parent outside B, target starting earlier at
        /// t0). As a right child, the parent starts earlier at s0. Each term adds the sibling's
        /// inside score and the parent rule's cost, and the sibling slots allowed mirror the
        /// right-child limits in CombineInside.
        /// </summary>
        protected void ComputeOutside(int s1, int s2, int t1, int t2)
        {
            double d = double.NegativeInfinity;
            for (int s3 = s2; s3 <= m_iSrcLen; s3++) //concat
            {
                for (int t3 = t2; t3 <= m_iTgtLen; t3++)
                {
                    // As the left child of a concat, the right sibling must be a swap or terminal
                    // node.
                    d = s_lat.LogAdd(d, m_chart[s1, s3, t1, t3, NT_OUT_A] + m_chart[s2, s3, t2, t3, NT_INS_B] + m_dConcatCost);
                    d = s_lat.LogAdd(d, m_chart[s1, s3, t1, t3, NT_OUT_A] + m_chart[s2, s3, t2, t3, NT_INS_C] + m_dConcatCost);
                }
                for (int t0 = 0; t0 <= t1; t0++) // swap
                {
                    // As the left child of a swap, the sibling covers source (s2, s3) and the
                    // target before t1, and must be a concat or terminal node.
                    d = s_lat.LogAdd(d, m_chart[s1, s3, t0, t2, NT_OUT_B] + m_chart[s2, s3, t0, t1, NT_INS_A] + m_dSwapCost);
                    d = s_lat.LogAdd(d, m_chart[s1, s3, t0, t2, NT_OUT_B] + m_chart[s2, s3, t0, t1, NT_INS_C] + m_dSwapCost);
                }
            }
            // As the right child of a swap under parent (s0, s2, t1, t3). There is no
            // concat-parent term, because a concat node cannot be a concat's right child.
            for (int s0 = 0; s0 <= s1; s0++)
            {
                for (int t3 = t2; t3 <= m_iTgtLen; t3++)
                {
                    d = s_lat.LogAdd(d, m_chart[s0, s2, t1, t3, NT_OUT_B] + m_chart[s0, s1, t2, t3, NT_INS_A] + m_dSwapCost);
                    d = s_lat.LogAdd(d, m_chart[s0, s2, t1, t3, NT_OUT_B] + m_chart[s0, s1, t2, t3, NT_INS_B] + m_dSwapCost);
                    d = s_lat.LogAdd(d, m_chart[s0, s2, t1, t3, NT_OUT_B] + m_chart[s0, s1, t2, t3, NT_INS_C] + m_dSwapCost);
                }
            }
            m_chart[s1, s2, t1, t2, NT_OUT_A] = d;


            // Swap role: the same left-child terms as above, plus the right child of a concat,
            // since a swap node may sit there but not under another swap.
            d = double.NegativeInfinity;
            for (int s3 = s2; s3 <= m_iSrcLen; s3++) //concat
            {
                for (int t3 = t2; t3 <= m_iTgtLen; t3++)
                {
                    d = s_lat.LogAdd(d, m_chart[s1, s3, t1, t3, NT_OUT_A] + m_chart[s2, s3, t2, t3, NT_INS_B] + m_dConcatCost);
                    d = s_lat.LogAdd(d, m_chart[s1, s3, t1, t3, NT_OUT_A] + m_chart[s2, s3, t2, t3, NT_INS_C] + m_dConcatCost);
                }
                for (int t0 = 0; t0 <= t1; t0++) // swap
                {
                    d = s_lat.LogAdd(d, m_chart[s1, s3, t0, t2, NT_OUT_B] + m_chart[s2, s3, t0, t1, NT_INS_A] + m_dSwapCost);
                    d = s_lat.LogAdd(d, m_chart[s1, s3, t0, t2, NT_OUT_B] + m_chart[s2, s3, t0, t1, NT_INS_C] + m_dSwapCost);
                }
            }
            for (int s0 = 0; s0 <= s1; s0++)
            {
                for (int t0 = 0; t0 <= t1; t0++)
                {
                    d = s_lat.LogAdd(d, m_chart[s0, s2, t0, t2, NT_OUT_A] + m_chart[s0, s1, t0, t1, NT_INS_A] + m_dConcatCost);
                    d = s_lat.LogAdd(d, m_chart[s0, s2, t0, t2, NT_OUT_A] + m_chart[s0, s1, t0, t1, NT_INS_B] + m_dConcatCost);
                    d = s_lat.LogAdd(d, m_chart[s0, s2, t0, t2, NT_OUT_A] + m_chart[s0, s1, t0, t1, NT_INS_C] + m_dConcatCost);
                }
            }
            m_chart[s1, s2, t1, t2, NT_OUT_B] = d;

            // Terminal role: a terminal may be the right child of either rule, so both right-child
            // loops appear.
            d = double.NegativeInfinity;
            for (int s3 = s2; s3 <= m_iSrcLen; s3++) //concat
            {
                for (int t3 = t2; t3 <= m_iTgtLen; t3++)
                {
                    d = s_lat.LogAdd(d, m_chart[s1, s3, t1, t3, NT_OUT_A] + m_chart[s2, s3, t2, t3, NT_INS_B] + m_dConcatCost);
                    d = s_lat.LogAdd(d, m_chart[s1, s3, t1, t3, NT_OUT_A] + m_chart[s2, s3, t2, t3, NT_INS_C] + m_dConcatCost);
                }
                for (int t0 = 0; t0 <= t1; t0++) // swap
                {
                    d = s_lat.LogAdd(d, m_chart[s1, s3, t0, t2, NT_OUT_B] + m_chart[s2, s3, t0, t1, NT_INS_A] + m_dSwapCost);
                    d = s_lat.LogAdd(d, m_chart[s1, s3, t0, t2, NT_OUT_B] + m_chart[s2, s3, t0, t1, NT_INS_C] + m_dSwapCost);
                }
            }
            for (int s0 = 0; s0 <= s1; s0++)
            {
                for (int t0 = 0; t0 <= t1; t0++)
                {
                    d = s_lat.LogAdd(d, m_chart[s0, s2, t0, t2, NT_OUT_A] + m_chart[s0, s1, t0, t1, NT_INS_A] + m_dConcatCost);
                    d = s_lat.LogAdd(d, m_chart[s0, s2, t0, t2, NT_OUT_A] + m_chart[s0, s1, t0, t1, NT_INS_B] + m_dConcatCost);
                    d = s_lat.LogAdd(d, m_chart[s0, s2, t0, t2, NT_OUT_A] + m_chart[s0, s1, t0, t1, NT_INS_C] + m_dConcatCost);
                }
                for (int t3 = t2; t3 <= m_iTgtLen; t3++)
                {
                    d = s_lat.LogAdd(d, m_chart[s0, s2, t1, t3, NT_OUT_B] + m_chart[s0, s1, t2, t3, NT_INS_A] + m_dSwapCost);
                    d = s_lat.LogAdd(d, m_chart[s0, s2, t1, t3, NT_OUT_B] + m_chart[s0, s1, t2, t3, NT_INS_B] + m_dSwapCost);
                    d = s_lat.LogAdd(d, m_chart[s0, s2, t1, t3, NT_OUT_B] + m_chart[s0, s1, t2, t3, NT_INS_C] + m_dSwapCost);
                }
            }
            m_chart[s1, s2, t1, t2, NT_OUT_C] = d;
        }

        /// <summary>
        /// Keeps the larger value; a NaN dNew compares false and never replaces dInto.
        /// </summary>
        protected void MaxEq(ref double dInto, double dNew)
        {
            if (dNew > dInto) { dInto = dNew; }
        }

        /// <summary>
        /// Writes the Viterbi slots to Logger grouped by span sizes. Each (source, target) size
        /// gets a header, then one line per source start listing concat/swap/terminal scores for
        /// each target start, formatted to three significant digits.
        /// </summary>
        public void LogViterbiChart()
        {
            for (int iSrcSpan = 0; iSrcSpan <= m_iSrcLen; iSrcSpan++)
            {
                for (int iTgtSpan = 0; iTgtSpan <= m_iTgtLen; iTgtSpan++)
                {
                    Logger.WriteLine("Source Len = {0} ||| Target Len = {1}", iSrcSpan, iTgtSpan);
                    for (int s1 = 0; s1 <= m_iSrcLen - iSrcSpan; s1++)
                    {
                        StringBuilder sb = new StringBuilder();
                        for (int t1 = 0; t1 <= m_iTgtLen - iTgtSpan; t1++)
                        {
                            sb.AppendFormat("  {0,6:g3}/{1,6:g3}/{2,6:g3}", m_chart[s1, s1 + iSrcSpan, t1, t1 + iTgtSpan, NT_VIT_A], m_chart[s1, s1 + iSrcSpan, t1, t1 + iTgtSpan, NT_VIT_B], m_chart[s1, s1 + iSrcSpan, t1, t1 + iTgtSpan, NT_VIT_C]);
                        }
                        Logger.WriteLine(sb.ToString());
                    }
                    Logger.WriteLine("=============");
                }
            }
        }
    }
}
