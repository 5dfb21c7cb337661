/*
 * Loads an ARPA-style n-gram language model into a HashTrie. Each trie node index is also the
 * index into parallel payload lists that hold natural-log probabilities and backoffs, either as
 * floats or as byte codes resolved through a VQ codebook. The class answers backoff-smoothed
 * log-probability queries and can write the model back out. Loading runs ChompHeader, then
 * GetNGramCounts (which sizes the payload lists and sets m_BackoffCount), then ReadNGrams, which
 * takes each order's lines from NGrams and stores them with AddNgram. The static ReadArpaTxt
 * reuses these parsing steps to stream records as OneNGram objects without building a trie, while
 * queries map caller word IDs to the model's own vocabulary through m_vmap, where -1 marks an
 * unknown word.
 */
namespace Common.LanguageModeling {
    using Common.Collections;
    using Common.Text;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Diagnostics.Contracts;
    using System.IO;
    using System.Security;
    using System.Linq;
    using Common.Utils;
    using Common.IO;
    using System.Text;
    using System.Globalization;

    using Common.Numeric;

    /// <summary>
    /// Payload lists are indexed by trie node index; only indices below m_BackoffCount have a
    /// backoff slot, and that region is sized to the total count of every order except the highest.
    /// </summary>
    public class ArpaLM : ILanguageModel, IDisposable {
        /// <summary>
        /// When false, DebugWriteLine returns without logging anything.
        /// </summary>
        public bool DebuggingOutput = false;
        private string m_ContextId = "ArpaLM_CId";

        public LMTokenType LMTokenType { get; set; }

        public string ContextId { get { return m_ContextId; } set { m_ContextId = value; } }
        /// <summary>
        /// One record streamed by ReadArpaTxt: either a header holding per-order counts in
        /// ngramItems, or a single entry whose probability and backoff stay as the raw log10 text
        /// from the file.
        /// </summary>
        public class OneNGram {
            public int[] ngramItems;
            public string[] wordseq;
            public string log10p;
            public string log10b;

            public bool fHeader;
            /// <summary>
            /// Set by ReadArpaTxt: fBackoff is false where the backoff column is not needed
            /// (highest order, or last word is the end symbol), and fProb is false for entries made
            /// only of the begin symbol.
            /// </summary>
            public bool fBackoff=true;
            public bool fProb=true;

            public OneNGram(bool isHeader) { fHeader = isHeader; }

            /// <summary>
            /// A header renders one "ngram i=count" line per order with i as the zero-based array
            /// index; an entry renders probability, words and, only when fBackoff is set, the
            /// backoff, otherwise leaving a trailing space.
            /// </summary>
            public override string ToString() {
                string sValue = "";
                if (fHeader) {
                    string[] rgsValue = new string[ngramItems.Length];
                    for (int i = 0; i < ngramItems.Length; i++)
                        rgsValue[i] = string.Format("ngram {0}={1}", i, ngramItems[i]);
                    sValue = String.Join(Environment.NewLine, rgsValue);
                } else {
                    sValue = String.Format("{0} {1} {2}", log10p, String.Join(" ", wordseq), fBackoff ? log10b : "");
                }
                return sValue;
            }
        }
        /// <summary>
        /// Uses &lt;s&gt; and &lt;/s&gt; as the begin and end boundary symbols.
        /// </summary>
        public static IEnumerable<OneNGram> ReadArpaTxt(string sFilename) {
            return ReadArpaTxt(sFilename, "<s>", "</s>");
        }
        /// <summary>
        /// Lazy iterator: nothing is opened until enumeration starts, so errors surface as
        /// exceptions while enumerating. The first record yielded is a header, followed by every
        /// entry in file order, unigrams first.
        /// </summary>
        public static IEnumerable<OneNGram> ReadArpaTxt(string sFilename, string beginSym, string endSym) {
            // When the begin and end symbols are the same, the single boundary unigram must keep
            // both its probability and its backoff, so the special cases below are relaxed for it.
            bool fUnifiedBE = (beginSym == endSym);
            // Optional sidecar with the same path but a .header extension, e.g. model.arpa gives
            // model.header, whose first line can supply the counts.
            string sFilenameHD = Path.ChangeExtension(sFilename, ".header");
            OneNGram hd_external = null;
            OneNGram h = null;
            try {
                if (File.Exists(sFilenameHD)) {
                    // The first token is the order and the line must hold exactly order + 2
                    // tokens; counts start at the third token, so "3 x 10 20 30" gives counts 10,
                    // 20, 30 and the second token is skipped.
                    string[] sHeaderItems = WhitespaceTokenize.TokenizeToArray(File.ReadAllLines(sFilenameHD)[0]);
                    int orderfromheader = int.Parse(sHeaderItems[0], CultureInfo.InvariantCulture);
                    if (sHeaderItems.Length != orderfromheader + 2) {
                        throw new Exception();
                    }
                    h = new OneNGram(true);
                    h.ngramItems = new int[orderfromheader];
                    for (int i = 0; i < orderfromheader; i++)
                        h.ngramItems[i] = int.Parse(sHeaderItems[i + 2], CultureInfo.InvariantCulture);
                    hd_external = h;
                    Logger.WriteLine("{0} used", sFilenameHD);
                }
            } catch (Exception) {
                // do nothing; try another way to load the header
            }
            // Any failure above (empty file, bad number, wrong token count) leaves hd_external
            // null, so the counts are taken from the main file instead.
            if (hd_external != null) {
                yield return hd_external;
            }

            // The ArpaLM instance serves only for its parsing helpers and line counters; no trie
            // or payloads are filled.
            using (var sr = GZHelper.OpenReaderMaybeGZ(sFilename, Encoding.Unicode)) {
                ArpaLM tmp = new ArpaLM();
                tmp.ChompHeader(sr);
                // With fAlloc false no payload lists are allocated; li is the instance's own count
                // list, not a copy.
                var li = tmp.GetNGramCounts(sr, false);
                if (li != null && li.Count > 0) {
                    if (hd_external == null) { // no header file success..
                        h = new OneNGram(true);
                        h.ngramItems = li.ToArray();
                        hd_external = h;
                        yield return hd_external;
                    } else { // count override
                        // Replacing LiCounts makes NGrams expect the sidecar's number of lines per
                        // order instead of the file's.
                        tmp.LiCounts = new List<int>(hd_external.ngramItems);
                    }
                }

                if (hd_external == null) {
                    throw new Exception("missing header");
                }

                // MaxOrder lets NGrams recognize the next section header, or \end\ after the last
                // order, as a premature end.
                var Order = h.ngramItems.Length;
                tmp.MaxOrder = Order;

                for (var iOrd = 1; iOrd <= Order; iOrd++) {
                    var iRead = 0;
                    foreach (var xls in tmp.NGrams(sr, iOrd - 1)) {
                        // A line must hold the probability plus iOrd words, optionally followed by
                        // a backoff; e.g. a bigram line has 3 or 4 tokens.
                        if (xls.Count != iOrd + 1 && xls.Count != iOrd + 2) {
                            Logger.WriteLine("Line({0}): ilegal line", tmp.LinesRead);
                            Logger.WriteLine("Input line = {0}", tmp.CurrentLine);
                            Logger.WriteLine("{0} {1}-grams read so far", iRead, iOrd);
                            throw new System.Exception();
                        }
                        iRead++;
                        OneNGram ng = new OneNGram(false);
                        ng.wordseq = new string[iOrd];
                        for (int i = 1; i <= iOrd; i++) {
                            ng.wordseq[i - 1] = xls[i];
                        }
                        ng.log10p = xls[0];
                        if (xls.Count == iOrd + 2) {
                            ng.log10b = xls[iOrd + 1];
                        } else { // add default backoff as 0
                            ng.log10b = "0";
                        }
                        // Removing every begin symbol and finding nothing left means the entry is
                        // only <s>: "<s>" yields false while "<s> the" yields true.
                        bool is_prob_needed = string.Join(" ", ng.wordseq).Replace(beginSym, "").Trim().Length > 0;
                        if (fUnifiedBE && (!is_prob_needed) && iOrd == 1) {
                            is_prob_needed = true;
                        }
                        ng.fProb = is_prob_needed;
                        // Highest-order entries never need a backoff, and an entry ending in the
                        // end symbol cannot serve as a context for a longer n-gram.
                        bool is_bo_needed = iOrd < Order;
                        if (is_bo_needed) {
                            is_bo_needed = (ng.wordseq[iOrd - 1] != endSym);
                            if (!is_bo_needed && fUnifiedBE && (iOrd == 1)) {
                                is_bo_needed = true;
                            }
                        }
                        ng.fBackoff = is_bo_needed;
                        yield return ng;
                    }
                }

                string sLine;
                // After the last order the next nonblank line must be \end\; NextNonBlankLine has
                // already trimmed it.
                tmp.NextNonBlankLine(sr, out sLine);
                if (sLine == null || sLine != "\\end\\") {
                    throw new Exception("Expecting \\end\\");
                }
            }
        }

        /// <summary>
        /// Reads until a line with non-whitespace content or end of stream, returning that line
        /// trimmed (null at end) and the number of lines consumed, blank ones included, so callers
        /// can add it to iLine.
        /// </summary>
        private int NextNonBlankLine(StreamReader sr, out string sLine) {
            sLine = null;
            int iCount = 0;
            do {
                sLine = sr.ReadLine();
                if (sLine == null) {
                    break;
                }
                iCount++;
                sLine = sLine.Trim();
            } while (sLine.Length <= 0);
            return iCount;
        }

        /// <summary>
        /// Leaves the trie and payloads empty; ReadArpaTxt uses such an instance only for parsing.
        /// </summary>
        public ArpaLM() {
        }

        /// <summary>
        /// Loads with a fresh outside vocabulary and no codebook, so payloads are stored as floats.
        /// </summary>
        public ArpaLM(string sFilename)
            : this(sFilename, new Vocab(), null) {
        }

        /// <summary>
        /// A non-empty VQCodebook switches storage to byte codes: each stored value is an index
        /// into m_vq.CODEBOOK, and the file's numeric columns must then parse as bytes rather than
        /// log10 numbers.
        /// </summary>
        public ArpaLM(string sFilename, IVocab vOutside, string VQCodebook)
        {
            m_vq = null;
            if (!string.IsNullOrEmpty(VQCodebook))
            {
                m_vq = new VQ1();
                int bitVQ = m_vq.ReadCodebook(VQCodebook);
                // A negative bit count from ReadCodebook signals that the codebook could not be
                // loaded.
                if (bitVQ < 0)
                {
                    throw new Exception("Load LM VQcodebook failed");
                }
                Logger.WriteLine("LM VQ {0}({1}) read.", VQCodebook, bitVQ);
            }

            m_vocabOutside = vOutside;
            m_vocabInside = new Vocab();
            // The mapper translates the caller's vocabulary IDs to IDs of the inside vocabulary,
            // which is filled while n-grams are read.
            m_vmap = new VocabMapper(m_vocabOutside, m_vocabInside);

            // The three reads must run in this order: each consumes the stream up to where the
            // next expects to start, and GetNGramCounts must size the payload lists before
            // ReadNGrams writes into them. StreamReader detects a byte order mark, so UTF-16 files
            // from WriteModel read back.
            using (StreamReader sr = new StreamReader(sFilename)) {
                // Read in the header.
                ChompHeader(sr);

                // Read in NGram counts.
                GetNGramCounts(sr, true);

                // Read the ngrams.
                ReadNGrams(sr);
            }

            // Once we've read in the model, lock the inside vocabulary so that
            // the addition of other LMs won't result in additions to the
            // vocabulary.
            m_vocabInside.Lock();
        }

        /// <summary>
        /// Builds a new trie from alm's and new count and payload lists, so SetRawLogprob and
        /// SetRawBackoff on the copy leave alm's lists alone; the vocabularies, mapper and codebook
        /// are shared objects, and m_BackoffCount is taken from the copied backoff list's length.
        /// </summary>
        public ArpaLM(ArpaLM alm) {
            // hash trie stuff
            m_ht = new HashTrie(alm.m_ht);

            // vocab stuff
            m_vocabInside = alm.m_vocabInside;
            m_vocabOutside = alm.m_vocabOutside;

            // vocab mapper
            m_vmap = alm.m_vmap;

            // NGram info
            m_liCounts = new List<int>(alm.m_liCounts);
            m_vq = alm.m_vq;

            if (alm.m_vq != null)
            {
                m_iLogprobs = new List<byte>(alm.m_iLogprobs);
                m_iBackoffs = new List<byte>(alm.m_iBackoffs);

                m_BackoffCount = m_iBackoffs.Count;
            }
            else
            {
                m_rgfLogprobs = new List<float>(alm.m_rgfLogprobs);
                m_rgfBackoffs = new List<float>(alm.m_rgfBackoffs);

                m_BackoffCount = m_rgfBackoffs.Count;
            }
            // Once we've read in the model, lock the inside vocabulary so that
            // the addition of other LMs won't result in additions to the
            // vocabulary.
            m_vocabInside.Lock();
        }

        /// <summary>
        /// Forwards to the mapper's Flush when a mapper exists; a copied model shares its mapper
        /// with the source.
        /// </summary>
        public void FlushVocabMap() {
            if (m_vmap != null) {
                m_vmap.Flush();
            }
        }

        /// <summary>
        /// Writes UTF-16 text in three parts: descriptive header, counts recomputed from the trie,
        /// then every order followed by \end\.
        /// </summary>
        public void WriteModel(string sFilename) {
            using (StreamWriter sw = new StreamWriter(sFilename, false, Encoding.Unicode)) {
                WriteHeader(sw);
                WriteNGramCounts(sw);
                WriteNGrams(sw);
            }
        }

        /// <summary>
        /// Calls to this method are dropped unless ARPA_DEBUG is defined; it rereads a written file
        /// and checks each line against the in-memory values through CheckNGrams.
        /// </summary>
        [Conditional("ARPA_DEBUG")]
        private void ReloadAndRecheckModel(string sFilename) {
            Logger.WriteLine("ARPA_DEBUG");
            using (StreamReader sr = new StreamReader(sFilename)) {
                // Read in the header.
                ChompHeader(sr);

                // Read in NGram counts.
                SkipPastNGramCounts(sr);

                // Read the ngrams.
                CheckNGrams(sr);
            }
        }

        public void Dispose() {
        }

        #region ILanguageModel Members
        public string BeginBoundaryMarker {
            get {
                return "<s>";
            }
        }

        /// <summary>
        /// The ID comes from the outside vocabulary, matching the IDs callers pass to the query
        /// methods.
        /// </summary>
        public int BeginBoundaryMarkerID {
            get {
                return m_vocabOutside[BeginBoundaryMarker];
            }
        }

        public string EndBoundaryMarker {
            get {
                return "</s>";
            }
        }

        public int EndBoundaryMarkerID {
            get {
                return m_vocabOutside[EndBoundaryMarker];
            }
        }

        /// <summary>
        /// Number of orders listed in the header counts, e.g. 3 for a trigram model.
        /// </summary>
        public int NGramOrder {
            get {
                return m_liCounts.Count;
            }
        }

        /// <summary>
        /// Stored as a natural log so queries can add it; e.g. setting 0.5 stores about -0.693, and
        /// the default 0 means a factor of 1.
        /// </summary>
        public double OOVPenalty {
            get {
                return Math.Exp(m_LogOOVPenalty);
            }
            set {
                m_LogOOVPenalty = Math.Log(value);
            }
        }

        /// <summary>
        /// Checks the model's inside vocabulary by word text, so a word the caller's vocabulary
        /// knows can still be OOV here.
        /// </summary>
        public bool IsTokenOOV(string s) {
            // What should it mean to have an OOV for a non-word-based model?
            // (also anyone with a nontrivial vocabulary inside has to deal
            // with these kind of issues, too).  Can we generalize this model
            // to get such a thing?
            return !m_vocabInside.IsInVocab(s);
        }

        public int LongestKnownContextSuffix(int[] rgi) {
            return LongestKnownContextSuffix(rgi, 0, rgi.Length);
        }

        /// <summary>
        /// Tries suffixes of the span from longest to shortest and returns the length of the first
        /// one found at a trie index no greater than m_BackoffCount, i.e. a possible context. E.g.
        /// for "a b c" where only "b c" qualifies it returns 2, and it returns 0 when none does.
        /// </summary>
        public int LongestKnownContextSuffix(int[] rgi, int iOffset, int iLen) {
            for (int i = 0; i < iLen; i++) {
                int j = m_ht.Root;
                for (int k = i; k < iLen; k++) {
                    // Caller IDs pass through m_vmap to become inside-vocabulary labels before
                    // walking the trie.
                    j = m_ht.Walk(j, m_vmap[rgi[k + iOffset]]);
                    if (k == m_ht.Nil) {
                        // Didn't find it
                        break; // i
                    }//if
                }//for-k
                if (j != m_ht.Nil && j <= m_BackoffCount) {
                    // found.
                    return iLen - i;
                }
            }//for-i
            return 0;
        }

        /// <summary>
        /// Converts the natural-log result of NGramLogprobWithStat to a probability with exp.
        /// </summary>
        public double NGramProbabilityWithStat(int[] iiToks, int iOffset, int iLength, out int backoffType) {
            return Math.Exp(NGramLogprobWithStat(iiToks, iOffset, iLength, out backoffType));
        }

        /// <summary>
        /// Uses the same backoff walk as NGramLogprob and also reports in backoffType how many
        /// words of the matched n-gram were found, or 0 when the predicted word is OOV or nothing
        /// matched.
        /// </summary>
        public double NGramLogprobWithStat(
            int[] ngram,
            int iOffset,
            int iLength,
            out int backoffType)
        {
            double logprob = 0;
            bool fOOV = false;
            backoffType = 0;
            // always add OOV penalty
            if (m_vmap[ngram[iOffset + iLength - 1]] == -1) {
                logprob += m_LogOOVPenalty;
                fOOV = true;
                backoffType = 0; // means OOV
            }

            // Each pass drops one more leading word: start i uses the context ngram[i..last-1], so
            // the last pass has an empty context and looks the predicted word up as a unigram from
            // the root.
            for (int i = iOffset; i < iOffset + iLength; i++) {
                int stackTop = m_ht.Root;
                for (int j = i; j < iOffset + iLength - 1; j++) {
                    stackTop = m_ht.Walk(stackTop, m_vmap[ngram[j]]);
                }

                int endHere;
                if (stackTop != m_ht.Nil) {
                    // Extending the found context by the predicted word succeeds only if this
                    // exact n-gram has a trie node.
                    endHere = m_ht.Walk(stackTop, m_vmap[ngram[iOffset + iLength - 1]]);
                    if (endHere != m_ht.Nil) {
                        double cand;
                        if (m_vq == null) {
                            cand = m_rgfLogprobs[endHere];
                        } else {
                            cand = m_vq.CODEBOOK[m_iLogprobs[endHere]];
                        }
                        // Values at or below -98 are treated as missing, so the search backs off
                        // to a shorter context instead of returning them.
                        if (cand > -98) { // this is for VQ codebook issue
                            logprob += cand;
                            if (!fOOV) {
                                // E.g. a trigram span matched at i = iOffset gives 3, while a
                                // match only at the unigram gives 1.
                                backoffType = iOffset + iLength - i;
                            } else {
                                backoffType = 0;
                            }
                            return logprob;
                        }
                    }
                    // A context that was found but cannot predict the word adds its backoff before
                    // the shorter context is tried; the root and nodes at or beyond m_BackoffCount
                    // have none. E.g. with no trigram "a b c", a backoff of -0.5 for "a b" and a
                    // logprob of -1.2 for "b c" give -1.7.
                    if (stackTop != m_ht.Root && stackTop < m_BackoffCount) {
                        if (m_vq == null) {
                            logprob += m_rgfBackoffs[stackTop];
                        } else {
                            logprob += m_vq.CODEBOOK[m_iBackoffs[stackTop]];
                        }
                    }
                }
            }
            // Reached only when even the unigram is missing: adds ln(1e-99), about -227.96, to any
            // penalty and backoffs gathered so far.
            return LastResortLogprob + logprob;
        }

        public double NGramProbability(ICollection<string> isToks) {
            return Math.Exp(NGramLogprob(isToks));
        }

        public double NGramProbability(int[] iiToks) {
            return Math.Exp(NGramLogprob(iiToks));
        }

        public double NGramProbability(int[] iiToks, int iOffset, int iLength) {
            return Math.Exp(NGramLogprob(iiToks, iOffset, iLength));
        }

        public double NGramLogprob(int[] ngram) {
            return NGramLogprob(ngram, 0, ngram.Length);
        }

        /// <summary>
        /// Note: OOV case has no n-gram of its own: it gets the last-resort logprob, the OOV penalty and its context's backoffs
        /// </summary>
        /// <param name="ngram"></param>
        /// <param name="iOffset"></param>
        /// <param name="iLength"></param>
        /// <returns></returns>
        public double NGramLogprob(int[] ngram,
                                   int iOffset,
                                   int iLength) {
            double logprob = 0;
            // always add OOV penalty
            if (m_vmap[ngram[iOffset + iLength - 1]] == -1) {
                logprob += m_LogOOVPenalty;
            }

            for (int i = iOffset; i < iOffset + iLength; i++) {
                int stackTop = m_ht.Root;
                for (int j = i; j < iOffset + iLength - 1; j++) {
                    stackTop = m_ht.Walk(stackTop, m_vmap[ngram[j]]);
                }

                int endHere;
                if (stackTop != m_ht.Nil) {
                    endHere = m_ht.Walk(stackTop, m_vmap[ngram[iOffset + iLength - 1]]);
                    if (endHere != m_ht.Nil) {
                        // Unlike NGramLogprobWithStat there is no -98 cutoff here, so any stored
                        // value ends the search, however low.
                        double fff = m_vq == null ? m_rgfLogprobs[endHere] : m_vq.CODEBOOK[m_iLogprobs[endHere]];
                        logprob += fff;
                        return logprob;
                    }
                    // Backoffs accumulate across shrinking contexts until some suffix n-gram is
                    // found.
                    if (stackTop != m_ht.Root && stackTop < m_BackoffCount) {
                        logprob += m_vq == null ? m_rgfBackoffs[stackTop] : m_vq.CODEBOOK[m_iBackoffs[stackTop]];
                    }
                }
            }

            return LastResortLogprob + logprob;
        }

        private void DebugWriteLine(string s) {
            if (!DebuggingOutput) {
                return;
            }
            Logger.WriteLine(s);
        }

        private string NGramToString(int[] ngram) {
            return NGramToString(ngram, 0, ngram.Length);
        }

        /// <summary>
        /// IDs are looked up in the inside vocabulary directly, without m_vmap, so they must
        /// already be inside IDs.
        /// </summary>
        private string NGramToString(int[] ngram, int iOffset, int iLen) {
            StringBuilder sb = new StringBuilder();
            for (int i = iOffset; i < iOffset + iLen; i++) {
                if (i != iOffset) {
                    sb.Append(' ');
                }
                sb.Append(m_vocabInside[ngram[i]]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Words are looked up in the outside vocabulary and then scored through the ID path, which
        /// maps them to inside IDs via m_vmap.
        /// </summary>
        public double NGramLogprob(ICollection<string> ngram) {
            int[] rgi = new int[ngram.Count];
            int i = 0;
            foreach (string sWord in ngram) {
                rgi[i++] = m_vocabOutside.Lookup(sWord);
            }
            return NGramLogprob(rgi);
        }

        public IVocab Vocab {
            get {
                return m_vocabOutside;
            }
        }

        #endregion

        #region ILanguageModel Bulk Members

        /// <summary>
        /// Bulk loading is not supported, and both bulkLoad overloads throw.
        /// </summary>
        public bool canBulk {
            get {
                return false;
            }
        }

        public void bulkLoad(ICollection<int[]> ngramList, out double[] probs) {
            throw new Exception("not implemented");
        }

        public void bulkLoad(ICollection<string[]> ngramList, out double[] probs) {
            throw new Exception("not implemented");
        }

        #endregion

        #region IClearCache Members

        /// <summary>
        /// No cache is kept, so there is nothing to flush.
        /// </summary>
        public void FlushCache() {
        }
        #endregion

        // Messin' about for pruning and stuff.  Sorry.
        public bool TryGetRawLogprob(int[] rgi, int iOffset, int iLength, out float fLogprob) {
            // IDs are used as inside-vocabulary labels without mapping. A missing path, an index
            // past the list or a stored 0.0 (the fill value for unset slots) all return false, so
            // a genuine logprob of exactly 0 also reads as absent.
            fLogprob = 0.0f;
            int iStackTop = m_ht.Root;
            for (int i = iOffset; i < iOffset + iLength; i++) {
                iStackTop = m_ht.Walk(iStackTop, rgi[i]);
                if (iStackTop == m_ht.Nil) {
                    return false;
                }
            }
            if (iStackTop >= m_rgfLogprobs.Count || m_rgfLogprobs[iStackTop] == 0.0) {
                return false;
            }
            fLogprob = m_rgfLogprobs[iStackTop];
            return true;
        }

        /// <summary>
        /// Same lookup as TryGetRawLogprob but on the backoff list; nodes at or past its length
        /// have no backoff.
        /// </summary>
        public bool TryGetRawBackoff(int[] rgi, int iOffset, int iLength, out float fBackoff) {
            fBackoff = 0.0f;
            int iStackTop = m_ht.Root;
            for (int i = iOffset; i < iOffset + iLength; i++) {
                iStackTop = m_ht.Walk(iStackTop, rgi[i]);
                if (iStackTop == m_ht.Nil) {
                    return false;
                }
            }
            if (iStackTop >= m_rgfBackoffs.Count || m_rgfBackoffs[iStackTop] == 0.0) {
                return false;
            }
            fBackoff = m_rgfBackoffs[iStackTop];
            return true;
        }

        /// <summary>
        /// Creates any missing trie nodes along the path and grows the float list with 0.0 until
        /// the node index fits, so an n-gram can be added after loading.
        /// </summary>
        public void SetRawLogprob(
            int[] rgi,
            int iOffset,
            int iLength,
            float fLogprob) {
            int stackTop = m_ht.Root;
            for (int i = iOffset; i < iOffset + iLength; i++) {
                stackTop = m_ht.Add(stackTop, rgi[i]);
            }
            while (m_rgfLogprobs.Count <= stackTop) {
                m_rgfLogprobs.Add(0.0f);
            }
            m_rgfLogprobs[stackTop] = fLogprob;
        }

        /// <summary>
        /// Grows the backoff list the same way, but m_BackoffCount is not changed, so the query
        /// methods still read backoffs only below the boundary set at load time.
        /// </summary>
        public void SetRawBackoff(
            int[] rgi,
            int iOffset,
            int iLength,
            float fBackoff) {
            int stackTop = m_ht.Root;
            for (int i = iOffset; i < iOffset + iLength; i++) {
                stackTop = m_ht.Add(stackTop, rgi[i]);
            }
            while (m_rgfBackoffs.Count <= stackTop) {
                m_rgfBackoffs.Add(0.0f);
            }
            m_rgfBackoffs[stackTop] = fBackoff;
        }

        /// <summary>
        /// Skips every line up to and including the exact line \data\, so free text before it, such
        /// as the lines WriteHeader emits, is ignored; reaching end of stream first throws.
        /// </summary>
        void ChompHeader(StreamReader sr) {
            string sLine = null;
            while ((sLine = sr.ReadLine()) != null) {
                iLine++;
                if (sLine == "\\data\\") {
                    break;
                }
            }
            if (sLine == null) {
                throw new Exception("Empty or invalid arpa file!");
            }
            sCurrentLine = sLine;
        }

        /// <summary>
        /// The descriptive lines are free text for human readers; only the final \data\ line
        /// matters when the file is read back.
        /// </summary>
        private void WriteHeader(StreamWriter sw) {
            sw.WriteLine("This is a {0}-gram language model", NGramOrder);
            sw.WriteLine("Written on {0}", DateTime.Now);
            sw.WriteLine("Written by DORROVIK NLP C# language modeling tool");
            sw.WriteLine("Assembly full name: {0}", typeof(ArpaLM).Assembly.FullName);
            sw.WriteLine("Original encoding: {0}", sw.Encoding);
            sw.WriteLine("0xFEFF character (for identifying current encoding)");
            sw.WriteLine();
            sw.WriteLine("How to interpret:");
            sw.WriteLine();
            sw.WriteLine("The file begins with a count of n-gram keys; then each key is listed, one per line.");
            sw.WriteLine("Each n-gram key has two pieces of information available: logprob and backoff");
            sw.WriteLine("The line format looks like this:");
            sw.WriteLine();
            sw.WriteLine("  <prob> <word>( <word>)*[ <backoff>]");
            sw.WriteLine();
            sw.WriteLine("That is, we have a prob, followed by one or more words, optionally followed by a backoff.");
            sw.WriteLine("Each item in the line is whitespace delimited.");
            sw.WriteLine("If the backoff is missing, its value is implicitly zero.");
            sw.WriteLine();
            sw.WriteLine("To calculate a prob, we use the following formula:");
            sw.WriteLine();
            sw.WriteLine("p(w_i | w_(i-k+1)..w_(i-1)) = ");
            sw.WriteLine("  if key <w_(i-k+1)..w_i> exists:");
            sw.WriteLine("    prob(<w_(i-k+1)..w_i>)");
            sw.WriteLine("  if key <w_(i-k+1)..w_(i-1)> exists:");
            sw.WriteLine("    backoff(<w_(i-k+1)..w_i>) * p(w_i | w_(i-k+2)..w_(i-1))");
            sw.WriteLine("  else:");
            sw.WriteLine("    p(w_i | w_(i-k+2)..w_(i-1))");
            sw.WriteLine();
            sw.WriteLine("Note that numbers are stored in log10 format; in practice, we add, not multiply.");
            sw.WriteLine();
            sw.WriteLine();
            sw.WriteLine(@"\data\");
        }

        /// <summary>
        /// Called only by the debug recheck; consumes the count lines without recording them.
        /// </summary>
        private void SkipPastNGramCounts(StreamReader sr) {
            while (!sr.ReadLine().Trim().StartsWith(@"\1-grams:"))
                ;
        }

        /// <summary>
        /// Reads "ngram N=count" lines up to the \1-grams: header, which it also consumes, and
        /// appends the counts to m_liCounts. E.g. counts 10, 20, 30 give m_BackoffCount 30 and 61
        /// logprob slots, one beyond the 60 n-grams. The lists are allocated only when fAlloc is
        /// set.
        /// </summary>
        private List<int> GetNGramCounts(StreamReader sr, bool fAlloc) {
            string sLine;
            int i = 0;
            int iNewBackoffCount = 0;
            int iPrevBackoffCount = 0;
            for (; ; ) {
                iLine += NextNonBlankLine(sr, out sLine);
                sCurrentLine = sLine;
                if (sLine == null) {
                    throw new Exception("Looking for ngram 1=!");
                }
                if (sLine.StartsWith(@"\1-grams:")) {
                    break;
                }
                int cNGram = this.GetNGramCount(sLine, m_liCounts.Count + 1);
                i += cNGram;
                // Adding the previous order's count one step late leaves the highest order out of
                // the backoff total.
                iNewBackoffCount += iPrevBackoffCount;
                iPrevBackoffCount = cNGram; // this is order facing
                m_liCounts.Add(cNGram);
            }
            if (fAlloc) {
                if (m_vq == null) { // fall back to floats
                    m_rgfBackoffs = new List<float>(iNewBackoffCount);
                    for (int j = 0; j < iNewBackoffCount; j++) {
                        m_rgfBackoffs.Add(0.0f);
                    }
                    m_rgfLogprobs = new List<float>(i + 1);
                    for (int j = 0; j <= i; j++) {
                        m_rgfLogprobs.Add(0.0f);
                    }
                } else { // use integer instead
                    m_iBackoffs = new List<byte>(iNewBackoffCount);
                    for (int j = 0; j < iNewBackoffCount; j++) {
                        m_iBackoffs.Add(0);
                    }
                    m_iLogprobs = new List<byte>(i + 1);
                    for (int j = 0; j <= i; j++) {
                        m_iLogprobs.Add(0);
                    }
                }
            }
            m_BackoffCount = iNewBackoffCount;
            return m_liCounts;
        }

        /// <summary>
        /// E.g. "ngram 2=500" with N 2 returns 500; a missing "=" or an order number other than N
        /// throws.
        /// </summary>
        private int GetNGramCount(string sLine, int N) {
            if (!sLine.StartsWith("ngram ")) {
                throw new Exception("Invalid ngram counts line " + sLine);
            }
            string[] rgs = sLine.Substring(6).Split(new char[] { '=' });
            if (rgs.Length != 2) {
                throw new Exception("Invalid ngram counts line " + sLine);
            }
            if (int.Parse(rgs[0]) != N) {
                throw new Exception("Expecting " + N + "-grams; instead got " + rgs[0]);
            }
            return int.Parse(rgs[1]);
        }

        /// <summary>
        /// Counts are recomputed from the trie rather than copied from m_liCounts: each node's
        /// depth, found by walking parents to the root, is its order, and depth 0 counts the root.
        /// If the depths do not span exactly 1..NGramOrder, the method throws.
        /// </summary>
        private void WriteNGramCounts(StreamWriter sw) {
            List<int> li = new List<int>();
            for (int i = 0; i < m_ht.Max; i++) {
                int iHere = i;
                int iDepth = 0;
                for (; iHere != m_ht.Root; iHere = m_ht.Parent(iHere)) {
                    // A parent chain that reaches Nil stops at the depth counted so far.
                    if (iHere == m_ht.Nil) {
                        break;
                    }
                    iDepth++;
                }
                while (iDepth >= li.Count) {
                    li.Add(0);
                }
                li[iDepth]++;
            }
            if (li.Count != NGramOrder + 1) {
                throw new Exception("Inconsistent n-gram order when writing arpa file!");
            }
            for (int i = 1; i < li.Count; i++) {
                sw.WriteLine("ngram {0}={1}", i, li[i]);
            }
            sw.WriteLine();
        }

        /// <summary>
        /// Orders are read in sequence because NGrams expects each section header right after the
        /// previous order's lines; afterwards the first nonblank line must be exactly \end\.
        /// </summary>
        void ReadNGrams(StreamReader sr) {
            for (int iN = 0; iN < m_liCounts.Count; iN++) {
                foreach (var xls in NGrams(sr, iN)) {
                    AddNgram(iN + 1, xls);
                }
                Logger.WriteLine("Read {0} {1}-grams.", m_liCounts[iN], iN + 1);
            }
            string sLine;
            do {
                sLine = sr.ReadLine();
            } while (sLine != null && sLine.Trim().Length == 0);
            if (sLine != @"\end\") {
                throw new Exception(@"Expecting \end\");
            }
        }

        /// <summary>
        /// Walks each line of a reread file through CheckNGram, which throws on the first mismatch.
        /// </summary>
        private void CheckNGrams(StreamReader sr) {
            for (int iN = 0; iN < m_liCounts.Count; iN++) {
                foreach (var xls in NGrams(sr, iN)) {
                    CheckNGram(iN + 1, xls);
                }
            }
        }

        public int LinesRead { get { return iLine; } }

        public string CurrentLine { get { return sCurrentLine; } }

        public int MaxOrder { get; set; }

        /// <summary>
        /// read ok will yield back a valid XList having count same as (N+1) or (N+2)
        /// read error will throw exceptions with LinesRead and CurrentLine to consult
        /// </summary>
        /// <param name="sr"></param>
        /// <param name="iN"></param>
        /// <returns></returns>
        protected IEnumerable<XList<string>> NGrams(StreamReader sr, int iN) // here iN is previous : goal is to read its ++iN
        {
            // iN is the zero-based order index, so order_to_read is the order of the lines read.
            // GetNGramCounts has already consumed the \1-grams: header, so only later orders check
            // their own header here.
            var order_to_read = iN + 1;
            var expected = m_liCounts[iN];
            // MaxOrder stays 0 unless it is set, as ReadArpaTxt does; in that case every order
            // uses \end\ as its early-end signal.
            var endSignal = order_to_read < MaxOrder ? string.Format("\\{0}-grams:", order_to_read + 1) : @"\end\";
            string sLine = null;
            if (iN != 0) {
                string sHeader = string.Format(@"\{0}-grams:", order_to_read);
                iLine += NextNonBlankLine(sr, out sLine);
                sCurrentLine = sLine;
                if (sLine == null || sLine != sHeader) {
                    throw new Exception("Expecting line " + sHeader + "; got line " + (sLine == null ? "EOF" : sLine));
                }
            }
            // The same XList instance is yielded for every line, so a caller must use its tokens
            // before asking for the next one.
            var xls = new XList<string>();
            // Exactly the expected number of lines is read; any surplus lines stay in the stream
            // and then fail the following header or \end\ check.
            for (int iGram = 0; iGram < expected; ++iGram) {
                iLine += NextNonBlankLine(sr, out sLine);
                sCurrentLine = sLine;
                if (sLine == null || sLine == endSignal) { // premature end condition
                    Logger.WriteLine("Line({0}) = {1}", iLine, sCurrentLine);
                    Logger.WriteLine("{0}-GRAM items end too early. {1} more expected\n", order_to_read, expected - iGram);
                    throw new Exception();
                }
                xls.Set(WhitespaceTokenize.Tokens(sLine));
                yield return xls;
            }
        }

        /// <summary>
        /// Float mode compares exactly against the file value times ln 10, so the check relies on
        /// the reread text converting to the same float value that was stored.
        /// </summary>
        private void CheckNGram(int iN, XList<string> xls) {
            StringBuilder sb = new StringBuilder();
            int stackTop = m_ht.Root;
            for (int i = 0; i < iN; i++) {
                stackTop = m_ht.Walk(stackTop, m_vocabInside[xls[i + 1]]);
                if (i > 0) {
                    sb.Append(' ');
                }
                sb.Append(xls[i + 1]);
            }
            if (m_ht.Nil == stackTop) {
                throw new Exception("Failed to look up n-gram " + sb.ToString());
            }
            // Check against full probabilities.
            if (m_vq == null) {
                float logprob = float.Parse(xls[0]);
                float backoff = (xls.Count == iN + 2) ? float.Parse(xls[xls.Count - 1]) : (float)0.0;
                if (m_rgfLogprobs[stackTop] != logprob * MultLog10ToLn) {
                    throw new Exception("logprob didn't match for n-gram " + sb.ToString());
                }
                if (stackTop < m_rgfBackoffs.Count && m_rgfBackoffs[stackTop] != backoff * MultLog10ToLn) {
                    throw new Exception("logprob didn't match for n-gram " + sb.ToString());
                }
            } else {
                // Check against integer payload.
                if (m_iLogprobs[stackTop] != byte.Parse(xls[0])) {
                    throw new Exception("Bug 1");
                }
                if (iN < m_liCounts.Count && m_iBackoffs[stackTop] != byte.Parse(xls[xls.Count - 1])) {
                    throw new Exception("Bug 2");
                }
            }
        }

        /// <summary>
        /// Adds the path of the n-gram's words to the trie, creating nodes as needed, and stores
        /// the payload at the final node's index. Float mode converts log10 to natural log, e.g.
        /// -1.0 becomes about -2.3026, and a missing backoff column stores 0. Only nodes below the
        /// backoff list length receive a backoff.
        /// </summary>
        private void AddNgram(int iN, XList<string> xls) {
            int iNewest = m_ht.Root;
            for (int i = 1; i <= iN; i++) {
                iNewest = m_ht.Add(iNewest, m_vocabInside[xls[i]]);
            }
            if (m_vq == null) {
                var fLog10p = double.Parse(xls[0], CultureInfo.InvariantCulture);
                var fLog10b = (xls.Count == iN + 2) ? double.Parse(xls[xls.Count - 1], CultureInfo.InvariantCulture) : (double)0.0;
                m_rgfLogprobs[iNewest] = (float)(fLog10p * MultLog10ToLn);
                if (iNewest < m_rgfBackoffs.Count) {
                    m_rgfBackoffs[iNewest] = (float)(fLog10b * MultLog10ToLn);
                }
            } else {
                // In codebook mode the columns are byte indices, and highest-order entries store
                // no backoff.
                m_iLogprobs[iNewest] = byte.Parse(xls[0]);
                if (iN < m_liCounts.Count) {
                    m_iBackoffs[iNewest] = byte.Parse(xls[xls.Count - 1]);
                }
            }
        }

        /// <summary>
        /// Writes each order's section in turn, from 1 up to NGramOrder, then the closing \end\.
        /// </summary>
        void WriteNGrams(StreamWriter sw) {
            for (int i = 1; i <= NGramOrder; i++) {
                WriteNGrams(sw, i);
            }
            sw.WriteLine(@"\end\");
        }

        /// <summary>
        /// Scans every trie node once per order and keeps nodes whose depth equals iDesiredDepth.
        /// It rebuilds each word sequence by prepending parent labels and divides by ln 10 to
        /// return to log10, e.g. -2.3026 becomes -1. Fields are tab-separated and numbers use the
        /// invariant culture.
        /// </summary>
        void WriteNGrams(StreamWriter sw, int iDesiredDepth) {
            sw.WriteLine(@"\{0}-grams:", iDesiredDepth);
            for (int i = 0; i < m_ht.Max; i++) {
                int iHere = i;
                int iDepth = 0;
                for (; iHere != m_ht.Root && iHere != m_ht.Nil; iHere = m_ht.Parent(iHere)) {
                    iDepth++;
                }
                if (iDepth == iDesiredDepth) {
                    StringBuilder sb = new StringBuilder();
                    iHere = i;
                    for (; iHere != m_ht.Root; iHere = m_ht.Parent(iHere)) {
                        if (iHere != i) {
                            sb.Insert(0, ' ');
                        }
                        sb.Insert(0, m_vocabInside[m_ht.Label(iHere)]);
                    }
                    double dProb = (m_vq == null) ? m_rgfLogprobs[i] : m_vq.CODEBOOK[m_iLogprobs[i]];
                    dProb /= MultLog10ToLn;
                    // Nodes from m_BackoffCount upward get no backoff column.
                    if (i >= m_BackoffCount) { // all the arrays share the same indices as the "state address"
                        sw.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}\t{1}", dProb, sb.ToString()));
                    } else {
                        double dBo = m_vq == null ? m_rgfBackoffs[i] : m_vq.CODEBOOK[m_iBackoffs[i]];
                        dBo /= MultLog10ToLn;
                        sw.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}\t{1}\t{2}", dProb, sb.ToString(), dBo));
                    }
                }
            }
            sw.WriteLine();
        }

        /// <summary>
        /// Natural log of 1e-99, about -227.96, the floor added when no n-gram matches.
        /// </summary>
        protected double LastResortLogprob = Math.Log(1e-99);

        /// <summary>
        /// ln 10, about 2.302585, used to convert log10 file values to natural logs and back.
        /// </summary>
        protected double MultLog10ToLn = Math.Log(10);

        /// <summary>
        /// Count of lines consumed so far, exposed by LinesRead for error reports.
        /// </summary>
        int iLine;

        protected HashTrie m_ht = new HashTrie();
        /// <summary>
        /// Last line read, exposed by CurrentLine for error reports.
        /// </summary>
        string sCurrentLine;

        #region LM data
        /// <summary>
        /// Natural log of the OOV penalty; the default 0 leaves scores unchanged.
        /// </summary>
        protected double m_LogOOVPenalty;
        /// <summary>
        /// Translates outside-vocabulary IDs to inside IDs; -1 means the word is not in the model.
        /// </summary>
        protected VocabMapper m_vmap;
        protected IVocab m_vocabInside = new Vocab();
        protected IVocab m_vocabOutside = new Vocab();
        /// <summary>
        /// Per-order n-gram counts from the header, with index 0 for unigrams; its length is
        /// NGramOrder.
        /// </summary>
        protected List<int> m_liCounts = new List<int>();
        public List<int> LiCounts { 
            get { return m_liCounts; }
            set { m_liCounts = value; } 
        }
        /// <summary>
        /// Float payloads used when no codebook is loaded, indexed by trie node.
        /// </summary>
        protected List<float> m_rgfLogprobs;
        protected List<float> m_rgfBackoffs;

        /// <summary>
        /// Byte codebook indices used instead of the float lists when m_vq is set.
        /// </summary>
        protected List<byte> m_iLogprobs;
        protected List<byte> m_iBackoffs;
        /// <summary>
        /// Node indices below this value have a backoff slot.
        /// </summary>
        protected int m_BackoffCount;
        protected VQ1 m_vq;

        #endregion

        public string DebugString { get; set; }
    }
}
