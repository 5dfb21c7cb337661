/*
 * Maps sparse 32-bit integer keys onto dense indices 0..Count-1 in ascending unsigned-key order.
 * Each key is split into a high 16-bit bucket number and a low 16-bit value, which is kept in that
 * bucket's sorted list. Keys are added only before Complete, which fixes the structure and stores
 * each bucket's starting offset. Lookup and enumeration are only allowed after Complete, and they
 * turn a key into its offset plus its position in the bucket.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Common.Collections;
using Common.Numeric;

namespace Common.DependencyParsing
{
    public class CompactRangeMap : IEnumerable<KeyValuePair<int,int>>
    {
        /// <summary>
        /// One sorted list of low halves per high half (65536 slots). A slot stays null until a key
        /// lands in it or Complete fills it.
        /// </summary>
        internal List<ushort>[] m_elements;
        /// <summary>
        /// Filled by Complete. Entry b is the number of keys in all buckets before b, so it is the
        /// dense index of bucket b's first key.
        /// </summary>
        private int[] m_counts;

        public CompactRangeMap(int maxCountToTrack)
        {
            m_elements = new List<ushort>[65536];
            m_state = State.AddingElements;
        }

        public void Complete() { Complete(1); }
        /// <summary>
        /// Only a cutoff of 1 or less is accepted; anything larger throws before the state changes.
        /// </summary>
        public void Complete(int minimumCount)
        {
            if (minimumCount > 1) { throw new NotImplementedException("haven't finished count cutoffs yet..."); }
            m_state = State.Closed;

            int total = 0;
            m_counts = new int[0x10000];
            OneVarStats bucketSizes = new OneVarStats();
            for (int i = 0; i < 65536; i++)
            {
                // Store the running total before adding this bucket, giving an exclusive prefix
                // sum. For example, if bucket 0 holds two keys, m_counts[1] is 2.
                m_counts[i] = total;

                if (m_elements[i] == null)
                {
                    // Empty buckets get an empty list so Lookup and the enumerator can search
                    // every slot without a null check.
                    m_elements[i] = new List<ushort>();
                }
                int localCount = m_elements[i].Count();
                total += localCount;

                bucketSizes.AddItem(localCount);
            }
            Console.WriteLine("Bucket length statistics:");
            Console.WriteLine(bucketSizes.ToString());

            // Until Complete runs, m_count stays at its initial value of -1.
            m_count = total;
        }

        private enum State { AddingElements, Closed }

        private State m_state;

        private int m_count = -1;
        public int Count { get { return m_count; } }


        public void AddElement(int i)
        {
            if (m_state != State.AddingElements)
            {
                throw new InvalidOperationException("cannot add elements -- structure is closed!");
            }

            Pair<ushort,ushort> ii = Split(i);

            List<ushort> list = m_elements[ii.First];
            if (list == null)
            {
                list = m_elements[ii.First] = new List<ushort>();
            }
            // The list stays sorted and free of duplicates, so adding a key that is already
            // present does nothing.
            int j = list.BinarySearch(ii.Second);
            if (j < 0)
            {
                // must be in new index
                list.Insert(~j, ii.Second);
            }
        }

        public int Lookup(int i)
        {
            if (m_state != State.Closed)
            {
                throw new InvalidOperationException("cannot lookup mapping -- structure has not been closed!");
            }

            Pair<ushort, ushort> ii = Split(i);

            List<ushort> list = m_elements[ii.First];
            int j = list.BinarySearch(ii.Second);
            if (j < 0)
            {
                return -1;
            }
            // Dense index is the bucket offset plus the position in the bucket. With bucket 0 =
            // [5, 9] and bucket 1 = [3], key 0x00010003 maps to 2 + 0 = 2.
            return m_counts[ii.First] + j;
        }

        internal static Pair<ushort, ushort> Split(int i)
        {
            // Reinterpreting as uint keeps negative keys intact: their high half is 0x8000 or
            // more.
            uint ui = unchecked((uint)i);
            return new Pair<ushort, ushort>(unchecked((ushort)(ui >> 16)), unchecked((ushort)(ui)));
        }

        internal static int Unsplit(ushort u1, ushort u2)
        {
            // Inverse of Split. A high half of 0x8000 or more shifts into the sign bit, giving
            // back the original negative int.
            return (u1 << 16) + u2;
        }


        public IEnumerator<KeyValuePair<int, int>> GetEnumerator()
        {
            if (m_state != State.Closed)
            {
                throw new InvalidOperationException("cannot lookup mapping -- structure has not been closed!");
            }
            // Yields pairs in the same order as the dense indices: bucket by bucket, then
            // ascending low half. Values therefore run 0, 1, 2 and so on.
            for (int keyFirst = 0; keyFirst < 0x10000; keyFirst++)
            {
                ushort keyFirstU = unchecked((ushort)keyFirst);
                var valueList = m_elements[keyFirst];
                int valueBase = m_counts[keyFirst];
                for (int valueOffset = 0; valueOffset < valueList.Count; valueOffset++)
                {
                    ushort keySecond = valueList[valueOffset];

                    yield return new KeyValuePair<int, int>(Unsplit(keyFirstU, keySecond),
                                                            valueBase + valueOffset);
                }
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
