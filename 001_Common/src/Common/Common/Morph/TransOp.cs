using System.Text;
using Common.Text;

namespace Common.Morph
{
    /// <summary>
    /// One operation of a monotone derivation: the source symbols Left..Right (inclusive) of SourceSent become
    /// TargetPhrase, after the target history Context. The end-of-sentence operation consumes no source and outputs
    /// the end symbol; it scores how the target ends, and is no part of the output.
    /// </summary>
    public class TransOp {

        private int m_iLeft;
        private int m_iRight;
        private SourceSequence m_src;
        private Phrase m_tgt;
        private bool m_bEOS;

        public TransOp(int iLeft, int iRight, SourceSequence src, Phrase tgt, Context c) {
            m_iLeft = iLeft;
            m_iRight = iRight;
            m_src = src;
            m_tgt = tgt;
            Context = c;
        }

        /// <summary>
        /// The end-of-sentence operation.
        /// </summary>
        public TransOp(SourceSequence src, Phrase tgt, Context c)
            : this(src.Count, src.Count - 1, src, tgt, c) {
            m_bEOS = true;
        }

        public int Left { get { return m_iLeft; } }
        public int Right { get { return m_iRight; } }
        public SourceSequence SourceSent { get { return m_src; } }
        public Phrase SourcePhrase { get { return new Phrase(m_iLeft, m_iRight, m_src); } }
        public Phrase TargetPhrase { get { return m_tgt; } }
        public Context Context { get; set; }
        public double Score { get; set; }

        /// <summary>
        /// True when the operation consumes no source symbol.
        /// </summary>
        public bool SkipSource { get { return m_iRight < m_iLeft; } }

        public bool IsEOS() {
            return m_bEOS;
        }

        public bool IsNoOp() {
            return m_bEOS;
        }

        public bool IsCopy() {
            return m_tgt.Count > 0 && m_tgt.Equals(SourcePhrase);
        }

        /// <summary>
        /// Source and target as one token: "s_r_c|t_g_t" (the end operation: its target symbol).
        /// </summary>
        public string GraphPhone(IVocab v) {
            if (m_bEOS)
                return VocabUtils.Untokenize(m_tgt, v);
            StringBuilder sb = new StringBuilder();
            sb.Append(VocabUtils.Untokenize(SourcePhrase, v).Replace(' ', '_'));
            sb.Append('|');
            sb.Append(VocabUtils.Untokenize(m_tgt, v).Replace(' ', '_'));
            return sb.ToString();
        }

        public override bool Equals(object obj) {
            TransOp o = obj as TransOp;
            return o != null && o.m_iLeft == m_iLeft && o.m_iRight == m_iRight && o.m_bEOS == m_bEOS && o.m_tgt.Equals(m_tgt);
        }

        public override int GetHashCode() {
            return (m_iLeft * 31 + m_iRight) * 31 + m_tgt.GetHashCode();
        }
    }
}
