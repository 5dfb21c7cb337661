/*
 * Wraps an n-gram model held in native memory behind a handle, reached through P/Invoke calls into
 * NgramLMAPI.dll, and scores token sequences with it. Each constructor loads the model and builds
 * m_Voc2LMVoc, which maps the caller's vocab ids to ids in the vocabulary file read alongside the
 * model. NGramLogprob translates ids through that map and asks the native side for a probability.
 * It adds a log out-of-vocabulary penalty when the predicted word has no model id. Dispose
 * releases the native model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Common.LanguageModeling
{
    public class BinaryLM : ILanguageModel, IDisposable
    {
        [DllImport("NgramLMAPI.dll", EntryPoint = "NewLM", CharSet = CharSet.Ansi)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        private static extern IntPtr _NewLM(int o);

        [DllImport("NgramLMAPI.dll", EntryPoint = "OpenLM", CharSet = CharSet.Ansi)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        private static extern void _OpenLM(IntPtr p, string lm_name, string v_name);

        [DllImport("NgramLMAPI.dll", EntryPoint = "GetProb", CharSet = CharSet.Ansi)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        private static extern double _GetProb(IntPtr p, int[] wids, int len);

        [DllImport("NgramLMAPI.dll", EntryPoint = "DeleteLM", CharSet = CharSet.Ansi)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        private static extern double _DeleteLM(IntPtr p);

        [DllImport("NgramLMAPI.dll", EntryPoint = "GetOrder", CharSet = CharSet.Ansi)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        private static extern int _GetOrder(IntPtr p);

        /// <summary>
        /// Static pass-throughs to the native entry points; the IntPtr is the handle returned by
        /// NewLM.
        /// </summary>
        static public System.IntPtr NewLM(int o)
        {
            return _NewLM(o);
        }

        static public void OpenLM(System.IntPtr p, string lm_name, string v_name)
        {
            _OpenLM(p, lm_name, v_name);
        }

        static public double GetProb(System.IntPtr p, int[] wids, int len)
        {
            return _GetProb(p, wids, len);
        }

        static public double DeleteLM(System.IntPtr p)
        {
            return _DeleteLM(p);
        }

        static public int GetOrder(System.IntPtr p)
        {
            return _GetOrder(p);
        }


        public LMTokenType LMTokenType
        {
            get;
            set;
        }

        /// <summary>
        /// Native model handle, passed on every scoring call and every NGramOrder read.
        /// </summary>
        IntPtr m_pLM= IntPtr.Zero;

        /// <summary>
        /// Stored as a natural log so it can be added directly to log probabilities.
        /// </summary>
        protected double m_dLogOOVPenalty;

        protected Common.Text.IVocab m_Vocab;
        protected Common.Text.Vocab m_LMVocab;

        /// <summary>
        /// Indexed by the caller's vocab id; each entry is the model's vocab id for the same token.
        /// </summary>
        protected List<int> m_Voc2LMVoc;

        
        /// <summary>
        /// Frees the native model that m_pLM refers to.
        /// </summary>
        public void Dispose()
        {
            DeleteLM(m_pLM);
        }

 
        public string BeginBoundaryMarker { get { return "<s>"; } }
        public string EndBoundaryMarker { get { return "</s>"; } }

        public int BeginBoundaryMarkerID { get { return m_Vocab[BeginBoundaryMarker]; } }
        public int EndBoundaryMarkerID   { get { return m_Vocab[EndBoundaryMarker]; } }

        /// <summary>
        /// Queried from the native model on every access.
        /// </summary>
        public int NGramOrder { get { return GetOrder(m_pLM); } }
        /// <summary>
        /// Setting 0.001 stores ln 0.001, about -6.9; the getter turns the stored value back into a
        /// probability.
        /// </summary>
        public double OOVPenalty { get { return Math.Exp(m_dLogOOVPenalty); } set { m_dLogOOVPenalty = Math.Log(value); } }
        
        public bool IsTokenOOV(string s) { return !m_Vocab.IsInVocab(s); }

        public int LongestKnownContextSuffix(int[] rgi) { return LongestKnownContextSuffix(rgi, 0, rgi.Length); }

        /// <summary>
        /// Always reports the whole span as known context, without consulting the model.
        /// </summary>
        public int LongestKnownContextSuffix(int[] rgi, int iStart, int iLen)
        {
            return iLen;
        }

        public double NGramProbability(ICollection<string> isToks) { return Math.Exp(NGramLogprob(isToks)); }

        public double NGramProbability(int[] iiToks) { return Math.Exp(NGramLogprob(iiToks)); }

        public double NGramProbability(int[] iiToks, int iOffset, int iLength) { return Math.Exp(NGramLogprob(iiToks, iOffset, iLength)); }
        
        public double NGramLogprob(int[] ngram) { return NGramLogprob(ngram, 0, ngram.Length); }

        /// <summary>
        /// Scores the last of the iLength ids given the ones before it, as a natural log; iLength
        /// must be at least 1. Context ids outside the map become model id 0 with no charge. The
        /// predicted id pays the OOV penalty when it lies outside the map or maps to 0. The native
        /// result is treated as a probability, and its log is added to any penalty.
        /// </summary>
        public double NGramLogprob(int[] ngram, int iOffset, int iLength)
        {
            int iNGramLen = 0;
            int[] rgiTokens = new int[iLength];
            int i = iOffset;
            for (; i < iOffset+iLength-1; i++)
            {
                if (ngram[i] < 0 || ngram[i] >= m_Voc2LMVoc.Count)
                {
                    rgiTokens[iNGramLen]=0;
                }
                else
                {
                    rgiTokens[iNGramLen] = m_Voc2LMVoc[ngram[i]];
                }
                iNGramLen++;
            }

            double dSum = 0;

            if (ngram[i] < 0 || ngram[i] >= m_Voc2LMVoc.Count)
            {
                rgiTokens[iNGramLen] = 0;
                dSum += m_dLogOOVPenalty;
            }
            else
            {
                rgiTokens[iNGramLen] = m_Voc2LMVoc[ngram[i]];
                if (rgiTokens[iNGramLen] == 0)
                {
                    dSum += m_dLogOOVPenalty;
                }
            }

            return dSum + Math.Log(GetProb(m_pLM, rgiTokens, iNGramLen + 1));
        }

        /// <summary>
        /// Tokens missing from the vocabulary become -1, which NGramLogprob treats as out of range.
        /// </summary>
        public double NGramLogprob(ICollection<string> ngram)
        {
            int[] rgi = new int[ngram.Count];
            int iOffset = 0;
            foreach (string s in ngram)
                rgi[iOffset++] = m_Vocab.IsInVocab(s) ? m_Vocab[s] : -1;
         
            return NGramLogprob(rgi);
        }

        public Common.Text.IVocab Vocab { get { return m_Vocab; } }

        /// <summary>
        /// Bulk scoring is not offered; both bulkLoad overloads throw.
        /// </summary>
        public bool canBulk { get { return false; } }

        public void bulkLoad(ICollection<int[]> ngramList, out double[] probs)
        {
            throw new Exception("not implemented");
        }

        public void bulkLoad(ICollection<string[]> ngramList, out double[] probs)
        {
            throw new Exception("not implemented");
        }

        public void FlushCache()
        {
        }

        public void FlushVocabMap() { }

        String m_ContextId = "BinaryLm_CId";
        public String ContextId { get { return m_ContextId; } set { m_ContextId = value; } }

        /// <summary>
        /// Loads the native model and reads the model's vocabulary file. For each id of v it
        /// records the id that the file gives the same token, so ids from v can be passed straight
        /// to NGramLogprob.
        /// </summary>
        public BinaryLM(string sLMFileName, int nOrder, string sVocab, Common.Text.IVocab v)
        {
            m_pLM = LoadLM(sLMFileName, nOrder);
            m_LMVocab = new Common.Text.Vocab();
            m_LMVocab.Read(sVocab);
            m_Vocab = v;
            m_Voc2LMVoc = new List<int>();
            for (int i = 0; i < v.VocabSize; i++)
            {
                int tokID = m_LMVocab.Lookup(v[i]);
                m_Voc2LMVoc.Add(tokID);
            }
        }

        /// <summary>
        /// Creates the native model for the given order and opens the file, passing an empty vocab
        /// name.
        /// </summary>
        public static IntPtr LoadLM(string sLMFilename, int nOrder)
        {
            IntPtr p = NewLM(nOrder);
            OpenLM(p, sLMFilename, "");
            return p;
        }

        public String DebugString { get; set; }

        /// <summary>
        /// Uses the model's own vocabulary, so the map is the identity.
        /// </summary>
        public BinaryLM(string sLMFileName, int nOrder, string sVocab)
        {
            m_pLM = LoadLM(sLMFileName, nOrder);
            m_LMVocab = new Common.Text.Vocab();
            m_LMVocab.Read(sVocab);
            m_Vocab = m_LMVocab;
            m_Voc2LMVoc = new List<int>();
            for (int i = 0; i < m_LMVocab.Count; i++)
            {
                m_Voc2LMVoc.Add(i);
            }
        }

        /// <summary>
        /// Sums log probabilities over a whole sequence, using a window of NGramOrder ids. The
        /// first NGramOrder - 1 tokens only fill the context and are not scored. Example with order
        /// 3 and tokens a b c d: the window starts as a b, then a b c is scored, the window shifts,
        /// and b c d is scored, giving two terms.
        /// </summary>
        public double GetNGramLogprob(ICollection<string> ngram)
        {
            int[] rgi = new int[ngram.Count];
            int iOffset = 0;
            foreach (string s in ngram)
                rgi[iOffset++] = m_Vocab.IsInVocab(s) ? m_Vocab[s] : -1;

            int[] rgiWindow = new int[NGramOrder];
            double dSum = 0;
            int iPrefixLen = Math.Min(rgi.Length, NGramOrder - 1);
            for (iOffset = 0; iOffset < iPrefixLen; iOffset++)
            {
                rgiWindow[iOffset] = rgi[iOffset];
            }
            for (iOffset = iPrefixLen; iOffset < rgi.Length; iOffset++)
            {
                rgiWindow[NGramOrder - 1] = rgi[iOffset];
                double dLogprob = NGramLogprob(rgiWindow);
                dSum += dLogprob;
                Common.Utils.Statics.ShiftLeft(rgiWindow);
            }
            return dSum;
        }
    }
}
