/*
 * Exercises the collection helpers and the parser beams: a merge of sorted enumerators, a table
 * searched by two integer keys, an add-only hash, two beam types run through one script, a prefix
 * trie, and a group of small containers. Each test builds its data inline and checks results
 * through public members. Only the merge test touches the disk, writing a BinaryFormatter stream
 * to a temporary file that it deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common.Collections;
using Common.Parsing.SplitMerge;
using Xunit;

namespace Tests.Foundation
{
    public class CollectionAlgorithmsTests
    {
        /// <summary>
        /// Go(file) writes items with BinaryFormatter, which requires the Serializable attribute.
        /// </summary>
        [Serializable]
        public class WordCount : IComparable<WordCount>
        {
            public string Word;
            public int Count;
            public WordCount(string w, int c) { Word = w; Count = c; }
            /// <summary>
            /// Ordering looks at Word only, so items with the same word compare equal and the merge
            /// delegate can fold them.
            /// </summary>
            public int CompareTo(WordCount other) { return string.CompareOrdinal(Word, other.Word); }
        }

        static List<IEnumerator<T>> Runs<T>(params T[][] runs)
        {
            return runs.Select(r => ((IEnumerable<T>)r).GetEnumerator()).ToList();
        }

        [Fact]
        public void MergeSortMergesSortedRunsInMemoryAndOntoAFile()
        {
            // With a null delegate, equal items are all kept (both 4s), and an empty run is
            // allowed.
            var keep = new MergeSort<int>(Runs(new[] { 1, 4, 9 }, new[] { 2, 4 }, new int[0], new[] { 0, 10 }), null);
            Assert.Equal(new[] { 0, 1, 2, 4, 4, 9, 10 }, keep.Go());

            // with a merge delegate equal items are folded into the first one
            var merge = new MergeSort<WordCount>(
                Runs(new[] { new WordCount("a", 1), new WordCount("c", 2) }, new[] { new WordCount("a", 3), new WordCount("b", 1), new WordCount("c", 1) }),
                (o1, o2) => { ((WordCount)o1).Count += ((WordCount)o2).Count; return o1; });
            string file = Path.Combine(Path.GetTempPath(), "mergesort-" + Guid.NewGuid().ToString("N"));
            merge.Go(file);
            var back = new List<string>();
#pragma warning disable SYSLIB0011
            var bf = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            using (var s = File.OpenRead(file))
                while (s.Position < s.Length)
                {
                    var wc = (WordCount)bf.Deserialize(s);
                    back.Add(wc.Word + wc.Count);
                }
#pragma warning restore SYSLIB0011
            File.Delete(file);
            Assert.Equal(new[] { "a4", "b1", "c3" }, back);
        }

        [Fact]
        public void BinarySearchTableFindsByBothKeys()
        {
            // Entries are given out of order; the table orders them by first key, then second:
            // (0,3) (0,5) (2,1) (2,7) (2,9).
            var t = new BinarySearchTable<string>(new[] {
                new Triple<int, int, string>(2, 7, "2.7"), new Triple<int, int, string>(0, 5, "0.5"),
                new Triple<int, int, string>(2, 1, "2.1"), new Triple<int, int, string>(0, 3, "0.3"),
                new Triple<int, int, string>(2, 9, "2.9") });
            string v = null;
            Assert.True(t.TryGetValue(2, 7, ref v));
            Assert.Equal("2.7", v);
            Assert.True(t.TryGetValue(0, 3, ref v));
            Assert.Equal("0.3", v);
            Assert.False(t.TryGetValue(2, 8, ref v));
            Assert.False(t.TryGetValue(1, 5, ref v));     // no entries under 1
            Assert.False(t.TryGetValue(3, 7, ref v));
            // Key 2 occupies indices 2 to 4, given as start 2 and end 5 exclusive.
            Assert.Equal(new Pair<int, int>(2, 5), t.MatchedRange(2));
            // A missing key gives an empty range at the place it would go.
            Assert.Equal(new Pair<int, int>(2, 2), t.MatchedRange(1));
            // GetItem returns the second key and value stored at that index.
            Assert.Equal(new Pair<int, string>(1, "2.1"), t.GetItem(2));
        }

        [Fact]
        public void AddOnlyHashChainsCollidingKeys()
        {
            // Built with 3 and filled with ten keys, the hash must keep keys apart that land
            // together.
            var h = new AddOnlyHash<int, string>(3);
            for (int i = 0; i < 10; i++)
                h[i] = "v" + i;
            // Assigning to an existing key replaces its value without adding a key.
            h[4] = "four";
            string s;
            Assert.True(h.TryGetValue(4, out s));
            Assert.Equal("four", s);
            Assert.Equal("v9", h[9]);
            Assert.False(h.TryGetValue(10, out s));
            // The indexer throws on a missing key, where TryGetValue returns false.
            Assert.Throws<Exception>(() => h[10]);
            // Keys come back in insertion order.
            Assert.Equal(Enumerable.Range(0, 10), h.Keys);
            h.Clear();
            Assert.Empty(h.Keys);
            Assert.False(h.TryGetValue(4, out s));
        }

        class Cand : ICandidate
        {
            public string Name;
            public float BeamScore { get; set; }
            public int Signature { get; set; }
            public Cand(string n, int sig, float score) { Name = n; Signature = sig; BeamScore = score; }
        }

        [Fact]
        public void BeamsRecombineThresholdAndKeepTheBest()
        {
            // The same script runs on both implementations: width 3 and a score ratio of 0.01.
            foreach (IBeam<Cand> beam in new IBeam<Cand>[] { new Beam<Cand>(3, 0.01f), new Beam2<Cand>(3, 0.01f) })
            {
                Cand replaced;
                bool best;
                Assert.Equal(BeamAddResult.Added, beam.Add(new Cand("A", 1, -1f), out replaced, out best));
                Assert.True(best);
                Assert.Equal(BeamAddResult.Added, beam.Add(new Cand("B", 2, -2f), out replaced, out best));
                Assert.False(best);
                // C shares A's signature and scores higher, so it takes A's place.
                Assert.Equal(BeamAddResult.RecombinedBetter, beam.Add(new Cand("C", 1, -0.5f), out replaced, out best));
                Assert.Equal("A", replaced.Name);
                Assert.Equal(BeamAddResult.Discarded, beam.Add(new Cand("D", 3, -10f), out replaced, out best)); // below best + log(0.01)
                Assert.Equal(BeamAddResult.Added, beam.Add(new Cand("E", 4, -3f), out replaced, out best));
                Assert.Equal(BeamAddResult.Added, beam.Add(new Cand("F", 5, -2.5f), out replaced, out best));
                Assert.Equal(1, beam.Prune());           // E falls off the width-3 beam
                // G shares B's signature but scores -2.2 against -2, so B stays.
                Assert.Equal(BeamAddResult.RecombinedWorse, beam.Add(new Cand("G", 2, -2.2f), out replaced, out best));
                Assert.Equal(BeamAddResult.RecombinedBetter, beam.Add(new Cand("H", 5, -1f), out replaced, out best));
                Assert.Equal("F", replaced.Name);
                // Enumeration runs from best to worst: C -0.5, H -1, B -2.
                Assert.Equal(new[] { "C", "H", "B" }, beam.Select(c => c.Name));
                Assert.Equal(3, beam.Count);
                Assert.Equal("B", beam.Worst.Name);
                Assert.Equal(-2f, beam.LowerBound);      // full: the worst score beats best + log(0.01)
            }
        }

        [Fact]
        public void PrefixTrieFindsTheLongestEntry()
        {
            // Arguments: value 0 means no entry, '-' is a character to skip and ',' a character
            // that ends a match.
            var trie = new PrefixTrie<string, int, char>(0, (k, i) => k[i], k => k.Length, v => v == 0, c => c == '-', c => c == ',');
            trie.AddEntry("new", 1);
            trie.AddEntry("new york", 2);
            trie.AddEntry("newark", 3);
            // Adding "new" again replaces its value with 4, so the count stays 3.
            trie.AddEntry("new", 4);
            Assert.Equal(3, trie.Count);

            int len, skipped;
            // Starting at index 3, "new york" (8 characters) is the longest entry even though
            // "yorkers" runs on.
            Assert.Equal(2, trie.FindLongestMatch("in new yorkers", 3, out len));
            Assert.Equal(8, len);
            Assert.Equal(4, trie.FindLongestMatch("news", 0, out len));
            Assert.Equal(3, len);
            // "ne" ends before any entry is complete, giving value 0 and length 0.
            Assert.Equal(0, trie.FindLongestMatch("ne", 0, out len));
            Assert.Equal(0, len);
            Assert.Equal(3, trie.FindLongestMatch("new-ark", 0, out len, out skipped));   // '-' is skipped but counted
            Assert.Equal(7, len);
            Assert.Equal(1, skipped);
            Assert.Equal(4, trie.FindLongestMatch("new,ark", 0, out len));               // ',' breaks the match
            Assert.Equal(3, len);
        }

        [Fact]
        public void SmallCollectionsKeepTheirContracts()
        {
            var atoms = new Atomizer<string>();
            // IDs are given in first-seen order, and the indexer also maps an ID back to its
            // string.
            Assert.Equal(new[] { 0, 1, 0, 2 }, new[] { "x", "y", "x", "z" }.Select(s => atoms[s]));
            Assert.Equal("y", atoms[1]);
            Assert.Equal(3, atoms.Count);

            var am = new Argmax<double, string>();
            Assert.True(am.Update(1.0, "a"));
            Assert.False(am.Update(1.0, "b"));                 // a tie keeps the first
            // Update also takes another Argmax and adopts its higher value.
            Assert.True(am.Update(new Argmax<double, string>(2.0, "c")));
            Assert.False(am.Update(-5.0, "d"));
            Assert.Equal("c", am.Backtrace);

            var xl = new XList<int>();
            xl.Set(new[] { 1, 2, 3 });
            xl.Set(new[] { 7 });                                // reuses the storage, forgets the tail
            xl.Add(8);
            Assert.Equal(new[] { 7, 8 }, xl);
            xl.Resize(4);
            // Resize shows the storage kept 3 from the first Set, and the new fourth slot holds 0.
            Assert.Equal(new[] { 7, 8, 3, 0 }, xl);

            // Unset indices read as the default -1; a stored 0.0 is still an entry.
            var sv = new SparseVector<double>(-1.0);
            sv[4] = 2.5;
            sv[1] = 0.0;
            Assert.Equal(-1.0, sv[2]);
            Assert.Equal(-1.0, sv[100]);
            // Pairs come back ordered by index.
            Assert.Equal(new[] { new Pair<int, double>(1, 0.0), new Pair<int, double>(4, 2.5) }, sv.KeyValuePairs);
            Assert.Equal(2, sv.Count);

            var t = new Triple<string, int, int>(null, 1, 2);
            Assert.Equal(t, new Triple<string, int, int>(null, 1, 2));
            // Equality and hashing both accept a null component.
            Assert.Equal(t.GetHashCode(), new Triple<string, int, int>(null, 1, 2).GetHashCode());

            // strings equal to a node's head stay in its tree
            var words = new List<string> { "abc", "abc" };
            words.AddRange(Enumerable.Range(0, 23).Select(i => "x" + i));
            Assert.Equal(new[] { "x5" }, new ApproxStringIndex(words).FindApproxMatches("x5", 1)[0]);

            var r = new TwoEndedRange<int>();
            // A fresh range has no bounds.
            Assert.True(r.IsInsideRange(int.MinValue));
            var r2 = r.UpdateLow(3).UpdateHigh(9);
            Assert.True(r.IsInsideRange(20));                   // updates make new ranges
            Assert.Equal(new[] { false, true, true, false }, new[] { 2, 3, 9, 10 }.Select(r2.IsInsideRange));
            Assert.True(r2.UpdateHigh(12).IsInsideRange(11));          // a higher bound widens the range, as a lower one does
            // [3, 9] with UpdateHigh(5) still accepts 7, so the bound of 9 stays.
            Assert.True(r2.UpdateHigh(5).IsInsideRange(7));
        }
    }
}
