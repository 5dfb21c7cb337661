using System.Collections.Generic;

using Common.Collections;

namespace Common.Numeric {
	/// <summary>
	/// Handles copying the internal structure of a VQ.
	/// </summary>
	public class VQ1 : SimpleVQ {
		public VQ1() : base() {
			// does nothing
		}

		public VQ1(List<double> data) : base(data) { 
		}

		/// <summary>
		/// Takes the codebook and undefined flag from vq. The size always follows the codebook
		/// length.
		/// </summary>
		public VQ1(VQ1 vq) : base() {
			m_codebook = vq.CODEBOOK;
			m_fUndefined = vq.ContainsUndefined;
			m_VQSize = m_codebook.Length;
		}
	}
}
