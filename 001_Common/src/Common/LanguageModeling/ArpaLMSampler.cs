/*
 * Loads an ARPA-format backoff n-gram model into a trie held in parallel arrays, then samples
 * sentences from it. The constructor must call ChompHeader, GetNGramCounts and ReadNGrams in that
 * order. The counts size the arrays, and then each n-gram becomes one node. Nodes are numbered in
 * file order: node 0 is the root, unigrams come next, then bigrams, and so on. Probabilities and
 * backoffs are stored as natural logs. GenerateSentence feeds a sliding context to GenerateRandom.
 * GenerateRandom walks from the longest matching context down to unigrams and applies the backoff
 * weight at each step down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Common.Collections;
using Common.Text;

namespace Common.LanguageModeling
{
    public class ArpaLMSampler
    {
        /// <summary>
        /// Seeded in the constructor, so the same file and seed give the same sequence of
        /// sentences.
        /// </summary>
        protected System.Random m_random;

        protected IVocab m_vocab = new Common.Text.Vocab();

        /// <summary>
        /// Indexed by node, it holds the vocab id of the last word of that node's n-gram. It is
        /// sized to hold every n-gram plus the root.
        /// </summary>
        protected int[] m_rgiLabels;
        /// <summary>
        /// Indexed by node, for nodes of every order but the highest. The children of node k are
        /// the nodes from m_rgiFirstChild[k] up to, but not including, m_rgiFirstChild[k + 1], or
        /// up to m_rgiLabels.Length for the last node. While loading, -1 marks a node whose start
        /// is not yet known.
        /// </summary>
        protected int[] m_rgiFirstChild;
        protected float[] m_rgfLogprobs;
        /// <summary>
        /// Natural-log backoff weight, kept for the same nodes as m_rgiFirstChild; it stays zero
        /// where the file gives none.
        /// </summary>
        protected float[] m_rgfBackoffs;
        
        /// <summary>
        /// Number of n-grams of each order, with index 0 holding unigrams; its Count is the model
        /// order.
        /// </summary>
        protected List<int> m_liCounts = new List<int>();

        /// <summary>
        /// Next node number handed out by AddNgram; it starts at 1 because node 0 is the root.
        /// </summary>
        private int m_iNextNode = 1;

        protected float LastResortLogprob = (float)Math.Log(1e-99);
        /// <summary>
        /// Converts ARPA log10 values to natural logs: -1 in the file becomes about -2.303.
        /// </summary>
        protected float MultLog10ToLn = (float)Math.Log(10);


        public ArpaLMSampler(string sFilename, int iSeed)
        {
            m_vocab = new Vocab();
            m_vocab.Encode(""); // Vocab ids start at 0, the root node's: give unigram node i the id i
            m_random = new Random(iSeed);
            using (StreamReader sr = new StreamReader(sFilename))
            {
                ChompHeader(sr);
                GetNGramCounts(sr);
                ReadNGrams(sr);
            }
            m_vocab.Lock();
        }

        /// <summary>
        /// Starts from a context of order - 1 &lt;s&gt; ids and samples words until &lt;/s&gt; is
        /// drawn. It returns the words without either boundary token. After each draw ShiftLeft
        /// runs and the new word goes into the last slot of the context.
        /// </summary>
        public List<int> GenerateSentence()
        {
            int[] rgiI = new int[m_liCounts.Count - 1];
            for (int iI = 0; iI < m_liCounts.Count-1; iI++)
            {
                rgiI[iI] = m_vocab["<s>"];
            }
            List<int> liResult = new List<int>();
            while (true)
            {
                int iNext = GenerateRandom(rgiI);
                if (iNext == m_vocab["</s>"])
                    return liResult;
                liResult.Add(iNext);
                Common.Utils.Statics.ShiftLeft(rgiI);
                rgiI[rgiI.Length - 1] = iNext;
            }
        }

        /// <summary>
        /// Returns a vocab id sampled from the backoff distribution for context rgi. One uniform
        /// draw is spent across the candidates in order: children of the full context node, then
        /// children of ever shorter suffixes, then all unigrams. Each word is counted only at the
        /// longest context where it appears. If the draw is not used up by the end, the whole loop
        /// restarts with a fresh draw.
        /// </summary>
        public int GenerateRandom(int[] rgi)
        {
            for (; ; )
            {
                Dictionary<int, bool> hsiOutputs = new Dictionary<int, bool>();
                double dProb = m_random.NextDouble();
                for (int i = 0; i < rgi.Length; i++)
                {
                    // i = 0 is the whole context, and each larger i drops one more of the oldest
                    // words. A context missing from the model adds no candidates and applies no
                    // backoff.
                    int iNode = FindNode(rgi, i, rgi.Length - i);
                    if (iNode == -1)
                        continue;
                    int iFirstChild = m_rgiFirstChild[iNode];
                    int iEnd = m_rgiLabels.Length;
                    if (iNode + 1 < m_rgiFirstChild.Length)
                        iEnd = m_rgiFirstChild[iNode + 1];
                    for (int iC = iFirstChild; iC < iEnd; iC++)
                    {
                        // This word was already offered by a longer context.
                        if (hsiOutputs.ContainsKey(m_rgiLabels[iC]))
                            continue;

                        hsiOutputs[m_rgiLabels[iC]] = true;
                        double dAdding = Math.Exp(m_rgfLogprobs[iC]);

                        if (dProb <= dAdding)
                        {
                            return m_rgiLabels[iC];
                        }
                        dProb -= dAdding;
                    }
                    // Dividing the remainder by the backoff weight is the same as scaling the
                    // shorter context's probabilities by it. Example: a draw of 0.5 minus children
                    // of 0.2 and 0.1 leaves 0.2, and a weight of 0.4 turns that into 0.5.
                    dProb /= Math.Exp(m_rgfBackoffs[iNode]);
                }
                // Unigram nodes are 1 through the unigram count.
                for (int iOneGram = 1; iOneGram < m_liCounts[0] + 1; iOneGram++)
                {
                    if (hsiOutputs.ContainsKey(m_rgiLabels[iOneGram]))
                        continue;
                    hsiOutputs[m_rgiLabels[iOneGram]] = true;
                    double dAdding = Math.Exp(m_rgfLogprobs[iOneGram]);
                    if (dProb <= dAdding)
                    {
                        return m_rgiLabels[iOneGram];
                    }
                    dProb -= dAdding;
                }
            }
        }

        public IVocab Vocab
        {
            get { return m_vocab; }
        }

        /// <summary>
        /// Skips everything before the \data\ line; reaching end of file without finding it is an
        /// error.
        /// </summary>
        private void ChompHeader(StreamReader sr)
        {
            string sCur;
            while ((sCur = sr.ReadLine()) != null)
            {
                if (sCur == "\\data\\")
                    break;
            }
            if (sCur == null)
                throw new Exception("Empty or invalid arpa file!");
        }

        /// <summary>
        /// Reads ngram N=count lines up to the first blank line, then sizes the arrays. iTotal
        /// counts the root plus every n-gram. iTotalNodes leaves out the highest order, whose nodes
        /// never have children. Example: counts 10, 20, 30 give 61 and 31.
        /// </summary>
        private void GetNGramCounts(StreamReader sr)
        {
            int iTotal = 1;
            int iTotalNodes = 1;
            int iLastCount = 0;
            for (; ; )
            {
                string sCur = ReadLine(sr);
                if (sCur.Trim().Length == 0)
                    break;
                int iCount = GetNGramCount(sCur, m_liCounts.Count + 1);
                iTotal += iCount;
                iTotalNodes += iLastCount;
                iLastCount = iCount;
                m_liCounts.Add(iCount);
            }
            m_rgfBackoffs = new float[iTotalNodes];
            m_rgfLogprobs = new float[iTotal];
            m_rgiLabels = new int[iTotal];
            m_rgiFirstChild = new int[iTotalNodes];
        }

        /// <summary>
        /// Parses a line such as ngram 2=20 into 20, and requires the orders to appear as 1, 2, 3
        /// and so on.
        /// </summary>
        private int GetNGramCount(string sLine, int N)
        {
            if (!sLine.StartsWith("ngram "))
                throw new Exception("Invalid ngram counts line " + sLine);
            string[] rgsParts = sLine.Substring(6).Split('=');
            if (rgsParts.Length != 2)
                throw new Exception("Invalid ngram counts line " + sLine);
            if (int.Parse(rgsParts[0]) != N)
                throw new Exception("Expecting " + N + "-grams; instead got " + rgsParts[0]);
            return int.Parse(rgsParts[1]);
        }

        /// <summary>
        /// Loads each order's section in turn, so every parent node exists before its children.
        /// Nodes still marked -1 at the end have no children; pointing them at m_rgiLabels.Length
        /// gives them empty ranges.
        /// </summary>
        private void ReadNGrams(StreamReader sr)
        {
            for (int iN = 0; iN < m_liCounts.Count; iN++)
            {
                foreach (XList<string> xls in NGrams(sr, iN))
                {
                    AddNgram(iN + 1, xls);
                }
            }
            for (int iNode = m_rgiFirstChild.Length - 1; iNode > 0 && m_rgiFirstChild[iNode] == -1; iNode--)
                m_rgiFirstChild[iNode] = m_rgiLabels.Length;
            if (ReadLine(sr) != "\\end\\")
                throw new Exception("Expecting \\end\\");
        }

        /// <summary>
        /// Yields the tokens of each line of one section. The same XList is refilled for every
        /// line, so each item must be used before the next one is requested. The header must name
        /// order iN + 1, and the section must end with a blank line.
        /// </summary>
        private IEnumerable<XList<string>> NGrams(StreamReader sr, int iN)
        {
            string sFirst = ReadLine(sr);
            string sExpected = string.Format("\\{0}-grams:", iN + 1);
            if (sFirst != sExpected)
                throw new Exception("Expecting line " + sExpected + "; got line " + sFirst);
            XList<string> xls = new XList<string>();
            for (int iGram = 0; iGram < m_liCounts[iN]; iGram++)
            {
                xls.Set(Common.Text.WhitespaceTokenize.Tokens(ReadLine(sr)));
                yield return xls;
            }
            ReadEmptyLine(sr);
        }

        /// <summary>
        /// Appends one n-gram as the next node. Its tokens are a log10 probability, iN words and an
        /// optional log10 backoff. For higher orders, the first child seen for a parent sets the
        /// parent's start. Any childless nodes still at -1 just before that parent get the same
        /// start, which gives them empty ranges.
        /// </summary>
        private void AddNgram(int iN, XList<string> xls)
        {
            float fLogProb = float.Parse(xls[0]);
            if (xls.Count == iN + 2)
            {
                float fLogBackoff = float.Parse(xls[xls.Count - 1]);
            }

            int iThisNode = m_iNextNode++;
            if (iN == 1)
            {
                if (m_vocab[xls[1]] != iThisNode)
                    throw new Exception("uh oh... things don't match...");
            }
            else
            {
                // The parent is the node for the first iN - 1 words.
                int iParent = FindParent(iN - 1, xls);
                if (m_rgiFirstChild[iParent] == -1)
                {
                    // we will need to update the parents and/or grandparent of this node to take account
                    // of the first child.  but we don't need to update grandparent, because i added this node
                    // in the lexicographically-ordered lm text file.
                    for (int iPar = iParent; iPar > 0 && m_rgiFirstChild[iPar] == -1; )
                        m_rgiFirstChild[iPar--] = iThisNode;
                } 
            }
            m_rgiLabels[iThisNode] = m_vocab[xls[iN]];
            m_rgfLogprobs[iThisNode] = float.Parse(xls[0]) * MultLog10ToLn;
            if (xls.Count == iN + 2)
            {
                m_rgfBackoffs[iThisNode] = float.Parse(xls[iN + 1]) * MultLog10ToLn;
                // Nodes that can have children start at -1 until a child, or the pass at the end
                // of loading, sets them.
                m_rgiFirstChild[iThisNode] = -1;
            }
            else if (iN < m_liCounts.Count)
                m_rgiFirstChild[iThisNode] = -1;
        }

        /// <summary>
        /// Walks down from the unigram node of the first word through words 2 to iN. A prefix
        /// missing from the model is an error.
        /// </summary>
        private int FindParent(int iN, XList<string> xls)
        {
            int iCur = (int)m_vocab[xls[1]];
            for (int i = 2; i <= iN; i++)
            {
                int iVocabId = (int)m_vocab[xls[i]];
                int iNext = FindChild(iCur, iVocabId);
                if (iNext == -1)
                {
                    throw new Exception("couldn't find parent!");
                }
                else
                {
                    iCur = iNext;
                }
            }
            return iCur;
        }

        private int FindNode(int[] rgi)
        {
            return FindNode(rgi, 0, rgi.Length);
        }

        /// <summary>
        /// Returns the node for the iLength words starting at iOffset, using the first word's vocab
        /// id as its unigram node number. Returns -1 if that id is negative or if any step has no
        /// matching child.
        /// </summary>
        private int FindNode(int[] rgi, int iOffset, int iLength)
        {
            int iCurNode = rgi[iOffset];
            if (iCurNode < 0)
                return -1;
            for (int iOff = 1; iOff < iLength; iOff++)
            {
                iCurNode = FindChild(iCurNode, rgi[iOffset + iOff]);
                if (-1 == iCurNode)
                    return -1;
            }
            return iCurNode;
        }

        /// <summary>
        /// Binary search on labels within the node's child range. It relies on each node's children
        /// lying in ascending vocab-id order, and returns -1 if the id is not found.
        /// </summary>
        private int FindChild(int iCurNode, int iVocabId)
        {
            int iFirstChild = m_rgiFirstChild[iCurNode];
            int iLastChild = iCurNode + 1 < m_rgiFirstChild.Length ? m_rgiFirstChild[iCurNode + 1] : m_rgiLabels.Length;
            while (iFirstChild < iLastChild)
            {
                int iMid = iFirstChild + (iLastChild - iFirstChild) / 2;
                int iCmp = iVocabId - m_rgiLabels[iMid];
                if (iCmp == 0)
                    return iMid;
                if (iCmp < 0)
                    iLastChild = iMid;
                else
                    iFirstChild = iMid + 1;
            }
            return -1;
        }

        private void ReadEmptyLine(StreamReader sr)
        {
            string s = sr.ReadLine();
            if (s == null)
                throw new Exception("Expecting empty line; instead found EOF!");
            if (s.Trim().Length != 0)
                throw new Exception("Expecting empty line; instead found " + s);
        }

        /// <summary>
        /// Any read past the end of the file throws.
        /// </summary>
        private string ReadLine(StreamReader sr)
        {
            string s = sr.ReadLine();
            if (s == null)
                throw new Exception("Expecting empty line; instead found EOF!");
            return s;
        }
    }
}
