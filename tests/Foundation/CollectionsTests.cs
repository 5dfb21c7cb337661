/*
 * Exercises the shared collection types. Pair must work as a dictionary key by value.
 * PriorityQueue must order items under its default comparer and under a reversed one. HashTrie
 * must number its nodes, look them up, and survive a save and load. FixedSizePrioQueue keeps only
 * the best items, and Counter counts and merges. Each fact builds its own instances, so the facts
 * share no state.
 */
using System.Collections.Generic;
using System.IO;
using Common.Collections;
using Xunit;

namespace Tests.Foundation
{
    public class CollectionsTests
    {
        [Fact]
        public void PairIsADictionaryKeyByValue()
        {
            var d = new Dictionary<Pair<string, int>, int>();
            d[new Pair<string, int>("a", 1)] = 7;

            // new string('a', 1) is a separate string instance, so this lookup succeeds only if
            // Pair compares and hashes its parts by value. A null first part must hash without
            // throwing and match nothing.
            Assert.True(d.ContainsKey(new Pair<string, int>(new string('a', 1), 1)));
            Assert.False(d.ContainsKey(new Pair<string, int>("a", 2)));
            Assert.False(d.ContainsKey(new Pair<string, int>(null, 1)));
        }

        [Fact]
        public void PriorityQueueDequeuesGreatestFirst()
        {
            var q = new PriorityQueue<int>();
            foreach (int i in new[] { 5, 1, 9, 3, 9, 7 })
                q.Enqueue(i);
            // Top looks at the greatest item without removing it. Both 9s are dequeued later, so
            // equal items are kept rather than merged.
            Assert.Equal(9, q.Top);
            var order = new List<int>();
            // TryDequeue returns false once the queue is empty, which ends the loop.
            while (q.TryDequeue(out int x))
                order.Add(x);
            Assert.Equal(new[] { 9, 9, 7, 5, 3, 1 }, order);

            // A reversed comparer, as FileEnum/ChunkVQ/MergeSort use for merging ascending streams.
            var rq = new PriorityQueue<Pair<double, int>>(new FirstPairComparer<double, int>(false));
            // With false, the comparer on First makes the smallest value come out first.
            foreach (double d in new[] { 2.5, -1.0, 8.0, 0.0 })
                rq.Add(new Pair<double, int>(d, 0));
            var rorder = new List<double>();
            while (rq.Count > 0)
                rorder.Add(rq.Dequeue().First);
            Assert.Equal(new[] { -1.0, 0.0, 2.5, 8.0 }, rorder);
        }

        [Fact]
        public void HashTrieNumbersNodesDenselyUnderRootMinusOne()
        {
            var ht = new HashTrie();
            // Root and Nil are negative, so neither can clash with node ids, which start at 0.
            Assert.Equal(-1, ht.Root);
            Assert.Equal(-2, ht.Nil);

            int a = ht.Add(ht.Root, 10);
            int ab = ht.Add(a, 20);
            int sep = ht.Add(ab, -1);           // -1 is a valid label (PhraseAlignmentModel's separator)
            Assert.Equal(new[] { 0, 1, 2 }, new[] { a, ab, sep });
            // Adding an existing (parent, label) edge returns its node instead of creating one.
            // Max stays 3, the number of nodes made.
            Assert.Equal(a, ht.Add(ht.Root, 10)); // get, not create
            Assert.Equal(3, ht.Max);
            Assert.Equal(ab, ht.Walk(a, 20));
            Assert.Equal(sep, ht.Walk(ab, -1));
            Assert.Equal(ht.Nil, ht.Walk(a, 99));
            Assert.Equal(ht.Nil, ht.Walk(ht.Nil, 10)); // walking on from Nil stays Nil
            Assert.Equal(ht.Root, ht.Parent(a));
            Assert.Equal(20, ht.Label(ab));

            // LanguageModel keeps id 0 as its own root: SetNext(1) reserves it.
            var lm = new HashTrie();
            // After SetNext(1), numbering starts at 1, so id 0 can serve as a parent without ever
            // being handed out.
            lm.SetNext(1);
            Assert.Equal(1, lm.Add(0, 5));
            Assert.Equal(1, lm.Walk(0, 5));
            // A Nil label walked from Nil also gives Nil.
            Assert.Equal(lm.Nil, lm.Walk(lm.Nil, lm.Nil));

            // Load rebuilds the lookup, and reads no further than Save wrote.
            var sw = new StringWriter();
            // A line is written after Save's output, so the check at 78 shows Load stops exactly
            // where Save ended.
            ht.Save(sw);
            sw.WriteLine("after");
            var loaded = new HashTrie();
            var sr = new StringReader(sw.ToString());
            loaded.Load(sr);
            Assert.Equal("after", sr.ReadLine());
            Assert.Equal(sep, loaded.Walk(loaded.Walk(loaded.Walk(loaded.Root, 10), 20), -1));
            // The loaded trie goes on numbering at 3, so Load restores the next free id as well as
            // the edges.
            Assert.Equal(3, loaded.Add(loaded.Root, 11));
        }

        [Fact]
        public void FixedSizePrioQueueKeepsTheBest()
        {
            // With room for 3, enqueueing six values keeps 9, 8 and 7. Enumeration runs from best
            // to worst.
            var q = new FixedSizePrioQueue<int>(3);
            foreach (int i in new[] { 4, 8, 1, 9, 2, 7 })
                q.Enqueue(i);
            Assert.Equal(3, q.Count);
            Assert.Equal(new[] { 9, 8, 7 }, new List<int>(q));
            Assert.Equal(9, q.PeekAtBest());
            Assert.Equal(7, q.PeekAtWorst());
            Assert.Equal(9, q.PopBest());
            Assert.Equal(8, q.PopBest());

            // With capacity 0, every enqueued item is dropped.
            var none = new FixedSizePrioQueue<int>(0);
            none.Enqueue(1);
            Assert.True(none.IsEmpty);
        }

        [Fact]
        public void CounterIncrementReturnsTheNewCount()
        {
            var c = new Counter<string>();
            // Increment returns the count after adding. The step defaults to one.
            Assert.Equal(1, c.Increment("a"));
            Assert.Equal(2, c.Increment("a"));
            Assert.Equal(7, c.Increment("b", 7));
            Assert.Equal(2, c.GetCount("a"));
            // Reading a missing key gives 0 and does not add the key, as ContainsKey then shows.
            Assert.Equal(0, c.GetCount("zzz"));
            Assert.False(c.ContainsKey("zzz"));

            var other = new Counter<string>();
            other.Increment("a", 5);
            other.Increment("b", 1);
            other.Increment("c", 3);
            // CombineMax keeps the larger count per key: a is max(2, 5) = 5, b is max(7, 1) = 7,
            // and c, absent before, takes 3.
            c.CombineMax(other);
            Assert.Equal(5, c["a"]);
            Assert.Equal(7, c["b"]);
            Assert.Equal(3, c["c"]);
        }
    }
}
