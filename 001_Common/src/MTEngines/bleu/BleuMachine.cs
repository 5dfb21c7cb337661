using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Common.Collections;

namespace Common.MT.BLEU
{
    /// <summary>
    /// Class that efficiently computes BLEU features for sentences against a set of
    /// references, using a finite state automaton built over the reference n-grams.
    /// </summary>
    public class BleuMachine
    {
        public bool Debug = false;      // Debugging output
        

        /// <summary>
        /// Create a machine to score a particular distribution of references
        /// </summary>
        /// <param name="refs">Distribution of references</param>
        /// <param name="ngramlength">Max n-gram length</param>
        /// <param name="v">Vocab used for labels and debugging output</param>
        public BleuMachine(IEnumerable<List<int>> refs, int ngramlength, Common.Text.IVocab v)
        {
            // N must be at least 2, because when l equals N the arc target is read from idx[l - 2,
            // ...], which is row -1 for N of 1. The machine's states are trie nodes holding up to
            // N - 1 words of context. Arcs credit every reference n-gram that ends on the word
            // just read.
            N = ngramlength;                   // Save ngram length

            // Build a trie of the reference n-gram distribution with corpus counts.
            HashTrie trie = new HashTrie();     // Store n-grams in a trie
            // For each n-gram node, the highest count seen in any single reference; this is the
            // clipping limit for matches.
            Counter<int> maxcount = new Counter<int>(); // Store maximum counts of each n-gram
            
            // Go through each refs and insert each n-gram of each refs into the trie
            // and keep track of the maximum counts for each
            AverageRefLen = 0;
            int numrefs = 0;        // Keep count of sentences actually processed
            foreach (List<int> li in refs)
            {
                numrefs++;                          // Have another sentence
                int len = li.Count();
                AverageRefLen += len;
                // idx[l - 1, e] holds the trie node of the l-gram ending at position e. Cells
                // whose n-gram would start before 0 stay 0 and are skipped below.
                int[,] idx = new int[N, len];       // Store node id of each n-gram ending here
                Counter<int> cnt = new Counter<int>();
                // Process each substring of li as a potential n-gram
                for (int s = 0; s < len; s++)
                {
                    int cur = trie.Root; // Go to root node
                    // Caps the walk so that s + l - 1 stays inside the sentence; for example len
                    // 5, s 3 and N 4 give 2.
                    int topLen = Math.Min(N, len - s);  // The min needed to keep from overrunning the end of the refs
                    for (int l = 1; l <= topLen; l++)   // The length of the substring
                    {
                        int prev = cur;     // Save most recent node visited
                        // Extends the path from prev by one word, so cur becomes the node of the
                        // l-gram starting at s.
                        cur = trie.Add(prev, li[s + l - 1]);
                        idx[l - 1, s + l - 1] = cur;    // Save node id in correct cell

                        GetState(cur).Label = Label(li, s, l, v);
                        // Counts occurrences within this reference only; maxcount then keeps the
                        // largest count across references.
                        cnt.Increment(cur);             // Count this n-gram
                    }
                }
                // Aggregate counts over all (sampled) references of the document
                maxcount.CombineMax(cnt);

                // Now, we have a node label for each n-gram in the trie, and we can
                // compute the FSA transitions for each by computing the prefix and
                // suffix node ids from the node label for each n-gram ending in each word,
                // with additional transitions to get from n->n-1 size n-grams.

                // Go through each substring of li as a potential n-gram
                for (int s = 0; s < len; s++)
                {
                    // For each possible ngram ending in s
                    for (int l = 1; l <= N; l++)
                    {
                        // Skip impossible ones due to insufficient context
                        if (l-1 > s)
                            continue;
                        int st = s;     // Start of ngram
                        // The source state is the (l-1)-gram ending just before st; for unigrams
                        // it is the root.
                        int idprev = l == 1 ? trie.Root : idx[l - 2, st - 1];
                        int word = li[st];
                        State sprev = GetState(idprev);
                        // States hold at most N - 1 words, so a full N-gram lands on its
                        // (N-1)-word suffix. For N 3, reading c after a b goes to state b c.
                        int id = l == N ? idx[l - 2, st] : idx[l - 1, st];
                        State slast = GetState(id);
                        if (Debug)
                        {
                            Console.WriteLine(" ... [{0}] x {1} -> [{2}]",
                                              sprev.Label, v[word], slast.Label);
                        }
                        // Context and word fix both the target and the n-gram list through the
                        // shared trie, so an arc already added by an earlier reference is
                        // identical and is kept.
                        if (!sprev.Trans.ContainsKey (word))
                        {
                            // Backoff points to the suffix one word shorter than the target state,
                            // ending at the root. Its arcs are merged in later by
                            // IncorporateBackoffTransitions.
                            slast.Backoff = GetState(
                                l == N
                                    ? (N == 2 ? trie.Root : idx[N - 3, st])
                                    : (l == 1 ? trie.Root : idx[l - 2, st]));
                            ArcActions aa = new ArcActions();
                            // One entry for each length from 1 to l ending at st, so one arc
                            // credits them all; for a b c it credits c, b c and a b c.
                            aa.NGrams = new int [l];      // Create NGrams array
                            aa.Target = slast;              // Arc goes here
                            for (int n = 0; n < l; n++)
                            {
                                aa.NGrams[n] = idx[n, st];  // Ngram count increases here
                            }
                            sprev.Trans[word] = aa;              // Store into FSA
                        }
                    }
                }
            }
            // With no references numrefs is 0, and this yields NaN (0.0 / 0).
            AverageRefLen /= numrefs;
            
            if (Debug)
            {
                Console.WriteLine("BEFORE BACKOFF COLLAPSE");
                foreach(State s in States)
                {
                    Console.WriteLine("[{0}]", s.Label);
                    if (s.Backoff != null) Console.WriteLine(" backoff=[{0}]", s.Backoff.Label);
                    foreach (KeyValuePair<int,ArcActions> p in s.Trans)
                        Console.WriteLine("  {0,10} -> [{1}]", v[p.Key], p.Value.Target.Label);
                    Console.WriteLine("----");
                }
            }
            // Now collapse all epsilon transitions
            foreach(State s in States)
                s.IncorporateBackoffTransitions ();
            if (Debug)
            {
                Console.WriteLine("AFTER BACKOFF COLLAPSE");
                foreach (State s in States)
                {
                    Console.WriteLine("[{0}]", s.Label);
                    if (s.Backoff != null) Console.WriteLine(" backoff=[{0}]", s.Backoff.Label);
                    foreach (KeyValuePair<int, ArcActions> p in s.Trans)
                        Console.WriteLine("  {0,10} -> [{1}]", v[p.Key], p.Value.Target.Label);
                    Console.WriteLine("----");
                }
            }
            // Makes an array of n-gram node ids to maximum counts from the references
            int maxwordid = 0;
            foreach(int i in maxcount.Keys)
                if (i > maxwordid) maxwordid = i;
            // The array is indexed by trie node id, so it is sized to the largest id plus one. For
            // ids 3 and 7 the length is 8, and unseen ids stay 0.
            maxwordid++;
            MaxCountVector = new int [maxwordid];
            foreach (KeyValuePair<int, int> kv in maxcount)
                MaxCountVector[kv.Key] = kv.Value;
        }

        /// <summary>
        /// Helpful routine to print a label from a document, part of the document.
        /// </summary>
        /// <param name="li">The document</param>
        /// <param name="iStart">Start position</param>
        /// <param name="iLen">Length</param>
        /// <param name="v">Vocab to use for printing</param>
        /// <returns>The formatted string</returns>
        private string Label(List<int> li, int iStart, int iLen, Common.Text.IVocab v)
        {
            StringBuilder sb = new StringBuilder();
            // Without a vocab, tokens print as their numeric ids.
            sb.Append(v == null ? li[iStart].ToString() : v[li[iStart]]);
            for (int i = 1; i < iLen; i++)
            {
                sb.Append(' ');
                sb.Append(v == null ? li[iStart+i].ToString() : v[li[iStart+i]]);
            }
            return sb.ToString();
        }

        // This method creates a new BleuFeatures object from a given
        // translation and returns it.
        public BleuFeatures ComputeFeats(IEnumerable<int> e)
        {
            // Matches draw on a per-call copy of MaxCountVector, so each n-gram is credited at
            // most its reference maximum and repeated calls start afresh. With a maximum of 2,
            // three hypothesis occurrences give 2 matches.
            int len = 0;

            // Initialize the copy of MaxCountVector
            int[] MaxCountVectorCopy = (int[])MaxCountVector.Clone();
            BleuFeatures feat = new BleuFeatures(N);  // Store final BLEU score information here

            State s0 = GetState(-1);
            State s = s0;   // Start at state s0

            // For each word in the translation
            foreach (int w in e)
            {
                ++len;
                ArcActions a;
                if (!s.Trans.TryGetValue(w, out a))
                {
                    // When there is no arc for w, matching restarts at the initial state and w
                    // credits no n-gram.
                    s = s0;
                }
                else
                {
                    for (int i = 0; i < a.NGrams.Length; i++)
                    {
                        // Zero left means the clipping limit is used up; the n-gram still counts
                        // in NGrams below and so lowers precision.
                        if (MaxCountVectorCopy[a.NGrams[i]] != 0)
                        {
                            feat.MatchedNGrams[i]++;
                            MaxCountVectorCopy[a.NGrams[i]]--;
                        }
                    }
                    s = a.Target;
                }
            }

            // Number of n-grams of each length in the translation
            for (int i = 0; i < N; i++)
            {
                // A hypothesis of len words has len - i n-grams of length i + 1. For N 4, len 5
                // gives 5, 4, 3, 2 and len 2 gives 2, 1, 0, 0.
                feat.NGrams[i] = Math.Max(len-i, 0);
            }
            feat.OutLen = len;
            // The reference length is the average over all references.
            feat.RefLen = AverageRefLen;
            return feat;
        }

        // queries the state vector for a state with the given index
        private State GetState(int iIndex)
        {
            // Shifting by one lets id -1 name the initial state in slot 0; an id below -1 gives a
            // negative index.
            iIndex++;		// Use state -1 for the initial state
            while (States.Count <= iIndex) States.Add(new State());		// Create states up to that point as necessary
            return States[iIndex];
        }

        // Maximum count over the references of each n-gram node
        int[] MaxCountVector;               

        #region FSA Data structures
        /// <summary>
        /// State of an FSA approximating corpus statistics for corpus BLEU.
        /// </summary>
        private class State
        {
            /// <summary>
            /// Backoff state (shorter context)
            /// </summary>
            internal State Backoff;

            /// <summary>
            /// State label for debugging
            /// </summary>
            internal string Label;

            // For states duplicating n-states subsumed by higher n-grams (ones with shorter context),
            // there exist some b-arcs that take them back to those states (b-arcs go backwards in n).
            // We need to collapse these epsilon transitions before use, which we do here.
            internal void IncorporateBackoffTransitions()
            {
                // Backoff always names a strictly shorter context and the root has none, so the
                // recursion ends.
                if (Backoff == null) return;        // Nop if this state has no b-arcs

                // The backoff is flattened first, so the arcs copied from it already include
                // everything reachable through further backoffs.
                Backoff.IncorporateBackoffTransitions();     // Do it to target state too
                foreach (KeyValuePair<int, ArcActions> aa in Backoff.Trans)
                {
                    // A state's own arc beats the backoff arc for the same word.
                    if (!Trans.ContainsKey(aa.Key))
                    {
                        // The ArcActions object is shared by both states, not copied.
                        Trans.Add(aa.Key, aa.Value);                // Copy counted arcs in as normal arcs
                    }
                }
                // Later calls on this state return at once, so each state is flattened only once.
                Backoff = null;        // Supress looping for termination!
            }

            /// <summary>
            /// Labeled arcs to other states
            /// </summary>
            internal Dictionary<int, ArcActions> Trans = new Dictionary<int,ArcActions>();
        }
        /// <summary>
        /// Arc representation for the FSA approximating order-n corpus BLEU
        /// </summary>
        private class ArcActions
        {
            /// <summary>
            /// Pointer to state this arc goes to
            /// </summary>
            internal State Target;

            /// <summary>
            /// Contains n-gram indexes of buffers to increment when a token matches this arc.
            /// </summary>
            internal int[] NGrams;
        }
        /// <summary>
        /// State vector for the FSA approximating order-n corpus BLEU
        /// </summary>
        private List<State> States= new List<State>();

        /// <summary>
        /// N-Gram length for which we're computing "BLEU score"
        /// </summary>
        int N;

        /// <summary>
        /// Average length of the references.
        /// </summary>
        double AverageRefLen;
        #endregion
    }
}
