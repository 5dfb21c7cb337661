using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Parsing
{
    /// <summary>
    /// Identifies heads in a parse tree according to (a tweaked version of) Collins' Head Percolation Table
    /// </summary>
    public class CollinsHeads
    {
        /// <summary>
        /// Keyed by nonterminal label. Labels with no entry get head 0 from FindHead; "NP" never
        /// reaches this table because it has its own rules in FindNPHead.
        /// </summary>
        private Dictionary<string, HeadRule> m_dictRules = new Dictionary<string, HeadRule>();

        public CollinsHeads()
        {
            // Arguments are the label, the scan direction (true means left to right) and the
            // priority list. The outer loop runs over priorities, so an earlier tag wins wherever
            // it sits. For example, an ADJP with children "JJ NNS" gets head 1, because NNS comes
            // before JJ in the list.
            m_dictRules["ADJP"] = new HeadRule("ADJP", true, "NNS", "QP", "NN", "$", "ADVP", "JJ", "VBN", "VBG", "ADJP", "JJR", "NP", "JJS", "DT", "FW", "RBR", "RBS", "SBAR", "RB");
            m_dictRules["ADVP"] = new HeadRule("ADVP", false, "RB", "RBR", "RBS", "FW", "ADVP", "TO", "CD", "JJR", "JJ", "IN", "NP", "JJS", "NN");
            m_dictRules["CONJP"] = new HeadRule("CONJP", false, "CC", "RB", "IN");
            // An empty priority list falls straight through to the default: the last child when
            // the direction flag is false (as for FRAG), the first child when it is true (as for
            // INTJ).
            m_dictRules["FRAG"] = new HeadRule("FRAG", false);
            m_dictRules["INTJ"] = new HeadRule("INTJ", true);
            m_dictRules["LST"] = new HeadRule("LST", false, "LS", ":");
            m_dictRules["NAC"] = new HeadRule("NAC", true, "NN", "NNS", "NNP", "NNPS", "NP", "NAC", "EX", "$", "CD", "QP", "PRP", "VBG", "JJ", "JJS", "JJR", "ADJP", "FW");
            m_dictRules["PP"] = new HeadRule("PP", false, "IN", "TO", "VBG", "VBN", "RP", "FW");
            m_dictRules["PRN"] = new HeadRule("PRN", true);
            m_dictRules["PRT"] = new HeadRule("PRT", false, "RP");
            m_dictRules["QP"] = new HeadRule("QP", true, "$", "IN", "NNS", "NN", "JJ", "RB", "DT", "CD", "NCD", "QP", "JJR", "JJS");
            m_dictRules["RRC"] = new HeadRule("RRC", false, "VP", "NP", "ADVP", "ADJP", "PP");
            m_dictRules["S"] = new HeadRule("S", true, "TO", "IN", "VP", "S", "SBAR", "ADJP", "UCP", "NP");
            m_dictRules["SBAR"] = new HeadRule("SBAR", true, "WHNP", "WHPP", "WHADVP", "WHADJP", "IN", "DT", "S", "SQ", "SINV", "SBAR", "FRAG");
            m_dictRules["SBARQ"] = new HeadRule("SBARQ", true, "SQ", "S", "SINV", "SBARQ", "FRAG");
            m_dictRules["SINV"] = new HeadRule("SINV", true, "VBZ", "VBD", "VBP", "VB", "MD", "VP", "S", "SINV", "ADJP", "NP");
            m_dictRules["SQ"] = new HeadRule("SQ", true, "VBZ", "VBD", "VBP", "VB", "MD", "VP", "SQ");
            m_dictRules["UCP"] = new HeadRule("UCP", false);
            m_dictRules["VP"] = new HeadRule("VP", true, "TO", "VBD", "VBN", "MD", "VBZ", "VB", "VBG", "VBP", "VP", "ADJP", "NN", "NNS", "NP");
            m_dictRules["WHADJP"] = new HeadRule("WHADJP", true, "CC", "WRB", "JJ", "ADJP");
            m_dictRules["WHADVP"] = new HeadRule("WHADVP", false, "CC", "WRB");
            m_dictRules["WHNP"] = new HeadRule("WHNP", true, "WDT", "WP", "WP$", "WHADJP", "WHPP", "WHNP");
            m_dictRules["WHPP"] = new HeadRule("WHPP", false, "IN", "TO", "FW");
        }

        /// <summary>
        /// Identify the heads in a parse tree.  This sets the internal value
        /// "HeadWordPosition" in each Nonterminal node in the tree.  (It inherits the
        /// "HeadWordPosition" variable from ParseTree.Node.)
        /// </summary>
        /// <param name="pt"></param>
        public void IdentifyHeads(ParseTree pt)
        {
            IdentifyHeads(pt.Root);
        }

        /// <summary>
        /// Recursive helper function used by IdentifyHeads (above)
        /// </summary>
        /// <param name="n"></param>
        private void IdentifyHeads(ParseTree.Node n)
        {
            ParseTree.Nonterminal nt = n as ParseTree.Nonterminal;

            if (nt == null)
                return; // not an interior node in the tree; nothing to do

            // Post-order, so every nonterminal in the subtree gets a HeadPosition, not just the
            // root.
            foreach (ParseTree.Node child in nt.Children)
            {
                IdentifyHeads(child);
            }

            // "NP" takes on its own rules
            if (nt.Label == "NP")
            {
                FindNPHead(nt);
            }
            else
            {
                FindHead(nt);
            }

            // Runs after either head finder, so it also adjusts heads chosen by the NP rules.
            CoordFixup(nt);
        }

        /// <summary>
        /// For "X CC X" under a parent also labelled X, moves the head from the right conjunct to
        /// the left one. It repeats, so in "NP CC NP CC NP" under NP the head moves from 4 to 2 and
        /// then to 0.
        /// </summary>
        private void CoordFixup(ParseTree.Nonterminal nt)
        {
            while (true)
            {
                if (nt.HeadPosition < 2)
                    break; // conjunction must be strictly interior, so head must be at least 2
                if (Label(nt.Children[nt.HeadPosition - 1]) != "CC")
                    break; // middle child must be CC

                string lbl_left = Label(nt.Children[nt.HeadPosition - 2]);
                if (lbl_left != Label(nt.Children[nt.HeadPosition]) || lbl_left != nt.Label)
                    break; // label of left child, head child, and nt must all match

                nt.HeadPosition -= 2;
            };
        }

        /// <summary>
        /// Identify the head child of a nonterminal using rules listed in the "HeadRule" table.
        /// </summary>
        /// <param name="nt"></param>
        private void FindHead(ParseTree.Nonterminal nt)
        {
            HeadRule headRule;
            // An unknown label gets head 0 without scanning the children.
            if (!m_dictRules.TryGetValue(nt.Label, out headRule))
            {
                nt.HeadPosition = 0;
                return;
            }

            foreach (string sPref in headRule.PriorityList)
            {
                if (headRule.LeftToRight)
                {
                    for (int i = 0; i < nt.Children.Count; i++)
                    {
                        if (Label(nt.Children[i]) == sPref)
                        {
                            nt.HeadPosition = i;
                            return;
                        }
                    }
                }
                else
                {
                    for (int i = nt.Children.Count - 1; i >= 0; i--)
                    {
                        if (Label(nt.Children[i]) == sPref)
                        {
                            nt.HeadPosition = i;
                            return;
                        }
                    }
                }
            }

            // if nothing was found, then return left or right child
            // (depending on what is indicated in headRule.LeftToRight)
            if (headRule.LeftToRight)
            {
                nt.HeadPosition = 0;
                return;
            }
            else
            {
                // With no children this yields -1.
                nt.HeadPosition = nt.Children.Count - 1;
                return;
            }
        }

        /// <summary>
        /// Identify the head child of an "NP" nonterminal.
        /// </summary>
        /// <param name="nt"></param>
        private void FindNPHead(ParseTree.Nonterminal nt)
        {
            // Implement token 2, in the note..
            if ("POS" == Label(nt.Children[nt.Children.Count - 1]))
            {
                // Reads the last child before any search, so at least one child is assumed. A
                // possessive marker in last place heads the whole NP.
                nt.HeadPosition = nt.Children.Count - 1;
                return;
            }

            //Implement token 3, in the note -- search for right most NN, NNP, NNPS, NNS, NX, POS or JJR.
            int i;
            string lbl;
            // Each later pass wins only if no earlier category matched anywhere in the NP. For
            // example, in "NP , NNP" the NNP at position 2 is chosen over the NP at position 0.
            for (i = nt.Children.Count - 1; i >= 0; i--)
            {
                lbl = Label(nt.Children[i]);
                switch (lbl)
                {
                    case "NN":
                    case "NNP":
                    case "NNPS":
                    case "NNS":
                    case "NX":
                    case "POS":
                    case "JJR":
                        nt.HeadPosition = i;
                        return;
                }
            }

            //Implement token 4 in the note -- search for the left most NP.
            for (i = 0; i < nt.Children.Count; i++)
            {
                if (Label(nt.Children[i]) == "NP")
                {
                    nt.HeadPosition = i;
                    return;
                }
            }

            //Implement token 5, in the note -- search for the right most $, ADJP or PRN
            for (i = nt.Children.Count - 1; i >= 0; i--)
            {
                lbl = Label(nt.Children[i]);
                if (lbl == "$" || lbl == "ADJP" || lbl == "PRN")
                {
                    nt.HeadPosition = i;
                    return;
                }
            }

            //Implement token 6, in the note -- search for the right most CD
            for (i = nt.Children.Count - 1; i >= 0; i--)
            {
                lbl = Label(nt.Children[i]);
                if (lbl == "CD")
                {
                    nt.HeadPosition = i;
                    return;
                }
            }

            //Implement token 7, in the note -- search for the right most JJ, JJS, RB or QP
            for (i = nt.Children.Count - 1; i >= 0; i--)
            {
                lbl = Label(nt.Children[i]);
                if (lbl == "JJ" || lbl == "JJS" || lbl == "RB" || lbl == "QP")
                {
                    nt.HeadPosition = i;
                    return;
                }
            }

            //Fallback, in case none of the patterns from the Collins rule set were found.
            nt.HeadPosition = nt.Children.Count - 1;
        }

        /// <summary>
        /// Every node must be a Terminal or a Nonterminal; any other subtype fails the cast.
        /// </summary>
        private string Label(ParseTree.Node n)
        {
            if (n is ParseTree.Terminal)
                return ((ParseTree.Terminal)n).Label;
            else
                return ((ParseTree.Nonterminal)n).Label;
        }

        /// <summary>
        /// Type is stored but never consulted; lookups go through the dictionary key.
        /// </summary>
        private class HeadRule
        {
            public string Type;
            public bool LeftToRight;
            public string[] PriorityList;

            public HeadRule(string sType, bool fLeftToRight, params string[] rgsPrioList)
            {
                Type = sType;
                LeftToRight = fLeftToRight;
                PriorityList = rgsPrioList;
            }

        }
    }
}
