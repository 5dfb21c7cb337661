/*
 * Runs a span-based dynamic program over the dependency trees of N tokens, with arc scores from an
 * ICosts source and token 0 as the root. GenInside and Inside fill a Chart bottom-up, from short
 * spans to long ones, and return the value of the single Top item. Outside takes a chart already
 * filled by Inside and walks the spans top-down. It pushes outside values into the sub-items and
 * collects the marginal of each arc into a matrix. Each chart holds three kinds of span item plus
 * one Top slot. Charts come and go through ref parameters, so a caller can reuse one buffer for
 * many sentences.
 */
using System;
using System.Text;
using System.Linq.Expressions;
using System.Collections.Generic;
using Common.Collections;
using Common.LinearAlgebra;
using Common.Utils;
using Common.Numeric;

namespace Common.DependencyParsing
{
    public static class EisnerFirstOrder
    {
        /// <summary>
        /// Uses the same recurrences as Inside, but the algebra comes in as delegates. one(i, i,
        /// isRight) gives the base value for Left (false) and Right (true). mul receives the arc
        /// cost as its third argument, and default(T) where two items combine without an arc.
        /// </summary>
        public static U GenInside<T, U>(ICosts<T> costs, Func<U> zero,
            Func<int, int, bool, U> one, Func<U, U, U> add,
            Func<U, U, T, U> mul, ref Chart<U> c)
        {
            // get the token count, build a chart if necessary
            int N = costs.N;
            var chart = c;
            // An existing chart is reused whenever its capacity covers N, and only its N changes.
            // Its stride stays at MaxDim, so indexes remain valid. Otherwise a new chart is built,
            // and it is handed back through c so the next call can reuse it.
            if (chart == null || N > chart.MaxDim)
                chart = new Chart<U>(N);
            else
                chart.N = N;
            c = chart;

            // set items spanning 1 token
            for (int i = 1; i <= N; ++i)
            {
                chart[i, i, C.Left] = one(i, i, false);
                chart[i, i, C.Middle] = zero();
                chart[i, i, C.Right] = one(i, i, true);
            }

            // set items spanning >1 token
            for (int span = 1; span <= N; ++span)
                for (int l = 1; l <= N - span; ++l)
                {
                    // Spans are filled in increasing order, so every smaller item a recurrence
                    // reads is already final.
                    int r = l + span;

                    // complete, no arc
                    var val = zero();
                    // Middle[l,r] joins two adjacent pieces, Right[l,j] and Left[j+1,r], without
                    // adding an arc.
                    for (int j = l; j <= r - 1; ++j)
                        val = add(val, mul(chart[l, j, C.Right], chart[j + 1, r, C.Left], default(T)));
                    chart[l, r, C.Middle] = val;

                    // complete, left arc
                    val = zero();
                    // Right[l,r] attaches child k to head l through Arc(l,k). At k = r it reads
                    // Middle[l,r], which is why Middle is computed first within this iteration.
                    for (int k = l + 1; k <= r; ++k)
                        val = add(val, mul(chart[l, k, C.Middle], chart[k, r, C.Right], costs.Arc(l, k)));
                    chart[l, r, C.Right] = val;

                    // incomplete, right arc
                    val = zero();
                    // Left[l,r] attaches child k to head r through Arc(r,k). At k = l it reads
                    // Middle[l,r] from this same iteration.
                    for (int k = l; k <= r - 1; ++k)
                        val = add(val, mul(chart[l, k, C.Left], chart[k, r, C.Middle], costs.Arc(r, k)));
                    chart[l, r, C.Left] = val;
                }

            // top item
            int top1 = 1, top2 = N;
            var val2 = zero();
            // Root 0 heads token j: Left[1,j] covers everything from token 1 up to j, and
            // Right[j,N] covers everything from j up to N. For N=1 this gives Top =
            // One·One·Arc(0,1).
            for (int j = 1; j <= N; ++j)
                val2 = add(val2, mul(chart[top1, j, C.Left], chart[j, top2, C.Right], costs.Arc(0, j)));
            chart[top1, top2, C.Top] = val2;

            return chart[1, N, C.Top];
        }

        /// <summary>
        /// Combines the costs through the semiring: sr.Add over alternatives and sr.Mul along each
        /// tree. With RealSemiring the result is the summed weight of the trees the recurrences
        /// build. With TropicalSemiring it is the best tree score.
        /// </summary>
        public static T Inside<T>(ICosts<T> costs, ISemiring<T> sr, ref Chart<T> c)
        {
            // get the token count, build a chart if necessary
            int N = costs.N;
            var chart = c;
            if (chart == null || N > chart.MaxDim)
                chart = new Chart<T>(N);
            else
                chart.N = N;
            c = chart;

            // set items spanning 1 token
            for (int i = 1; i <= N; ++i)
            {
                chart[i, i, C.Left] = sr.One;
                chart[i, i, C.Middle] = sr.Zero;
                chart[i, i, C.Right] = sr.One;
            }

            // set items spanning >1 token
            for (int span = 1; span <= N; ++span)
                for (int l = 1; l <= N - span; ++l)
                {
                    int r = l + span;

                    // complete, no arc
                    var val = sr.Zero;
                    for (int j = l; j <= r - 1; ++j)
                        val = sr.Add(val, sr.Mul(chart[l, j, C.Right], chart[j + 1, r, C.Left]));
                    chart[l, r, C.Middle] = val;

                    // complete, left arc
                    val = sr.Zero;
                    for (int k = l + 1; k <= r; ++k)
                        val = sr.Add(val, sr.Mul(sr.Mul(chart[l, k, C.Middle], chart[k, r, C.Right]), costs.Arc(l, k)));
                    chart[l, r, C.Right] = val;

                    // incomplete, right arc
                    val = sr.Zero;
                    for (int k = l; k <= r - 1; ++k)
                        val = sr.Add(val, sr.Mul(sr.Mul(chart[l, k, C.Left], chart[k, r, C.Middle]), costs.Arc(r, k)));
                    chart[l, r, C.Left] = val;
                }

            // top item
            int top1 = 1, top2 = N;
            var val2 = sr.Zero;
            for (int j = 1; j <= N; ++j)
                val2 = sr.Add(val2, sr.Mul(sr.Mul(chart[top1, j, C.Left], chart[j, top2, C.Right]), costs.Arc(0, j)));
            chart[top1, top2, C.Top] = val2;

            return chart[1, N, C.Top];
        }

        /// <summary>
        /// Returns the marginals matrix N+1 x N+1 where the value of (p,c) is the probability of the arc p->c.
        /// </summary>
        public static Matrix<T> Outside<T>(ICosts<T> costs, IField<T> sr, Chart<T> insideChart, ref Chart<T> outChart,
            Matrix<T> m)
        {
            // get the token count, build a chart if necessary
            int N = costs.N;
            // insideChart must come from Inside run with the same costs and algebra. The outside
            // chart is reused or replaced the same way Inside handles its chart.
            var outside = outChart;
            if (outside == null || N > outside.MaxDim)
                outside = new Chart<T>(N);
            else
                outside.N = N;
            outChart = outside;

            // total root probability
            var totalProb = insideChart[1, N, C.Top];

            // m is rebuilt only when it is null or too narrow. Its first N+1 rows and columns are
            // cleared because the loops below accumulate into them.
            if (m == null || m.Cols < N + 1)
                m = new Matrix<T>(N + 1, N + 1);

            for (int i = 0; i <= N; i++)
            for (int j = 0; j <= N; j++)
                m[i, j] = sr.Zero;

            // initialize
            outside.ResetValues(() => sr.Zero);
            // ResetValues clears the 3·MaxDim² span slots but not the Top slot, so Top is seeded
            // with One here.
            outside[1, N, C.Top] = sr.One;

            // base case
            int top1 = 1, top2 = N;
            // Reverses the top rule. Each root arc (0,j) passes the sibling's inside value times
            // the arc into Left[1,j] and Right[j,N]. Its marginal is arc·inside·inside/total, and
            // it is assigned rather than added because each j occurs once. For N=1:
            // Arc(0,1)·1·1/Arc(0,1) = 1.
            for (int j = 1; j <= N; ++j)
            {
                var linLeft = insideChart[top1, j, C.Left];
                var linRight = insideChart[j, top2, C.Right];
                var arc = costs.Arc(0, j);

                outside[top1, j, C.Left] = sr.Add(outside[top1, j, C.Left], sr.Mul(linRight, arc));
                outside[j, top2, C.Right] = sr.Add(outside[j, top2, C.Right], sr.Mul(linLeft, arc));

                m[0, j] = sr.Div(sr.Mul(arc, sr.Mul(linLeft, linRight)), totalProb);
            }

            // Spans are walked in decreasing order, the reverse of Inside. This way an item's
            // outside value is complete before it is passed down to its parts.
            for (int span = N; span > 0; span--)
            for (int l = 1; l <= N - span; ++l)
            {
                int r = l + span;

                // Undoes the Left rule: the outside value of Left[l,r] flows into Left[l,k] and
                // Middle[k,r]. The marginal of arc r->k is added, not assigned, because the same
                // arc appears in items with different l.
                var linMid = outside[l, r, C.Left];

                for (int k = l; k <= r - 1; ++k)
                {
                    var linLeft = insideChart[l, k, C.Left];
                    var linMidH = insideChart[k, r, C.Middle];
                    var arc = costs.Arc(r, k);

                    outside[l, k, C.Left] = sr.Add(outside[l, k, C.Left], sr.Mul(sr.Mul(linMid, linMidH), arc));
                    outside[k, r, C.Middle] = sr.Add(outside[k, r, C.Middle], sr.Mul(sr.Mul(linMid, linLeft), arc));

                    m[r, k] = sr.Add(m[r, k], sr.Div(sr.Mul(arc, sr.Mul(sr.Mul(linLeft, linMidH), linMid)), totalProb));
                }

                // Mirror of the Left case for Right[l,r], with arc l->k.
                linMid = outside[l, r, C.Right];

                for (int k = l + 1; k <= r; ++k)
                {
                    var linMidH = insideChart[l, k, C.Middle];
                    var linRight = insideChart[k, r, C.Right];
                    var arc = costs.Arc(l, k);

                    outside[l, k, C.Middle] = sr.Add(outside[l, k, C.Middle], sr.Mul(sr.Mul(linMid, linRight), arc));
                    outside[k, r, C.Right] = sr.Add(outside[k, r, C.Right], sr.Mul(sr.Mul(linMid, linMidH), arc));

                    m[l, k] = sr.Add(m[l, k], sr.Div(sr.Mul(arc, sr.Mul(sr.Mul(linMidH, linRight), linMid)), totalProb));
                }

                // Middle is handled last because the Left pass at k = l and the Right pass at k =
                // r both add into Middle[l,r] during this same iteration. Middle carries no arc,
                // so it adds no marginal.
                linMid = outside[l, r, C.Middle];

                for (int k = l; k <= r - 1; ++k)
                {
                    var linLeft = insideChart[l, k, C.Right];
                    var linRight = insideChart[k + 1, r, C.Left];

                    outside[l, k, C.Right] = sr.Add(outside[l, k, C.Right], sr.Mul(linMid, linRight));
                    outside[k + 1, r, C.Left] = sr.Add(outside[k + 1, r, C.Left], sr.Mul(linMid, linLeft));
                }
            }

            return m;
        }

        /// <summary>
        /// Yields min through max inclusive, and nothing when min &gt; max.
        /// </summary>
        private static IEnumerable<int> Range(int min, int max)
        {
            for (int n = min; n <= max; n = n + 1)
                yield return n;
        }

        /// <summary>
        /// Converts the inner cost on every Arc call and passes parent and child along, so the
        /// conversion can depend on position. Nothing is cached.
        /// </summary>
        public class CostWrapper<T, U> : ICosts<U>
        {
            protected ICosts<T> m_inner;
            private Func<T, int, int, U> m_wrapper;

            public CostWrapper(ICosts<T> inner, Func<T, int, int, U> wrapper)
            {
                m_inner = inner;
                m_wrapper = wrapper;
            }

            public int N { get { return m_inner.N; } }

            public U Arc(int parent, int child)
            {
                return m_wrapper(m_inner.Arc(parent, child), parent, child);
            }
        }

        /// <summary>
        /// Arc reads M directly. The parse asks for parents 0 through Dim, so M needs at least
        /// Dim+1 rows and columns.
        /// </summary>
        public class MatrixCosts<T> : ICosts<T>
        {
            public Matrix<T> M;
            public int Dim;
            public int N { get { return Dim; } }

            public T Arc(int parent, int child)
            {
                return M[parent, child];
            }
        }

        /// <summary>
        /// Left, Right and Middle are offsets 0–2 inside a three-slot cell. Top ignores l and r and
        /// maps to the one slot after all cells.
        /// </summary>
        public enum C
        {
            Left = 0,
            Right = 1,
            Middle = 2,
            Top = 3
        }

        /// <summary>
        /// Tokens are numbered 1..N, and parent 0 stands for the root.
        /// </summary>
        public interface ICosts<T>
        {
            int N { get; }
            T Arc(int parent, int child);
        }

        /// <summary>
        /// N is the active token count and MaxDim is the capacity. m_mult, the row stride, is fixed
        /// at construction.
        /// </summary>
        public class Chart<T>
        {
            public int N;
            public int MaxDim;
            protected T[] m_store;
            protected int m_mult;
            protected int m_size;

            public Chart(int N)
            {
                MaxDim = N;
                this.N = N;
                m_mult = N;
                // For N=4 this gives 48 span slots plus 1 Top slot, so 49 entries.
                m_size = (3 * m_mult * m_mult);
                m_store = new T[m_size + 1];
            }

            public void ResetValues(Func<T> f)
            {
                for (int i = 0; i < 3 * m_mult * m_mult; i++)
                    m_store[i] = f();
            }

            public T this[int l, int r, C c]
            {
                get { return m_store[Index(l, r, c)]; }
                set { m_store[Index(l, r, c)] = value; }
            }

            protected int Index(int l, int r, C c)
            {
                if (c == C.Top)
                    return m_size;
                l--;
                r--;
                // Converts l and r to zero-based and indexes the cell. With m_mult 4, (2,3,Middle)
                // maps to 3·(1·4+2)+2 = 20.
                return 3 * (l * m_mult + r) + (int) c;
            }

            public override string ToString()
            {
                var sb = new StringBuilder();
                Console.WriteLine("        top:: {0,8}", m_store[m_size]);
                // Rows run from span N-1 down to 0, with one line per item kind.
                for (int n = N - 1; n >= 0; n--)
                {
                    foreach (var t in new[] {C.Left, C.Right, C.Middle})
                    {
                        sb.AppendFormat("{0,3}[{1,6}]::", n, t);
                        for (int m = 1; m <= N - n; m++)
                        {
                            var r = m + n;
                            sb.AppendFormat(" {0,8}", this[m, r, t]);
                        }
                        sb.AppendLine();
                    }
                    sb.AppendLine();
                }
                return sb.ToString();
            }
        }
    }
}
