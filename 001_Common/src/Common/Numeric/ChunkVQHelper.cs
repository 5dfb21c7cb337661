/*
 * Holds one codebook cluster as an inclusive index range into sorted data with its mean and summed
 * squared deviation, and orders clusters by ascending mean.
 */
using System;
using System.Collections.Generic;

using Common.Collections;
using System.Xml.Serialization;

namespace Common.Numeric {
	[Serializable]
	public class clus:IComparer<clus> {
		public long iStart, iEnd;
		public double var;
		public double mean;

		public clus(double m, double v, long i, long j) {
			mean = m;
			var = v;
			iStart = i;
			iEnd = j;
		}

		public clus() {
		}

		public int Compare(clus X, clus Y) {
			if (X.mean > Y.mean) return 1;
			if (X.mean < Y.mean) return -1;
			return 0;
		}
	}
}
