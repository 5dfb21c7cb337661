/*
 * Groups mentions into coreference chains by running greedy passes in a fixed order over the
 * mention list. Every pass shares three structures: the growing list of chains, a map from mention
 * id to the list object holding it, and the set of ids already placed. Appositions and predicate
 * nominals are linked first. Full noun phrases then join the closest earlier matching noun phrase,
 * and pronouns look for a same-sentence subject and otherwise any earlier agreeing mention.
 * Whatever is still unplaced becomes a one-member chain. Merge is the only step that adds to an
 * existing chain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Parsing;


namespace Common.CoReference
{
    using Nonterminal = ParseTree.Nonterminal;

    public class Resolver
    {
        
        /// <summary>
        /// returns reference chains
        /// the algorithm here is a greedy one.
        /// </summary>
        /// <param name="NPs"></param>
        /// <returns></returns>
        public List<List<NP>> GetRefChains(List<NP> NPs)
        {
            // Resolves the appositionTo and PrednomTo ids stored on mentions back to NP objects.
            var id2NP = tools.BuildIndex(NPs);
            List<List<NP>> MentionSets = new List<List<NP>>();
            var NP2MentionSet = new Dictionary<int, List<NP>>();
            HashSet<int> assigned = new HashSet<int>();


            // Order matters: each later pass skips mentions in assigned or extends chains built
            // earlier, so reordering the passes changes the chains.
            AssignAppositionCoref(NPs, assigned, MentionSets, NP2MentionSet, id2NP);
            AssignPredNomCoref(NPs, assigned, MentionSets, NP2MentionSet, id2NP);
            AssignNPtoNPCoref(NPs, assigned, MentionSets, NP2MentionSet, id2NP);
            AssignPronounRef(NPs, assigned, MentionSets, NP2MentionSet, id2NP);
            AssignSingletons(NPs, assigned, MentionSets, NP2MentionSet, id2NP);


            return MentionSets;
        }

        /// <summary>
        /// Runs last; every id in assigned was put in some chain by an earlier pass, so after this
        /// every mention is in at least one chain.
        /// </summary>
        public void AssignSingletons(List<NP> NPs, HashSet<int> assigned, List<List<NP>> MentionSets, Dictionary<int, List<NP>> NP2MentionSet, Dictionary<int, NP> id2NP)
        {

            for (int i = 0; i < NPs.Count; i++)
            {
                var cur = NPs[i];
                if (assigned.Contains(cur.id)) continue;
                var newSet = new List<NP>() { cur };
                NP2MentionSet[cur.id] = newSet;
                MentionSets.Add(newSet);
            }

        }
        /// <summary>
        /// Pairs each second appositive with its first in a new chain without consulting existing
        /// chains, then passes the pair to tools.SetFeatures.
        /// </summary>
        public void AssignAppositionCoref(List<NP> NPs, HashSet<int> assigned, List<List<NP>> MentionSets, Dictionary<int, List<NP>> NP2MentionSet, Dictionary<int, NP> id2NP)
        {
            for (int i = 0; i < NPs.Count; i++)
            {
                var cur = NPs[i];
                if (cur.appositionTo < 0)
                    continue;
                var curset = new List<NP>();
                curset.Add(cur);
                curset.Add(id2NP[cur.appositionTo]);
                assigned.Add(cur.id);
                assigned.Add(cur.appositionTo);
                NP2MentionSet[cur.id] = curset;
                NP2MentionSet[cur.appositionTo] = curset;
                tools.SetFeatures(curset);
                MentionSets.Add(curset);



            }
        }
        /// <summary>
        /// A predicate nominal is handled in one of three ways: if it already has a chain, its
        /// subject is merged in unless already present; otherwise, if the subject has a chain, the
        /// nominal joins it; otherwise a new two-member chain is created.
        /// </summary>
        public void AssignPredNomCoref(List<NP> NPs, HashSet<int> assigned, List<List<NP>> MentionSets, Dictionary<int, List<NP>> NP2MentionSet, Dictionary<int, NP> id2NP)
        {
            for (int i = 0; i < NPs.Count; i++)
            {
                var cur = NPs[i];
                if (cur.PrednomTo < 0)
                    continue;
                if (NP2MentionSet.ContainsKey(cur.id))
                {
                    if (!NP2MentionSet[cur.id].Contains(id2NP[cur.PrednomTo]))
                        Merge(assigned, NP2MentionSet, id2NP[cur.PrednomTo], cur);
                    continue;
                }
                if (NP2MentionSet.ContainsKey(cur.PrednomTo))
                {
                    Merge(assigned, NP2MentionSet, cur, id2NP[cur.PrednomTo]);
                    continue;
                }
                var curset = new List<NP>();
                curset.Add(cur);
                curset.Add(id2NP[cur.PrednomTo]);

                assigned.Add(cur.id);
                assigned.Add(cur.PrednomTo);
                NP2MentionSet[cur.id] = curset;
                NP2MentionSet[cur.PrednomTo] = curset;
                tools.SetFeatures(curset);
                MentionSets.Add(curset);

            }
        }

        /// <summary>
        /// for each nonpronoun mention finds the closest preceeding mention with which the current one matches
        /// </summary>
        /// <param name="NPs"></param>
        /// <param name="assigned"></param>
        /// <param name="MentionSets"></param>
        /// <param name="NP2MentionSet"></param>
        /// <param name="id2NP"></param>
        public void AssignNPtoNPCoref(List<NP> NPs, HashSet<int> assigned, List<List<NP>> MentionSets, Dictionary<int, List<NP>> NP2MentionSet, Dictionary<int, NP> id2NP)
        {
            // Only unassigned non-pronouns are resolved; because j counts downward, the first
            // match is the closest preceding non-pronoun, and break allows one link per mention.
            for (int i = 0; i < NPs.Count; i++)
            {
                var curNP= NPs[i];
                if (assigned.Contains(curNP.id)) continue;
                if (curNP.isPro)
                    continue;

                for (int j = i - 1; j >= 0; j--)
                {
                    var candNP = NPs[j];
                    if (candNP.isPro)
                        continue;
                    if (tools.NPToNPMatch(NPs, curNP, candNP, NP2MentionSet))
                    {
                        // Joining the candidate's chain comes first; a new pair chain is made only
                        // when neither side has a chain.
                        if (NP2MentionSet.ContainsKey(candNP.id))
                        {
                            Merge(assigned, NP2MentionSet, curNP, candNP);
                            break;
                        }
                        if (NP2MentionSet.ContainsKey(curNP.id))
                        {
                            //assign the antecedent into the merged mention set of the current np
                            Merge(assigned, NP2MentionSet, candNP, curNP);
                            break;
                        }//new mention set
                        
                        AddNewMentionSet(assigned, MentionSets, NP2MentionSet, curNP, candNP);
                           
                        break;
                    }
                }
            }
        }


        /// <summary>
        /// The antecedent is placed first, and both ids are registered in the map and the assigned
        /// set.
        /// </summary>
        private static void AddNewMentionSet(HashSet<int> assigned, List<List<NP>> MentionSets, Dictionary<int, List<NP>> NP2MentionSet, NP curNP, NP candidate)
        {
            var newSet = new List<NP>();
            newSet.Add(candidate);
            newSet.Add(curNP);
            assigned.Add(candidate.id);
            assigned.Add(curNP.id);
            NP2MentionSet[curNP.id] = newSet;
            NP2MentionSet[candidate.id] = newSet;
            tools.SetFeatures(newSet);
            MentionSets.Add(newSet);
        }

        /// <summary>
        /// Appends NP1 to NP2's chain and points NP1's id at that same list. Only the two merged
        /// mentions are compared for animacy: if either is anim the whole chain becomes anim,
        /// otherwise if either is unk the chain becomes unk. Example: merging "he" (anim) into a
        /// chain holding "the doctor" (nonanim) makes both anim.
        /// </summary>
        private static void Merge(HashSet<int> assigned, Dictionary<int, List<NP>> NP2MentionSet, NP NP1, NP NP2)
        {
            NP2MentionSet[NP2.id].Add(NP1);
            if (NP1.Anim == Animate.anim || NP2.Anim == Animate.anim)
            {
                for (int i = 0; i < NP2MentionSet[NP2.id].Count; i++)
                    NP2MentionSet[NP2.id][i].Anim = Animate.anim;
            }
            else if (  NP1.Anim == Animate.unk || NP2.Anim == Animate.unk)
            {
                for (int i = 0; i < NP2MentionSet[NP2.id].Count; i++)
                    NP2MentionSet[NP2.id][i].Anim = Animate.unk;//we can set it to unknown since anim has precedence;
            }

            NP2MentionSet[NP1.id] = NP2MentionSet[NP2.id];
            assigned.Add(NP1.id);
        }
        /// <summary>
        /// Each unassigned pronoun first tries a subject in its own sentence and falls back to any
        /// earlier mention; the subject examined in the first step is excluded from the fallback.
        /// </summary>
        public void AssignPronounRef(List<NP> NPs, HashSet<int> assigned, List<List<NP>> MentionSets, Dictionary<int, List<NP>> NP2MentionSet, Dictionary<int, NP> id2NP)
        {
            int subjCheckedForAntecedent = -1;
            for (int i = 0; i < NPs.Count; i++)
            {
                var curPron = NPs[i];
                if (!curPron.isPro || assigned.Contains(curPron.id)) continue;

                var curSent = curPron.sentId;
                // Reset for each pronoun so that an exclusion never carries over to the next one.
                subjCheckedForAntecedent = -1;


                subjCheckedForAntecedent=FindSubjAntecedent(NPs, assigned, MentionSets, NP2MentionSet, id2NP, subjCheckedForAntecedent, i, curPron, curSent);
                if (!assigned.Contains(curPron.id))
                    FindAnyPronAntecedent(NPs, assigned, MentionSets, NP2MentionSet, id2NP, subjCheckedForAntecedent, i, curPron);   
            }
        }

        /// <summary>
        /// Scans back within the pronoun's sentence only, stopping at the first mention from
        /// another sentence, and considers only subjects; candidates for which tools.Inclusion
        /// holds are skipped. Returns the id of the last subject examined, or the value passed in
        /// if there was none.
        /// </summary>
        private static int FindSubjAntecedent(List<NP> NPs, HashSet<int> assigned, List<List<NP>> MentionSets, Dictionary<int, List<NP>> NP2MentionSet, Dictionary<int, NP> id2NP, int subjCheckedForAntecedent, int i, NP curPron, int curSent)
        {
            for (int j = i - 1; j >= 0; j--)
            {
                var candNP = NPs[j];

                if (tools.Inclusion(curPron, candNP))
                    continue;
                if (candNP.sentId != curSent)
                    break;
                //found subject mention
                if (candNP.isSubj)
                {
                    subjCheckedForAntecedent = candNP.id;

                    // For "him", "them" or non-possessive "her", the nearest subject is recorded
                    // and the search stops without a link: in "John saw him", him is never linked
                    // to John, and John is also skipped by the fallback.
                    if (curPron.head.Lex.ToLowerInvariant() == "him" ||
                        curPron.head.Lex.ToLowerInvariant() == "them" ||
                        (curPron.head.Lex.ToLowerInvariant() == "her" && !curPron.isPoss))
                    {
                        break;//potenital clause
                        
                    }

                    if (NP2MentionSet.ContainsKey(candNP.id))//is already connected to smth
                    {
                        //if the antecedent is already there
                        if (NP2MentionSet[candNP.id].Contains(curPron))
                            break;
                        // If agreement with the whole chain fails, the scan moves on to an earlier
                        // subject in the same sentence, which then becomes the recorded one.
                        if (!tools.Agree(curPron, NP2MentionSet[candNP.id], NPs, NP2MentionSet))
                            continue;

                        Merge(assigned, NP2MentionSet, curPron, candNP);
                        break;
                    }
                    else if (NP2MentionSet.ContainsKey(curPron.id))
                    {
                        if (NP2MentionSet[curPron.id].Contains(candNP))
                            break;
                        if (!tools.Agree(candNP, NP2MentionSet[curPron.id], NPs, NP2MentionSet))
                            continue;
                        //assign the antecedent into the merged mention set of the current np
                        Merge(assigned, NP2MentionSet, candNP, curPron);
                        break;

                    }
                    //perform agreemnt check
                    else if (tools.Agree(curPron, candNP, NPs, NP2MentionSet))
                    {                      
                        AddNewMentionSet(assigned, MentionSets, NP2MentionSet, curPron, candNP);                        
                        break;//new pronoun chain
                    }
                    
                }

            }
            return subjCheckedForAntecedent;
        }

        /// <summary>
        /// Scans back across all sentences, pronouns included, and links to the first candidate
        /// that agrees, either by joining its chain, by pulling it into the pronoun's chain, or by
        /// making a new pair. The scan ends without a link when a candidate's chain already holds
        /// the pronoun.
        /// </summary>
        private static void FindAnyPronAntecedent(List<NP> NPs, HashSet<int> assigned, List<List<NP>> MentionSets, Dictionary<int, List<NP>> NP2MentionSet, Dictionary<int, NP> id2NP,int subjCheckedForAntecedent, int i, NP curPron)
        {
            //find any antecedent for the rest 
            for (int j = i - 1; j >= 0; j--)
            {
                var candNP = NPs[j];


                if (tools.Inclusion(curPron, candNP) || subjCheckedForAntecedent==candNP.id) continue;

                if (NP2MentionSet.ContainsKey(candNP.id))//is already connected to smth
                {
                    if (NP2MentionSet[candNP.id].Contains(curPron))
                        break;
                    else if (tools.Agree(curPron, NP2MentionSet[candNP.id], NPs, NP2MentionSet))
                    {
                        Merge(assigned, NP2MentionSet, curPron, candNP);

                        return;
                    }

                }
                else if (NP2MentionSet.ContainsKey(curPron.id))
                {
                    if (NP2MentionSet[curPron.id].Contains(candNP))
                        break;
                    else if (tools.Agree(candNP, NP2MentionSet[curPron.id], NPs, NP2MentionSet))
                    {
                        //assign the antecedent into the merged mention set of the current np
                        Merge(assigned, NP2MentionSet, candNP, curPron);
                        return;
                    }

                }
                else
                    if (tools.Agree(curPron, candNP, NPs, NP2MentionSet))//new pronoun chain
                {

                    AddNewMentionSet(assigned, MentionSets, NP2MentionSet, curPron, candNP); 
                    return;

                }
            }
        }
    }
}
