/*
 * Merges several enumerators, each expected to be sorted already, into one ordered stream. A
 * priority queue holds one pending element per input, tagged with that input's index. Without a
 * merge delegate, every element is yielded. With one, runs of equal elements collapse into the
 * first, and the delegate is called on it with each later duplicate. The enumerators are consumed
 * as the merge advances.
 */
using System;
using System.Collections.Generic;

namespace Common.Collections
{
    public class MergeSort<T> where T: IComparable<T>
    {
        public delegate object MergeDelegate(object o1, object o2);

        private List<System.Collections.Generic.IEnumerator<T>> m_Collections;
        private int m_c;
        private bool m_fKeepDuplicates;
        private MergeDelegate m_Mergeinto;
        public MergeSort(List<System.Collections.Generic.IEnumerator<T>> E, MergeDelegate method)
        {
            m_Collections = E;
            m_c = E == null ? 0 : E.Count;
            m_Mergeinto = method;
            m_fKeepDuplicates = m_Mergeinto == null;
        }

        public System.Collections.Generic.IEnumerable<T> Go()
        {
            // A single input is passed through unchanged, and its duplicates are not merged.
            if (m_c == 1)
            {
                while (m_Collections[0].MoveNext())
                {
                    yield return m_Collections[0].Current;
                }
            }
            if (m_c > 1)
            {
                var q = new PriorityQueue<Pair<int,T>>(new SecondPairComparer<int, T>(false));

                for (int i = 0; i < m_c; i++)
                {
                    if (m_Collections[i].MoveNext())
                    {
                        q.Enqueue(new Pair<int,T>(i, m_Collections[i].Current));
                    }
                }

                bool fValid = false;
                T prev = default(T);
                while (q.Count > 0)
                {
                    var curr = q.Dequeue();
                    T c = curr.Second;

                    if (m_fKeepDuplicates)
                    {
                        yield return c;
                    }
                    else
                    {
                        if (!fValid)
                        {
                            prev = c;
                            fValid = true;
                        }
                        else
                        {
                            // Duplicates are detected only against the held element, so they must
                            // be adjacent in merged order. The delegate's return value is
                            // discarded, and the later element is dropped.
                            if (prev.CompareTo(c) == 0)
                            {
                                m_Mergeinto((object)prev, (object)c);
                            }
                            else
                            {
                                yield return prev;
                                prev = c;
                            }
                        }
                    }
                    
                    // Refills the queue from the input the dequeued element came from, keeping at
                    // most one pending element per input.
                    int item = curr.First;
                    if (m_Collections[item].MoveNext())
                    {
                        q.Enqueue(new Pair<int, T>(item, m_Collections[item].Current));
                    }
                }
                // The last held element is still pending after the loop, so it is emitted here.
                if (!m_fKeepDuplicates & fValid)
                {
                    yield return prev;
                }
            }
        }

        public void Go(string filename)
        {
            // Writes each merged element to a newly created or truncated file as consecutive
            // BinaryFormatter records.
            System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter =
                new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();

            using (System.IO.Stream file = System.IO.File.Open(filename, System.IO.FileMode.Create))
            {
                foreach (var o in Go())
                {
                    formatter.Serialize(file, o);
                }
            }
        }
    }


}
