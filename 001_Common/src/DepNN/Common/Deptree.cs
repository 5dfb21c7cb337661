/*
 * Defines a dependency tree made of head-dependent arcs and a score, and a Viterbi-style semiring
 * over such trees. Adding keeps the higher-scoring tree. Multiplying adds scores and joins the two
 * arc lists, so running a chart algorithm in this semiring yields the best tree together with its
 * arcs rather than only its score.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Common.Collections;

namespace Common.DependencyParsing
{

    public class Deptree 
    {
        public List<KeyValuePair<int, int>> arcs = new List<KeyValuePair<int, int>>();
        public double Score;

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            foreach (var p in arcs)
            {
                // Prints each arc as "key -> value", then the score on its own line.
                sb.AppendLine(string.Format("{0} -> {1}", p.Key.ToString(), p.Value.ToString()));
            }
            sb.AppendLine(Score.ToString());
            return sb.ToString();
        }
    }

    public class DeptreeSemiring : IField<Deptree>
    {
        /// <summary>
        /// Zero has score negative infinity so any real tree beats it in Add; One has score 0 so
        /// Mul leaves the other tree's score unchanged.
        /// </summary>
        public Deptree Zero { get { return new Deptree() { Score = double.NegativeInfinity, arcs = new List<KeyValuePair<int, int>>() }; } }
        public Deptree One { get { return new Deptree() { Score = 0.0, arcs = new List<KeyValuePair<int, int>>() }; } }
        /// <summary>
        /// Ties go to t2. The chosen tree object itself is returned, not a copy.
        /// </summary>
        public Deptree Add(Deptree t1, Deptree t2)
        {
            if (t1.Score > t2.Score)
            {
                return t1;
            }
            else
            {
                return t2;
            }
        }

        public Deptree Mul(Deptree t1, Deptree t2)
        {
            // A new arc list is made so that neither operand's list is shared with or changed
            // through the product.
            return new Deptree() { Score = t1.Score + t2.Score, arcs = new List<KeyValuePair<int, int>>(t1.arcs.Concat(t2.arcs)) };
        }
        public Deptree Sub(Deptree t1, Deptree t2)
        {
            throw new NotImplementedException();
        }

        public Deptree Div(Deptree t1, Deptree t2)
        {
            // The score is subtracted but the arcs of t2 are not removed; the result keeps a copy
            // of t1's arcs.
            return new Deptree() { Score = t1.Score - t2.Score, arcs = new List<KeyValuePair<int, int>>(t1.arcs) };
        }
    }

}
