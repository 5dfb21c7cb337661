/*
 * Runs beam search over a sequence in which each position takes one output from a fixed list,
 * scoring each extension as the dot product of featurizer output and weights. Hypotheses are
 * Candidate nodes chained back to an empty start node. Each node also serves as the output view
 * the featurizer reads, so features can see earlier choices but not later ones. After each step
 * the search prunes by score threshold, merges hypotheses whose recent outputs hash alike, and
 * keeps the top few by score.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.DependencyParsing.DependencyLabeling
{
    //
    // Utilities for performing sequence labeling
    //
	public static class SeqModelUtils<S, I, O>
	{
        // A candidate tracks the search, including the previous assignments and the overall score
        public class Candidate : IOutputView<O>
        {
            public Candidate Prev;
            public double Score;
            public int Pos = -1;
            public O Output;
            /// <summary>
            /// Hash of the most recent outputs; during search, equal values are treated as the same
            /// state.
            /// </summary>
            public int Sig;

            /// <summary>
            /// The start node has Pos -1, so its first extension sits at position 0.
            /// </summary>
            public Candidate() {
                Prev = null;
                Score = 0.0;
                Pos = -1;
                Output = default(O);
                Sig = 0;
            }

            public Candidate(Candidate prev, O output, double scoreUpdate, int hypRecombWindow) {
                this.Prev = prev;
                this.Score = prev.Score + scoreUpdate;
                this.Pos = prev.Pos + 1;
                this.Output = output;
                this.Sig = ComputeSig(hypRecombWindow);
            }

            /// <summary>
            /// Example with window 2 and int outputs 3 then 5 (newest first): sig = 0*37+5 = 5,
            /// then 5*37+3 = 188. A chain shorter than the window hashes the start node's default
            /// output too.
            /// </summary>
            private int ComputeSig(int window)
            {
                int sig = 0;
                for (Candidate act = this; act != null && window > 0; act = act.Prev, window--)
                {
                    sig = sig * 37 + ((act.Output != null) ? act.Output.GetHashCode() : 1);
                }
                return sig;
            }

            /// <summary>
            /// Walks back through the chain, costing time proportional to the distance, and refuses
            /// positions later than this node.
            /// </summary>
            public O this[int i] {
                get
                {
                    if (i > Pos)
                        throw new InvalidOperationException("Can't look ahead during search time!");
                    for (Candidate act = this; act != null; act = act.Prev)
                    {
                        if (i == act.Pos)
                            return act.Output;
                    }
                    // Positions not found in the chain yield default(O).
                    return default(O);
                }
            }
        }

        // Perform beam search
        public static O[] BeamSearch(S sideInfo, I[] input, ISequenceFeaturizer<S, I, O> f, List<O> outputs,
               double[] weights, int histogram, double threshold)
        {
            // Needs at least one output and a histogram of at least 1, or the beam empties and
            // beam[0] throws.
            DotProductConsumer dpc = new DotProductConsumer(weights);

            List<Candidate> beam = new List<Candidate>();
            List<Candidate> next = new List<Candidate>();
            beam.Add(new Candidate());

            // The extra step at input.Length lets the featurizer score the position past the end.
            for (int pos = 0; pos <= input.Length; pos++)
            {
                // The running best only rises during a step, so a candidate already below it minus
                // threshold would fail the final check too and is skipped early.
                double bestScore = double.NegativeInfinity;
                foreach (Candidate c in beam)
                {
                    foreach (O o in outputs)
                    {
                        dpc.Score = 0.0;

                        // The signature window covers the new output plus the ContextWidth outputs
                        // before it.
                        Candidate next_c = new Candidate(c, o, 0.0, f.ContextWidth + 1);

                        f.GenerateFeatures(sideInfo, input, next_c, pos, dpc);

                        // Update the score of the new candidate
                        next_c.Score += dpc.Score;

                        // Check if we should add
                        if (next_c.Score + threshold >= bestScore)
                            next.Add(next_c);

                        // Check if we should update the best score
                        if (next_c.Score > bestScore)
                            bestScore = next_c.Score;
                    }
                }

                // Threshold the scores
                double minScore = bestScore - threshold;
                // Compacts in place, keeping candidates within threshold of the step's final best
                // score.
                int i = 0, j = 0;
                for (; i < next.Count; i++)
                {
                    if (next[i].Score >= minScore)
                    {
                        next[j] = next[i];
                        j++;
                    }
                }
                next.RemoveRange(j, i - j);

                // Sort by hashcodes (along with scores), to allow state recombination
                next.Sort(delegate(Candidate a, Candidate b) { 
                    // Orders by signature, then by descending score, so the first of each
                    // equal-signature run is its best.
                    int comp = a.Sig.CompareTo(b.Sig);
                    if(comp != 0) return comp;
                    return Math.Sign(b.Score - a.Score);
                });

                // Go through list, keeping highest scoring matching hypothesis
                i = 0;
                j = 0;
                // Copies the first of each run and skips the rest, merging hypotheses that share
                // recent outputs.
                while (i < next.Count)
                {
                    next[j] = next[i];
                    j++;

                    do { i++; }
                    while (i < next.Count && next[i].Sig == next[i - 1].Sig);
                }
                next.RemoveRange(j, i - j);

                // Sort by score
                next.Sort(delegate(Candidate a, Candidate b) { return Math.Sign(b.Score - a.Score); });

                // Keep top candidates
                if (next.Count > histogram)
                {
                    next.RemoveRange(histogram, next.Count - histogram);
                }

                // Swaps the two lists so they are reused across steps instead of reallocated.
                var tmp = beam;
                beam = next;
                next = tmp;
                next.Clear();
            }

            // The final score sort puts the best hypothesis first.
            Candidate top = beam[0];

            // Unpack best candidate into array - only look at first part of the
            // sentence
            O[] output = new O[input.Length];
            // Reads back only the first input.Length positions, dropping the step at input.Length.
            for (int i = 0; i < input.Length; i++)
                output[i] = top[i];

            return output;
        }
	}
}
