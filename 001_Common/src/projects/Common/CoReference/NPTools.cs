using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common.Collections;
using Common.Parsing;

namespace Common.CoReference
{
    /// <summary>
    /// Helpers for noun phrase coreference over parse trees. NP offsets count terminals across all
    /// sentences, as GetOffset adds the sentence offset.
    /// </summary>
    public static class tools
    {
        /// <summary>
        /// Get the tokens of all parse trees
        /// </summary>
        /// <param name="PTs">Parse trees</param>
        /// <returns></returns>
        public static List<List<string>> GetTokens(List<ParseTree> PTs)
        {
            // One token list per tree, in tree order. GetString indexes into these by offset minus
            // the sentence offset.
            List<List<string>> tokens = new List<List<string>>();
            foreach (ParseTree pt in PTs)
            {
                List<string> sentTokens = new List<string>();
                foreach (ParseTree.Terminal T in pt.Terminals)
                {
                    sentTokens.Add(T.Lex);
                }
                tokens.Add(sentTokens);
            }
            return tokens;
        }

        /// <summary>
        /// Check if the nonterminal is a possessive pronoun
        /// </summary>
        /// <param name="np"></param>
        /// <returns></returns>
        public static bool IsPossessive(ParseTree.Nonterminal np)
        {
            // A PRP$ node returns before its children are read. Any other node needs at least one
            // child, since Last throws on an empty list.
            if (np.Label == "PRP$")
                return true; //possessive pronouns

            if (np.Children.Last().Label == "POS")
                return true; //possessvie marker ('s)

            return false;
        }

        /// <summary>
        /// Check if the nonterminal is an apposition (NP, NP) 
        /// </summary>
        /// <param name="np"></param>
        /// <returns></returns>
        public static bool IsApposition(ParseTree.Nonterminal np)
        {
            int NPCount = 0;
            bool comma = false;
            // Every child must be an NP or a comma. An NP whose head is a number goes to the
            // second branch and rejects the whole node. The node needs exactly two NPs and at
            // least one comma.
            foreach (ParseTree.Node n in np.Children)
            {
                if (n.Label == "NP" && GetHead(n).Label != "CD") //dates are not appositions
                {
                    NPCount++;
                }
                else if (n.Label != ",")
                {
                    return false;
                }
                else if (n.Label == ",")
                {
                    comma = true;
                }
            }
            return (NPCount == 2 && comma);
        }

        /// <summary>
        /// Check if the np is the subject of S
        /// </summary>
        /// <param name="np"></param>
        /// <param name="pt"></param>
        /// <returns></returns>
        public static bool IsSubject(ParseTree.Nonterminal np, ParseTree pt)
        {
            ParseTree.Nonterminal parent = GetParent(np, pt);
            if (parent == null)
                return false;


            // Only the direct parent's label counts, not where np sits under it.
            if (parent.Label == "S")
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// get the nonterminal parent of np
        /// </summary>
        /// <param name="np"></param>
        /// <param name="pt"></param>
        /// <returns></returns>
        public static ParseTree.Nonterminal GetParent(ParseTree.Nonterminal np, ParseTree pt)
        {
            // A linear scan over all nonterminals. It returns null for the root or for a node not
            // in pt.
            foreach (ParseTree.Nonterminal n in pt.Nonterminals)
            {if(n.Children.Contains(np))
                return n;
            }
            return null;
        }

        /// <summary>
        /// Get the head terminal of node
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public static ParseTree.Terminal GetHead(ParseTree.Node n)
        {
            if (typeof(ParseTree.Terminal) == n.GetType())
                return (ParseTree.Terminal)n;
            int curHeadPos = ((ParseTree.Nonterminal)n).HeadPosition;
            ParseTree.Node curHead = ((ParseTree.Nonterminal)n).Children[curHeadPos];
            // For a possessive such as "John 's", the head moves to the child just left of the POS
            // marker.
            if (curHead.Label == "POS" && ((ParseTree.Nonterminal)n).Children.Count >= 2)
            {
                curHead = ((ParseTree.Nonterminal)n).Children[curHeadPos - 1];
            }
            if (typeof(ParseTree.Nonterminal) == curHead.GetType())
            {
                return GetHead((ParseTree.Nonterminal)curHead);
            }
            else
            {
                return (ParseTree.Terminal)curHead;
            }
        }

        /// <summary>
        /// get the actual offset of node
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public static int GetOffset(ParseTree.Node n, ParseTree PT, int curSentOffset)
        {
            // Terminals are compared with ==, and the result is -1 when the first terminal is not
            // in PT. The third terminal of a sentence starting at offset 40 gives 42.
            ParseTree.Terminal np_first_term = GetFirstTerminal(n);
            List<ParseTree.Terminal> Terminals = PT.Terminals.ToList();
            for (int i = 0; i < Terminals.Count; i++)
            {
                if (Terminals[i] == np_first_term)
                {
                    return i + curSentOffset;
                }
            }
            return -1;
        }

        /// <summary>
        /// Get the first term of node
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public static ParseTree.Terminal GetFirstTerminal(ParseTree.Node n)
        {
            if (typeof(ParseTree.Terminal) == n.GetType())
            {
                return (ParseTree.Terminal)n;
            }
            // Follows the leftmost child down. A nonterminal with no children throws here.
            return GetFirstTerminal(((ParseTree.Nonterminal)n).Children[0]);

        }

        /// <summary>
        /// Return the number of terminals of node
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public static int GetLength(ParseTree.Node n)
        {
            int L = 0;
            if (typeof(ParseTree.Terminal) == n.GetType())
                return 1;
            // Counts terminal leaves, so a node's tokens span [offset, offset + length).
            foreach (ParseTree.Node cur in ((ParseTree.Nonterminal)n).Children)
            {
                L = L + GetLength(cur);
            }
            return L;
        }

        // <summary>
        /// Method that checks if a named entity and sets the values accordingly
        /// </summary>
        /// <param name="np"></param>
        public static void ProcessComplexName(NP np,
            Dictionary<string, Gender> firstNameGenderLex,
            HashSet<string> femLex,
            HashSet<string> mascLex,
            HashSet<string> titleLex)
        {
            // Single-child nodes are never treated as complex names.
            if (np.node.Children.Count <= 1)
                return;

            List<string> names = new List<string>();
            List<string> titles = new List<string>();

            foreach (ParseTree.Node curChild in np.node.Children)
            {
                // Returning here leaves np unchanged, even if names were already collected from
                // earlier children.
                if (curChild.Label == "NN" || curChild.Label == "NNS" || curChild.Label == "CC")
                    return; // not an ne if it has common nouns


                if (curChild.Label == "NNP")
                {
                    string name = GetHead(curChild).Lex;
                    // Company suffixes count as neither names nor titles.
                    if (name.ToLowerInvariant() != "corp." && name.ToLowerInvariant() != "inc.")
                    {
                        // Lookups use the lowercased form, so titleLex, femLex, mascLex and the
                        // keys of firstNameGenderLex must be lowercase.
                        if (titleLex.Contains(name.ToLowerInvariant()))
                            titles.Add(name);
                        else
                            names.Add(name);
                    }
                }
                else if (curChild.Label == "NP" && ((ParseTree.Nonterminal)curChild).Children.Last().Label == "NNP")//Merged NNPs
                {
                    foreach (ParseTree.Node subNode in ((ParseTree.Nonterminal)curChild).Children)
                    {
                        if (subNode.Label == "NN" || subNode.Label == "NNS" || subNode.Label == "CC")
                            return; // not an ne if it has common nouns
                        if (subNode.Label == "NNP")
                        {
                            string name = GetHead(subNode).Lex;
                            if (name.ToLowerInvariant() != "corp." && name.ToLowerInvariant() != "inc.")
                            {
                                if (titleLex.Contains(name.ToLowerInvariant()))
                                {
                                    titles.Add(name);
                                }
                                else
                                {
                                    names.Add(name);
                                }
                            }
                        }
                    }
                }
            }
            // Without a name, titles alone set nothing.
            if (names.Count == 0)
                return;
            np.names = names;
            np.titles = titles;

            // Titles take precedence over first names. The first title found in either lexicon
            // decides, and femLex is checked before mascLex for each title.
            foreach (string title in titles)
            {
                if (femLex.Contains(title.ToLowerInvariant()))
                {
                    np.Gdr = Gender.f;
                    np.Anim = Animate.anim;
                    return;
                }
                if (mascLex.Contains(title.ToLowerInvariant()))
                {
                    np.Gdr = Gender.m;
                    np.Anim = Animate.anim;
                    return;
                }
            }

            Gender curGender;
            // Only the first name found in the lexicon sets the gender. Later names are ignored.
            foreach (string name in names)
            {
                if (firstNameGenderLex.TryGetValue(name.ToLowerInvariant(), out curGender))
                {
                    np.Gdr = curGender;
                    np.Anim = Animate.anim;
                    break;
                }
            }
        }

        /// <summary>
        /// Get an offset of an nounphrase, remove the current sentences offset.
        /// </summary>
        /// <param name="np"></param>
        /// <param name="tokens"></param>
        /// <param name="curSentOffset"></param>
        /// <returns></returns>
        public static string GetString(NP np, List<string> tokens, int curSentOffset)
        {
            StringBuilder npString = new StringBuilder();
            for (int i = 0; i < np.Length; i++)
            {
                // np.offset counts across sentences. For offset 42, Length 2 and curSentOffset 40,
                // this reads tokens[2] and tokens[3].
                int tokenIndex = np.offset + i - curSentOffset;
                npString.Append(tokens[tokenIndex]);
                npString.Append(" ");
            }
            // Trim drops the trailing space.
            return npString.ToString().Trim();
        }

        /// <summary>
        /// set features of NPs to the features of the most specific NP in the Mentionset
        /// </summary>
        /// <param name="MentionSet"></param>
        public static void SetFeatures(List<NP> MentionSet)
        {
            // Updates happen in place, so a later outer NP reads values set by earlier passes.
            // Genders [m, f] both end as m. Animacy is only ever raised to anim, never cleared.
            for (int i = 0; i < MentionSet.Count; i++)
            {
                NP outer = MentionSet[i];
                for (int j = 0; j < MentionSet.Count; j++)
                {
                    if (i != j)
                    {
                        NP inner = MentionSet[j];
                        if (outer.Anim == Animate.anim)
                        {
                            inner.Anim = Animate.anim;
                        }
                        if (outer.Gdr == Gender.m)
                        {
                            inner.Gdr = Gender.m;
                        }
                        if (outer.Gdr == Gender.f)
                        {
                            inner.Gdr = Gender.f;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Agreement function between np1 and np2
        /// gender gdr, number nbr, animacy anim, and person prs must be the same if they exist in both
        /// </summary>
        /// <param name="np1"></param>
        /// <param name="np2"></param>
        /// <returns></returns>
        public static bool Agree(NP np1, NP np2,
            List<NP> NPs,
            Dictionary<int, List<NP>> NP2MentionSet)
        {

            // Two non-pronoun NPs go through NPToNPMatch. When either is a pronoun, only the
            // features are compared.
            if (!(np1.isPro || np2.isPro))
            {//No pronouns
                if (!NPToNPMatch(NPs, np1, np2, NP2MentionSet))
                {
                    return false;
                }
            }
            else
            {//At least one pronoun
                // Number is tested only against np1's value: singular needs np2 singular or NA,
                // plural needs plural or NA, and NA accepts any. NA is a wildcard for gender and
                // animacy but not for person, which must be equal. Gender is not checked for
                // plurals.
                if (np1.Nbr == Number.sg)
                {
                    if (((np2.Nbr == Number.sg)
                      || (np2.Nbr == Number.NA))
                      && ((np1.Gdr == np2.Gdr)
                      || (np1.Gdr == Gender.NA)
                      || (np2.Gdr == Gender.NA))
                      && ((np1.Anim == np2.Anim)
                      || (np1.Anim == Animate.NA)
                      || (np2.Anim == Animate.NA))
                      && ((np1.Prs == np2.Prs)))
                    {
                        //Conditions already met
                    }
                    else
                    {
                        return false;
                    }
                }
                else if (np1.Nbr == Number.pl)
                {
                    if (((np2.Nbr == Number.pl)
                      || (np2.Nbr == Number.NA))
                      && ((np1.Anim == np2.Anim)
                      || (np1.Anim == Animate.NA)
                      || (np2.Anim == Animate.NA))
                      && (np1.Prs == np2.Prs)
                      )
                    {
                        //Conditions already met
                    }
                    else
                    {
                        return false;
                    }
                }
                else if (np1.Nbr == Number.NA)
                {
                    if (((np1.Anim == np2.Anim)
                      || (np1.Anim == Animate.NA)
                      || (np2.Anim == Animate.NA))
                      && (np1.Prs == np2.Prs))
                    {
                        //Conditions already met
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Check if np agrees with all nps in the mentionset and if none of those are complex np's itself.
        /// </summary>
        /// <param name="np"></param>
        /// <param name="MentionSet"></param>
        /// <returns></returns>
        public static bool Agree(NP np, List<NP> MentionSet,
            List<NP> NPs,
            Dictionary<int, List<NP>> NP2MentionSet)
        {

            // An empty MentionSet agrees. When np has its own mention set, each candidate must
            // also agree with every member of that set.
            foreach (NP candidate in MentionSet)
            {
                if (!Agree(np, candidate, NPs, NP2MentionSet))
                {
                    return false;
                }
                if (NP2MentionSet.ContainsKey(np.id))
                {
                    //check complex np
                    foreach (NP snp in NP2MentionSet[np.id])
                    {
                        if (!tools.Agree(candidate, snp, NPs, NP2MentionSet))
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Simple function to see whether np1 can be the antecedant of curNP
        /// </summary>
        /// <param name="NPs">List of NP</param>
        /// <param name="curNP">current NP</param>
        /// <param name="np1">antecedant candidate</param>
        /// <param name="NP2MentionSet">NP to mentionset mapping</param>
        /// <returns></returns>
        public static bool NPToNPMatch(
            List<NP> NPs,
            NP curNP,
            NP candidate,
            Dictionary<int, List<NP>> NP2MentionSet)
        {
            //No antecedents in same mention
            if (NP2MentionSet.ContainsKey(curNP.id))
            {
                // Inclusion is symmetric, so any nesting between the candidate and a member of
                // curNP's set rejects the pair.
                foreach (NP cur in NP2MentionSet[curNP.id])
                {
                    //candiate in current
                    if (tools.Inclusion(candidate, cur))
                    {
                        return false;
                    }
                }
            }
            //current in candidate
            if (NP2MentionSet.ContainsKey(candidate.id))
            {
                foreach (NP cur in NP2MentionSet[candidate.id])
                {
                    if (tools.Inclusion(curNP, cur))
                    {
                        return false;
                    }
                }
            }
            // Requires either a shared head with neither side coordinated, or a shared name. After
            // that, neither may be a pronoun, nest inside the other, or be its sibling within one
            // NP.
            if ((tools.SameHead(curNP, candidate) && !(curNP.isCoord || candidate.isCoord))// same head non-coord
                || tools.NameAgree(candidate, curNP))//Wordwise name agreement t
            {
                if (!(curNP.isPro || candidate.isPro)//not pronouns
                    && !tools.Inclusion(curNP, candidate)//no inclusions
                    && !tools.InComplexNP(curNP, candidate, NPs)//No appositions
                    )
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// check if the heads of np1 and np2 are the same
        /// </summary>
        /// <param name="np1"></param>
        /// <param name="np2"></param>
        /// <returns></returns>
        public static bool SameHead(NP np1, NP np2)
        {
            // The Lex comparison is case-sensitive. Because the Lex values are equal, the bracket
            // tests cover np2 too, while the POS test looks at np1 only.
            if (np1.head.Lex == np2.head.Lex
                && np1.head.Label != "POS" //Not a possessive s
                && np1.head.Lex != "-RSB-" //not a right bracket
                && np1.head.Lex != "-LSB-" //or a left bracket
                && GenderAgree(np1, np2)
                )
            {
                return true;
            }
            else
            {
                return false;
            }
        }


        /// <summary>
        /// Check if gender agrees
        /// </summary>
        /// <param name="np1"></param>
        /// <param name="np2"></param>
        /// <returns></returns>
        public static bool GenderAgree(NP np1, NP np2)
        {
            if ((np1.Gdr == np2.Gdr)
                || (np1.Gdr == Gender.NA)
                || (np2.Gdr == Gender.NA))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Check if there is a name match
        /// </summary>
        /// <param name="np1"></param>
        /// <param name="np2"></param>
        /// <returns></returns>
        public static bool NameAgree(NP np1, NP np2)
        {
            // Both NPs need non-null names. Names are compared ignoring case.
            if (np1.names.Count > 0 && np2.names.Count > 0)
            {
                foreach (string name1 in np1.names)
                {
                    foreach (string name2 in np2.names)
                    {
                        if (name1.ToLowerInvariant() == name2.ToLowerInvariant() && GenderAgree(np1, np2))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// build index the nps based on their id's.
        /// </summary>
        /// <param name="NPs"></param>
        /// <returns></returns>
        public static Dictionary<int, NP> BuildIndex(List<NP> NPs)
        {
            Dictionary<int, NP> index = new Dictionary<int, NP>();
            foreach (NP cur in NPs)
            {
                // A repeated id keeps the last NP.
                index[cur.id] = cur;
            }
            return index;
        }

        /// <summary>
        /// Return true if the smallest NP is contained by the other one
        /// </summary>
        /// <param name="np1"></param>
        /// <param name="np2"></param>
        /// <returns></returns>
        public static bool Inclusion(NP np1, NP np2)
        {
            // Spans are [offset, offset + Length). The result is true when either span contains
            // the other, including equal spans. Offset 3 length 3 lies within offset 2 length 5,
            // since 3 >= 2 and 6 <= 7.
            if ((np1.offset >= np2.offset && np1.offset + np1.Length <= np2.offset + np2.Length)
                || (np2.offset >= np1.offset && np2.offset + np2.Length <= np1.offset + np1.Length)
                )
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Only works if PreProcessor sets NP1.parent correctly
        /// </summary>
        /// <param name="np1"></param>
        /// <param name="np2"></param>
        /// <returns></returns>
        public static bool InComplexNP(NP np1, NP np2, List<NP> nps)
        {
            foreach (NP np in nps)
            {
                // True when both nodes are direct children of one NP, as with the two parts of an
                // apposition.
                if (np.node.Children.Contains(np1.node)
                    && np.node.Children.Contains(np2.node))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// check if np1 is possessive and contained in np2
        /// </summary>
        /// <param name="np1"></param>
        /// <param name="np2"></param>
        /// <returns></returns>
        public static bool PossessiveInNP(NP np1, NP np2)
        {
            if (tools.IsPossessive(np1.node) && tools.ContainedIn(np1, np2))
                return true;
            return false;
        }

        /// <summary>
        /// Return true if np1 is (partially) contained by np2 (shared part)
        /// </summary>
        /// <param name="np1"></param>
        /// <param name="np2"></param>
        /// <returns></returns>
        public static bool ContainedIn(NP np1, NP np2)
        {
            // Only np1's first token must fall inside np2. np2 at offset 5 length 3 covers 5..7,
            // so an np1 starting at 7 counts whatever its length.
            if (np1.offset >= np2.offset && np1.offset <= np2.offset + np2.Length - 1)
            {
                return true;
            }
            else
            {
                return false;
            }
        }


        /// <summary>
        /// Check if node is a coordination
        /// </summary>
        /// <param name="np"></param>
        /// <returns></returns>
        public static bool IsCoord(ParseTree.Nonterminal np)
        {
            // Needs more than one child, and looks for a CC among the direct children only.
            if (np.Children.Count <= 1)
                return false;
            foreach (ParseTree.Node child in np.Children)
            {
                if (child.Label == "CC")
                    return true;
            }
            return false;
        }




    }
}
