/*
 * Finds the head child of every constituent in a parse tree from a table of per-label rules. The
 * rule text has one line per parent label: the label, a search direction (l or r), then priority
 * groups of child labels, with | joining labels of equal priority. Load turns each line into a
 * HeadRule, and IdentifyHeads walks the tree bottom-up, storing in each nonterminal's HeadPosition
 * the index of its chosen child.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Parsing;
using Common.DependencyParsing;

namespace Common.DependencyParsing
{
    public class McDonaldHeadRules
    {
        public Dictionary<string, HeadRule> Rules;

        public void IdentifyHeads(ParseTree pt)
        {
            IdentifyHeads(pt.Root);
        }

        /// <summary>
        /// A node that has a terminal among its children is treated as a preterminal, getting head
        /// 0 with no rule lookup. Other nodes have their children's heads found first, then their
        /// own, and a label with no rule throws.
        /// </summary>
        public void IdentifyHeads(ParseTree.Nonterminal nt)
        {
            nt.HeadPosition = -1;
            foreach (var node in nt.Children)
            {
                if (node is ParseTree.Terminal)
                {
                    nt.HeadPosition = 0;
                    return;
                }
                var ntChild = (ParseTree.Nonterminal)node;
                IdentifyHeads(ntChild);
            }

            HeadRule rule;
            if (!Rules.TryGetValue(nt.Label, out rule))
            {
                throw new Exception("Can't find rule for label " + nt.Label);
            }
            nt.HeadPosition = Rules[nt.Label].FindHeadIndex(nt.Children.Select(c => c.Label));
        }

        /// <summary>
        /// As an instance field initializer this is set before any constructor body runs, so the
        /// parameterless constructor can load it.
        /// </summary>
        public string DefaultRules = @"NP r POS|NN|NNP|NNPS|NNS NX JJR CD JJ JJS RB QP NP
ADJP r NNS QP NN $ ADVP JJ VBN VBG ADJP JJR NP JJS DT FW RBR RBS SBAR RB
ADVP l RB RBR RBS FW ADVP TO CD JJR JJ IN NP JJS NN
CONJP l CC RB IN
FRAG l
INTJ r
LST l LS :
NAC r NN|NNS|NNP|NNPS NP NAC EX $ CD QP PRP VBG JJ JJS JJR ADJP FW
PP l IN TO VBG VBN RP FW
PRN r
PRT l RP
QP r $ IN NNS NN JJ RB DT CD NCD QP JJR JJS
RRC l VP NP ADVP ADJP PP
S r TO IN VP S SBAR ADJP UCP NP
SBAR r WHNP WHPP WHADVP WHADJP IN DT S SQ SINV SBAR FRAG
SBARQ r SQ S SINV SBARQ FRAG
SINV r VBZ VBD VBP VB MD VP S SINV ADJP NP
SQ r VBZ VBD VBP VB MD VP SQ
UCP l
VP l VBD VBN MD VBZ VB VBG VBP VP ADJP NN NNS NP
WHADJP r CC WRB JJ ADJP
WHADVP l CC WRB
WHNP r WDT WP WP$ WHADJP WHPP WHNP
WHPP l IN TO FW
NX r POS|NN|NNP|NNPS|NNS NX JJR CD JJ JJS RB QP NP
X r
TOP l"
            ;

        public McDonaldHeadRules(string text)
        {
            Load(text);
        }

        public McDonaldHeadRules()
        {
            Load(DefaultRules);
        }

        private void Load(string text)
        {
            Rules = new Dictionary<string, HeadRule>();
            // Splitting on both \r and \n leaves empty strings between CRLF pairs, and these are
            // skipped; a later line for the same label replaces an earlier one.
            var lines = text.Split(new char[] { '\r', '\n' });
            foreach (var line in lines)
            {
                if (String.IsNullOrEmpty(line)) continue;
                var rule = new HeadRule(line);
                Rules[rule.ParentLabel] = rule;
            }
        }

        public enum Direction
        {
            RightToLeft, LeftToRight
        }

        public class HeadRule
        {
            public string ParentLabel;
            public Direction Dir;
            public List<string[]> FavoriteHeadsInOrder;

            public HeadRule(string line)
            {
                // Fields after the second become priority groups; a line with only label and
                // direction, such as FRAG l, has none.
                var fields = line.Split(new char[] { ' ', '\t' });
                ParentLabel = fields[0];
                Dir = ParseDir(fields[1]);
                FavoriteHeadsInOrder = new List<string[]>();
                for (int i = 2; i < fields.Length; i++)
                {
                    FavoriteHeadsInOrder.Add(fields[i].Split('|'));
                }
            }

            /// <summary>
            /// Right-to-left rules search the reversed list and map the index back: children DT JJ
            /// NN PP under the NP rule reverse to PP NN JJ DT, where NN matches the first group at
            /// index 1, giving 4 - 1 - 1 = 2.
            /// </summary>
            public int FindHeadIndex(IEnumerable<string> children)
            {
                if (Dir == Direction.RightToLeft)
                {
                    return children.Count() - FindHeadHelper(children.Reverse()) - 1;
                }
                return FindHeadHelper(children);
            }

            /// <summary>
            /// Groups are tried in priority order, each scanning every child, so an earlier group
            /// wins over an earlier position; with no match it returns 0, which means the first
            /// child left-to-right or the last child right-to-left.
            /// </summary>
            private int FindHeadHelper(IEnumerable<string> children)
            {
                foreach (var favTags in FavoriteHeadsInOrder)
                {
                    int index = 0;
                    foreach (var tag in children)
                    {
                        if (favTags.Contains(tag)) return index;
                        index++;
                    }
                }
                return 0;
            }

            private Direction ParseDir(string p)
            {
                switch (p)
                {
                    case "r": return Direction.RightToLeft;
                    case "l": return Direction.LeftToRight;
                    default:
                        throw new ArgumentException("Direction should be 'r' or 'l'; got: " + p);
                }
            }
        }
    }
}
