/*
 * Builds directed state graphs for sequence models, either from a list of states or from training
 * sequences, and indexes them for fast lookup. Each builder first collects a sparse map from a
 * state to the states that may follow it. The private constructor then gives each distinct state a
 * dense integer index, numbers every edge as a Transition, and groups the transitions by source
 * and by target, so the per-state getters are plain array reads. BasicStateSpace uses single
 * labels as states. NgramStateSpace uses arrays of recent labels as states, matched by content
 * through an array comparer, and tags each transition with the label it emits. BasicStateSpace
 * writes text dumps while it is built; NgramStateSpace writes one only when DumpStateSpace is
 * called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace Common.MachineLearning.ConditionalRandomField
{
    /// <summary>
    /// States are single labels of type T. StartState, StopState and every argument and result of
    /// the IStateSpace members are integer indices from 0 to NumStates-1 rather than labels.
    /// </summary>
    [Serializable]
    public class BasicStateSpace<T> : IStateSpace
    {
		#region members
		
		/// <summary>
		/// Indexed by state index: entry i holds every transition whose Source is i, in the order
		/// the edges were read from the sparse map. inboundTransitions does the same by Target.
		/// </summary>
		Transition[][] outboundTransitions;
        Transition[][] inboundTransitions;

        /// <summary>
        /// StateIndexer and States are inverses, so States[StateIndexer[x]] is x, because each new
        /// label is added to both at once with an index equal to the count before insertion.
        /// </summary>
        public Dictionary<T, int> StateIndexer { get; internal set; }
        public List<T> States { get; internal set; }
        /// <summary>
        /// Overwrites StateSpaceDump.txt in the working directory with the labels, the index map,
        /// and each transition followed by its endpoint labels. Each endpoint label is found by
        /// scanning StateIndexer for the matching value, so the dump takes time proportional to
        /// states times transitions.
        /// </summary>
        public void DumpStateSpace()
        {
            using (StreamWriter sw = new StreamWriter("StateSpaceDump.txt"))
            {
                foreach (T item in States)
                {
                    sw.Write(item);
                    sw.WriteLine();
                }
                sw.WriteLine("States and Indicies");
                foreach (KeyValuePair<T, int> item in StateIndexer)
                {
                    sw.Write(item.Value + ":");
                    sw.Write(item.Key);
                    sw.WriteLine();
                }
                foreach (var trans in this.AllTransitions)
                {
                    sw.WriteLine(trans.ToString());
                    var source = StateIndexer.First(si => si.Value == trans.Source);
                    var target = StateIndexer.First(si => si.Value == trans.Target);
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    sb.Append(source.Key);
                    sb.Append("---->");
                    sb.Append(target.Key);
                    sw.WriteLine(sb.ToString());
                }
            }
        }
        /// <summary>
        /// An unknown label makes the dictionary indexer throw KeyNotFoundException. Two known
        /// labels with no edge between them give null from FirstOrDefault. The search is linear in
        /// the source state's out-degree.
        /// </summary>
        public Transition GetTransition(T fromState, T toState)
        {
            int fromIndex = this.StateIndexer[fromState];
            int toIndex = this.StateIndexer[toState];
            return this.outboundTransitions[fromIndex].FirstOrDefault(t => t.Target == toIndex);
        }
        #endregion

        #region construction

        /// <summary>
        /// Indices come from a first pass over the map and edges from a second, so every endpoint
        /// already has an index when the Transitions are built. A source label is indexed only
        /// inside the target loop, so a key with an empty target list gets no index unless it also
        /// appears as a target.
        /// </summary>
        private BasicStateSpace(Dictionary<T, List<T>> sparseTransitions, T startState, T stopState)
        {
         
			Console.WriteLine("Total Sparse Transitions: " + sparseTransitions.Count);
			// Construct indicies for mapping state objects
			// to integer indicies.
			this.StateIndexer = new Dictionary<T, int>();
            this.States = new List<T>();
            foreach (var s in sparseTransitions)
            {
                T source = s.Key;
                foreach (T target in s.Value)
                {
                    if (!this.StateIndexer.ContainsKey(source))
                    {
                        // Using the count before insertion keeps the indices dense, from 0 to
                        // NumStates-1.
                        this.StateIndexer[source] = this.StateIndexer.Count;
                        this.States.Add(source);
                    }
                    if (!this.StateIndexer.ContainsKey(target))
                    {
                        this.StateIndexer[target] = this.StateIndexer.Count;
                        this.States.Add(target);
                    }
                }
            }

            // Throws KeyNotFoundException if the start or stop label never occurred as an edge
            // endpoint.
            this.StartState = this.StateIndexer[startState];
            this.StopState = this.StateIndexer[stopState];
			
			// Construct ABC states
			List<Transition>[] outTrans = new List<Transition>[NumStates];
            List<Transition>[] inTrans = new List<Transition>[NumStates];
            List<Transition> allTrans = new List<Transition>();
            for (int i = 0; i < this.NumStates; i++)
            {
                outTrans[i] = new List<Transition>();
                inTrans[i] = new List<Transition>();
            }

            // Transition numbers start at 0 and rise in the same order edges are appended to
            // allTrans, so the k-th entry of AllTransitions is the one created with number k.
            int currTransIndex = 0;
            // Actually fill the ABC states.
            foreach (var s in sparseTransitions)
            {
                T source = s.Key;
                int sourceIndex = this.StateIndexer[source];
                foreach (T target in s.Value)
                {
                    int targetIndex = this.StateIndexer[target];
                    Transition trans = new Transition(currTransIndex++, sourceIndex, targetIndex);
                    allTrans.Add(trans);
                    outTrans[trans.Source].Add(trans);
                    inTrans[trans.Target].Add(trans);

                }
            }
            // The lists are turned into arrays once here, and the getters below return these
            // arrays directly.
            this.AllTransitions = allTrans.ToArray();
            this.outboundTransitions = new Transition[this.NumStates][];
            this.inboundTransitions = new Transition[this.NumStates][];

            for (int i = 0; i < this.NumStates; i++)
            {
                this.outboundTransitions[i] = outTrans[i].ToArray();
                this.inboundTransitions[i] = inTrans[i].ToArray();
            }

            // Runs on every construction, so each build overwrites StateSpaceDump.txt.
            DumpStateSpace();
        }
        #endregion

        #region public members


        public int StartState { get; internal set; }
        public int StopState { get; internal set; }


        #region IStateSpace Members

        /// <summary>
        /// Equals the number of distinct labels indexed, which is also the length of States and of
        /// both per-state transition arrays.
        /// </summary>
        public int NumStates
        {
            get { return StateIndexer.Count; }
        }

        /// <summary>
        /// The argument must be an index from 0 to NumStates-1. The internal array is returned
        /// itself, so writing into it changes the state space.
        /// </summary>
        public Transition[] GetOutboundTransitions(int state)
        {
            return this.outboundTransitions[state];
        }

        public Transition[] GetInboundTransitions(int state)
        {
            return this.inboundTransitions[state];
        }

        public Transition[] AllTransitions { get; internal set; }
        #endregion
        #endregion

        #region static construction methods


        /// <summary>
        /// Creates a fully connected and cyclic state space.
        /// </summary>
        public static BasicStateSpace<T> MakeBasicStateSpace(IEnumerable<T> states, T start, T stop)
        {
            // Every state may follow start or any state, and every state may precede stop. Start
            // gets no inbound edges and stop no outbound ones. For states {A,B}, start S and stop
            // E, the map is S→[A,B], A→[A,B,E], B→[A,B,E], giving 8 transitions. The states
            // sequence is enumerated several times, so it should give the same items each time.
            Dictionary<T, List<T>> sparse = new Dictionary<T, List<T>>();
            sparse[start] = states.ToList();
            foreach (T state in states)
            {
                sparse[state] = states.ToList();
                sparse[state].Add(stop);
            }
            return new BasicStateSpace<T>(sparse, start, stop);
        }


        /// <summary>
        /// Costructs a sparse state space where connected components follow the same order of the sequences, i.e
        /// if T1 and T2 ever appear together in one of the sequence, then there is a connection T1->T2.
        /// </summary>
        public static BasicStateSpace<T> MakeBasicStateSpace(IEnumerable<List<T>> sequences, T start, T stop)
        {
            // Edges come only from adjacent pairs after padding: with start S and stop E, [A,B]
            // becomes [S,A,B,E] and adds S→A, A→B and B→E. Each sequence must be non-empty,
            // because EnsureStartStop reads its first and last elements. Target lists keep
            // first-seen order and skip repeats, so a repeated pair adds no duplicate transition.
            Dictionary<T, List<T>> sparse = new Dictionary<T, List<T>>();
            foreach (var sequence in sequences)
            {
				// Get a sequence with starting and stopping elements 
				// padded as necessary.
				List<T> ss = Utils.EnsureStartStop(sequence, start, stop);

                // Each item in the sequnce transitions into the next.
                // on the last item, transition into the "stop state".
                for (int i = 0; i + 1 < ss.Count; i++)
                {
                    T current = ss[i];
                    T next = ss[i + 1];

                    if (!sparse.ContainsKey(current))
                    {
                        sparse[current] = new List<T>();
                    }

                    if (!sparse[current].Contains(next))
                    {
                        sparse[current].Add(next);
                    }
                }
            }

            // The file is opened in append mode, so every call adds another copy of the map
            // instead of replacing the old one.
            using (StreamWriter sw = new StreamWriter("StateSpace.txt",true))
            {
                foreach (KeyValuePair<T, List<T>> item in sparse)
                {
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    sb.Append("[");
                    sb.Append(item.Key.ToString());
                    sb.Append("]--->");
                    foreach (T tag in item.Value)
                    {
                        sb.Append(" [");
                        sb.Append(tag.ToString() + ",");
                        sb.Append("]");
                    }
                    sw.WriteLine(sb.ToString());
                }
            }
            return new BasicStateSpace<T>(sparse, start, stop);
        }
		#endregion
	}

    /// <summary>
    /// A State Space that transitions between ngrams,
    /// </summary>
    /// <typeparam name="T"></typeparam>
    [Serializable]
    public partial class NgramStateSpace<T> : IStateSpace
    {
        #region private helper classes

        /// <summary>
        /// A Helper class to for dictionaries that have arrays as keys.
        /// </summary>
        /// <typeparam name="P"></typeparam>
        [Serializable]
        partial class ArrayComparer<P> : IEqualityComparer<P[]>
        {
            /// <summary>
            /// Each step sets result to 38 times its previous value plus the element's hash, so
            /// [x,y] hashes to 38*h(x)+h(y) and an empty array hashes to 0. Overflow wraps in C#'s
            /// default unchecked context. A null element throws NullReferenceException.
            /// </summary>
            public int GetHashCode(P[] obj)
            {
                int result = 0;
                for (int i = 0; i < obj.Length; i++)
                {
                    result += (result * 37) + (obj[i].GetHashCode());
                }
                return result;
            }
        }
        #endregion
        #region members
        /// <summary>
        /// Shared comparer that makes array keys match by content instead of by reference. Without
        /// it, each freshly built array in the builder would count as a new key, and its duplicate
        /// check would never find a match.
        /// </summary>
        private static ArrayComparer<T> s_ArrayComp = new ArrayComparer<T>();
        Transition[][] outboundTransitions;
        Transition[][] inboundTransitions;
        public Dictionary<T[], int> StateIndexer { get; internal set;}
        public List<T[]> States { get; internal set;}
        /// <summary>
        /// Maps each label to the tag number stored on transitions. MakeNgramStateSpace gives start
        /// 0 and numbers the other labels in first-seen order.
        /// </summary>
        public Dictionary<T, int> TagIndexer { get; internal set; }
        /// <summary>
        /// Unlike the BasicStateSpace overload, an unknown state returns null here because the
        /// KeyNotFoundException is caught, so null means either an unknown state or no edge.
        /// </summary>
        public Transition GetTransition(T[] fromState, T[] toState)
        {
            Transition trans = null;
			try
			{
				int fromIndex = this.StateIndexer[fromState];
				int toIndex = this.StateIndexer[toState];
				trans = this.outboundTransitions[fromIndex].FirstOrDefault(t => t.Target == toIndex);
			}
			catch (KeyNotFoundException)
			{}
			return trans;
        }

        /// <summary>
        /// Both arguments are state indices. The result is null when from has no edge to to.
        /// </summary>
        public Transition GetTransition(int from, int to)
        {
            Transition trans = null;
            try
            {
                trans = this.outboundTransitions[from].FirstOrDefault(t => t.Target == to);
            }
            catch (KeyNotFoundException)
            { }
            return trans;
        }

        /// <summary>
        /// Finds the edge out of fromStateIndex that emits tag. First throws
        /// InvalidOperationException when there is no such edge, and the TagIndexer lookup throws
        /// for an unknown tag. Each edge's tag is the last label of its target, so for order 2,
        /// state (A,B) with tag C finds the edge to (B,C).
        /// </summary>
        public Transition GetTransition(int fromStateIndex, T tag)
        {
            return this.outboundTransitions[fromStateIndex].First(t => t.Tag == this.TagIndexer[tag]);
        }

        /// <summary>
        /// The constructor sets this from ngramOrder.
        /// </summary>
        public int Order = 1;

        /// <summary>
        /// Follows the same two passes as BasicStateSpace, except that every source key is indexed
        /// even when its target list is empty. Each Transition also carries the tag number of its
        /// target's last label, so tagIndexer must contain every such label or the lookup below
        /// throws.
        /// </summary>
        private NgramStateSpace(Dictionary<T[], List<T[]>> sparseTransitions, T[] startState, T[] stopState, Dictionary<T, int> tagIndexer, int ngramOrder)
        {
            this.TagIndexer = tagIndexer;
            this.Order = ngramOrder;

			// Construct indicies for mapping state objects
			// to integer indicies.
			this.StateIndexer = new Dictionary<T[], int>(new ArrayComparer<T>());
            this.States = new List<T[]>();
            foreach (var s in sparseTransitions)
            {
                T[] source = s.Key;
                if (!this.StateIndexer.ContainsKey(source))
                {
                    this.StateIndexer[source] = this.StateIndexer.Count;
                    this.States.Add(source);
                }
                foreach (T[] target in s.Value)
                {
                    if (!this.StateIndexer.ContainsKey(target))
                    {
                        this.StateIndexer[target] = this.StateIndexer.Count;
                        this.States.Add(target);
                    }
                }
           }
            // The start and stop arrays match by content, so the one-label arrays {start} and
            // {stop} built by MakeNgramStateSpace find their indices here.
            this.StartState = this.StateIndexer[startState];
            this.StopState = this.StateIndexer[stopState];

            // Construct ABC states
            List<Transition>[] outTrans = new List<Transition>[NumStates];
            List<Transition>[] inTrans = new List<Transition>[NumStates];
            List<Transition> allTrans = new List<Transition>();
            for (int i = 0; i < this.NumStates; i++)
            {
                outTrans[i] = new List<Transition>();
                inTrans[i] = new List<Transition>();
            }
            int currTransIndex = 0;
            // Actually fill the ABC states.
            foreach (var s in sparseTransitions)
            {
                T[] source = s.Key;
                int sourceIndex = this.StateIndexer[source];
                foreach (T[] target in s.Value)
                {
                    int targetIndex = this.StateIndexer[target];
                    // The emitted tag is the newest label in the target: for target (A,B) it is B,
                    // and for the stop state (E) it is E.
                    T lastOfTarget = target[target.Length - 1];
                    Transition trans = new Transition(currTransIndex++, sourceIndex, targetIndex, this.TagIndexer[lastOfTarget]);
                    allTrans.Add(trans);
                    outTrans[trans.Source].Add(trans);
                    inTrans[trans.Target].Add(trans);

                }
            }
            this.AllTransitions = allTrans.ToArray();
            this.outboundTransitions = new Transition[this.NumStates][];
            this.inboundTransitions = new Transition[this.NumStates][];

            for (int i = 0; i < this.NumStates; i++)
            {
                this.outboundTransitions[i] = outTrans[i].ToArray();
                this.inboundTransitions[i] = inTrans[i].ToArray();
            }           
        }
        #endregion

        #region public members
        public int StartState { get; internal set; }
        public int StopState { get; internal set; }


        #region IStateSpace Members

        public int NumStates
        {
            get { return StateIndexer.Count; }
        }

        public Transition[] GetOutboundTransitions(int state)
        {
            return this.outboundTransitions[state];
        }

        public Transition[] GetInboundTransitions(int state)
        {
            return this.inboundTransitions[state];
        }

        public Transition[] AllTransitions { get; internal set; }
        #endregion
        #endregion

        #region static construction methods

        /// <summary>
        /// Costructs a sparse state space where connected components follow the same order of the sequences, i.e
        /// if T1 and T2 ever appear together in one of the sequence, then there is a connection T1->T2.
        /// </summary>
        public static NgramStateSpace<T> MakeNgramStateSpace(IEnumerable<List<T>> sequences, T start, T stop, int ngramOrder)
        {
            // Each sequence is padded with ngramOrder start labels, followed by its own labels
            // with any start labels dropped, followed by stop unless it already ends with it. For
            // order 2, start S, stop E and [A,B], ss is [S,S,A,B,E] and i runs from 2 to 4. Step
            // i=2 links (S) to (S,A), i=3 links (S,A) to (A,B), and i=4 links (A,B) to (E).
            int tagIndex = 0;
            Dictionary<T, int> tagSet = new Dictionary<T, int>();
            Dictionary<T[], List<T[]>> sparseTransitions = new Dictionary<T[],List<T[]>>(s_ArrayComp);
            // These stay null when sequences is empty, and the constructor's dictionary lookup
            // then throws on the null key.
            T[] startState = null;
            T[] stopState = null;
            // Start gets tag 0. Every other label gets the next number the first time it appears
            // at a position i ≥ ngramOrder, which covers each sequence label and stop. In the
            // example above, A is 1, B is 2 and E is 3.
            tagSet[start] = tagIndex++;
            foreach (var sequence in sequences)
            {
				// Get a sequence with starting and stopping elements 
				// padded as necessary.
				List<T> ss = Utils.EnsureStartStop(sequence, start, stop,ngramOrder);
                // Each item in the sequnce transitions into the next.
                // on the last item, transition into the "stop state".
                for (int i = ngramOrder; i < ss.Count; i++)
                {
                    T[] next0 = null;
                    T[] next1 = null;

                    int existingTagIndex;
                    if(tagSet.TryGetValue(ss[i],out existingTagIndex) == false)
                        tagSet[ss[i]] = tagIndex++;

                    // The first step always leaves from the one-label start state rather than the
                    // padded n-gram, so all sequences share a single start state.
                    if (i == ngramOrder)
                    {
                        next0 = new[] { start };
                        startState = next0;
                    }
                    else
                    {
                        // Takes the ngramOrder labels before position i. This equals the target
                        // built for position i-1, so consecutive steps chain into a path.
                        List<T> aaa = new List<T>();
                        for (int indexa = i - ngramOrder; indexa < i; indexa++)
                        {
                            aaa.Add(ss[indexa]);
                        }
                        next0 = aaa.ToArray();
                    }
                    // The final position always targets the one-label stop state, not an n-gram
                    // ending in stop.
                    if (i == ss.Count - 1)
                    {
                        next1 = new[] { stop };
                        stopState = next1;
                    }

                    else
                    {
                        List<T> aaa = new List<T>();
                        for (int indexa = i - ngramOrder+1; indexa <= i; indexa++)
                        {
                            aaa.Add(ss[indexa]);
                        }
                        next1 = aaa.ToArray();
                    }
                    // All possibles transitions from current state move to the next.
                    if (!sparseTransitions.ContainsKey(next0))
                    {
                        sparseTransitions[next0] = new List<T[]>();
                    }

                    // Contains with s_ArrayComp compares targets by content, so a repeated n-gram
                    // pair adds no second transition.
                    if (!sparseTransitions[next0].Contains(next1,s_ArrayComp))
                    {
                        sparseTransitions[next0].Add(next1);
                    }
                }
            }
            
            // The count printed is the number of source states in the map, not the number of
            // edges.
            Console.WriteLine("Total Sparse Transitions: " + sparseTransitions.Count);
            return new NgramStateSpace<T>(sparseTransitions, startState, stopState,tagSet,ngramOrder);
        }
        #endregion

        /// <summary>
        /// Overwrites NgramStateSpaceDump.txt with the tag map, each state as (x|y), and each
        /// transition as (source)--tag--&gt;(target). Endpoints and tags are recovered by linear
        /// scans over the index maps.
        /// </summary>
        public void DumpStateSpace()
        {
            using (StreamWriter sw = new StreamWriter("NgramStateSpaceDump.txt"))
            {
                sw.WriteLine("Tags and Indicies");
                foreach (KeyValuePair<T, int> item in this.TagIndexer)
                {
                    sw.WriteLine(string.Format("{0}:{1}",item.Value,item.Key));
                }
                sw.WriteLine("====================================");
                sw.WriteLine("States and Indicies");
                foreach (KeyValuePair<T[], int> item in StateIndexer)
                {
                    sw.Write(item.Value + ":(");
                    for (int indexa = 0; indexa < item.Key.Length; indexa++)
                    {
                        if (indexa == item.Key.Length - 1)
                        {
                           sw.Write(item.Key[indexa]+")");
                        }
                        else
                        {
                            sw.Write(item.Key[indexa] + "|");
                        }
                    }
                    sw.WriteLine();
                }
                sw.WriteLine("====================================");
                sw.WriteLine("Transitions");
                foreach (var trans in this.AllTransitions)
                {
                    sw.WriteLine(trans.ToString());
                    var source = StateIndexer.First(si => si.Value == trans.Source);
                    var target = StateIndexer.First(si => si.Value == trans.Target);
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    var tag = this.TagIndexer.First(t => t.Value == trans.Tag);
                    sb.Append("(");
                    foreach (T tagItem in source.Key)
                    {
                        sb.Append(tagItem + "|");
                    }
                    // Removes the '|' written after the last label before the parenthesis is
                    // closed.
                    sb.Remove(sb.Length - 1, 1);
                    sb.Append(")");
                    sb.Append("--" + tag.Key + "--> (");
                    foreach (T tagItem in target.Key)
                    {
                        sb.Append(tagItem + "|");
                    }
                    sb.Remove(sb.Length - 1, 1);
                    sb.Append(")");
                    sw.WriteLine(sb.ToString());
                    sw.WriteLine("====================================");
                }
            }
        }
    }
}
