/*
 * Builds alignment trees from an ItgChart whose slot 0 holds emission probabilities, then prints
 * them. ViterbiParseMonotone chains concatenated segments by dynamic programming over prefix
 * endpoints. ViterbiParse runs a bracketing parse that writes log scores into slot 1 and
 * back-pointers into slot 2, and ReconstructTree decodes them into nodes. Alignment and GetString
 * walk the finished tree left to right.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Common.MT.WordAlignment;
using Common.Text;
using Common.Collections;
using Common.LinearAlgebra;

namespace Common.MT.ITG
{
    public class ItgTree
    {
        public enum NodeType { Terminal, Concat, Swap }
        public NodeType Type;
        public ItgTree Left;
        public ItgTree Right;
        public int I;
        public int K;
        public int L;
        public int N;

        /// <summary>
        /// best[i, j] holds the Argmax kept for covering source prefix i and target prefix j. Each
        /// (i, j) tries every earlier endpoint (k, l) and appends one terminal segment scored
        /// log(c[k, i, l, j, 0]) + log(fEmit), plus log(fConcat) unless the segment starts at (0,
        /// 0). A segment may be empty on one side, never on both.
        /// </summary>
        public static ItgTree ViterbiParseMonotone(ItgChart<double> c, double fConcat, double fEmit, out double viterbiCost)
        {
            double dLogConcat = Math.Log(fConcat);
            double dLogEmit = Math.Log(fEmit);
            Matrix<Argmax<double, ItgTree>> best = new Matrix<Argmax<double, ItgTree>>(c.SourceLen + 1, c.TargetLen + 1);
            // The empty prefix costs 0 and has no tree, so the first segment becomes a bare
            // terminal in ConcatTrees.
            best[0, 0] = new Argmax<double, ItgTree>(0, null);
            for (int i = 0; i <= c.SourceLen; i++)
            {
                for (int j = 0; j <= c.TargetLen; j++)
                {
                    Argmax<double, ItgTree> argmax = new Argmax<double, ItgTree>();
                    if (i == 0 && j == 0)
                    {
                        continue;
                    }

                    for (int k = 0; k <= i; k++)
                    {
                        for (int l = 0; l <= j; l++)
                        {
                            // Skips the empty segment, which would leave the prefix unchanged.
                            if (k == i && l == j)
                            {
                                continue;
                            }
                            
                            double thisCost = Math.Log(c[k, i, l, j, 0]) + dLogEmit;
                            if (k > 0 || l > 0)
                            {
                                thisCost += dLogConcat;
                            }

                            Argmax<double, ItgTree> tmp = ConcatTrees(best[k, l], k, i, l, j, thisCost);
                            argmax.Update(tmp);
                        }
                    }

                    best[i, j] = argmax;
                }
            }
            viterbiCost = best[c.SourceLen, c.TargetLen].Value;
            return best[c.SourceLen, c.TargetLen].Backtrace;
        }

        /// <summary>
        /// Wraps source i..j and target l..m as a terminal. When the prefix candidate has a tree,
        /// it becomes the left child of a new Concat node and its value is added to p. A null
        /// candidate yields null; an uninitialised or tree-less candidate leaves the terminal
        /// alone, scored p.
        /// </summary>
        private static Argmax<double, ItgTree> ConcatTrees(Argmax<double, ItgTree> argmax, int i, int j, int l, int m, double p)
        {
            if (argmax == null) { return null; }
            ItgTree newTree = new ItgTree();
            newTree.I = i; newTree.K = j; newTree.L = l; newTree.N = m; newTree.Type = NodeType.Terminal;
            double q = 0;
            if (argmax.Initialized && argmax.Backtrace != null)
            {
                ItgTree concatTree = new ItgTree();
                concatTree.Type = NodeType.Concat;
                concatTree.Left = argmax.Backtrace;
                concatTree.Right = newTree;
                q = argmax.Value;
                newTree = concatTree;
            }

            return new Argmax<double, ItgTree>(q + p, newTree);
        }

        /// <summary>
        /// Fills cells by increasing source length i, then target length j, so child cells, which
        /// split both spans strictly inside, are already scored. Spans empty on either side are
        /// never filled, so every terminal pairs at least one source word with one target word.
        /// fEmit is multiplied in before the log, while fConcat and fInvert are logged up front.
        /// </summary>
        public static ItgTree ViterbiParse(ItgChart<double> c, double fConcat, double fInvert, double fEmit, out double viterbiCost)
        {
            fInvert = Math.Log(fInvert);
            fConcat = Math.Log(fConcat);
            for (int i = 1; i <= c.SourceLen; i++)
            {
                for (int j = 1; j <= c.TargetLen; j++)
                {
                    for (int k = 0; k <= c.SourceLen - i; k++)
                    {
                        int l = i + k;
                        for (int m = 0; m <= c.TargetLen - j; m++)
                        {
                            int n = j + m;

                            // Terminal option covering the whole cell; a split replaces it only
                            // when strictly better, so ties keep the terminal.
                            double viterbi = Math.Log(fEmit * c[k, l, m, n, 0]);
                            double hereCost = 0.0;
                            for (int o = k + 1; o < l; o++)
                            {
                                for (int p = m + 1; p < n; p++)
                                {
                                    double thisCost = fConcat + c[k, o, m, p, 1] + c[o, l, p, n, 1];
                                    if (thisCost > viterbi)
                                    {
                                        viterbi = thisCost;
                                        // The back-pointer encodes the split as o × (TargetLen +
                                        // 1) + p, positive for concat. Because o ≥ 1 the code is
                                        // never 0, which is left to mean terminal. With TargetLen
                                        // = 3, o = 2 and p = 1, the code is 9.
                                        hereCost = o * (c.TargetLen + 1) + p;
                                    }
                                    thisCost = fInvert + c[k, o, p, n, 1] + c[o, l, m, p, 1];
                                    if (thisCost > viterbi)
                                    {
                                        viterbi = thisCost;
                                        // Swap splits store the negated code, -9 in the same
                                        // example.
                                        hereCost = -(o * (c.TargetLen + 1) + p);
                                    }
                                }
                            }
                            c[k, l, m, n, 1] = viterbi;
                            // Stored as a double in the chart and cast back to int in
                            // ReconstructTree.
                            c[k, l, m, n, 2] = hereCost;
                        }
                    }
                }
            }
            viterbiCost = c[0, c.SourceLen, 0, c.TargetLen, 1];
            ItgTree ret = (ReconstructTree(0, c.SourceLen, 0, c.TargetLen, c));
            return ret;
        }

        /// <summary>
        /// Decodes slot 2: code 9 with TargetLen = 3 gives source split 9 / 4 = 2 and target split
        /// 9 % 4 = 1. The sign picks concat or swap, and a swap crosses the target halves as in
        /// ViterbiParse.
        /// </summary>
        private static ItgTree ReconstructTree(int i, int k, int l, int n, ItgChart<double> c)
        {
            int iMid = (int)c[i, k, l, n, 2];
            ItgTree ret = new ItgTree();
            if (iMid == 0)
            {
                ret.Type = NodeType.Terminal;
                ret.Left = ret.Right = null;
                ret.I = i; ret.K = k; ret.L = l; ret.N = n;
                return ret;
            }
            int iML = Math.Abs(iMid) / (c.TargetLen + 1);
            int iMR = Math.Abs(iMid) % (c.TargetLen + 1);
            if (iMid > 0)
            {
                ret.Type = NodeType.Concat;
                ret.Left = ReconstructTree(i, iML, l, iMR, c);
                ret.Right = ReconstructTree(iML, k, iMR, n, c);
            }
            else
            {
                ret.Type = NodeType.Swap;
                ret.Left = ReconstructTree(i, iML, iMR, n, c);
                ret.Right = ReconstructTree(iML, k, l, iMR, c);
            }
            return ret;
        }

        /// <summary>
        /// Maps word ids to strings through the vocabularies and adds one Bracket per terminal, in
        /// left-to-right tree order.
        /// </summary>
        public PhraseAlignment Alignment(List<int> liSrc, List<int> liTgt, IVocab vSrc, IVocab vTgt)
        {
            var liStrSrc = liSrc.ConvertAll<string>((int i) => { return vSrc[i]; });
            var liStrTgt = liTgt.ConvertAll<string>((int i) => { return vTgt[i]; });
            PhraseAlignment pa = new PhraseAlignment(liStrSrc, liStrTgt);
            AlignmentHelper(pa);
            return pa;
        }

        private void AlignmentHelper(PhraseAlignment pa)
        {
            switch (this.Type)
            {
                case NodeType.Concat:
                case NodeType.Swap:
                    Left.AlignmentHelper(pa);
                    Right.AlignmentHelper(pa);
                    break;
                case NodeType.Terminal:
                    pa.AddBracket(new PhraseAlignment.Bracket(I, K, L, N));
                    break;
            }
        }

        /// <summary>
        /// Concat nodes print as [left, right] and swaps as &lt;left, right&gt;. Terminals print
        /// their source words, then ==&gt;, then their target words.
        /// </summary>
        public string GetString(List<int> liSrc, List<int> liTgt, IVocab vSrc, IVocab vTgt)
        {
            StringBuilder sb = new StringBuilder();
            GetStringHelper(liSrc, liTgt, vSrc, vTgt, sb);
            return sb.ToString();
        }

        private void GetStringHelper(List<int> liSrc, List<int> liTgt, IVocab vSrc, IVocab vTgt, StringBuilder sb)
        {
            switch (this.Type)
            {
                case NodeType.Concat:
                    sb.Append(" [");
                    Left.GetStringHelper(liSrc, liTgt, vSrc, vTgt, sb);
                    sb.Append(", ");
                    Right.GetStringHelper(liSrc, liTgt, vSrc, vTgt, sb);
                    sb.Append("] ");
                    break;
                case NodeType.Swap:
                    sb.Append(" <");
                    Left.GetStringHelper(liSrc, liTgt, vSrc, vTgt, sb);
                    sb.Append(", ");
                    Right.GetStringHelper(liSrc, liTgt, vSrc, vTgt, sb);
                    sb.Append("> ");
                    break;
                case NodeType.Terminal:
                    for (int i = I; i < K; i++)
                    {
                        sb.AppendFormat("{0} ", vSrc[liSrc[i]]);
                    }
                    sb.Append("==>");
                    for (int i = L; i < N; i++)
                    {
                        sb.AppendFormat(" {0}", vTgt[liTgt[i]]);
                    }
                    break;
            }
        }
    }
}
