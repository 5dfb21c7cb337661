/*
 * Builds a table from each source phrase to its list of target phrases, without repeats. The table
 * can be filled from symbol strings, from the operations of derivations, from a stream of
 * operations, or from a file. MonoDecoder then looks up each source span with GetTranslations. All
 * inputs pass through the private Add, which creates the list for a new source and counts only
 * pairs not already in it. The same vocabulary both parses strings into phrases and prints them
 * back when the table is written.
 */
using System.Collections.Generic;
using System.IO;
using Common.Collections;
using Common.IO;
using Common.Text;

namespace Common.Morph
{
    /// <summary>
    /// The phrase pairs a MonoDecoder may use: for each source phrase, its target phrases in the order they were
    /// first seen. The file form is one "source symbols TAB target symbols" line per pair.
    /// </summary>
    public class TranslationTable : ITranslationTable
    {
        IVocab m_voc;
        /// <summary>
        /// Lists are only appended to, never shrunk, so m_iCount always equals the sum of all list
        /// lengths.
        /// </summary>
        Dictionary<Phrase, List<Phrase>> m_table = new Dictionary<Phrase, List<Phrase>>();
        int m_iCount;

        public TranslationTable(IVocab v)
        {
            m_voc = v;
        }

        /// <summary>
        /// The number of distinct phrase pairs.
        /// </summary>
        public int Count
        {
            get { return m_iCount; }
        }

        public void Add(string sSrc, string sTgt)
        {
            // Both strings are read with m_voc, the vocabulary WriteToFile later prints them with.
            Add(new Phrase(sSrc, m_voc), new Phrase(sTgt, m_voc));
        }

        void Add(Phrase pSrc, Phrase pTgt)
        {
            List<Phrase> l;
            if (!m_table.TryGetValue(pSrc, out l))
            {
                l = new List<Phrase>();
                m_table.Add(pSrc, l);
            }
            // A repeated pair is ignored and not counted. The check scans the list, so its cost
            // grows with the number of targets already stored for that source.
            if (!l.Contains(pTgt))
            {
                l.Add(pTgt);
                m_iCount++;
            }
        }

        /// <summary>
        /// Adds the operations of the derivations and returns how often each phrase pair occurs in them.
        /// </summary>
        public Dictionary<Pair<Phrase, Phrase>, int> LoadFromDerivations(List<Derivation> ldDerivs)
        {
            Dictionary<Pair<Phrase, Phrase>, int> counts = new Dictionary<Pair<Phrase, Phrase>, int>();
            foreach (TransOp op in Derivation.MTU_Stream(ldDerivs))
            {
                // No-op operations are neither counted nor added to the table.
                if (op.IsNoOp())
                    continue;
                Pair<Phrase, Phrase> pair = new Pair<Phrase, Phrase>(op.SourcePhrase, op.TargetPhrase);
                int c;
                // For a pair not yet seen, TryGetValue leaves c at 0, so its first occurrence
                // stores 1.
                counts.TryGetValue(pair, out c);
                counts[pair] = c + 1;
                Add(pair.First, pair.Second);
            }
            return counts;
        }

        /// <summary>
        /// The derivations all of whose operations occur at least iMinCount times.
        /// </summary>
        public static List<Derivation> PruneDerivationList(Dictionary<Pair<Phrase, Phrase>, int> counts,
                                                           List<Derivation> ldDerivs, int iMinCount)
        {
            List<Derivation> ldRet = new List<Derivation>();
            foreach (Derivation d in ldDerivs)
            {
                bool bKeep = true;
                foreach (TransOp op in d.Ops())
                {
                    int c;
                    // A derivation is dropped if any non-no-op operation's pair is missing from
                    // counts or falls below iMinCount. For example, with iMinCount 2, a pair seen
                    // once removes every derivation that uses it.
                    if (!op.IsNoOp() && (!counts.TryGetValue(new Pair<Phrase, Phrase>(op.SourcePhrase, op.TargetPhrase), out c) || c < iMinCount))
                        bKeep = false;
                }
                if (bKeep)
                    ldRet.Add(d);
            }
            return ldRet;
        }

        public void LoadFromOpStream(IEnumerable<TransOp> ops)
        {
            foreach (TransOp op in ops)
            {
                if (!op.IsNoOp())
                    Add(op.SourcePhrase, op.TargetPhrase);
            }
        }

        public IEnumerable<Phrase> GetTranslations(Phrase pSrc)
        {
            List<Phrase> l;
            if (m_table.TryGetValue(pSrc, out l))
                return l;
            // An unknown source phrase yields an empty sequence, so the decoder adds no extension
            // for that span.
            return new Phrase[0];
        }

        public void WriteToFile(string sFile)
        {
            using (TextWriter tw = new StreamWriter(sFile))
            {
                // Lines come out in the dictionary's enumeration order, one line per stored pair.
                foreach (KeyValuePair<Phrase, List<Phrase>> kv in m_table)
                    foreach (Phrase pTgt in kv.Value)
                        tw.WriteLine("{0}\t{1}", kv.Key.PrettyPrint(m_voc), pTgt.PrettyPrint(m_voc));
            }
        }

        public void ReadFromFile(string sFile)
        {
            foreach (string sLine in FileEnum.GetLines(sFile))
            {
                string[] rgs = sLine.Split('\t');
                // A line without a tab passes an empty target string, and any text after a second
                // tab is dropped.
                Add(rgs[0], rgs.Length > 1 ? rgs[1] : "");
            }
        }
    }
}
