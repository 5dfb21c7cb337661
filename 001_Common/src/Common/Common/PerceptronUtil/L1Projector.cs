using System;

namespace Common.PerceptronUtil {
    class L1Projector {
        static Random rand = new Random(); // for random pivot selection
		/// <summary>
		/// Counts the calls that actually projected, across all callers.
		/// </summary>
		public static int iProjected = 0;
		/// <summary>
		/// Projects x in place onto the L1 ball of the given radius. Components shrink toward zero
		/// by theta, and those within theta become 0 and have their codes released. For example,
		/// x=[3,-1,0.5] with radius 2 gives theta=1 and x=[2,0,0], releasing codes 1 and 2.
		/// </summary>
		public static void ProjectOntoL1Ball(double[] x, double radius, FeatVoc fvoc) {
            double lenx = 0;
            // abss is scratch space that GetTheta reorders; x keeps its order.
            double[] abss = new double[x.Length];
            for (int i = 0; i < x.Length; i++)
                lenx += abss[i] = Math.Abs(x[i]);
            if (lenx < radius)
                return;	// already within ball
            
            iProjected += 1;

            double theta = GetTheta(abss, radius);

            // implement projection
            for (int i = 0; i < x.Length; i++) {
                if (x[i] < -theta)
                    x[i] += theta;
                else if (x[i] < theta) {
                    x[i] = 0;
					fvoc.Release(i);
				}
                else
                    x[i] -= theta;
            }
        }

        // The helper function to find theta.
        private static double GetTheta(double[] values, double radius) {
            // Finds theta = (sum of the k largest values - radius)/k. Throughout, [0,first) holds
            // values known to exceed theta, summed in norm and counted in count.
            int first = 0, last = values.Length;
            double norm = 0;
            int count = 0;

            // Repeat until found
            int iLen = last - first;
            while (iLen >= 20) {
                // Choose the pivot as the median of three random values.
                double v1 = values[rand.Next(iLen) + first];
                double v2 = values[rand.Next(iLen) + first];
                double v3 = values[rand.Next(iLen) + first];
                double pivot;
                if (v1 <= v2) {
                    if (v2 <= v3) pivot = v2;
                    else if (v3 <= v1) pivot = v1;
                    else pivot = v3;
                }
                else if (v2 >= v3) pivot = v2;
                else if (v3 >= v1) pivot = v1;
                else pivot = v3;

                // Partition around the pivot.  Begin by initializing pointers to
                // the start and one-past-the-end.
                int lo = first, hi = last;
                double loTotal = norm;
                while (lo < hi) {
                    double value = values[lo];
                    // Equal values go to the high side only on alternating steps, so a run of ties
                    // is split across both sides.
                    if (value > pivot || (value == pivot && (hi - lo) % 2 == 0)) {
						loTotal += value;
                        lo += 1;
                    } else {
                        hi -= 1;
                        values[lo] = values[hi];
                        values[hi] = value;
                    }
                }

                int loCount = count + (lo - first);
                // This is the L1 mass above the pivot. If it already reaches the radius, theta is
                // at least the pivot and the low part is dropped; otherwise the whole high part is
                // accepted.
                double loTheta = loTotal - loCount * pivot;
                if (loTheta >= radius)
                    last = hi;
                else {
                    norm = loTotal;
                    count = loCount;
                    first = lo;
                }

                // recompute the length of the range
                iLen = last - first;
            }

            // Had to add this loop because the range was too small
            // to guarantee progress with the method outlined at the
            // project website (leading to a hang)

            for (int j = first; j < last; ++j) {
                // For fewer than 20 remaining values, takes the largest one at a time and stops
                // when adding it would put the mass above it at or over the radius.
                int iMostPos = j;
                for (int i = j + 1; i < last; ++i) {
                    if (values[i] > values[iMostPos]) iMostPos = i;
                }
                double v1 = values[iMostPos];
                double tot2 = norm + v1;
                double val2 = tot2 - (count + 1) * v1;
                if (val2 >= radius) break;
                norm = tot2;
                count += 1;
                // Swap most POS with pos j.
                values[iMostPos] = values[j];
                values[j] = v1;
            }
            // With [3,1,0.5] and radius 2, only 3 is accepted, so theta = (3-2)/1 = 1.
            return (norm - radius) / count;
        }
    }
}
