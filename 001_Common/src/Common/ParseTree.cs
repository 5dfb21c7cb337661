/*
 * Parses bracketed tree text such as "(S (NP (DT the) (NN dog)))" into a tree of Nonterminal and
 * Terminal nodes held in Root. It then rewrites that tree in place or replaces Root: parent
 * annotation and its removal, head-driven Markovization and UnMarkovize, left binarization and its
 * inverse, unary collapsing and uncollapsing, preterminal collapsing, relabeling by head tag,
 * unary-map insertion and stripping of empty subtrees. Several steps depend on earlier ones.
 * Markovize needs HeadPosition on every phrasal node, Relabel expects a Markovized tree, and
 * RebuildDecisionData expects at most two children per node when it fills Left, Right, Mid and
 * Prod from a left-to-right terminal count. The remaining members enumerate terminals,
 * nonterminals and rules, print the tree as text, and lay it out as a span chart rendered as HTML
 * tables, optionally against a second tree.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Linq;

using Common.Utils;
using Common.Collections;
using Common.Text;

namespace Common.Parsing
{
    public class ParseTree
    {
        /// <summary>
        /// Base of both node kinds; Label is all that most rewrites read or change, and Empty
        /// caches IsEmptySubtree's answer.
        /// </summary>
        public class Node
        {
            public string Label;
            /// <summary>
            /// Filled lazily by IsEmptySubtree and never reset afterwards, so a subtree edited
            /// after its first check keeps the old answer.
            /// </summary>
            public Tristate Empty = Tristate.Unknown; // has this subtree yeilded empty strings?
        }

        /// <summary>
        /// A leaf; at parse time its Label is copied from the enclosing preterminal and Lex holds
        /// the word token.
        /// </summary>
        public class Terminal : Node
        {
            public string Lex;
        }

        public class Nonterminal : Node
        {
            /// <summary>
            /// Builds a one-line rule: the label, then " -&gt;" when the first child is a
            /// nonterminal or " -." when it is a terminal, then each child's lexeme (terminals) or
            /// label (nonterminals). For (NP (DT the) (NN dog)) it gives "NP -&gt; DT NN", and for
            /// the preterminal (DT the) it gives "DT -. the". Children must not be empty, since
            /// Children[0] is read unguarded.
            /// </summary>
            public string ExtractRule()
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(Label);

                // Sorry for nonintuitive code.. until the parser sets terminal labels properly,
                // this is going to be confusing.
                // (<label> <rhs*>) or (<label> <Lexeme>)
                if (Children[0] is Nonterminal)
                {
                    sb.Append(" ->");
                } 
                else
                {
                    sb.Append(" -.");
                }
                
                foreach(Node n in Children)
                {
                    if (n is Terminal)
                    {
                        sb.Append(" " + ((Terminal)n).Lex);
                    }
                    else
                    {
                        sb.Append(" " + n.Label);
                    }
                }

                return sb.ToString();
            }

            /// <summary>
            /// Set by ParseNode to the suffix split off a phrasal label outside raw mode, otherwise
            /// empty; nodes built by the rewrites leave it null.
            /// </summary>
            public string Role;
            public List<Node> Children = new List<Node>();
            public int HeadPosition = -1; // Must be set after headfinding is done
            /// <summary>
            /// Filled by RebuildDecisionData; null until then.
            /// </summary>
            public Production Prod;
            // These are inclusive indexes
	        public int Left, Right;
	        /// <summary>
	        /// Set by RebuildDecisionData to -2 for a preterminal, -1 for a unary node, and for a
	        /// binary node the number of terminals under its left child, an offset from Left rather
	        /// than an absolute index.
	        /// </summary>
	        public int Mid;
        }

        /// <summary>
        /// Produces a flat token list that ParseNode consumes through one read cursor. Every paren
        /// is its own token, and any other token is a maximal run of characters that are neither
        /// whitespace nor parens, so "(NN dog)" yields "(", "NN", "dog", ")".
        /// </summary>
        public class Lexer
        {
            protected List<string> m_ls = new List<string>();
            public Lexer(string s)
            {
                // Tokenize it.
                int i = 0;
                while (i < s.Length)
                {
                    if (s[i] == '(' || s[i] == ')')
                    {
                        m_ls.Add(s[i].ToString());
                        i++;
                        continue;
                    }
                    if (Char.IsWhiteSpace(s[i]))
                    {
                        i++;
                        continue;
                    }
                    
                    // A word token starts here; the inner loop stops at whitespace or a paren
                    // without consuming it, so the outer loop handles that character next.
                    int iStart = i++;
                    for (; i < s.Length; i++)
                    {
                        char c = s[i];
                        if (Char.IsWhiteSpace(c) || c == '(' || c == ')')
                            break;
                    }

                    m_ls.Add(s.Substring(iStart, i - iStart));
                }
            }

            int m_iPos;
            /// <summary>
            /// Returns the next token and advances the cursor; input with too few closing parens
            /// runs out of tokens and throws here.
            /// </summary>
            public string ReadString()
            {
                if (m_iPos == m_ls.Count)
                {
                    throw new Exception("Tried to read past end of string!");
                }
                return m_ls[m_iPos++];
            }
            /// <summary>
            /// Consumes one token even when it does not match, then throws with both the expected
            /// and the found text.
            /// </summary>
            public void MustMatch(string s)
            {
                string sRead = ReadString();
                if (s != sRead)
                {
                    throw new Exception("Needed to match string \"" + s + "\" but found \"" + sRead + "\"");
                }
            }
        }
        
        /// <summary>
        /// Top of the tree; the rewrites that return a new top node assign it back here.
        /// </summary>
        public Nonterminal Root;

        /// <summary>
        /// True only for a terminal whose every Lex character is Unicode punctuation; an empty Lex
        /// also counts, and any node that is not a Nonterminal is cast to Terminal.
        /// </summary>
        private static bool IsPunc(Node n)
        {
            if (n is Nonterminal)
                return false;
            string lex = ((Terminal)n).Lex;
            for (int i = 0; i < lex.Length; i++)
            {
                if (!Char.IsPunctuation(lex[i]))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The opening paren is consumed here because ParseNode starts at the label token after it,
        /// so the text must begin with "(" and a label; tokens after the root's closing paren are
        /// never read. bIsRaw true keeps phrasal labels whole instead of splitting off roles.
        /// </summary>
        public ParseTree(string sLine, bool bIsRaw)
        {
            // crawl until "("
            Lexer l = new Lexer(sLine);
            l.MustMatch("(");
            Root = (Nonterminal) ParseNode(l, bIsRaw);
        }

        public ParseTree(string sLine)
            : this(sLine, false)
        {
        }

        /// <summary>
        /// Wraps an existing node, which must be a Nonterminal or the cast throws.
        /// </summary>
        public ParseTree(Node n)
        {
            Root = (Nonterminal)n;
        }

        /// <summary>
        /// ParentAnnotate joins a label to its parent's with this marker, LeftBinarize appends it
        /// to chain nodes, and RemoveAnnotation and UnLeftBinarize cut or test for it.
        /// </summary>
        private const string PRIME = "^";
        /// <summary>
        /// Prepended to preterminal labels by Relabel; Truncate matches labels that start with it.
        /// </summary>
        private const string sPref = "PT_";

        public void ParentAnnotate()
        {
            ParentAnnotate(Root, null);
        }

        /// <summary>
        /// Children are annotated before this node's label changes, so each child receives its
        /// parent's original label rather than an already annotated one. For (S (NP (DT the))) this
        /// gives NP^S and DT^NP; the root S is unchanged and terminals are skipped.
        /// </summary>
        private void ParentAnnotate(Node n, Nonterminal ntParent)
        {
            if (n is Terminal)
                return;
            Nonterminal nt = (Nonterminal)n;
            foreach(Node child in nt.Children)
            {
                ParentAnnotate(child, nt);
            }
            if (ntParent != null)
            {
                nt.Label = nt.Label + PRIME + ntParent.Label;
            }
        }


        /// <summary>
        /// Transforms the internal structure of the tree into a Markov structure
        /// in which each rule expansion generates a pseudorule going left and then
        /// the right.
        /// 
        /// Changes:
        ///     There are disconnected phantom rules, some of which correspond to original rules
        /// </summary>
        public void Markovize()
        {
            // Root becomes the returned node, whose top keeps the root's label.
            Root = (Nonterminal)Markovize(Root);
        }

        /// <summary>
        /// Builds a fresh head-out chain for each phrasal node after Markovizing its children. The
        /// head child is wrapped in a unary &lt;X:[H]&gt; node, each right sibling in turn is
        /// attached on the right of the growing node, then each left sibling from nearest to
        /// farthest on the left, and a unary node labelled X tops the chain. For NP -&gt; DT JJ NN
        /// with head 2 the result is NP(&lt;NP:DT...[NN]&gt;(DT, &lt;NP:JJ...[NN]&gt;(JJ,
        /// &lt;NP:[NN]&gt;(NN)))). Terminals and preterminals are returned as they are.
        /// </summary>
        private Node Markovize(Node n)
        {
            if (n is Terminal)
                return n;
            if (IsPreterminal(n))
                return n;

            Nonterminal nt = (Nonterminal)n;
            if (nt.HeadPosition == -1)
            {
                throw new Exception("Cannot markovize -- heads haven't been identified");
            }
            List<Node> lstChildren = new List<Node>(nt.Children.Count);
            foreach (Node child in nt.Children)
            {
                lstChildren.Add(Markovize(child));
            }

            // Right spineify
            Nonterminal ntCur = new Nonterminal();
            // Every node built from here on is new and keeps HeadPosition -1 and a null Role.
            // tHead.Label comes from the already Markovized head, whose top kept its original
            // label, so the generated names use the original labels.
            Node tHead = lstChildren[nt.HeadPosition];
            ntCur.Label = "<" + nt.Label + ":[" + tHead.Label + "]>";
            ntCur.Children.Add(tHead);
            Nonterminal ntPrev = ntCur;

            for (int i = nt.HeadPosition + 1; i < lstChildren.Count; i++)
            {
                ntCur = new Nonterminal();
                ntCur.Label = "<" + nt.Label + ":" + "[" + tHead.Label + "]..." + lstChildren[i].Label + ">";
                ntCur.Children.Add(ntPrev);
                ntCur.Children.Add(lstChildren[i]);
                ntPrev = ntCur;
            }

            for (int i = nt.HeadPosition - 1; i >= 0; i--)
            {
                ntCur = new Nonterminal();
                ntCur.Label = "<" + nt.Label + ":" + lstChildren[i].Label + "..." + "[" + tHead.Label + "]>";
                ntCur.Children.Add(lstChildren[i]);
                ntCur.Children.Add(ntPrev);
                ntPrev = ntCur;
            }

            ntCur = new Nonterminal();
            ntCur.Label = nt.Label;
            ntCur.Children.Add(ntPrev);
            return ntCur;
        }

        public void LeftBinarize()
        {
            Root = (Nonterminal)LeftBinarize(Root);
        }

        /// <summary>
        /// Prefixes "G_" to each label as it is visited, before any type check, so the root and any
        /// terminal reached here are renamed too. Nodes with two or fewer children are rebuilt with
        /// the same label and the new child list. Wider nodes become a left-branching chain in
        /// which every node but the top carries the label plus "^". For G_X -&gt; A B C D the chain
        /// is G_X^(A,B), then G_X^(G_X^(A,B), C), topped by G_X(..., D). Rebuilt nodes lose Role
        /// and HeadPosition.
        /// </summary>
        private Node LeftBinarize(Node n)
        {
            n.Label = "G_" + n.Label;
            if (n is Terminal)
                return n;
            // The recursion stops at a preterminal, so its lone terminal is prefixed here;
            // UnLeftBinarize removes exactly two characters from every label.
            if (IsPreterminal(n))
            {
                ((Nonterminal)n).Children[0].Label = "G_" + ((Nonterminal)n).Children[0].Label;
                return n;
            }
            Nonterminal nt = (Nonterminal)n;
            List<Node> lstChildren = new List<Node>(nt.Children.Count);
            foreach (Node child in nt.Children)
            {
                lstChildren.Add(LeftBinarize(child));
            }
            if (nt.Children.Count <= 2)
            {
                return new Nonterminal() { Label = nt.Label, Children = lstChildren };
            }

            Nonterminal ntPrev = new Nonterminal();
            ntPrev.Label = nt.Label + PRIME;
            ntPrev.Children = new List<Node>(new Node[] { lstChildren[0], lstChildren[1] });

            for (int i = 2; i < lstChildren.Count - 1; i++)
            {
                Nonterminal ntCur = new Nonterminal();
                ntCur.Label = ntPrev.Label;
                ntCur.Children = new List<Node>(new Node[] { ntPrev, lstChildren[i] });
                ntPrev = ntCur;
            }

            Nonterminal ntAns = new Nonterminal();
            ntAns.Label = nt.Label;
            ntAns.Children = new List<Node>(new Node[] { ntPrev, lstChildren[lstChildren.Count - 1] });
            return ntAns;
        }

        /// <summary>
        /// Depth-first walk with an explicit stack that yields terminals lazily, left to right,
        /// starting from the current Root on each enumeration; ToChart, TerminalCount and the HTML
        /// writers number terminals by this order.
        /// </summary>
        public IEnumerable<Terminal> Terminals
        {
            get
            {
                Stack<Node> sn = new Stack<Node>();
                sn.Push(Root);
                while (sn.Count > 0)
                {
                    Node n = sn.Pop();
                    if (n is Terminal)
                    {
                        yield return n as Terminal;
                    }
                    else
                    {
                        Nonterminal nt = (Nonterminal)n;
                        if (nt.Children.Count > 0)
                        {
                            // Reverse this list, so that we end up popping them off in order
                            for (int i = nt.Children.Count - 1; i >= 0; i--)
                            {
                                sn.Push(nt.Children[i]);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Yields every nonterminal, preterminals included, parent before children and left subtree
        /// before right; popped terminals are dropped.
        /// </summary>
        public IEnumerable<Nonterminal> Nonterminals
        {
            get
            {
                Stack<Node> sn = new Stack<Node>();
                sn.Push(Root);
                while (sn.Count > 0)
                {
                    Node n = sn.Pop();
                    if (n is Nonterminal)
                    {
                        Nonterminal nt = (Nonterminal)n;
                        yield return nt;
                        // Order of this doesn't matter
                        for (int i = nt.Children.Count - 1; i >= 0; i--)
                        {
                            sn.Push(nt.Children[i]);
                        }
                    }
                }
            }
        }

        public IEnumerable<Nonterminal> PostOrderNonterminals()
        {
            foreach (Nonterminal ntOut in PostOrderNonterminals(Root))
                yield return ntOut;
        }

        /// <summary>
        /// Recursive post-order: every nonterminal in a child's subtree is yielded before the node
        /// itself, so Root comes last.
        /// </summary>
        private IEnumerable<Nonterminal> PostOrderNonterminals(Nonterminal nt)
        {
            foreach (Node n in nt.Children)
            {
                if (n is Nonterminal)
                {
                    foreach (Nonterminal ntSub in PostOrderNonterminals((Nonterminal)n))
                    {
                        yield return ntSub;
                    }
                }
            }
            yield return nt;
        }

        public void UnMarkovize()
        {
            UnMarkovize(Root);
        }
        
        /// <summary>
        /// Getting rid of the Markovization is a little bit dirty. We saved off the labels of the original
        /// node of our pseudonodes, and now we search for singleton rule bodies with certain patterns. 
        /// 
        /// Thoughts on how to do this better could involve more detailed bookkeeping in labels. E.g.,
        ///     -> (NP- -> left, head, HEAD right)
        /// </summary>
        /// <param name="n"></param>
        private void UnMarkovize(Node n)
        {
            // Each child is restored before it is tested, so a nested chain of generated nodes
            // collapses bottom-up. In NP(<NP:DT...[NN]>(DT, <NP:[NN]>(NN))) the inner generated
            // node hands NN to its parent, which then hands DT and NN to NP. HeadPosition and Role
            // are not rebuilt.
            if (n is Nonterminal)
            {
                List<Node> lstNewChildren = new List<Node>();
                Nonterminal nt = (Nonterminal)n;
                foreach (Node child in nt.Children)
                {
                    UnMarkovize(child);
                    if (IsMarkovGenerated(child))
                    {
                        // Then our child is a generated node for this production
                        // Skip it, take its children
                        foreach (Node grandchild in ((Nonterminal)child).Children)
                        {
                            lstNewChildren.Add(grandchild);
                            // Terminals lifted directly out of a generated node are renamed to the
                            // restored parent's label.
                            if (grandchild is Terminal)
                            {
                                // Set new label
                                grandchild.Label = nt.Label;
                            }
                        }
                    }
                    else
                    {
                        lstNewChildren.Add(child);
                    }
                }
                nt.Children = lstNewChildren;
            }
        }

        public void UnLeftBinarize()
        {
            UnLeftBinarize(Root);
        }

        /// <summary>
        /// This should be left-binarization inverse
        /// </summary>
        /// <param name="n"></param>
        private void UnLeftBinarize(Node n)
        {
            // Drops the first two characters of every label, the "G_" added by LeftBinarize, then
            // cuts at the last remaining underscore. "G_NP_" becomes "NP", and "G_PT_DT" becomes
            // "PT". Every label therefore needs at least two characters.
            n.Label = n.Label.Substring(2);
            if (n.Label.Contains("_"))
            {
                n.Label = n.Label.Substring(0, n.Label.LastIndexOf("_", StringComparison.Ordinal));
            }
            if (n is Nonterminal)
            {
                Nonterminal nt = (Nonterminal)n;
                List<Node> lstNewChildren = new List<Node>();
                // Children are processed first, so a left chain of "^" nodes is flattened from the
                // inside out: X(X^(X^(A,B),C),D) becomes X(A,B,C,D).
                foreach (Node child in nt.Children)
                {
                    UnLeftBinarize(child);
                    if (child is Nonterminal && child.Label.EndsWith(PRIME, StringComparison.Ordinal))
                    {
                        // that's the way the cookie crumbles
                        foreach (Node grandchild in ((Nonterminal)child).Children)
                        {
                            lstNewChildren.Add(grandchild);
                            // Terminals lifted out of a spliced chain node take the parent's
                            // label.
                            if (grandchild is Terminal)
                            {
                                grandchild.Label = nt.Label;
                            }
                        }
                    }
                    else
                    {
                        lstNewChildren.Add(child);
                    }
                }
                nt.Children = lstNewChildren;
            }
        }

        /// <summary>
        /// After Markovization, we introduce pseudo-labels of the form <XXXX> . These
        /// label nonterminals that do not correspond directly to nonterminals in the grammar.
        /// This method lets us identify those.
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        private bool IsMarkovGenerated(Node n)
        {
            // Matches labels that start with '<', end with '>' and contain ':', the shape
            // Markovize gives its generated nodes; "<NP:[NN]>" passes, while "<NP>" or any
            // terminal does not.
            return n is Nonterminal && n.Label.Length > 1
                && n.Label[0] == '<' && n.Label[n.Label.Length - 1] == '>'
                && !(n.Label.IndexOf(':') == -1);
        }

        /// <summary>
        /// This function rewrites rules of the form
        ///      NP -> NNP
        /// to
        ///      NNP -> proper_noun
        ///      NNP -> noun
        ///      
        /// And goes top down.
        /// </summary>
        public void CollapsePreTerminals()
        {
            CollapsePreTerminals(Root);
        }

        /// <summary>
        /// Replaces each preterminal child with its terminal, gives the terminal the preterminal's
        /// label, and recurses only into children that are not preterminals; Root itself is never
        /// replaced. RebuildLeftRight and Relabel cast such children to Nonterminal, so they need a
        /// tree that has not been through this pass.
        /// </summary>
        private void CollapsePreTerminals(Node n)
        {
            if (n is Nonterminal)
            {
                List<Node> lstNewChildren = new List<Node>();
                Nonterminal nt = (Nonterminal)n;
                foreach (Node child in nt.Children)
                {
                    // A preterminal's subtree is only its terminal, so nothing below it needs
                    // visiting.
                    if (IsPreterminal(child))
                    {
                        // Merge the two of these together
                        Node grandchild = ((Nonterminal)child).Children[0];
                        grandchild.Label = child.Label;
                        lstNewChildren.Add(grandchild);
                    }
                    else
                    {
                        lstNewChildren.Add(child);
                        CollapsePreTerminals(child);
                    }
                }
                nt.Children = lstNewChildren;
            }
        }

        /// <summary>
        /// A node is a preterminal only when it has exactly one child and that child is a Terminal;
        /// a nonterminal whose only child is another nonterminal is not one.
        /// </summary>
        private bool IsPreterminal(Node n)
        {
            if (n is Nonterminal)
            {
                Nonterminal nt = (Nonterminal)n;
                if (nt.Children.Count == 1 && nt.Children[0] is Terminal)
                {
                    return true;
                }
            }
            return false;
        }

        public void RemoveAnnotation()
        {
            RemoveAnnotation(Root);
        }

        /// <summary>
        /// Cuts every label, terminals included, at its first '^'. This undoes ParentAnnotate
        /// ("NP^S" becomes "NP") and strips the marker LeftBinarize leaves on chain nodes.
        /// </summary>
        private void RemoveAnnotation(Node n)
        {
            if (n == null) return;
            int primeIndex = n.Label.IndexOf('^');
            if (primeIndex != -1)
            {
                n.Label = n.Label.Substring(0, primeIndex);
            }
            if (n is Nonterminal)
            {
                foreach (Node child in ((Nonterminal)n).Children)
                {
                    RemoveAnnotation(child);
                }
            }
        }
        /// <summary>
        /// This function takes chains of unary rules in the tree and collapses
        /// them. E.g.,
        /// 
        ///     (QBAR-A (QBAR-A (QBARHP-A-X-BARE (QBARHP-A-X-AUX (VX (V all))))))
        ///     
        /// This collapses the chain into a single node whose label joins the labels with '+'.
        /// </summary>
        public void CollapseUnaries()
        {
            // Starts at the root's children, so Root keeps its own label even when it has a single
            // child.
            for (int i = 0; i < Root.Children.Count; i++)
            {
                Root.Children[i] = CollapseUnaries(Root.Children[i]);
            }
        }

        /// <summary>
        /// Absorbs a node's chain of single nonterminal children into the node itself, stopping at
        /// a preterminal. Labels and roles are joined with '+', and the node takes the lowest
        /// merged node's HeadPosition and children. As a root child, (S (VP (NP (NN x)))) becomes
        /// S+VP+NP over (NN x).
        /// </summary>
        private Node CollapseUnaries(Node nCur)
        {
            if (nCur is Terminal) return nCur;

            Nonterminal ntCur = (Nonterminal)nCur;
            while (ntCur.Children.Count == 1 && 
                ntCur.Children[0] is Nonterminal && !IsPreterminal(ntCur.Children[0]))
            {
                Nonterminal ntChild = (Nonterminal)ntCur.Children[0];
                ntCur.Label = ntCur.Label + "+" + ntChild.Label;
                ntCur.Role = ntCur.Role + "+" + ntChild.Role;
                ntCur.HeadPosition = ntChild.HeadPosition;
                ntCur.Children = ntChild.Children;
            }
            for (int i = 0; i < ntCur.Children.Count; i++)
            {
                ntCur.Children[i] = CollapseUnaries(ntCur.Children[i]);
            }
            return ntCur;
        }

        public void CollapseUnaryCycles()
        {
            for (int i = 0; i < Root.Children.Count; i++)
            {
                Root.Children[i] = CollapseUnaryCycles(Root.Children[i]);
            }
        }

        /// <summary>
        /// Walks down the node's unary chain with the same stopping rule as CollapseUnaries and
        /// remembers the deepest node whose label equals the top node's. If one is found, that node
        /// takes the top's place and everything between is dropped, so S -&gt; VP -&gt; S -&gt; NP
        /// becomes the lower S over NP. The walk then recurses into the kept node's children; Root
        /// itself is not examined.
        /// </summary>
        private Node CollapseUnaryCycles(Node nCur)
        {
            if (nCur is Terminal) return nCur;

            Nonterminal ntBefore = (Nonterminal)nCur;
            Nonterminal ntCur = ntBefore;
            Nonterminal ntKeep = null;
            while (ntCur.Children.Count == 1 &&
                ntCur.Children[0] is Nonterminal && !IsPreterminal(ntCur.Children[0]))
            {
                ntCur = (Nonterminal)ntCur.Children[0];
                if (ntCur.Label == ntBefore.Label)
                {
                    ntKeep = ntCur;
                }
            }
            if (ntKeep != null)
            {
                ntBefore = ntKeep;
            }
            for (int i = 0; i < ntBefore.Children.Count; i++)
            {
                ntBefore.Children[i] = CollapseUnaryCycles(ntBefore.Children[i]);
            }
            return ntBefore;
            
        }

        public void Relabel()
        {
            for (int i = 0; i < Root.Children.Count; i++)
            {
                Root.Children[i] = Relabel(Root.Children[i]);
            }
        }

        /// <summary>
        /// Skips a node's unary chain until it reaches a preterminal or a node with other than one
        /// child. The skipped nodes, including the unary top and the innermost &lt;X:[H]&gt;
        /// wrapper that Markovize builds, drop out of the tree. A preterminal gets "PT_" prepended.
        /// Any other node must have exactly one Markov-generated child, its head, and takes that
        /// head's new label through Relabel(string). NP(&lt;NP:DT...[NN]&gt;(DT,
        /// &lt;NP:[NN]&gt;(NN))) yields a node labelled "PT_NN_" over PT_DT and PT_NN.
        /// </summary>
        private Node Relabel(Node node)
        {
            // All roles after Markovization must be on headchild label.
            Node n = node;
            while (n is Nonterminal && ((Nonterminal)n).Children.Count == 1 && !(IsPreterminal(n)))
            {
                n = ((Nonterminal)n).Children[0];
            }
            
            if (IsPreterminal(n))
            {
                // Mark the preterminal label
                n.Label = sPref + n.Label;
                return n;
            }
            
            Nonterminal nt = (Nonterminal)n;
            int head = -1;
            // The head index is found before recursing, because relabeling replaces the generated
            // child with a node whose new label no longer matches IsMarkovGenerated.
            for (int i = 0; i < nt.Children.Count; i++)
            {
                if (IsMarkovGenerated(nt.Children[i]))
                {
                    if (head != -1)
                    {
                        throw new Exception("There can only be one");
                    }
                    head = i;
                }
            }
            if (head == -1)
            {
                throw new Exception("Expected to find a head somewhere");
            }

            for (int i = 0; i < nt.Children.Count; i++)
            {
                nt.Children[i] = Relabel(nt.Children[i]);
            }

            // algin annotation with head child
            nt.Label = Relabel(nt.Children[head].Label);
            return nt;
        }

        /// <summary>
        /// Truncate shortens tags that begin with one of six PT_ prefixes to that prefix, and a
        /// trailing "_" is then added once. "PT_NNS" gives "PT_NN_", and an already relabeled
        /// "PT_NN_" stays "PT_NN_", so the head tag travels up unchanged. A tag outside the six,
        /// such as "PT_DT", just gains the underscore.
        /// </summary>
        private string Relabel(string sIn)
        {
            string sOut = sIn;

            // Get rid of Tag
            sOut = Truncate(sOut);

            if (sOut.EndsWith("_", StringComparison.Ordinal))
            {
                return sOut;
            }
            else
            {
                return sOut + "_";
            }
        }

        /// <summary>
        /// Prefixes are checked in order and the first match is returned; other labels come back
        /// unchanged.
        /// </summary>
        private string Truncate(string s)
        {
            if (s.StartsWith("PT_NN", StringComparison.Ordinal))
            {
                return "PT_NN";
            }
            if (s.StartsWith("PT_VB", StringComparison.Ordinal))
            {
                return "PT_VB";
            }
            if (s.StartsWith("PT_JJ", StringComparison.Ordinal))
            {
                return "PT_JJ";
            }
            if (s.StartsWith("PT_RB", StringComparison.Ordinal))
            {
                return "PT_RB";
            }
            if (s.StartsWith("PT_WP", StringComparison.Ordinal))
            {
                return "PT_WP";
            }
            if (s.StartsWith("PT_PRP", StringComparison.Ordinal))
            {
                return "PT_PRP";
            }
            return s;
        }

        /// <summary>
        /// This function takes labels of the form NP+SBAR+S and rewrites them to 
        /// 
        ///     NP -> SBAR -> S    
        ///     
        /// This is distinct from UnMarkovization, which gets rid of codename labels.
        /// </summary>
        public void UncollapseUnaries()
        {
            Root = (Nonterminal)UncollapseUnaries(Root);
        }

        /// <summary>
        /// After its children are done, a node whose label contains '+' is split at the last '+'
        /// repeatedly. The text after it names a new node that takes over all current children, and
        /// the node keeps the text before it with that new node as its sole child. "S+VP+NP" over C
        /// becomes S -&gt; VP -&gt; NP -&gt; C. New nodes get HeadPosition -1 and no Role, and
        /// unlike CollapseUnaries the root is split too.
        /// </summary>
        private Node UncollapseUnaries(Node nCur)
        {
            if (nCur is Terminal) return nCur;

            Nonterminal ntCur = (Nonterminal)nCur;
            
            // do children first
            for (int i = 0; i < ntCur.Children.Count; i++ )
            {
                ntCur.Children[i] = UncollapseUnaries(ntCur.Children[i]);
            }

            int iPlusInd = ntCur.Label.LastIndexOf('+');
            while (iPlusInd != -1)
            {
                string sTopLabel = ntCur.Label.Substring(iPlusInd + 1);
                string sBottomLabel = ntCur.Label.Substring(0, iPlusInd);

                Nonterminal ntNew = new Nonterminal();
                ntNew.Label = sTopLabel;
                ntNew.Children = ntCur.Children;

                ntCur.Label = sBottomLabel;
                ntCur.Children = new List<Node>();
                ntCur.Children.Add(ntNew);

                iPlusInd = ntCur.Label.LastIndexOf('+');
            }
            return ntCur;
        }

        public void ApplyUnaryMap(UnaryMapper umap)
        {
            Root = (Nonterminal)ApplyUnaryMap(Root, umap);
        }
        /// <summary>
        /// Works bottom-up and, for each phrasal node left with exactly one child, inserts the
        /// labels that umap.GetMiddleSymbols returns for the parent and child labels as a chain
        /// between them, the first label directly under the parent. With labels A and B, X -&gt; Y
        /// becomes X -&gt; A -&gt; B -&gt; Y; an empty list leaves the node alone. Terminals and
        /// preterminals are skipped.
        /// </summary>
        public Node ApplyUnaryMap(Node nCur, UnaryMapper umap)
        {
            if (nCur is Terminal) return nCur;
            if (IsPreterminal(nCur)) return nCur;

            Nonterminal ntCur = (Nonterminal)nCur;
            for (int i = 0; i < ntCur.Children.Count; i++)
            {
                ntCur.Children[i] = ApplyUnaryMap(ntCur.Children[i], umap);
            }

            if (ntCur.Children.Count == 1)
            {
                // Must be expansion rule
                List<string> lstPath = umap.GetMiddleSymbols(ntCur.Label, ntCur.Children[0].Label);
                Nonterminal ntNextUp = ntCur;
                foreach (string s in lstPath)
                {
                    Nonterminal ntNew = new Nonterminal();
                    ntNew.Label = s;
                    ntNew.Children = ntNextUp.Children;
                    
                    ntNextUp.Children = new List<Node>();
                    ntNextUp.Children.Add(ntNew);

                    ntNextUp = ntNew;
                }
            }

            return ntCur;
        }

        public void StripEmptySubtrees()
        {
            // Removes subtrees made only of "-NONE-" terminals, using the cached test in
            // IsEmptySubtree.
            StripNodes(IsEmptySubtree);
        }

        public void StripNodes(Func<Node, bool> shouldRemove)
        {
            Root = (Nonterminal)StripNodes(Root, shouldRemove);
        }
        /// <summary>
        /// Tests each child with shouldRemove before descending, so a removed child's whole subtree
        /// goes at once, and after RemoveAt the index steps back to check the child that shifted
        /// into place. If removal leaves a single nonterminal child with the same label, that child
        /// replaces the node, so (NP (NP ...) (-NONE- *)) becomes the inner NP. Root is never
        /// tested itself, but this same-label rule can still replace it.
        /// </summary>
        private Node StripNodes(Node nCur, Func<Node, bool> shouldRemove)
        {
            if (nCur is Terminal) return nCur;
            Nonterminal ntCur = (Nonterminal)nCur;
            bool bAnythingStripped = false;
            for (int i = 0; i < ntCur.Children.Count; i++)
            {
                if (shouldRemove(ntCur.Children[i]))
                {
                    ntCur.Children.RemoveAt(i);
                    bAnythingStripped = true;
                    i--;
                }
                else
                {
                    ntCur.Children[i] = StripNodes(ntCur.Children[i], shouldRemove);
                }
            }
            if (bAnythingStripped && ntCur.Children.Count == 1)
            {
                Nonterminal ntChild = ntCur.Children[0] as Nonterminal;
                if (ntChild != null && ntCur.Label == ntChild.Label)
                {
                    // If after tree stripping, a node only has one child which has the same label, keep only one of them
                    // for simplicity.
                    return ntChild;
                }
            }
            return ntCur;
        }

        /// <summary>
        /// A terminal is empty when its label is "-NONE-", which it inherited from its preterminal
        /// at parse time. A nonterminal is empty when every child is, so one with no children
        /// counts as empty. The scan stops at the first non-empty child, leaving later children's
        /// caches unset.
        /// </summary>
        private bool IsEmptySubtree(Node node)
        {
            if (node.Empty == Tristate.Unknown)
            {
                if (node is Terminal)
                {
                    node.Empty = ((Terminal)node).Label == "-NONE-" ? Tristate.True : Tristate.False;
                }
                else
                {
                    Nonterminal nt = (Nonterminal)node;
                    bool bEmpty = true;
                    foreach (Node n in nt.Children)
                    {
                        if (!IsEmptySubtree(n))
                        {
                            bEmpty = false;
                            break;
                        }
                    }
                    node.Empty = bEmpty ? Tristate.True : Tristate.False;
                }
            }
            return node.Empty == Tristate.True;
        }

        /// <summary>
        /// This assumes that the headpositions have been set and the tree has been Markovized.
        /// It rebuilds the [l,k,m], [l,k,r], and grule data.
        /// </summary>
        /// <param name="v"></param>
        public void RebuildDecisionData(IVocab v)
        {
            // No grammar is passed, so spans and productions are filled without being registered
            // anywhere.
            RebuildDecisionData(Root, 0, v, null);
        }
        
        /// <summary>
        /// This assumes that the headpositions have been set and the tree has been Markovized.
        /// It rebuilds the [l,k,m], [l,k,r], and grule data.
        /// </summary>
        /// <param name="ntVocab"></param>
        /// <param name="grammar"></param>
        public void RebuildDecisionData(IVocab ntVocab, IGrammarCollector grammar)
        {
            // The encoded root label becomes the grammar's root before the walk, and each
            // production is added to the grammar with the returned ID stored back on it.
            grammar.Root = ntVocab.Encode(Root.Label);
            RebuildDecisionData(Root, 0, ntVocab, grammar);
        }

        /// <summary>
        /// Returns the number of terminals under nt, counted from termIndex; Left is termIndex and
        /// Right is termIndex plus that width. For (S (NP (DT the) (NN dog)) (VP (VBD ran))) from
        /// 0: DT [0,1], NN [1,2], NP [0,2] with Mid 1, VBD [2,3], VP [2,3] with Mid -1, and S [0,3]
        /// with Mid 2.
        /// </summary>
        private int RebuildDecisionData(Nonterminal nt, int termIndex, IVocab v, IGrammarCollector grammar)
        {
            int iWidth = 0;
            nt.Left = termIndex;

            if (nt.Children.Count > 2)
            {
                throw new Exception("Hey! You should only ever try to rebuild on binary trees");
            }

            if (IsPreterminal(nt))
            {
                // A preterminal's production is built from its encoded label and encoded lexeme
                // with the final flag true, and it counts as one terminal.
                nt.Prod = new Production(
                    -1,
                    v.Encode(nt.Label),
                    v.Encode(((Terminal)nt.Children[0]).Lex),
                    -1,
                    0,
                    true);
                nt.Right = termIndex + 1;
                nt.Mid = -2;
                
                if (grammar != null)
                {
                    nt.Prod.ProductionID = grammar.Add(nt.Prod);
                }
                return 1;
            }

            Node child = nt.Children[0];
            if (child is Terminal)
            {
                throw new Exception("Preterminal detection failed?");
            }
            // The left child's encoded label goes where a preterminal passes its lexeme; for a
            // binary node the right child's label is filled in below. Both children must be
            // nonterminals or this throws.
            nt.Prod = new Production(
                -1,
                v.Encode(nt.Label),
                v.Encode(child.Label),
                -1,
                0,
                false);
            nt.Mid = -1;
            

            int iWidthChild = RebuildDecisionData((Nonterminal)child, termIndex, v, grammar);
            iWidth += iWidthChild;

            if (nt.Children.Count > 1)
            {
                child = nt.Children[1];
                // Mid records the left child's width before the right child is numbered from
                // termIndex plus that width.
                nt.Mid = iWidthChild;
                nt.Prod.RightChildLabel = v.Encode(child.Label);
                if (child is Terminal)
                {
                    throw new Exception("Terminal is right child");
                }
                iWidthChild = RebuildDecisionData((Nonterminal)child, termIndex + iWidth, v, grammar);
                iWidth += iWidthChild;
            }

            // Added only after both children are done, so children receive production IDs before
            // their parent.
            if (grammar != null)
            {
                nt.Prod.ProductionID = grammar.Add(nt.Prod);
            }
            nt.Right = termIndex + iWidth;
            return iWidth;
        }

        public void RebuildLeftRight()
        {
            RebuildLeftRight(Root, 0);
        }
        /// <summary>
        /// Same span numbering as RebuildDecisionData, without productions, Mid or the two-child
        /// limit. Every child of a non-preterminal is cast to Nonterminal, so terminals must sit
        /// under preterminals; a nonterminal with no children gets width 0 and Right equal to Left.
        /// </summary>
        private int RebuildLeftRight(Nonterminal nt, int termIndex)
        {
            int iWidth = 0;
            nt.Left = termIndex;

            if (IsPreterminal(nt))
            {
                nt.Right = termIndex + 1;
                return 1;
            }

            foreach (Node child in nt.Children)
            {
                int iWidthChild = RebuildLeftRight((Nonterminal)child, termIndex + iWidth);
                iWidth += iWidthChild;
            }
            nt.Right = termIndex + iWidth;
            return iWidth;
        }

        /// <summary>
        /// Breadth-first, root first and then each level left to right, yielding ExtractRule for
        /// every nonterminal including preterminals; each of them must have at least one child.
        /// </summary>
        public IEnumerable<string> Rules()
        {
            Queue<Node> q = new Queue<Node>();
            q.Enqueue(Root);
            while (q.Count > 0)
            {
                Node n = q.Dequeue();
                if (n is Terminal) continue;
                Nonterminal nt = (Nonterminal)n;
                yield return nt.ExtractRule();
                foreach (Node child in nt.Children)
                {
                    q.Enqueue(child);
                }
            }
        }

        #region Parse Functions

        /// <summary>
        /// Parse the text representation into an tree structure
        /// </summary>
        /// <param name="bIsRaw">Sets whether to pay attention to <XXXX> stripping, and -LABEL annotations</param>
        /// <returns></returns>
        private Node ParseNode(Lexer l, bool bIsRaw)
        {
            // Entered just after a '(' has been consumed: reads the label and one more token. A
            // second '(' makes this a phrasal node whose children are parsed until the matching
            // ')'. Any other token is the word of a preterminal, which becomes a Nonterminal
            // holding one Terminal with the same label, followed by a required ')'.
            string label = l.ReadString();
            string sNext = l.ReadString();
            if (sNext == "(")
            {
                string role = "";
                if (!bIsRaw)
                {
                    // Outside raw mode a phrasal label is split at its first '-' into label and
                    // role, then at its first '=' with that part, '=' included, appended to the
                    // role: "NP-SBJ" gives NP and SBJ, "NP=2" gives NP and "=2". Preterminal
                    // labels are never split, which keeps tags like "-NONE-" whole.
                    int minus = label.IndexOf('-');
                    if (minus != -1)
                    {
                        role = label.Substring(minus + 1);
                        label = label.Substring(0, minus);
                    }
                    int equals = label.IndexOf('=');
                    if (equals != -1)
                    {
                        role = role + label.Substring(equals);
                        label = label.Substring(0, equals);
                    }
                }

                // Being here means the next guy is a left paren, so we're a node
                List<Node> lstChildren = new List<Node>();
                // Each child is parsed after its '(' has been read; the token after a child must
                // be ')' to end this node or '(' to start another child.
                while (true)
                {
                    lstChildren.Add(ParseNode(l, bIsRaw));
                    sNext = l.ReadString();
                    if (sNext == ")")
                    {
                        break;
                    }
                    else if (sNext != "(")
                    {
                        throw new Exception("Expected open paren; got \"" + sNext + "\"");
                    }
                }
                return new Nonterminal() { Label = label, Role = role, Children = lstChildren };
            }

            // The preterminal's label and its terminal's label start out equal, and the terminal's
            // Lex keeps the word.
            Nonterminal nt = new Nonterminal()
            {
                Label = label,
                Role = "",
                Children = new List<Node>()
            };
            Terminal term = new Terminal();
            term.Label = label;
            term.Lex = sNext;
            nt.Children.Add(term);
            l.MustMatch(")");
            return nt;
        }

        /// <summary>
        /// Prints the tree with each terminal ending a line, indented by depth.
        /// </summary>
        public string PrettyPrint()
        {
            // Uses the same node format as ToString, but after each terminal the next node written
            // starts on a new line indented two spaces per depth, so closing parens stay on the
            // terminal's line: "(S (NP (DT (DT the))" is followed by "    (NN (NN dog))))".
            StringBuilder sb = new StringBuilder();
            bool needNewline = false;
            ToStringHelperBroad(Root, sb, false, 0, ref needNewline);
            return sb.ToString();
        }

        /// <summary>
        /// Writes the tree on one line, each node as "(Label" with a '*' after the label when it is
        /// its parent's child at HeadPosition. A preterminal prints its own label and then its
        /// terminal, so the parsed text "(DT the)" comes back as "(DT (DT the))".
        /// </summary>
        public override string ToString()
        {
            if (Root == null)
            {
                // This can happen if failed to parse the output files from the parser.
                Logger.WriteLine("Warning: Printing empty tree, most likely failed to parse.");
                return "(TOP TOP)";
            }
            
            StringBuilder sb = new StringBuilder();
            ToStringHelper(Root, sb, false);
            return sb.ToString();
        }

        private void ToStringHelperBroad(Node n, StringBuilder sb, bool fHead, int iDepth, ref bool needNewline)
        {
            int i;
            if (needNewline)
            {
                sb.AppendLine();
                for (i = 0; i < iDepth; i++)
                {
                    sb.Append("  ");
                }
                needNewline = false;
            }

            if (n is Nonterminal)
            {
                Nonterminal nt = (Nonterminal)n;
                sb.AppendFormat(CultureInfo.InvariantCulture, "({0}{1} ", nt.Label, fHead ? "*" : "");
                for (i = 0; i < nt.Children.Count; i++)
                {
                    ToStringHelperBroad(nt.Children[i], sb, i == nt.HeadPosition, iDepth + 1, ref needNewline);
                }
                sb.Append(")");
            }
            else
            {
                Terminal t = (Terminal)n;
                sb.AppendFormat(CultureInfo.InvariantCulture, "({0}{1} {2})", t.Label, fHead ? "*" : "", t.Lex);
                needNewline = true;
            }
        }

        /// <summary>
        /// A space precedes every node but the root, which is recognised by reference.
        /// </summary>
        private void ToStringHelper(Node n, StringBuilder sb, bool fHead)
        {
            if (n != Root)
                sb.Append(' ');
            if (n is Nonterminal)
            {
                Nonterminal nt = (Nonterminal)n;
                sb.AppendFormat(CultureInfo.InvariantCulture, "({0}{1}", 
                            nt.Label,
                            fHead ? "*" : "");
                for (int i=0;i<nt.Children.Count;i++){
                    ToStringHelper(nt.Children[i], sb, i == nt.HeadPosition);
                }
                sb.Append(")");
            }
            else
            {
                Terminal t = (Terminal)n;
                sb.AppendFormat(CultureInfo.InvariantCulture, 
                    "({0}{1} {2})", 
                    t.Label,
                    fHead ? "*" : "",
                    t.Lex);
            }
        }
        #endregion

        /// <summary>
        /// Lays both trees out as span charts and writes one HTML table: this tree's spans from
        /// longest to shortest, a row of its terminal labels, a row of its words, a row of the
        /// other tree's terminal labels, then the other tree's spans from shortest to longest,
        /// mirroring the top. A span cell is grey when the other chart holds the same text at the
        /// same start and length, and pink otherwise. Charts of different size produce only a short
        /// message.
        /// </summary>
        public string DiffAsHtml(ParseTree ptBottom)
        {
            TriangularArray<string> ta = ToChart();
            TriangularArray<string> tb = ptBottom.ToChart();
            if (ta.MaxLen != tb.MaxLen)
            {
                return "<p>different number of nonterminals!</p>";
            }
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<table>");
            for (int i = ta.MaxLen; i > 0; i--)
            {
                if (ContainsEntry(ta, i))
                {
                    sb.AppendLine("<tr>");

                    // Walks start positions across the row. A filled cell spans its length in
                    // columns and jumps past it, and an empty position gets one blank cell; ta[j,
                    // i] is indexed by start then length, as ToChartHelper fills it.
                    int j = 0;
                    while (j + i <= ta.MaxLen)
                    {
                        string sL1 = ta[j, i];
                        if (sL1 != null)
                        {
                            string sBG = "#eeeeee";
                            string sL2 = tb[j, i];

                            if (sL2 == null || sL2 != sL1)
                                sBG = "#ffdddd";
                            sb.AppendFormat(CultureInfo.InvariantCulture, 
                                "<td colspan={0} bgcolor={1}><center>{2}</center></td>",
                                i,
                                sBG,
                                sL1);
                            sb.AppendLine();
                            j += i;
                        }
                        else
                        {
                            sb.AppendFormat(CultureInfo.InvariantCulture, "<td>&nbsp;</td>");
                            sb.AppendLine();
                            j++;
                        }
                    }
                    sb.AppendLine("</tr>");
                }                                
            }

            // now the terminals
            sb.AppendLine("<tr>");
            // ls2 is filled first so that each of this tree's terminal labels can be compared with
            // the other tree's label at the same position.
            List<string> ls1 = new List<string>();
            List<string> ls2 = new List<string>();
            foreach (Terminal t in ptBottom.Terminals)
            {
                ls2.Add(t.Label);
            }
            foreach (Terminal t in this.Terminals)
            {
                ls1.Add(t.Label);
                bool fBold = ls1[ls1.Count-1] == ls2[ls1.Count-1];
                sb.AppendFormat(CultureInfo.InvariantCulture,
                    "  <td bgcolor=#{0}><center>{1}</center></td>", fBold ? "cccccc" : "ffdddd", t.Label);
                sb.AppendLine();
            }
            sb.AppendLine("</tr>");

            sb.AppendLine("<tr>");
            foreach (Terminal t in this.Terminals)
            {
                sb.AppendFormat(CultureInfo.InvariantCulture, "  <td><center>{0}</center></td>", t.Lex);
                sb.AppendLine();
            }
            sb.AppendLine("<tr>");

            // ls1 now holds this tree's labels, so the other tree's row reuses them for the same
            // positional comparison.
            int iTermCount = 0;
            foreach (Terminal t in ptBottom.Terminals)
            {
                bool fBold = ls1[iTermCount] == ls2[iTermCount];
                iTermCount++;
                sb.AppendFormat(CultureInfo.InvariantCulture,
                    "  <td bgcolor=#{0}><center>{1}</center></td>", fBold ? "cccccc" : "ffdddd", t.Label);
                sb.AppendLine();
            }
            sb.AppendLine("</tr>");
            sb.AppendLine("</tr>");

            for (int i = 1; i <= ta.MaxLen; i++)
            {
                if (ContainsEntry(tb, i))
                {
                    sb.AppendLine("<tr>");

                    int j = 0;
                    while (j + i <= ta.MaxLen)
                    {
                        string s2 = tb[j, i];
                        if (s2 != null)
                        {
                            string sBG = "#eeeeee";
                            string s1 = ta[j, i];

                            if (s1 == null || s1 != s2)
                                sBG = "#ffdddd";
                            sb.AppendFormat(CultureInfo.InvariantCulture, 
                                "<td colspan={0} bgcolor={1}><center>{2}</center></td>",
                                i,
                                sBG,
                                s2);
                            sb.AppendLine();
                            j += i;
                        }
                        else
                        {
                            sb.AppendFormat(CultureInfo.InvariantCulture, "<td>&nbsp;</td>");
                            sb.AppendLine();
                            j++;
                        }
                    }
                    sb.AppendLine("</tr>");
                }
            }
            sb.AppendLine("</table>");

            return sb.ToString();
        }

        /// <summary>
        /// True when some start position has an entry of length iLen, which lets the writers skip
        /// rows with no spans of that length.
        /// </summary>
        private bool ContainsEntry(TriangularArray<string> ta, int iLen)
        {
            for (int i = 0; i + iLen <= ta.MaxLen; i++)
            {
                if (ta[i, iLen] != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Assumes that trees aren't inconsistently labeled after Markovization (not prime-annotated).
        /// </summary>
        public string ToHtml()
        {
            // Single-tree version of the DiffAsHtml layout: spans from longest to shortest in
            // grey, then a row of terminal labels and a row of words.
            TriangularArray<string> t = ToChart();

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<table>");
            for (int i = t.MaxLen; i > 0; i--)
            {
                if (ContainsEntry(t, i))
                {
                    sb.AppendLine("<tr>");
                    int j = 0;
                    while (j + i <= t.MaxLen)
                    {
                        if (t[j, i] != null)
                        {
                            sb.AppendFormat(CultureInfo.InvariantCulture, 
                                "<td colspan={0} bgcolor=#eeeeee><center>{1}</center></td>",
                                i,
                                t[j, i]);
                            sb.AppendLine();
                            j += i;
                        }
                        else
                        {
                            sb.AppendFormat(CultureInfo.InvariantCulture, "<td>&nbsp;</td>");
                            sb.AppendLine();
                            j++;
                        }
                    }
                    sb.AppendLine("</tr>");
                }
            }
            sb.AppendLine("<tr>");
            foreach (Terminal tnl in Terminals)
            {
                sb.AppendFormat(CultureInfo.InvariantCulture, 
                    "  <td bgcolor=#ddddff><center>{0}</center></td>", tnl.Label);
                sb.AppendLine();
            }
            sb.AppendLine("</tr>");
            sb.AppendLine("<tr>");
            foreach (Terminal tnl in Terminals)
            {
                sb.AppendFormat(CultureInfo.InvariantCulture, "  <td><center>{0}</center></td>", tnl.Lex);
                sb.AppendLine();
            }
            sb.AppendLine("</tr>");

            sb.AppendLine("</table>");

            return sb.ToString();
        }

        public TriangularArray<string> ToChart()
        {
            // The chart is sized by the number of terminals, and each nonterminal's label is
            // stored at its span's start and length.
            int iTervLen = 0;
            foreach (Terminal t in Terminals)
            {
                iTervLen++;
            }
            TriangularArray<string> ta = new TriangularArray<string>(iTervLen);
            int iNontermCount = 0;
            ToChartHelper(ta, Root, ref iNontermCount);
            return ta;
        }

        /// <summary>
        /// Walks the whole tree on each call.
        /// </summary>
        public int TerminalCount()
        {
            int iTervLen = 0;
            foreach (Terminal t in Terminals)
            {
                iTervLen++;
            }
            return iTervLen;
        }

        /// <summary>
        /// Gives each terminal the next number from the shared counter, in left-to-right order, and
        /// combines the children's ranges into the node's own. The cell used has start Min and
        /// length Max - Min + 1, so a node over terminals 2 to 4 fills [2,3]. Nodes sharing a span,
        /// as in a unary chain, stack their labels with the higher node first: (S (VP (VBD ran)))
        /// gives "S -&gt; VP -&gt; VBD" in [0,1]. A nonterminal with no terminals below throws.
        /// </summary>
        private Range<int> ToChartHelper(TriangularArray<string> ta, Node n, ref int iNontermCount)
        {
            if (n is Terminal)
            {
                return new Range<int>(iNontermCount++);
            }
            Nonterminal nt = (Nonterminal)n;
            Range<int> rng = new Range<int>();
            foreach (Node c in nt.Children)
            {
                rng.AddRange(ToChartHelper(ta, c, ref iNontermCount));
            }
            if (rng.Empty)
            {
                throw new Exception("Nonterminal covers no terminals!");
            }
            int i = rng.Min;
            int j = rng.Max - rng.Min + 1;
            if (ta[i,j] == null)
            {
                ta[i,j] = nt.Label;
            }
            else
            {
                ta[i,j] = nt.Label + " -> " + ta[i,j];
            }
            return rng;
        }
    }
}
