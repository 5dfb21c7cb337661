/*
 * Unit tests for the inversion-transduction-grammar code. The first checks the edit counts of
 * InvWER on space-tokenized strings. The second fills a 2 by 2 chart of emission scores by hand.
 * It then checks the Viterbi parses with and without inversion, their log costs, the printed tree
 * and the phrase brackets the tree yields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.MT.ITG;
using Common.MT.WordAlignment;
using Common.Text;
using Xunit;

namespace Tests.MT
{
    public class ItgTests
    {
        /// <summary>
        /// Splits both strings on single spaces, so a leading or doubled space would add an empty
        /// token that counts as a word.
        /// </summary>
        static double Edits(string a, string b) { return new InvWER(a.Split(' '), b.Split(' ')).Edits; }

        [Fact]
        public void InversionEditRateCountsABlockSwapAsOneEdit()
        {
            Assert.Equal(0, Edits("a b c d", "a b c d"));
            // Swapping the blocks "a b" and "c d" counts as one edit.
            Assert.Equal(1, Edits("a b c d", "c d a b"));
            Assert.Equal(1, Edits("a b c", "a x c"));
            Assert.Equal(1, Edits("a b c", "a c"));
            // a full reversal is three nested swaps, and x one insertion
            Assert.Equal(4, Edits("a b c d", "d c b a x"));
        }

        [Fact]
        public void ViterbiItgParseInvertsWhereTheTranslationsAreCrossed()
        {
            // "a b" -> "y x", with a = x and b = y
            var vSrc = new Vocab();
            var vTgt = new Vocab();
            var src = new List<int>(VocabUtils.Tokenize("a b", vSrc));
            var tgt = new List<int>(VocabUtils.Tokenize("y x", vTgt));
            // The loops below index the chart by source span [s, e), target span [t, f) and a slot
            // of InsideOutsideTypes. Every span pair starts at a low emission of 0.01, so only the
            // two crossed one-word pairs stand out.
            var c = new ItgChart<double>(2, 2, (int)InsideOutsideTypes.Count, 0.0);
            for (int s = 0; s < 2; s++)
                for (int e = s + 1; e <= 2; e++)
                    for (int t = 0; t < 2; t++)
                        for (int f = t + 1; f <= 2; f++)
                            c[s, e, t, f, (int)InsideOutsideTypes.Emit] = 0.01;
            c[0, 1, 1, 2, (int)InsideOutsideTypes.Emit] = 0.9;
            c[1, 2, 0, 1, (int)InsideOutsideTypes.Emit] = 0.9;

            double cost;
            ItgTree tree = ItgTree.ViterbiParse(c, 0.3, 0.3, 0.3, out cost);
            Assert.Equal(ItgTree.NodeType.Swap, tree.Type);
            // One swap at 0.3 over two emissions, each weighted 0.3 * 0.9, gives log 0.3 + 2 log
            // 0.27.
            Assert.Equal(Math.Log(0.3) + 2 * Math.Log(0.3 * 0.9), cost, 9);
            Assert.Equal(" <a ==> x, b ==> y> ", tree.GetString(src, tgt, vSrc, vTgt));
            PhraseAlignment pa = tree.Alignment(src, tgt, vSrc, vTgt);
            Assert.Equal(new[] { "0 1 1 2", "1 2 0 1" }, pa.Brackets.Select(b => b.SourceBegin + " " + b.SourceEnd + " " + b.TargetBegin + " " + b.TargetEnd));

            // without inversion the best is the whole pair as one phrase
            tree = ItgTree.ViterbiParseMonotone(c, 1.0, 1.0, out cost);
            Assert.Equal(ItgTree.NodeType.Terminal, tree.Type);
            // The two in-order one-word pairs are both 0.01, so splitting would cost log(0.01)
            // twice and the single 0.01 span wins.
            Assert.Equal(Math.Log(0.01), cost, 9);
            tree = ItgTree.ViterbiParseMonotone(c, 0.5, 1.0, out cost);   // the first segment pays no concatenation
            Assert.Equal(ItgTree.NodeType.Terminal, tree.Type);
            Assert.Equal(Math.Log(0.01), cost, 9);
        }
    }
}
