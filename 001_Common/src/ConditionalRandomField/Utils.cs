using System;
using System.Collections.Generic;
using System.Linq;
using Common.Collections;

namespace Common.MachineLearning.ConditionalRandomField
{
	[Serializable()]
    public class Utils
    {
		/// <summary>
		/// Constructs an m by n matrix with initial values filled in with some default value.
		/// </summary>
		public static T[,] MakeMatrix<T>(int m, int n, T defaultVal)
		{
			T[,] mat = new T[m, n];
			for (int i = 0; i < m; i++)
			{
				for (int j = 0; j < n; j++)
				{
					mat[i, j] = defaultVal;
				}
			}
			return mat;
		}

		/// <summary>
		/// Takes a list and makes certain the the first element is the start
		/// element and the last one is the stop element: the start element is
		/// prepended if the list doesn't begin with it, and the stop element is
		/// appended if the list doesn't end with it.
		/// </summary>
        public static List<T> EnsureStartStop<T>(List<T> seq, T start, T stop)
        {
			List<T> ss = new List<T>();
			// seq must not be empty, because seq[0] throws ArgumentOutOfRangeException on an empty
			// list. A null first or last element throws when Equals is called on it.
			if (!seq[0].Equals(start))
			{
				ss.Add(start);
			}

			ss.AddRange(seq);
			if (!seq[seq.Count - 1].Equals(stop))
			{
				ss.Add(stop);
			}
			return ss;
		}
        /// <summary>
        /// Prepends count copies of start and drops every start element anywhere in seq, not just
        /// the leading ones. stop is appended only if seq does not already end with it. With count
        /// 2 and seq [A,B] the result is [S,S,A,B,E].
        /// </summary>
        public static List<T> EnsureStartStop<T>(List<T> seq, T start, T stop, int count)
        {
            List<T> ss = new List<T>();
            for (int i = 0; i < count; i++)
                ss.Add(start);

            for (int i = 0; i < seq.Count; i++)
            {
                if (!seq[i].Equals(start))
                {
                    ss.Add(seq[i]);
                }
            }
            if (!seq[seq.Count - 1].Equals(stop))
            {
                ss.Add(stop);
            }
            return ss;
        }
		
		/// <summary>
		/// Transform a (observed,hidden) pair sequence to just the observed.
		/// </summary>
        public static List<O> ProjectToObserved<O, H>(List<Pair<O, H>> seq)
        {
            return seq.Select(p => p.First).ToList();
        }
		
		
		/// <summary>
		/// Transform a (observed,hidden) pair sequence to just the hidden.
		/// </summary>
        public static List<H> ProjectToHidden<O, H>(List<Pair<O, H>> seq)
        {
            return seq.Select(p => p.Second).ToList();
        }		
		
		/// <summary>
		/// Simple sequence accuracy estimation.
		/// </summary>
        public static double SequenceAccuracy<H>(IEnumerator<List<H>> trueSeqs, IEnumerator<List<H>> guessSeqs)
        {
            double num = 0d;
            double den = 0d;
            // Pairs up sequences until either enumerator runs out, and each guess must be at least
            // as long as its true sequence. With no tokens at all, den stays 0 and the result is
            // NaN.
            while (trueSeqs.MoveNext() && guessSeqs.MoveNext())
            {
                List<H> trueSeq = trueSeqs.Current;
                List<H> guessSeq = guessSeqs.Current;
                for (int i = 0, len = trueSeq.Count; i < len; i++)
                {
                    if (trueSeq[i].Equals(guessSeq[i]))
                        num++;
                    den++;
                }
            }
            return num / den;
        }
	}
}
