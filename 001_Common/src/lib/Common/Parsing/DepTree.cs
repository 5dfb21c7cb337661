/*
 * Holds a dependency tree over a token sequence, built from a head-annotated string, from CoNLL
 * rows, or from a constituency ParseTree whose heads are already marked. Each builder fills
 * _Sequence with one Node per token in order and links every node to its head through AttachTo,
 * which keeps children sorted by token index and counts those left of the parent. Only then does
 * the artificial root compute each subtree's left and right token span. Covers, PrettyPrint and
 * IsCohesiveTransition rely on those spans, so every link must exist before
 * CollectSubtreeBoundaries runs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;

namespace Common.Parsing
{
    /// <summary>
    /// Class for representing dependency trees
    /// </summary>
    public class DepTree
    {
        public enum InputStringType { HeadAnnotated, Conll }

        /// <summary>
        /// One token of the tree, or the artificial root; parentIndex is a 1-based position in the
        /// token sequence with 0 meaning the root and -1 meaning unset, while Index is the token's
        /// 0-based position.
        /// </summary>
        public class Node
        {
            /// <summary>
            /// Number of leading entries in children whose Index is below this node's, kept up to
            /// date by AttachTo; PrettyPrint prints exactly that many children before the node
            /// itself.
            /// </summary>
            public int numLeftChilds = 0;
            public Node parent = null;
            public string token = "";
            private int _Index = -1;
            /// <summary>
            /// Inclusive token span of this node's subtree, -1 until CollectSubtreeBoundaries runs.
            /// </summary>
            public int left = -1;
            public int right = -1;
            public int parentIndex = -1;

            private string _POS = "";
            public List<Node> children = new List<Node>();
            private string _Label = "";

            public Node(string sTok, string sPOS, int iIndex, int iParentIndex, CultureInfo culture)
            {
                token = sTok;
                _POS = sPOS;
                parentIndex = iParentIndex;
                _Index = iIndex;
            }

            public Node(string sTok, string sPOS, string sLabel, int iIndex, int iParentIndex, CultureInfo culture)
            {
                token = sTok;
                _POS = sPOS;
                _Label = sLabel;
                parentIndex = iParentIndex;
                _Index = iIndex;
            }

            public Node(string sTok, string sPOS, int iIndex, int iParentIndex)
                : this(sTok, sPOS, iIndex, iParentIndex, CultureInfo.InvariantCulture) { }

            public Node(string sTok, string sPOS, string sLabel, int iIndex, int iParentIndex)
                : this(sTok, sPOS, sLabel, iIndex, iParentIndex, CultureInfo.InvariantCulture) { }

            /// <summary>
            /// Inserts this node by scanning back from the end of the parent's children past larger
            /// indices, so children stay sorted by Index whatever the attach order, e.g. attaching
            /// indices 4, then 1, then 3 yields 1, 3, 4.
            /// </summary>
            internal void AttachTo(Node parent)
            {
                int pos = parent.children.Count;
                while (pos > 0 && parent.children[pos - 1]._Index > _Index)
                    pos--;
                parent.children.Insert(pos, this);
                if (_Index < parent._Index)
                    parent.numLeftChilds++;
                this.parent = parent;
            }

            /// <summary>
            /// Post-order: a leaf spans only itself, and an inner node widens its own index using
            /// only the first child's left and the last child's right, which relies on the sorted
            /// order AttachTo keeps.
            /// </summary>
            internal void CollectSubtreeBoundaries()
            {
                left = _Index;
                right = _Index;

                if (children.Count == 0)
                    return;

                foreach (Node child in children)
                    child.CollectSubtreeBoundaries();

                if (children[0].left < left)
                    left = children[0].left;
                if (children[children.Count - 1].right > right)
                    right = children[children.Count - 1].right;
            }

            /// <summary>
            /// True when the closed interval iLeft..iRight lies inside this subtree's span; spans
            /// must already be computed.
            /// </summary>
            public bool Covers(int iLeft, int iRight)
            {
                if (iLeft < left || iRight > right)
                    return false;
                return true;
            }

            /// <summary>
            /// the postion (starting from 0) of this token in the original string that gave rise to
            /// the parse
            /// </summary>
            public int Index
            {
                get { return _Index; }
            }

            public string POS
            {
                get { return _POS; }
            }

            public string Label
            {
                get { return _Label; }
            }
        }

        private Node _Root; // The root node in the tree
        private List<Node> _Sequence = new List<Node>();

        /// <summary>
        /// Read a dependency parse from a string, either head-annotated or in CoNLL format
        /// </summary>
        public DepTree(string sTree, InputStringType typ = InputStringType.HeadAnnotated)
        {
            switch (typ)
            {
                case InputStringType.HeadAnnotated:
                    ReadHeadAnnotated(sTree);
                    break;
                case InputStringType.Conll:
                    ReadConll(sTree);
                    break;
            }

        }

        /// <summary>
        /// Expects single-space separated text starting with ##, then one triple per token of word,
        /// tag and 1-based head position, where 0 is the root. For "## the DT 2 dog NN 0", the gets
        /// Index 0 and is attached to _Sequence[1] (dog), and dog, Index 1, is attached to the
        /// root.
        /// </summary>
        protected void ReadHeadAnnotated(string sTree)
        {
            List<string> toks = new List<string>();
            foreach (string s in sTree.Split(' '))
                toks.Add(s);
            if (toks[0] != "##") throw new Exception("Expecting string to begin with ##");

            for (int i = 1; i < toks.Count; i += 3)
            {
                Node n = new Node(toks[i], toks[i + 1], _Sequence.Count, int.Parse(toks[i + 2], CultureInfo.InvariantCulture));
                _Sequence.Add(n);
            }

            _Root = new Node("#ROOT#", "", 0, -1);

            // Attachment waits until every token exists, since a head may come after its
            // dependent.
            foreach (Node n in _Sequence)
            {
                if (n.parentIndex == 0)
                    n.AttachTo(_Root);
                else
                    n.AttachTo(_Sequence[n.parentIndex - 1]);
            }
            if (_Root == null)
                throw new Exception("Error building DepTree: no root!");

            _Root.CollectSubtreeBoundaries();
        }

        /// <summary>
        /// Reads one tab-separated row per line: word from the second column, tag from the fourth,
        /// head from the seventh and relation from the eighth, with _ becoming dep. The ID column
        /// is ignored and Index comes from row order, so rows must be in sentence order because
        /// heads are resolved as positions in _Sequence.
        /// </summary>
        public void ReadConll(string line)
        {
            foreach (string row in line.Trim().Split('\n'))
            {
                string[] fields = row.Split('\t');

                string rel;
                if (fields[7] == "_")
                    rel = "dep";
                else
                    rel = fields[7];

                Node n = new Node(fields[1], fields[3], rel, _Sequence.Count, Int32.Parse(fields[6]), System.Globalization.CultureInfo.InvariantCulture);
                _Sequence.Add(n);
            }

            _Root = new Node("#ROOT#", "", "#root", 0, -1);

            foreach (Node n in _Sequence)
            {
                if (n.parentIndex == 0)
                    n.AttachTo(_Root);
                else
                    n.AttachTo(_Sequence[n.parentIndex - 1]);
            }
            if (_Root == null)
                throw new Exception("Error building DepTree: no root!");

            _Root.CollectSubtreeBoundaries();
        }

        /// <summary>
        /// Build a dependency parse from a constituency parse using the annotated heads in the constituency tree
        /// </summary>
        public DepTree(ParseTree pt)
        {
            // Needs HeadPosition set on every nonterminal, for instance by
            // CollinsHeads.IdentifyHeads. The first pass makes one Node per terminal, left to
            // right, with 0-based Index.
            int index = 0;
            _GatherNodes(pt.Root, ref index);

            //put the nodes in the deptree in the right order
            index = 1;
            // The second pass visits terminals in the same order but counts from 1, so every
            // number it returns is a 1-based position in _Sequence; the value for the whole tree
            // is the sentence head, the only word attached to the root.
            int parent = _GatherParents(pt.Root, ref index);
            _Root = new Node("#ROOT#", "", 0, -1);
            _Sequence[parent - 1].AttachTo(_Root);
            _Sequence[parent - 1].parentIndex = 0;
            _Root.CollectSubtreeBoundaries();
        }
        private void _GatherNodes(ParseTree.Node n, ref int index)
        {
            if (n is ParseTree.Terminal)
            {
                Node no = new Node(((ParseTree.Terminal)n).Lex, ((ParseTree.Terminal)n).Label, index++, -1);
                _Sequence.Add(no);
            }
            else
            {
                foreach (ParseTree.Node child in ((ParseTree.Nonterminal)n).Children)
                    _GatherNodes(child, ref index);
            }
        }
        /// <summary>
        /// Returns the 1-based position of the head word of the subtree at n, attaching the head
        /// word of every non-head child to the head child's word. For (NP (DT the) (NN dog)) with
        /// HeadPosition 1, the children return 1 and 2, so the (_Sequence[0]) is attached to dog
        /// with parentIndex 2, and 2 is returned.
        /// </summary>
        private int _GatherParents(ParseTree.Node n, ref int index)
        {
            if (n is ParseTree.Terminal)
            {
                return index++;
            }
            else
            {
                ParseTree.Nonterminal ntn = (ParseTree.Nonterminal)n;
                List<int> gatheredParents = new List<int>();
                foreach (ParseTree.Node child in ntn.Children)
                    gatheredParents.Add(_GatherParents(child, ref index));
                if (ntn.HeadPosition == -1)
                    throw new Exception("Can't compute deptree from constituency tree -- heads have not been annotated.");
                int parent = gatheredParents[ntn.HeadPosition];
                for (int i = 0; i < gatheredParents.Count; i++)
                {
                    if (i != ntn.HeadPosition && gatheredParents[i] != parent)
                    {
                        _Sequence[gatheredParents[i] - 1].AttachTo(_Sequence[parent - 1]);
                        _Sequence[gatheredParents[i] - 1].parentIndex = parent;
                    }
                }
                return parent;
            }
        }

        /// <summary>
        /// Reconstruct the string that gave rise to this parse
        /// </summary>
        public string PrintString()
        {
            // Joins tokens in sequence order with single spaces; for a head-annotated input this
            // gives back the words without tags or heads.
            StringBuilder ret = new StringBuilder();
            bool fFirst = true;
            foreach (Node n in _Sequence)
            {
                if (fFirst)
                    fFirst = false;
                else
                    ret.Append(" ");
                ret.Append(n.token);
            }
            return ret.ToString();
        }

        public string PrettyPrint()
        {
            StringBuilder ret = new StringBuilder();
            PrettyPrint(_Root, 0, ret);
            return ret.ToString();
        }

        /// <summary>
        /// In-order print: the first numLeftChilds children, then this node indented one tab per
        /// depth as token(left,right), then the remaining children.
        /// </summary>
        private void PrettyPrint(Node n, int iLevel, StringBuilder sb)
        {
            for (int i = 0; i < n.numLeftChilds; i++)
                PrettyPrint(n.children[i], iLevel + 1, sb);
            for (int i = 0; i < iLevel; i++)
                sb.Append("\t");
            sb.Append(String.Format(CultureInfo.InvariantCulture,
                "{0}({1},{2})\n", n.token, n.left, n.right));
            for (int i = n.numLeftChilds; i < n.children.Count; i++)
                PrettyPrint(n.children[i], iLevel + 1, sb);
        }

        /// <summary>
        /// Compute whether the given edge can be added to an existing coverage vector without violating cohesion
        /// </summary>
        public bool IsCohesiveTransition(int iFromLeft, int iFromRight, int iToLeft, int iToRight, Common.Collections.Bitmask covered)
        {
            // Checks one or both ends of the from-span, one when they are equal. From each end it
            // climbs until a subtree covers iToLeft..iToRight; ndFrom is the last node below it,
            // the largest subtree holding that end but not the whole to-span. After trimming where
            // the to-span overlaps it, every position from that subtree's left end up to but not
            // including its right end must be set in covered.
            List<int> fromInterval = new List<int>();
            fromInterval.Add(iFromLeft);
            if (iFromRight != iFromLeft)
                fromInterval.Add(iFromRight);
            
            // Remembers the subtree checked for the first end so the second end skips it when both
            // climb to the same node.
            Node dontLookAt = null;
            // compute the head nodes of the two edges for which to check cohesion
            foreach (int i in fromInterval)
            {
                // Positions are 0-based indices into _Sequence; if the token itself already covers
                // the to-span, ndFrom stays null and nothing is checked for this end.
                Node ndHead = _Sequence[i];
                Node ndFrom = null;
                //Move up in ward until we've found the root of the interval information item
                while (!ndHead.Covers(iToLeft, iToRight))
                {
                    ndFrom = ndHead;
                    ndHead = ndFrom.parent;
                }
                //if we found a valid head node, we can now see if the foreign edges are adjacent to the walked-up
                //information item.
                if (ndFrom != null && ndFrom != dontLookAt)
                {
                    int cohesionLeft = ndFrom.left;
                    int cohesionRight = ndFrom.right;
                    //if the foreign edge is entirely within the new information item, we do not need to check its
                    //adjacency.
                    if (iToLeft < cohesionLeft && iToRight > cohesionLeft)
                        cohesionLeft = iToRight;
                    if (iToRight > cohesionRight && iToLeft < cohesionRight)
                        cohesionRight = iToLeft;
                    //check each position if it is cohesive.
                    for (int j = cohesionLeft; j < cohesionRight; j++)
                        if (!covered[j])
                            return false;
                }

                dontLookAt = ndFrom;
            }
            return true;
        }

        public Node Root
        {
            get { return _Root; }
        }

        /// <summary>
        /// 0-based token access; the root is not part of the sequence.
        /// </summary>
        public Node this[int i]
        {
            get { return _Sequence[i]; }
        }

        /// <summary>
        /// Returns the internal list itself, not a copy.
        /// </summary>
        public ICollection<Node> Nodes
        {
            get { return _Sequence; }
        }
    }
}
