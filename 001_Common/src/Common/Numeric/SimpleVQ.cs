using System;
using System.Collections.Generic;

namespace Common.Numeric {
    /// <summary>
    /// A scalar quantizer over an in-memory list of doubles: the ChunkVQ codebook (Build/Read/WriteCodebook,
    /// ComputeVQ) without the chunked input.
    /// </summary>
    [Serializable]
    public class SimpleVQ : ChunkVQ {
        public SimpleVQ() {
        }

        public SimpleVQ(List<double> data) : base(Sorted(data)) {
        }

        /// <summary>
        /// Whether the codebook's last codeword stands for the undefined value.
        /// </summary>
        public bool ContainsUndefined {
            get {
                return m_fUndefined;
            }
        }

        static IEnumerator<double>[] Sorted(List<double> data) {
            List<double> l = new List<double>(data);
            l.Sort();
            return new IEnumerator<double>[] { l.GetEnumerator() };
        }
    }
}
