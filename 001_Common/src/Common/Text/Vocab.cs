/*
 * Keeps each string and its id in a dictionary and a list side by side: the dictionary answers
 * string-to-id, the list id-to-string. Append grows both at the next id and is what Encode and the
 * string indexer call while unlocked. The string setter can instead place a string at a chosen id.
 * Lookup, IsInVocab and the int indexer only read. Read, Write, LoadBinary and SaveBinary store
 * the list in id order, so reloading gives each string its position as id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Common.IO;

namespace Common.Text
{
    /// <summary>
    /// A two-way map between strings and dense ids 0, 1, 2, ... in the order the strings were added.
    /// While unlocked, the string indexer and Encode add an unknown string; once locked they answer Unk (-1).
    /// Lookup never adds.
    /// </summary>
    [Serializable]
    public class Vocab : IVocab
    {
        public const string BeginSymbol = "<s>";
        public const string EndSymbol = "</s>";
        const string UnkSymbol = "<UNK>";

        /// <summary>
        /// m_dict and m_list invert each other: m_list[id] is the string, and m_dict[string] is
        /// that id.
        /// </summary>
        Dictionary<string, int> m_dict = new Dictionary<string, int>();
        List<string> m_list = new List<string>();
        bool m_fLocked = false;
        /// <summary>
        /// The id answered for an unknown string, and the one the int indexer turns into
        /// "&lt;UNK&gt;"; -1 by default, below every real id.
        /// </summary>
        int m_iUnk = -1;

        public Vocab()
        {
        }

        public Vocab(bool fLocked)
        {
            m_fLocked = fLocked;
        }

        public Vocab(Vocab vCopy)
        {
            // Copies both collections, so strings added to the copy don't appear in vCopy.
            m_dict = new Dictionary<string, int>(vCopy.m_dict);
            m_list = new List<string>(vCopy.m_list);
            m_fLocked = vCopy.m_fLocked;
            m_iUnk = vCopy.m_iUnk;
        }

        public int Unk
        {
            get { return m_iUnk; }
            set { m_iUnk = value; }
        }

        public int Count
        {
            get { return m_list.Count; }
        }

        public int VocabSize
        {
            get { return m_list.Count; }
        }

        public bool Locked
        {
            get { return m_fLocked; }
        }

        public void Lock()
        {
            m_fLocked = true;
        }

        public void Unlock()
        {
            m_fLocked = false;
        }

        public void Clear()
        {
            // Clear empties the two maps but keeps the lock state and Unk as they were.
            m_dict.Clear();
            m_list.Clear();
        }

        public bool IsFactoid(int WID)
        {
            return false;
        }

        public void AddFactoids()
        {
        }

        public bool IsInVocab(string s)
        {
            return m_dict.ContainsKey(s);
        }

        public int Lookup(string s)
        {
            int i;
            if (m_dict.TryGetValue(s, out i))
                return i;
            // A missing string gives Unk whether or not the vocab is locked.
            return m_iUnk;
        }

        public int Encode(string s)
        {
            int i;
            if (m_dict.TryGetValue(s, out i))
                return i;
            // Locked: e.g. with {"a":0}, Encode("b") returns -1 and Count stays 1.
            if (m_fLocked)
                return m_iUnk;
            // Unlocked: e.g. with {"a":0,"b":1}, Encode("c") appends "c" at id 2.
            return Append(s);
        }

        /// <summary>
        /// Get: the id of s, added first while the vocab is unlocked. Set: gives s the id value.
        /// </summary>
        public int this[string s]
        {
            get { return Encode(s); }
            set
            {
                int i;
                if (m_dict.TryGetValue(s, out i))
                {
                    // Setting a string to the id it already has does nothing; any other id throws.
                    if (i != value)
                        throw new Exception("Can't remap existing vocab item!");
                    return;
                }
                if (m_fLocked)
                    throw new Exception("Vocabulary is locked; cannot add entries.");
                // Pads the list with nulls up to value: with Count 2 and value 5, ids 2 to 5 are
                // added, s goes to 5, and ids 2 to 4 stay null.
                while (m_list.Count <= value)
                    m_list.Add(null);
                m_list[value] = s;
                m_dict[s] = value;
            }
        }

        public string this[int i]
        {
            get
            {
                // Unk is checked before the list, so the default -1 prints as "<UNK>" instead of
                // indexing the list.
                if (i == m_iUnk)
                    return UnkSymbol;
                return m_list[i];
            }
        }

        /// <summary>
        /// Reads a vocab written by Write: one string a line, the line number being its id.
        /// </summary>
        public void Read(string sFile)
        {
            // Clearing first restarts ids at 0, so the nth line read (from 0) gets id n.
            Clear();
            using (StreamReader sr = new StreamReader(sFile))
            {
                string s;
                while ((s = sr.ReadLine()) != null)
                    Append(s);
            }
        }

        public void Write(string sFile)
        {
            using (StreamWriter sw = new StreamWriter(sFile))
            {
                foreach (string s in m_list)
                    sw.WriteLine(s);
            }
        }

        public void LoadBinary(SerializationBuffer sb)
        {
            Clear();
            // A count, then that many strings in id order, as SaveBinary writes them.
            int c = sb.ReadInt();
            for (int i = 0; i < c; i++)
                Append(sb.ReadString());
        }

        public void SaveBinary(SerializationBuffer sb)
        {
            sb.WriteInt(m_list.Count);
            foreach (string s in m_list)
                sb.WriteString(s);
        }

        int Append(string s)
        {
            // The new id is the current count, which keeps ids dense while only Append grows the
            // list.
            int i = m_list.Count;
            m_list.Add(s);
            m_dict[s] = i;
            return i;
        }
    }
}
