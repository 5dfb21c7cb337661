/*
 * Extracts candidate coreference mentions from a sequence of parsed sentences and annotates each
 * one with grammatical and semantic features. The constructor loads word lists from a directory.
 * GetMentions walks every sentence's nonterminals and turns NP and PRP$ nodes into NP records
 * through AddMention, which numbers them and fills gender, number, animacy and person from the
 * lexicons or a pronoun table. Appositive pairs are split into two linked mentions, and after each
 * sentence the copular verb phrases are scanned to link predicate nominals to their subjects.
 * Offsets run across the whole document, so each sentence's token count is added before the next
 * sentence is processed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Common;
using Common.Parsing;
namespace Common.CoReference
{
    using Nonterminal = ParseTree.Nonterminal;
    using Terminal = ParseTree.Terminal;

    /// <summary>
    /// Holds the copula set and the lexicons used by every GetMentions call; they are filled once
    /// in the constructor and only read afterwards.
    /// </summary>
    public class MentionFinder
    {
        /// <summary>
        /// Verb forms whose VP FindPredicateNominals treats as copular; they are matched against
        /// the head's Lex exactly, so "Is" with a capital does not match.
        /// </summary>
        HashSet<string> predVs;
        /// <summary>
        /// Keys come from the first tab-separated column of the first-name file, but lookups use
        /// the lowercased word, so only lowercase entries can ever match.
        /// </summary>
        Dictionary<string, Gender> firstNameGenderLex ;
        /// <summary>
        /// One entry per line from their files; like the first-name map, they are queried with
        /// lowercased head words.
        /// </summary>
        HashSet<string> animLex ;
        HashSet<string> mascLex ;
        HashSet<string> femLex ;
        HashSet<string> titleLex;


        /// <summary>
        /// Throws if any of the five lexicon files cannot be opened in mentionFilesDir, because
        /// LoadLexicalMentions opens each one directly.
        /// </summary>
        public MentionFinder(string mentionFilesDir)
        {
            //copulas and similar
            predVs = new HashSet<string>() { "is", "was", "were", "are", "'re","'s"};
            LoadLexicalMentions(mentionFilesDir);
        }

        /// <summary>
        /// Returns mentions in discovery order with id equal to list position, and outputs the
        /// per-sentence tokens from tools.GetTokens; tokens[k] must line up with PTs[k].
        /// </summary>
        public List<NP> GetMentions(List<ParseTree> PTs,out List<List<string>> tokens)
        {
            int idCounter = 0;
            List<NP> NPs = new List<NP>();
            List<Nonterminal> NPNodes = new List<Nonterminal>();
            // Maps parse nodes to their mentions so that predicate-nominal detection can find the
            // mention behind an NP node.
            Dictionary<Nonterminal, NP> node2NP = new Dictionary<Nonterminal, NP>();

            tokens= tools.GetTokens(PTs);

           
            //check for appostive
            int curSentoffset = 0;
            // Document-wide token span covered by the last apposition found; it starts empty
            // (MaxValue to 0), so nothing is suppressed until an apposition is seen, and it is
            // never reset.
            int suppOffset = int.MaxValue;
            int suppEndOffset = 0;
            int sentCounter =0;
            foreach (var PT in PTs)
            {
                var curTokens = tokens[sentCounter];

                foreach (var item in PT.Nonterminals)
                {

                    // This check runs before the label filter, so nodes headed by "there" are
                    // dropped whatever their label.
                    if  (tools.GetHead(item).Lex.ToLower() == "there")
                    {
                        continue;
                    }
                    if (item.Label != "NP" && item.Label!="PRP$") continue;
                    NP np = new NP();
                    np.offset = tools.GetOffset(item, PT, curSentoffset);
                    np.Length = tools.GetLength(item);
                    np.sentId = sentCounter;
                    np.isSubj = tools.IsSubject(item, PT);
                    np.isPoss = tools.IsPossessive(item);
                    np.isCoord = tools.IsCoord(item);

                    // Subjects start with unknown animacy instead of the NP default nonanim; the
                    // noun or pronoun features set in AddMention may overwrite it.
                    if (np.isSubj)
                        np.Anim = Animate.unk;


                    // Nodes lying wholly inside the last apposition span are skipped because the
                    // appositive pair already covers them, but possessives are kept. Example: with
                    // span 3..8, an NP at offset 5 of length 2 ends at 6 and is skipped.
                    if (np.offset >= suppOffset && np.offset + np.Length-1 <= suppEndOffset && !np.isPoss) 
                        continue;
                    // An NP whose parent has the same head terminal is dropped, so nested
                    // projections of one word produce a single mention.
                    if (tools.GetHead(tools.GetParent(item, PT)) == tools.GetHead(item)) 
                        continue;

                    // The apposition node itself never becomes a mention; its first two NP
                    // children do, the second records the first's id in appositionTo, and any
                    // further NP children are ignored.
                    if (tools.IsApposition(item))
                    {
                        int counter = 0;
                        NP first = null;
                        NP second = null;

                        foreach (Nonterminal child in item.Children)
                        {
                            if (child.Label != "NP")
                                continue;
                            counter++;
                            if (counter == 1)
                            {
                                first = new NP();
                                first.offset = tools.GetOffset(child, PT, curSentoffset);
                                first.Length = tools.GetLength(child);
                                first.sentId = sentCounter;
                                // The first appositive takes its subject, possessive and
                                // coordination flags from the enclosing apposition node, not from
                                // its own child node.
                                first.isSubj = tools.IsSubject(item, PT);
                                first.isPoss = tools.IsPossessive(item);
                                first.isCoord = tools.IsCoord(item);
                                if (first.isSubj)
                                    first.Anim = Animate.unk;
                                AddMention(ref idCounter, node2NP, NPs, NPNodes, child, first, curTokens, curSentoffset);
                            }
                            else if (counter == 2)
                            {
                                second = new NP();
                                second.offset = tools.GetOffset(child, PT, curSentoffset);
                                second.Length = tools.GetLength(child);
                                second.sentId = sentCounter;
                                // Relies on first having been built from an earlier NP child; the
                                // second appositive gets no subject, possessive or coordination
                                // flags.
                                second.appositionTo = first.id;
                                AddMention(ref idCounter, node2NP, NPs, NPNodes, child, second, curTokens, curSentoffset);
                                // Covers everything from the first appositive's start to the
                                // second's last token, so nodes inside the pair are skipped by the
                                // span check above.
                                suppOffset = first.offset;
                                suppEndOffset = second.offset + second.Length - 1;
                            }
                        }

                        continue;
                    }
                    else
                        AddMention(ref idCounter, node2NP, NPs, NPNodes, item, np, curTokens, curSentoffset);
                }



                // Runs once the sentence's mentions exist, because node2NP must already hold this
                // sentence's NP nodes.
                FindPredicateNominals(NPs, NPNodes, node2NP, PT);
                // Example: after sentences of 7 and 5 tokens, the third sentence starts at
                // document offset 12.
                curSentoffset += curTokens.Count;
                sentCounter++;
            }
            return NPs;

        }
        /// <summary>
        /// Fills in head, node, features and text of np and registers it. When the head is CD or DT
        /// it returns before an id is given, so that np appears in no list. Ids are assigned
        /// consecutively only to registered mentions, which keeps np.id equal to its index in NPs.
        /// </summary>
        private void AddMention(ref int idCounter, Dictionary<Nonterminal, NP> node2NP, List<NP> NPs, List<Nonterminal> NPNodes, Nonterminal n, NP np, List<string> curTokens, int curSentoffset)
        {
            np.head = tools.GetHead(n);
            np.node = n;
            if (np.head.Label == "PRP" || np.head.Label == "PRP$")
                np.isPro = true;
            else 
                if (np.head.Label == "CD" || np.head.Label == "DT") 
                return;
            np.id = idCounter;
            idCounter++;
            // Each feature method returns at once for the other kind of mention, so only one of
            // the two changes np.
            AssignNounFeatures(np, firstNameGenderLex, mascLex, femLex, animLex, titleLex);
            AssignPronFeatures(np);
            np.npString = tools.GetString(np, curTokens, curSentoffset);
            NPs.Add(np);
            NPNodes.Add(n);
            node2NP[n] = np;

        }

        /// <summary>
        /// Each first-name line is name TAB code: "f" gives female and any other code gives male. A
        /// line without a tab throws on items[1], and a repeated name keeps the gender from its
        /// last line. In the other files each whole line is one entry.
        /// </summary>
        private void LoadLexicalMentions(string mentionFilesDir){
            this.firstNameGenderLex = new Dictionary<string, Gender>();
            this.animLex = new HashSet<string>();
            this.mascLex = new HashSet<string>();
            this.femLex = new HashSet<string>();
            this.titleLex = new HashSet<string>();

            
            string line;
            char[] sep = new char[] { '\t' };
            using (StreamReader sr = new StreamReader(Path.Combine(mentionFilesDir, "GenderLex_firstnames.txt")))
            {
                while ((line = sr.ReadLine()) != null)
                {
                    var items = line.Split(sep);
                    this.firstNameGenderLex[items[0]] = items[1] == "f" ? Gender.f : Gender.m;
                }
            }

            using (StreamReader sr = new StreamReader(Path.Combine(mentionFilesDir, "animlex.txt")))
            {
                while ((line = sr.ReadLine()) != null)
                {
                    this.animLex.Add(line);
                }
            }

            using (StreamReader sr = new StreamReader(Path.Combine(mentionFilesDir, "masc.txt")))
            {
                while ((line = sr.ReadLine()) != null)
                {
                    this.mascLex.Add(line);
                }
            }
            using (StreamReader sr = new StreamReader(Path.Combine(mentionFilesDir, "fem.txt")))
            {
                while ((line = sr.ReadLine()) != null)
                {
                    this.femLex.Add(line);
                }
            }

            using (StreamReader sr = new StreamReader(Path.Combine(mentionFilesDir, "titleLex.txt")))
            {
                while ((line = sr.ReadLine()) != null)
                {
                    this.titleLex.Add(line);
                }
            }
        }

        //taken from Stanford
        private void FindPredicateNominals(List<NP> NPs, List<Nonterminal> NPNodes, Dictionary<Nonterminal, NP> node2NP, ParseTree PT)
        {
            // Every VP in this tree whose head word is in predVs is passed on to find its
            // predicate nominals.
            foreach (var n in PT.Nonterminals)
            {
                if (n.Label != "VP") continue;
                var head = tools.GetHead(n);
                if (!predVs.Contains(head.Lex)) continue;
                FindNPsInPredNom(NPs, node2NP, PT, n);
            }
        }

        /// <summary>
        /// For each NP child of the copular VP, finds its mention: the child itself, or else its
        /// first child if that is a registered NP, since the inner loop stops after one step.
        /// Example: in "John is a teacher", the NP "a teacher" maps to the mention with id 1.
        /// </summary>
        private static void FindNPsInPredNom(List<NP> NPs,Dictionary<Nonterminal, NP> node2NP,  ParseTree PT, Nonterminal n)
        {
            foreach (Nonterminal c in n.Children)
            {
                if (c.Label != "NP") continue;
                int prednomIndex=-1 ;
                NP np;
                if (node2NP.TryGetValue(c, out np))
                    prednomIndex = np.id;
                else
                {
                    //it is possible that after removing articles and quantifiers the mention is no longer there
                    foreach (Nonterminal t in c.Children)
                    {
                        if (t.Label != "NP" || !node2NP.TryGetValue(t, out np)) break;
                        prednomIndex = np.id;
                        break;
                        
                    }
                }
                if (prednomIndex >= 0)
                    FindSubjectOfPredNom(NPs, node2NP, PT, n, prednomIndex);


                }
            }


        //we simply assume that the subject is the np immediately before the noun.
        private static void FindSubjectOfPredNom(List<NP> NPs, Dictionary<Nonterminal, NP> node2NP, ParseTree PT, Nonterminal n, int prednomIndex)
        {
            // Finds each node that has the VP as a direct child and links the predicate nominal to
            // every NP sibling that maps to a mention; when several do, the last one in child
            // order is kept. Continuing the example, S holds NP "John" with id 0, so
            // NPs[1].PrednomTo becomes 0. Indexing NPs by id works because id equals list
            // position.
            foreach (var n2 in PT.Nonterminals)
            {
                if (!n2.Children.Contains(n))
                    continue;
                foreach (Nonterminal c in n2.Children)
                {
                    if (c.Label == "NP")
                    {
                        NP subjNP;
                        if( node2NP.TryGetValue(c,out subjNP))
                        {
                            NPs[prednomIndex].PrednomTo = subjNP.id;
                        }
                        else 
                        {
                            foreach (Nonterminal t in c.Children)//shouldn't be more than one;
                            {
                                if (t.Label != "NP" || !node2NP.TryGetValue(t, out subjNP)) break;
                                NPs[prednomIndex].PrednomTo = subjNP.id; 
                                break;//its children would not be in the dictionary
                            }
                        }
                        
                    }
                }
            }
        }


        /// <summary>
        /// Does nothing for pronouns. First takes gender from a title at the head of the node's
        /// first child, then number, gender and animacy from the head's POS tag and the lexicons,
        /// then lets a first name in the first child set gender and animacy, and last calls
        /// tools.ProcessComplexName.
        /// </summary>
        public static void AssignNounFeatures(NP np,Dictionary<string, Gender> firstNameGenderLex,HashSet<string> mascLex,
                                    HashSet<string> femLex,HashSet<string> animLex, HashSet<string> titleLex)
        {
            if (np.isPro)
                return;

            // Example "Mrs. Smith": the first child's head lowercases to "mrs." and gives female;
            // the NNP head "Smith" then sets singular and keeps that gender unless "smith" is in
            // the first-name map.
            string test = tools.GetHead(np.node.Children[0]).Lex.ToLowerInvariant();
            switch (test)
            {
                case "mr":
                    np.Gdr = Gender.m;
                    break;
                case "mr.":
                    np.Gdr = Gender.m;
                    break;

                case "mrs":
                    np.Gdr = Gender.f;
                    break;
                case "mrs.":
                    np.Gdr = Gender.f;
                    break;
                case "ms":
                    np.Gdr = Gender.f;
                    break;
                case "ms.":
                    np.Gdr = Gender.f;
                    break;
                default:
                    break;
            }
            //find number
            test = np.head.Label;
            // For NN heads the lexicon result replaces any gender taken from a title, and nouns
            // not listed become neuter and nonanimate; NNS and NNPS only set plural and leave
            // gender and animacy as they were.
            switch (test)
            {
                case "NN":
                    np.Nbr = Number.sg;
                    if (mascLex.Contains(np.head.Lex.ToLowerInvariant()))
                        np.Gdr = Gender.m;
                    else if (femLex.Contains(np.head.Lex.ToLowerInvariant()))
                        np.Gdr = Gender.f;
                    else
                        np.Gdr = Gender.n;
                    if (animLex.Contains(np.head.Lex.ToLowerInvariant()))
                    {
                        np.Anim = Animate.anim;
                        break;
                    }
                    np.Anim = Animate.nonanim;
                  
                    break;
            

                case "NNS":
                    np.Nbr = Number.pl;
                    break;
                case "NNP":
                    np.Nbr = Number.sg;
                    Gender gen;
                    if (firstNameGenderLex.TryGetValue(np.head.Lex.ToLowerInvariant(), out gen))
                    {
                        np.Gdr = gen;
                    }
                    if (animLex.Contains(np.head.Lex.ToLowerInvariant())) 
                        np.Anim = Animate.anim;
                    break;
                case "NNPS":
                    np.Nbr = Number.pl;
                    break;

                default:
                    break;
            }

            Gender genFirstToken;
            // Runs for every tag, so a known first name at the start, such as "mary" in "Mary
            // Jones", marks the mention female and animate even when the head is not that name.
            if (firstNameGenderLex.TryGetValue(tools.GetHead(np.node.Children[0]).Lex.ToLowerInvariant(), out genFirstToken))
            {
                np.Gdr = genFirstToken;
                np.Anim = Animate.anim;
            }
            tools.ProcessComplexName(np, firstNameGenderLex,femLex,mascLex, titleLex);


        }

        /// <summary>
        /// Sets pronoun features keyed by the lowercased head. Any field a case does not set keeps
        /// its earlier value: Anim stays nonanim, or unk for subjects, and Nbr, Prs and Gdr keep
        /// their enum defaults. Unlisted pronouns are left unchanged.
        /// </summary>
        public static void AssignPronFeatures(NP np)
        {
            if (!np.isPro)
                return;

            switch (np.head.Lex.ToLowerInvariant())
            {

                #region Personal Pronouns
                case "i":
                case "me":
                case "my":
                case "mine":
                    np.Anim = Animate.anim;
                    np.Nbr = Number.sg;
                    np.Prs = Person.first;
                    break;

                case "we":
                case "us":
                case "our":
                case "ours":
                    np.Anim = Animate.anim;
                    np.Nbr = Number.pl;
                    np.Prs = Person.first;
                    break;

                case "you":
                case "your":
                case "yours":
                    np.Anim = Animate.anim;
                    np.Prs = Person.second;
                    break;

                case "he":
                    np.Anim = Animate.anim;
                    np.Nbr = Number.sg;
                    np.Gdr = Gender.m;
                    break;

                case "she":
                    np.Anim = Animate.anim;
                    np.Nbr = Number.sg;
                    np.Gdr = Gender.f;
                    break;

                case "it":
                    np.Anim = Animate.nonanim;
                    np.Nbr = Number.sg;
                    np.Gdr = Gender.n;
                    break;

                case "him":
                    np.Anim = Animate.anim;
                    np.Nbr = Number.sg;
                    np.Gdr = Gender.m;
                    break;
                case "her":
                    np.Anim = Animate.anim;
                    np.Nbr = Number.sg;
                    np.Gdr = Gender.f;
                    break;
                case "his":
                    np.Anim = Animate.anim;
                    np.Nbr = Number.sg;
                    np.Gdr = Gender.m;
                    break;
                case "its":
                    np.Anim = Animate.nonanim;
                    np.Nbr = Number.sg;
                    np.Gdr = Gender.n;
                    break;
                case "their":
                    np.Anim = Animate.unk;
                    np.Nbr = Number.pl;
                    np.Gdr = Gender.unk;
                    break;
                case "theirs":
                    np.Anim = Animate.anim;
                    np.Prs = Person.third;
                    break;
                // Only number is set, so the animacy of "they" depends on whether it is a subject.
                case "they":
                    np.Nbr = Number.pl;
                    break;
                case "them":
                    np.Nbr = Number.pl;
                    np.Nbr = Number.pl;
                    np.Gdr = Gender.unk;
                    break;
                #endregion
                #region English Related Pronouns
                case "himself":
                    np.Anim = Animate.anim;
                    np.Nbr = Number.sg;
                    np.Gdr = Gender.m;
                    break;
                case "herself":
                    np.Anim = Animate.anim;
                    np.Nbr = Number.sg;
                    np.Gdr = Gender.f;
                    break;
                case "themselves":
                    np.Anim = Animate.anim;
                    np.Nbr = Number.pl;
                    np.Gdr = Gender.unk;
                    break;

                case "yourself":
                    np.Anim = Animate.anim;
                    np.Prs = Person.second;
                    break;


                case "yourselves":
                    np.Anim = Animate.anim;
                    np.Nbr = Number.pl;
                    np.Prs= Person.second;
                    break;
                #endregion
                default:
                    return;

            }
        }
    }
    /// <summary>
    /// Mention record passed from MentionFinder to Resolver; its integer links hold mention ids,
    /// and -1 means no link.
    /// </summary>
    public class NP
    {

        public int id, sentId;
        /*number of the first token and length in tokens*/
        public int offset = -1, Length = -1;
        public bool isSubj, isPoss, isPro, isCoord;
        /// <summary>
        /// Nonanim by default; subjects are reset to unk before the features are assigned.
        /// </summary>
        public Animate Anim = Animate.nonanim;
        public string npString;
        public Number Nbr;
        public Person Prs;
        public Gender Gdr;
        public Terminal head;
        public Nonterminal node;
        /// <summary>
        /// Set on the second appositive to the id of the first.
        /// </summary>
        public int appositionTo = -1;
        /// <summary>
        /// Set on a predicate nominal to the id of its subject NP.
        /// </summary>
        public int PrednomTo = -1;

        public List<string> names = new List<string>();
        public List<string> titles = new List<string>();


    }
}
