using System;
using System.Collections.Generic;
using System.Text;
using Common.Text;

namespace Common.Morph
{
    /// <summary>
    /// This is the source sequence.  It is just a list of ints, but now has a tag attached to it
    /// so that we can distinguish between, say, words and POS tags, etc.
    /// </summary>
    public class SourceSequence : List<int> {

        /// <summary>
        /// Tag indicating that this to the word level.
        /// </summary>
        private int m_iWordTag;

        /// <summary>
        /// Alternative sequences, each of the same length as this one.
        /// </summary>
        private List<IList<int>> m_lliAltSeqs;
        /// <summary>
        /// The tag defaults to 0 and no alternative sequences are held.
        /// </summary>
        public SourceSequence() : base() {
        }

        /// <summary>
        /// Specify the tag
        /// </summary>
        /// <param name="iTag"></param>
        public SourceSequence(int iTag) : base() {
            m_iWordTag = iTag;
        }

        public SourceSequence(IList<int> iSeq) : base(iSeq) {
            m_iWordTag = 0;
        }

        public SourceSequence(IList<int> iSeq, int iTag): base(iSeq) {
            m_iWordTag = iTag;
        }

        public int Tag {
            get { return m_iWordTag; }
            set { m_iWordTag = value; }
        }


        /// <summary>
        /// The length is checked only when an alternative is added; the list of alternatives is
        /// created on the first add.
        /// </summary>
        public void AddAltSeq(IList<int> liAlt) {
            if (liAlt.Count != Count)
                throw new Exception("Any alt sequences must have the same length");
            if (m_lliAltSeqs == null) {
                m_lliAltSeqs = new List<IList<int>>();

            }
            m_lliAltSeqs.Add(liAlt);
        }

        /// <summary>
        /// Replaces the tokens in place. The tag and any alternative sequences are kept, which is
        /// why the length must not change.
        /// </summary>
        public void ReplaceSeq(IList<int> liAlt) {
            if (liAlt.Count != Count) {
                throw new Exception("Any replacement sequence must have the same length");
            }
            Clear();
            foreach (int i in liAlt) {
                Add(i);
            }
        }

        /// <summary>
        /// Yields nothing when no alternative has been added.
        /// </summary>
        public IEnumerable<IList<int>> AltSeqs {
            get {
                if (m_lliAltSeqs != null) {
                    foreach (IList<int> seq in m_lliAltSeqs) {
                        yield return seq;
                    }
                }
            }
        }

        /// <summary>
        /// Each token is looked up in v, and the results are separated by single spaces.
        /// </summary>
        public string Print(IVocab v) {
            StringBuilder sb = new StringBuilder();
            bool bFirst = true;
            foreach (int i in this) {
                if (bFirst) {
                    bFirst = false;
                } else {
                    sb.Append(" ");
                }
                sb.Append(v[i]);
            }
            return sb.ToString();
        }

    }
}
