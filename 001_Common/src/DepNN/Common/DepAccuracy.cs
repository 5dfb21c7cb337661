/*
 * Accumulates dependency-parse accuracy over many sentences. Each Add call compares a gold and a
 * predicted per-token array with a caller-supplied equality test and updates the sentence, token,
 * token-match and exact-match counters. ToString reports these counters as totals and percentages.
 * A breadth-first helper measures path length between two nodes of a parse, optionally also
 * stepping to neighbouring word positions, and another helper formats a counter as a sorted
 * distribution.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Common.Numeric;
using Common.Collections;

namespace Common.DependencyParsing
{
    public class DepAccuracy
    {
        public int Sentences;
        public int ExactMatch;
        public int RootMatch;
        public int Tokens;
        public int TokenMatch;
        public Counter<int> Distance = new Counter<int>();
        public Counter<int> MaxDistance = new Counter<int>();
        public Counter<int> SDistance = new Counter<int>();
        public Counter<int> MaxSDistance = new Counter<int>();



        /// <summary>
        /// Both arrays use the root-at-0 layout, so the loop starts at 1. skip is indexed by token
        /// (i-1) and excludes that token from every count. A sentence counts as an exact match only
        /// if all non-skipped tokens agree, so a sentence where every token is skipped also counts
        /// as one.
        /// </summary>
        public void Add<T>(T[] gold, T[] predicted, Func<T,T,bool> equals, bool[] skip = null)
        {
            if (gold.Length != predicted.Length)
            {
                throw new ArgumentException("gold standard and predicted labels do not have the same number of tokens!");
            }
            Sentences++;
            bool exactMatch = true;
            int maxDist = 0;
            int maxSDist = 0;
            for (int i = 1; i < gold.Length; i++)
            {
                if (skip != null && skip[i - 1]) { continue; }
                Tokens++;
                if (equals(gold[i], predicted[i]))
                {
                    TokenMatch++;
                 }
                else
                {
                    exactMatch = false;
                }
            }
            if (exactMatch) { ExactMatch++; }
            MaxDistance.Increment(maxDist);
            MaxSDistance.Increment(maxSDist);
        }


        /// <summary>
        /// Use of surface-level connection ignores first and last word.
        /// </summary>
        private int FindDistance(int[] parse, int from, int to, bool withSurface)
        {
            // Breadth-first search over the tree treated as undirected: edges go to the parent and
            // to every child, plus the left and right neighbour when withSurface is set. The first
            // time the target is dequeued gives the shortest distance. A node can be queued more
            // than once before it is marked visited. The result is int.MaxValue when the target
            // cannot be reached.
            if (from == to) { return 0; }

            bool[] nodeVisited = new bool[parse.Length];
            Queue<KeyValuePair<int, int>> q = new Queue<KeyValuePair<int, int>>();
            q.Enqueue(new KeyValuePair<int, int>(from, 0));
            while (q.Count > 0)
            {
                KeyValuePair<int, int> pair = q.Dequeue();
                if (pair.Key == to) { return pair.Value; }

                nodeVisited[pair.Key] = true;

                int parent = parse[pair.Key];
                // A head of -1 marks the root and has no parent edge.
                if (parent != -1 && !nodeVisited[parent]) { q.Enqueue(new KeyValuePair<int, int>(parent, pair.Value + 1)); }

                for (int pp = 0; pp < parse.Length; pp++)
                {
                    if (parse[pp] == pair.Key && !nodeVisited[pp]) { q.Enqueue(new KeyValuePair<int, int>(pp, pair.Value + 1)); }
                }

                if (withSurface)
                {
                    if (pair.Key > 0 && !nodeVisited[pair.Key - 1]) { q.Enqueue(new KeyValuePair<int, int>(pair.Key - 1, pair.Value + 1)); }
                    if (pair.Key < parse.Length - 1 && !nodeVisited[pair.Key + 1]) { q.Enqueue(new KeyValuePair<int, int>(pair.Key + 1, pair.Value + 1)); }
                }
            }

            return int.MaxValue;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("Sentences     : {0,10}", Sentences);
            sb.AppendLine();
            sb.AppendFormat("Tokens        : {0,10}", Tokens);
            sb.AppendLine();
            // These are floating-point divisions, so a counter of zero sentences or tokens prints
            // NaN rather than throwing.
            sb.AppendFormat("ExactMatch    : {0,10} = {1,10:p}", ExactMatch, (double)ExactMatch / Sentences);
            sb.AppendLine();
            sb.AppendFormat("DepAccuracy   : {0,10} = {1,10:p}", TokenMatch, (double)TokenMatch / Tokens);
            sb.AppendLine();
            return sb.ToString();
        }

        private  string Distribution(Counter<int> c)
        {
            StringBuilder sb = new StringBuilder();
            // Each key's count is shown with its share of the counter's total. Keys are printed in
            // ascending order.
            double denom = c.Select(p => p.Value).Sum();
            foreach (var p in c.OrderBy(p => p.Key))
            {
                sb.AppendFormat("{0,20} : {1,10} = {2,10:p}", p.Key, p.Value, p.Value / denom);
                sb.AppendLine();
            }
            return sb.ToString();
        }
    }
}
