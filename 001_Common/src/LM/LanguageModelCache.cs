/*
 * Caches n-gram log probabilities in front of a wrapped ILanguageModel and forwards vocabulary and
 * metadata calls to it. Each n-gram is cut to its last NGramOrder tokens and mapped to a slot in
 * one shared list of doubles, either through HashTrie node IDs or through a dictionary keyed by
 * token IDs packed into 64 bits. A slot holds negative infinity until it is requested, positive
 * infinity while a prefetch is pending, and then a score or an error marker. Callers may queue
 * n-grams with PrefetchNgram: in async mode a background thread swaps double buffers and scores
 * them in bulk, and otherwise NGramLogprob scores the queue on the calling thread. FlushCache
 * bumps a generation counter so that results fetched for older contents are discarded.
 */
namespace Common.LanguageModeling
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Threading;
    using Common.Collections;
    using Common.IO;
    using Common.Text;
    using Common.Utils;
    using Microsoft.MT;

    public class LanguageModelCache : ILanguageModel, IDisposable
    {
        /// <summary>
        /// Source of per-instance IDs; each constructor call takes the current value and increments
        /// it.
        /// </summary>
        protected static int s_iNextCacheId = 1;

        protected int m_iCacheId; // DEBUG
        /// <summary>
        /// Counts NGramLogprob calls that got past the sentinel checks; reset by Load, LoadBinary
        /// and FlushCache.
        /// </summary>
        protected int m_iHitCount; // DEBUG

        /// <summary>
        /// Counts n-grams that NGramLogprob fetched one at a time from the wrapped model on a miss;
        /// it is written first by Save and SaveBinary and reset by FlushCache.
        /// </summary>
        protected int m_iNGrams;
        protected ILanguageModel m_lmWrapped;

        /// <summary>
        /// This keeps track of how many times cache has been flushed/cleared.
        /// It increments for each call to LanguageModelCache.FlushCache()
        /// </summary>
        protected int m_iCacheGeneration;

        /// <summary>
        /// This keeps track of the generation of cache memory for which current prefetch was initiated.
        /// It gets assigned LanguageModelCache.m_iCacheGeneration when Prefetch method is called.
        /// </summary>
        protected int m_iPrefetchGeneration;

        // Used for async bulk lookup mode
        protected Thread m_prefetchThread;
        protected bool m_bAsyncBulk = false;

        protected bool m_bUsePackedID = false;

        /// <summary>
        /// Poll interval for the prefetch thread's idle wait and for each wait in NGramLogprob;
        /// with the default 10000 ms budget, a lookup can time out 100 times before it fails.
        /// </summary>
        protected const int MAX_PREFETCH_WAIT_TIME = 100; // in msec
        /// <summary>
        /// Queue length at which, in async mode, PrefetchNgram stops accepting n-grams until the
        /// prefetch thread takes the buffer.
        /// </summary>
        public const int MAX_PREFETCH_LIST_SIZE = 1000;
        /// <summary>
        /// Initial capacity of the slot list and of the packed-ID dictionary.
        /// </summary>
        protected const int MAX_LM_SIZE = 1000000;

        /// <summary>
        /// Set by Dispose; the prefetch thread checks it after each wait, and ProcessPrefetchList
        /// checks it in its final step.
        /// </summary>
        protected bool m_bShutDown = false;
        private const double EPSILON = 1E+292;
    
        /// <summary>
        /// Sentinel written into a slot when the wrapped model failed to score it; NGramLogprob
        /// turns it into InvalidDataException.
        /// </summary>
        protected const double LOOKUP_ERROR = double.MaxValue;
        /// <summary>
        /// Separate sentinel for a failure caused by NoActiveServerInPoolException, so NGramLogprob
        /// can rethrow that type; it is below double.MaxValue, so it never equals LOOKUP_ERROR.
        /// </summary>
        private const double NO_ACTIVE_SERVER_IN_POOL_ERROR = double.MaxValue * 0.999;

        /// <summary>
        /// Forwards to the wrapped model; with no model set, reads return TargetWord and writes are
        /// ignored.
        /// </summary>
        public LMTokenType LMTokenType
        {
            get
            {
                if (m_lmWrapped != null)
                {
                    return m_lmWrapped.LMTokenType;
                }
                else
                {
                    return LMTokenType.TargetWord;
                }
            }

            set
            {
                if (m_lmWrapped != null)
                {
                    m_lmWrapped.LMTokenType = value;
                }
            }
        }

        /// <summary>
        /// Copied to the wrapped model's ContextId before each prefetch batch is scored.
        /// </summary>
        string m_ContextId = "LanguageModelCache_CId";
        public string ContextId
        {
            get { return m_ContextId; }
            set { m_ContextId = value; }
        }

        /// <summary>
        /// Creates a cache with no wrapped model and async bulk mode off; a model must be assigned
        /// through WrappedLM before any lookup.
        /// </summary>
        public LanguageModelCache()
           : this(null, false)
        {
        }

        /// <summary>
        /// Maps a trimmed n-gram to its slot in m_ldLogprobs when UsePackedID is false; each trie
        /// node owns the slot whose index is its node ID.
        /// </summary>
        protected HashTrie m_ht = new HashTrie();
        /// <summary>
        /// Shared slot list. Negative infinity means allocated but never requested, positive
        /// infinity means a prefetch is pending, and any other value is a score or an error
        /// sentinel. Writes by the prefetch thread and replacements of the list hold
        /// m_ldLogprobsLock.
        /// </summary>
        protected List<double> m_ldLogprobs = new List<double>(MAX_LM_SIZE);
        protected object m_ldLogprobsLock = new object();
        /// <summary>
        /// Maps a packed 64-bit n-gram key to its slot when UsePackedID is true.
        /// </summary>
        protected Dictionary<ulong, int> m_NGramCache = new Dictionary<ulong, int>(MAX_LM_SIZE);

        /// <summary>
        /// Used in Async Bulk Prefetch mode to hold contents of a batch conde
        /// recieved for popluating hased data structure with
        /// </summary>
        protected List<int[]> m_PrefetchList = new List<int[]>();

        /// <summary>
        /// Contains location(array index) for each corresponding prefetched ngram in the m_ht
        /// Used in Async bulk prefetch mode. Updated in conjunction with m_PrefetchList to
        /// decouple multithreaded n-gram retrieval mode, where LM requests can come from
        /// many threads and result in contention when populating a shared buffer.
        /// </summary>
        protected List<int> m_PrefetchList_CacheLocations = new List<int>();

        // alternate buffers for prefetching
        protected List<int[]> m_PrefetchList_alt = new List<int[]>();
        /// <summary>
        /// The alt lists are swapped with the live ones by the prefetch thread. After a swap they
        /// hold the batch being scored, and ProcessPrefetchList empties them before the next swap.
        /// </summary>
        protected List<int> m_PrefetchList_alt_CacheLocations = new List<int>();

        /// <summary>
        /// Guards the live prefetch lists and the buffer swap.
        /// </summary>
        protected object m_PrefetchListLock = new object();
        /// <summary>
        /// Open while producers may append; closed at MAX_PREFETCH_LIST_SIZE in async mode, and
        /// reopened by each buffer swap or flush.
        /// </summary>
        protected ManualResetEvent m_PrefetchListNotTooBig = new ManualResetEvent(true);
        /// <summary>
        /// Wakes the prefetch thread when the queue goes from empty to non-empty; it starts
        /// signaled, so the thread's first wait returns at once.
        /// </summary>
        protected AutoResetEvent m_PrefetchListBecameNoneEmpty = new AutoResetEvent(true);
        /// <summary>
        /// Set after each batch the prefetch thread finishes, and NGramLogprob waits on it while a
        /// slot is pending. It starts signaled, so the first such wait returns at once and counts
        /// as one prefetch event.
        /// </summary>
        protected AutoResetEvent m_PrefetchDone = new AutoResetEvent(true);

        /// <summary>
        /// Total budget in milliseconds, used both for NGramLogprob's wait on a pending slot and
        /// for PrefetchNgram's wait for room in the queue.
        /// </summary>
        protected int m_TotalPrefetchMaxWait = 10 * 1000;

        /// <summary>
        /// Is set in a thread unsafe manner , to be used for processing asynchronous bulkload mode.
        /// Expected to be initilized to true when paired with an extermal mechanism to set it to false 
        /// whenever a list of tokens to query LM cache is recieved.
        /// Not expected to be changed by another thread.
        /// </summary>
        protected ManualResetEvent m_BulkLoadEndEvent = new ManualResetEvent(true);

        // A mechanism to switch on whether LongestKnownContextSuffix 
        // overriden to return NGramOrder-1 until a better approach is taken.
        // Has performance impact.
        public bool SimpleLongestContext
        {
            get;
            set;
        }

        /// <summary>
        /// Setting AsyncBulkMode may start the prefetch thread before the wrapped model is stored,
        /// but the thread only reaches the model once n-grams are queued.
        /// </summary>
        public LanguageModelCache(ILanguageModel ilm, bool bAsyncBulkEnabled)
        {
            AsyncBulkMode = bAsyncBulkEnabled;
            m_iCacheId = LanguageModelCache.s_iNextCacheId++;
            m_lmWrapped = ilm;
        }

        /// <summary>
        /// Switches indexing to the packed-key dictionary. Enabling it reads NGramOrder from the
        /// wrapped model, so a model must be set first, and orders above 4 are rejected because the
        /// key holds four 16-bit lanes. Switching does not clear existing slots.
        /// </summary>
        public bool UsePackedID
        {
            get
            {
                return m_bUsePackedID;
            }
            set
            {
                if (value && m_lmWrapped.NGramOrder > 4)
                {
                    throw new InvalidOperationException("PackedID is currently only supported for upto 4-gram LMs");
                }

                m_bUsePackedID = value;
            }
        }

        /// <summary>
        /// The prefetch thread is created at most once, the first time the mode is turned on.
        /// Turning the mode off later leaves the thread running until Dispose sets m_bShutDown,
        /// while bulkLoad and the synchronous drain in NGramLogprob follow the new flag.
        /// </summary>
        public bool AsyncBulkMode
        {
            get { return m_bAsyncBulk; }
            set
            {
                m_bAsyncBulk = value;
                if (m_bAsyncBulk && m_prefetchThread == null)
                {
                    m_prefetchThread = new Thread(new ThreadStart(PrefetchThread));
                    m_prefetchThread.Name = "LM_PrefetchThread";
                    // A background thread does not keep the process alive at exit.
                    m_prefetchThread.IsBackground = true;
                    m_prefetchThread.Start();
                }
            }
        }

        /// <summary>
        /// Before the model is replaced, cached scores and the old model's vocabulary map are
        /// flushed, since slot keys are built from that model's token IDs. The finally block
        /// installs the new model even if the flush throws, for example on FlushCache's timeout.
        /// </summary>
        public ILanguageModel WrappedLM {
            get { return m_lmWrapped;} 
            set {
                try
                {
                    if (m_lmWrapped != null)
                    {
                        FlushCache();
                        m_lmWrapped.FlushVocabMap();
                    }
                }
                finally
                {
                    m_lmWrapped = value;
                }
            }
        }

        public void FlushVocabMap()
        {
            if (m_lmWrapped != null)
                m_lmWrapped.FlushVocabMap();
        }

        /// <summary>
        /// Writes a text file holding the n-gram count, the trie via HashTrie.Save, the slot count
        /// and then one log probability per line; Load reads it back in the same order. Packed-ID
        /// mode is rejected.
        /// </summary>
        public void Save(string sFilename)
        {
            // UTF-8 without a byte order mark; the false argument overwrites any existing file.
            using (TextWriter tw = new StreamWriter(sFilename, false, new UTF8Encoding(false)))
            {
                tw.WriteLine(m_iNGrams);
                if (m_bUsePackedID)
                {
                    throw new InvalidOperationException("LM Cache Save not supported for PackedID configuration.");
                }
                else
                {
                    m_ht.Save(tw);
                }

                tw.WriteLine(m_ldLogprobs.Count);
                for (int i = 0; i < m_ldLogprobs.Count; i++)
                {
                    tw.WriteLine(m_ldLogprobs[i]);
                }//for
            } //using
        }//Save

        /// <summary>
        /// Replaces the trie and the slot list from a file written by Save and resets the hit
        /// counter; the packed-ID dictionary is left as it is.
        /// </summary>
        public void Load(string sFilename)
        {
            using (TextReader tr = new StreamReader(sFilename, new UTF8Encoding(false)))
            {
                m_iHitCount = 0; // DEBUG

                this.m_iNGrams = int.Parse(tr.ReadLine());
                if (m_bUsePackedID)
                {
                    throw new InvalidOperationException("LM Cache Load not supported for PackedID configuration.");
                }
                else
                {
                    m_ht = new HashTrie();
                    m_ht.Load(tr);
                }
                int iCnt = int.Parse(tr.ReadLine());
                // Presized to the stored slot count.
                m_ldLogprobs = new List<double>(iCnt);
                for (int i = 0; i < iCnt; i++)
                {
                    m_ldLogprobs.Add(double.Parse(tr.ReadLine()));
                }//for
            }//using
        }//Load

        /// <summary>
        /// Binary counterpart of Save with the same field order, written through a
        /// SerializationBuffer over a file stream with a 1 MiB buffer opened for sequential access.
        /// </summary>
        public void SaveBinary(string sFilename)
        {
            using (SerializationBuffer sb = new SerializationBuffer(
                    new FileStream(sFilename, FileMode.Create, FileAccess.Write, FileShare.Read,
                        1048576, FileOptions.SequentialScan), FileAccess.Write, true, 1048576))
            {

                sb.WriteInt(m_iNGrams);
                if (m_bUsePackedID)
                {
                    throw new InvalidOperationException("LM Cache SaveBinary not supported for PackedID configuration.");
                }
                else
                {
                    m_ht.SaveBinary(sb);
                }
                sb.WriteInt(m_ldLogprobs.Count);
                for (int i = 0; i < m_ldLogprobs.Count; i++)
                {
                    sb.WriteDouble(m_ldLogprobs[i]);
                } //for
            } //using
        }//SaveBinary

        /// <summary>
        /// Reads the layout written by SaveBinary and replaces the trie and the slot list.
        /// </summary>
        public void LoadBinary(string sFilename)
        {
            using (SerializationBuffer sb = new SerializationBuffer(
                    new FileStream(sFilename, FileMode.Open, FileAccess.Read, FileShare.Read,
                        1048576, FileOptions.SequentialScan), FileAccess.Read, true, 1048576))
            {
                m_iHitCount = 0; // DEBUG

                m_iNGrams = sb.ReadInt();
                if (m_bUsePackedID)
                {
                    throw new InvalidOperationException("LM Cache LoadBinary not supported for PackedID configuration.");
                }
                else
                {
                    m_ht = new HashTrie();
                    m_ht.LoadBinary(sb);
                }
                int iCnt = sb.ReadInt();
                m_ldLogprobs = new List<double>(iCnt);
                for (int i = 0; i < iCnt; i++)
                {
                    m_ldLogprobs.Add(sb.ReadDouble());
                }//for
            }//using
        }//LoadBinary

        /// <summary>
        /// Stops the prefetch thread and disposes the wrapped model. The thread sees m_bShutDown
        /// after its next wait of at most MAX_PREFETCH_WAIT_TIME, so the 200 ms join usually covers
        /// it unless a batch is being scored.
        /// </summary>
        public void Dispose()
        {
            m_bShutDown = true;

            if (m_prefetchThread != null && !m_prefetchThread.Join(200))
            {
                // Thread.Abort throws on .NET: the background thread ends by itself at its next m_bShutDown check.
            }

            if (m_lmWrapped != null)
            {
                m_lmWrapped.Dispose();
            }

            // Once the model reference is null, later forwarding calls throw.
            m_lmWrapped = null;
            m_prefetchThread = null;
        }

        /// <summary>
        /// Keeps only the last NGramOrder tokens of the span. For example, with order 3, offset 2
        /// and length 5, iLenShorter is 3 and iStart is 4 (tokens 4 to 6); a span of length 2 is
        /// kept whole from offset 2.
        /// </summary>
        protected void NormalizeLength(int iOffset, int iLength, out int iStart, out int iLenShorter)
        {
            iLenShorter = Math.Min(NGramOrder, iLength);
            iStart = iOffset + iLength - iLenShorter;
        }

        /// <summary>
        /// Copies the span into a new array, so a queued n-gram does not change when the caller
        /// reuses its buffer.
        /// </summary>
        protected int[] Clone(int[] iiToks, int iOffset, int iLength)
        {
            int[] iiNew = new int[iLength];
            Array.Copy(iiToks, iOffset, iiNew, 0, iLength);
            return iiNew;
        }//Clone

        /// <summary>
        /// Trims with NormalizeLength, copies the trimmed span and also returns its bounds.
        /// </summary>
        protected int[] NormalizedClone(int[] iiToks, int iOffset, int iLength, out int iNormOffset, out int iNormLen)
        {
            NormalizeLength(iOffset, iLength, out iNormOffset, out iNormLen);

            int[] iiNew = new int[iNormLen];
            Array.Copy(iiToks, iNormOffset, iiNew, 0, iNormLen);
            return iiNew;
        }//Clone

        /// <summary>
        /// This property and the marker and order properties after it forward directly to the
        /// wrapped model, so a model must be set.
        /// </summary>
        public string BeginBoundaryMarker
        {
            get
            {
                return m_lmWrapped.BeginBoundaryMarker;
            }
        }

        public int BeginBoundaryMarkerID
        {
            get
            {
                return m_lmWrapped.BeginBoundaryMarkerID;
            }
        }

        public string EndBoundaryMarker
        {
            get
            {
                return m_lmWrapped.EndBoundaryMarker;
            }
        }

        public int EndBoundaryMarkerID
        {
            get
            {
                return m_lmWrapped.EndBoundaryMarkerID;
            }
        }

        public int NGramOrder
        {
            get 
            { 
                return m_lmWrapped.NGramOrder; 
            }
        }

        public double OOVPenalty
        {
            get { return m_lmWrapped.OOVPenalty; }
            set { m_lmWrapped.OOVPenalty = value; }
        }

        public bool IsTokenOOV(string s)
        {
            return m_lmWrapped.IsTokenOOV(s);
        }

        /// <summary>
        /// Returns Math.Exp of the cached log probability, so the cache and any prefetch wait apply
        /// here too.
        /// </summary>
        public double NGramProbability(ICollection<string> isToks)
        {
            return Math.Exp(NGramLogprob(isToks));
        }

        public double NGramProbability(int[] iiToks)
        {
            return Math.Exp(NGramLogprob(iiToks, 0, iiToks.Length));
        }

        public double NGramProbability(int[] iiToks, int iOffset, int iLength)
        {
            return Math.Exp(NGramLogprob(iiToks, iOffset, iLength));
        }

        /// <summary>
        /// Maps each token through the vocabulary indexer in enumeration order and then scores the
        /// whole array.
        /// </summary>
        public double NGramLogprob(ICollection<string> isToks)
        {
            int[] iiToks = new int[isToks.Count];

            int i = 0;
            foreach (string s in isToks)
            {
                iiToks[i++] = Vocab[s];
            }

            return NGramLogprob(iiToks, 0, iiToks.Length);
        }

        public double NGramLogprob(int[] iiToks)
        {
            return NGramLogprob(iiToks, 0, iiToks.Length);
        }

        /// <summary>
        /// Returns a 64-bit ulong hash code that hashes a length 4 array of ints. 
        /// If an integer exceeds 16 bits, it'd be wrongly hashed.
        /// </summary>
        /// <returns></returns>
        public static ulong GetHashCodeForIntArray4(int[] rgTokIds, int iOffset, int iLength)
        {
            // More than four tokens cannot fit, since the key has four 16-bit lanes.
            if (iLength > 4)
                throw new InvalidOperationException(string.Format("PackedId method not supported for language model orders higher than 4. Ngram length:{0}", rgTokIds.Length));

            // Each ID is stored plus one so that token 0 differs from an empty lane. For example,
            // tokens 5 and 7 give 6 | (8 << 16) = 524294.
            ulong ret = (ulong)rgTokIds[iOffset] + 1ul;

            // Lane i holds token i at bit 16*i. The first token is placed above, so a length of 1
            // needs no case.
            switch (iLength)
            {
                case 4:
                    ret |= ((ulong)(rgTokIds[iOffset + 1] + 1) << 16) | ((ulong)(rgTokIds[iOffset + 2] + 1) << 32) | ((ulong)(rgTokIds[iOffset + 3] + 1) << 48);
                    break;
                case 3:
                    ret |= ((ulong)(rgTokIds[iOffset + 1] + 1) << 16 | ((ulong)(rgTokIds[iOffset + 2] + 1) << 32));
                    break;
                case 2:
                    ret |= ((ulong)(rgTokIds[iOffset + 1] + 1) << 16);
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Finds the slot, waits while a prefetch for it is pending and turns error sentinels into
        /// exceptions. For a slot that was never requested, it scores the n-gram through the
        /// wrapped model and stores the result.
        /// </summary>
        public double NGramLogprob(int[] iiToks, int iOffset, int iLength)
        {
            // In synchronous mode no other thread scores queued n-grams, so they are scored here
            // first; otherwise a pending slot would only wait until it timed out.
            if (!this.m_bAsyncBulk && m_PrefetchList.Count > 0)
            {
                ProcessPrefetchList(m_PrefetchList, m_PrefetchList_CacheLocations);
            }

            int iNormOffset, iLenShorter;

            // Get index into the array of log probabilities
            int id = m_bUsePackedID ? GetPackedIdNodeID(iiToks, iOffset, iLength, out iNormOffset, out iLenShorter)
                : GetNodeID(iiToks, iOffset, iLength, out iNormOffset, out iLenShorter);

            double lp = 0;

            int numPrefetchEventsEncountered = 0; // Keep track of the number of prefetch events signalled while waiting
            int remainingPrefetchWait = this.TotalPrefetchMaxWait;
            // Positive infinity means a prefetch is queued or running. Each signaled
            // m_PrefetchDone is counted, and if the slot is still pending after a fourth signal,
            // ModelException is thrown. Each 100 ms timeout spends part of the budget, so the
            // default 10000 ms allows 100 timeouts before TimeoutException.
            while (Double.PositiveInfinity == (lp = m_ldLogprobs[id]))
            {
                if (numPrefetchEventsEncountered > 3)
                {
                    throw new ModelException((string.Format("The language model cache data is not updated after 3 Prefetches are done. Check status of PrefetchThread({0}) for more info.", m_prefetchThread.ManagedThreadId)), TranslationErrorCode.ModelServerCommunicationError);
                }

                if (m_PrefetchDone.WaitOne(LanguageModelCache.MAX_PREFETCH_WAIT_TIME))
                {
                    numPrefetchEventsEncountered++; // increment the count of prefetch events
                    continue; // Event was signalled but the data is still not ready, wait for the next prefetch event signal.
                }
                else // Timed out
                {
                    
                    remainingPrefetchWait -= LanguageModelCache.MAX_PREFETCH_WAIT_TIME;
                    if (remainingPrefetchWait <= 0)
                    {
                        throw new TimeoutException(
                            string.Format("NGramLookup Timeout after {0} PrefetchDone events. Prefetch ThreadId: {1}",
                            numPrefetchEventsEncountered,
                            this.m_prefetchThread.ManagedThreadId)
                            );
                    }
                    continue;
                }
            }

            // These sentinels are written by ProcessPrefetchList when the wrapped model failed for
            // the batch that held this slot.
            if (lp == LOOKUP_ERROR)
            {
                throw new System.IO.InvalidDataException("LM Prefetch thread failed to get probs from ModelWrap");
            }

            if (lp == NO_ACTIVE_SERVER_IN_POOL_ERROR)
            {
                throw new NoActiveServerInPoolException("LM Prefetch thread failed to get probs from ModelWrap");
            }

            m_iHitCount++; // DEBUG

            // If this ngram was not previously seen, then query the underlying Language Model to fetch the score
            if (Double.IsInfinity(lp))
            {
                // Counts only these one-at-a-time fetches, not prefetched or bulk-loaded n-grams.
                m_iNGrams++;

                // If error occurs here, then the prefetch may have failed and some race-conditions could have occurred.
                // But, we do not expect this.
                lp = m_ldLogprobs[id] = m_lmWrapped.NGramLogprob(iiToks, iNormOffset, iLenShorter);
            }//if Double.IsInfinity(lp)

            return lp;
        }//NGramLogprob

        /// <summary>
        /// Passes the whole array to the wrapped model, with no trimming and no
        /// SimpleLongestContext shortcut.
        /// </summary>
        public int LongestKnownContextSuffix(int[] rgi)
        {
            return m_lmWrapped.LongestKnownContextSuffix(rgi, 0, rgi.Length);
        }

        public int LongestKnownContextSuffix(int[] rgi, int iStart, int iLen)
        {
            // Answers without the wrapped model: NGramOrder - 1, capped by rgi.Length. For
            // example, order 4 with a two-token array gives 2.
            if (SimpleLongestContext)
            {
                return Math.Min(NGramOrder - 1, rgi.Length);
            }

            int iShorter, iNormStart;
            // Only the last NGramOrder tokens can matter, so the span is trimmed before the
            // wrapped model is asked.
            NormalizeLength(iStart, iLen, out iNormStart, out iShorter);

            return m_lmWrapped.LongestKnownContextSuffix(rgi, iNormStart, iShorter);
        }//LongestKnownContextSuffix

        /// <summary>
        /// Appends a slot. In async mode a full list is not grown in place: a copy that includes
        /// the new entry is built and swapped in under m_ldLogprobsLock, the lock the prefetch
        /// thread holds while it writes scores, so no score written during the copy is left in the
        /// old list. In other cases the value is appended directly.
        /// </summary>
        protected void ThreadSafeAdd2LogProbs(double logProb)
        {
            if (m_bAsyncBulk && m_ldLogprobs.Count == m_ldLogprobs.Capacity)
            {
                var currentLogProbs = new List<double>(m_ldLogprobs.Count);
                lock (m_ldLogprobsLock)
                {
                    currentLogProbs.AddRange(m_ldLogprobs);
                    currentLogProbs.Add(logProb);
                    m_ldLogprobs = currentLogProbs;
                }
            }
            else
            {
                m_ldLogprobs.Add(logProb);
            }
        }

        /// <summary>
        /// Walks the trie from the root, adding nodes as needed for each token of the trimmed span,
        /// and pads m_ldLogprobs with negative infinity until every visited node ID has a slot.
        /// Prefixes such as [a] and [a b] therefore get slots too, and the last node's ID is the
        /// slot for the n-gram.
        /// </summary>
        protected int GetNodeID(int[] iiToks, int iOffset, int iLength,
                out int iNormOffset, out int iNormLength)
        {
            NormalizeLength(iOffset, iLength, out iNormOffset, out iNormLength);
            int iNodeID = m_ht.Root;
            for (int i = iNormOffset; i < iNormOffset + iNormLength; i++)
            {
                iNodeID = m_ht.Add(iNodeID, iiToks[i]);
                while (m_ldLogprobs.Count <= iNodeID)
                {
                    ThreadSafeAdd2LogProbs(double.NegativeInfinity);
                }
            }
            return iNodeID;
        }//GetNodeID

        /// <summary>
        /// Same lookup, but also returns a copy of the trimmed tokens for queueing.
        /// </summary>
        protected int GetNodeID(int[] iiToks, int iOffset, int iLength,
                out int[] cloned)
        {
            int iNormOffset, iNormLength;
            int iNodeID = GetNodeID(iiToks, iOffset, iLength, out iNormOffset, out iNormLength);
            cloned = Clone(iiToks, iNormOffset, iNormLength);

            return iNodeID;
        }//GetNodeID

        /// <summary>
        /// Packs the trimmed span into a key. A new key appends one negative-infinity slot and
        /// takes its index, so packed slots are numbered densely in insertion order.
        /// </summary>
        protected int GetPackedIdNodeID(int[] iiToks, int iOffset, int iLength,
                out int iNormOffset, out int iNormLength)
        {
            NormalizeLength(iOffset, iLength, out iNormOffset, out iNormLength);

            int iNodeID;
            ulong tokenByteKey = GetHashCodeForIntArray4(iiToks, iNormOffset, iNormLength);

            if (!m_NGramCache.TryGetValue(tokenByteKey, out iNodeID))
            {
                ThreadSafeAdd2LogProbs(double.NegativeInfinity);

                iNodeID = m_ldLogprobs.Count - 1;

                m_NGramCache.Add(tokenByteKey, iNodeID);
            }

            return iNodeID;
        }//GetPackedIdNodeID

        protected int GetPackedIdNodeID(int[] iiToks, int iOffset, int iLength, out int[] cloned)
        {
            int iNormOffset, iNormLength;
            int iNodeID = GetPackedIdNodeID(iiToks, iOffset, iLength, out iNormOffset, out iNormLength);
            cloned = Clone(iiToks, iNormOffset, iNormLength);

            return iNodeID;
        }//GetPackedIdNodeID

        /// <summary>
        /// Synchronous batch lookup. Null or empty n-grams get index -1 and score 0. Slots still at
        /// negative infinity are marked positive infinity and sent in a single bulkLoad call to the
        /// wrapped model, and the scores are then read back from the slots in input order.
        /// </summary>
        public void bulkLoad(ICollection<int[]> ngramList, out double[] probs)
        {
            if (this.AsyncBulkMode)
            {
                throw new InvalidOperationException("BulkLoad not supported in async mode. Use Prefetch instead.");
            }

            probs = new double[ngramList.Count];
            int[] rgIndexes = new int[ngramList.Count];

            List<int[]> cookedBlist = new List<int[]>();
            List<int> positionsio = new List<int>();

            int i = 0;
            foreach (int[] iiToks in ngramList)
            {
                if (iiToks == null || iiToks.Length == 0)
                {
                    rgIndexes[i++] = -1;
                    continue;
                }

                int[] cloned;
                int iNodeID = m_bUsePackedID ? GetPackedIdNodeID(iiToks, 0, iiToks.Length, out cloned)
                    : GetNodeID(iiToks, 0, iiToks.Length, out cloned);
                rgIndexes[i++] = iNodeID;

                // For example, with inputs [a b c] and [a b c], the first sees negative infinity
                // and is sent. The second finds positive infinity, is not sent again, and later
                // reads the filled slot.
                if (this.m_ldLogprobs[iNodeID] == double.NegativeInfinity)
                {
                    this.m_ldLogprobs[iNodeID] = double.PositiveInfinity;
                    positionsio.Add(iNodeID);
                    cookedBlist.Add(cloned);
                }
            }


            if (cookedBlist.Count > 0)
            {
                double[] nestedProbs;
                m_lmWrapped.bulkLoad(cookedBlist, out nestedProbs);

                // nestedProbs follows cookedBlist order, which positionsio mirrors.
                for (int j = 0; j < nestedProbs.Length; j++)
                {
                    this.m_ldLogprobs[positionsio[j]] = nestedProbs[j];
                }
            }

            for (int j = 0; j < probs.Length; j++)
            {
                int iIndex = rgIndexes[j];
                if (iIndex >= 0)
                    probs[j] = this.m_ldLogprobs[iIndex];
                else
                    probs[j] = 0;
            }
        }//bulkLoad

        /// <summary>
        /// Encodes each token with Vocab.Encode and passes the result to the integer overload,
        /// which applies the same checks.
        /// </summary>
        public void bulkLoad(ICollection<string[]> ngramList, out double[] probs)
        {
            if (this.AsyncBulkMode)
            {
                throw new InvalidOperationException("BulkLoad not supported in async mode. Use Prefetch instead.");
            }

            List<int[]> intList = new List<int[]>();

            foreach (string[] isToks in ngramList)
            {
                int[] iiToks = new int[isToks.Length];

                for (int i = 0; i < isToks.Length; i++)
                {
                    iiToks[i] = this.Vocab.Encode(isToks[i]);
                }
                intList.Add(iiToks);
            }

            this.bulkLoad(intList, out probs);
        }

        /// <summary>
        /// ProcessPrefetchList uses this to choose between one bulk call and one call per n-gram.
        /// </summary>
        public bool canBulk
        {
            get
            {
                return m_lmWrapped.canBulk;
            }
        }

        /// <summary>
        /// Empties all cached scores and indexes in a fixed order. First the generation is bumped
        /// and the slots are cleared under the lock, then the method waits for the running batch to
        /// end, then it clears the queue and the index. Any timeout is thrown only after this state
        /// has been reset.
        /// </summary>
        public void FlushCache()
        {
            lock (m_ldLogprobsLock)
            {
                // The generation is bumped under the same lock ProcessPrefetchList holds while
                // writing, so a batch already started sees the mismatch before it touches the
                // emptied list.
                m_iCacheGeneration++;
                m_ldLogprobs.Clear();
            }

            if (m_PrefetchList.Count > 0 && m_PrefetchList_alt.Count > 0)
            {
                Logger.WriteLine(string.Format("Draining both: ({0}, {1}) ngrams", m_PrefetchList.Count, m_PrefetchList_alt.Count), true);
            }

            // Waits up to the model server RPC timeout plus one poll interval for
            // ProcessPrefetchList to set the end event.
            bool processingCompleteOnTime = m_BulkLoadEndEvent.WaitOne(ModelWrapLM.ModelServerRPCTimeout + MAX_PREFETCH_WAIT_TIME);

            // Only the live list is cleared here; the alt list holds the batch in progress, and
            // ProcessPrefetchList clears it. Reopening the gate releases producers blocked on a
            // full queue.
            lock (m_PrefetchListLock)
            {
                m_PrefetchList.Clear();
                m_PrefetchList_CacheLocations.Clear();

                m_PrefetchListNotTooBig.Set();
            }

            m_iHitCount = m_iNGrams = 0; // DEBUG

            // Realigns the prefetch generation so that batches queued after the flush are scored.
            // Until this line runs, ProcessPrefetchList skips every batch.
            m_iPrefetchGeneration = this.m_iCacheGeneration;

            // Only the index used by the current mode is cleared, in step with the emptied slot
            // list.
            if (this.m_bUsePackedID)
            {
                m_NGramCache.Clear();
            }
            else
            {
                m_ht.Clear();
            }

            if (!processingCompleteOnTime)
            {
                string sMsg = "Timeout while waiting for m_BulkLoadEndEvent event to be set by the prefetch thread.";
                Logger.WriteLine(sMsg);
                throw new TimeoutException(sMsg);
            }
        }

        /// <summary>
        /// Vocabulary of the wrapped model, used to encode string n-grams.
        /// </summary>
        public IVocab Vocab
        {
            get 
            {
                return m_lmWrapped.Vocab;
            }
        }

        /// <summary>
        /// Diagnostic summary of the index size and of the counts and capacities of the slot and
        /// prefetch lists.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendLine(string.Format("LanguageModelCache({0}) with : ", this.GetHashCode()));

            if (m_bUsePackedID)
                sb.AppendLine(string.Format("PackedID Dictionary size: {0}", m_NGramCache.Count));
            else
                sb.AppendLine(m_ht.ToString());

            sb.AppendLine(string.Format("LogProbs array with count:{0:0,0} capacity:{1:0,0}", m_ldLogprobs.Count, m_ldLogprobs.Capacity));
            sb.AppendLine(string.Format("m_PrefetchList with count:{0:0,0} capacity:{1:0,0}", m_PrefetchList.Count, m_PrefetchList.Capacity));
            sb.AppendLine(string.Format("m_PrefetchList_CacheLocations with count:{0:0,0}  capacity:{1:0,0}", m_PrefetchList_CacheLocations.Count, m_PrefetchList_CacheLocations.Capacity));
            sb.AppendLine(string.Format("m_PrefetchList_alt with count:{0:0,0}  capacity:{1:0,0}", m_PrefetchList_alt.Count, m_PrefetchList_alt.Capacity));
            sb.AppendLine(string.Format("m_PrefetchList_alt_CacheLocations with count:{0:0,0}  capacity:{1:0,0}", m_PrefetchList_alt_CacheLocations.Count, m_PrefetchList_alt_CacheLocations.Capacity));

            return sb.ToString();
        }

        /// <summary>
        /// Forwards to the wrapped model, or reads as empty when no model is set.
        /// </summary>
        public string DebugString
        {
            get
            {
                if (m_lmWrapped != null)
                {
                    return m_lmWrapped.DebugString;
                }
                else
                {
                    return string.Empty;
                }
            }

            set
            {
                if (m_lmWrapped != null)
                {
                    m_lmWrapped.DebugString = value;
                }
            }
        }

        /// <summary>
        /// This sets the timeout for acquiring a lock on the prefetch list.
        /// If the list was updated later than the event, the code will currently throw a timeout exception.
        /// In this case to fix the N-gram request should be resubmitted with a fresh prefetch list.
        /// </summary>
        public int TotalPrefetchMaxWait
        {
            get
            {
                return m_TotalPrefetchMaxWait;
            }
            set
            {
                m_TotalPrefetchMaxWait = value;
            }
        }

        /// <summary>
        /// Queues the whole array for prefetch.
        /// </summary>
        public bool PrefetchNgram(int[] isToks)
        {
            return PrefetchNgram(isToks, 0, isToks.Length);
        }

        /// <summary>
        /// Allocates the slot and queues the trimmed n-gram only while the slot is still negative
        /// infinity; scored, pending and error slots return true with nothing queued. The slot is
        /// marked positive infinity before it is queued, so NGramLogprob waits for the batch
        /// instead of fetching the n-gram alone.
        /// </summary>
        public bool PrefetchNgram(int[] isToks, int iOffset, int iLength)
        {
            int[] cloned;
            int iNodeID = UsePackedID ? GetPackedIdNodeID(isToks, iOffset, iLength, out cloned)
                : GetNodeID(isToks, iOffset, iLength, out cloned);

            if (m_ldLogprobs[iNodeID] == double.NegativeInfinity)
            {
                m_ldLogprobs[iNodeID] = double.PositiveInfinity;
            }
            else
            {
                return true;
            }

            // In async mode, blocks while the queue is full, for up to TotalPrefetchMaxWait.
            if (this.m_PrefetchListNotTooBig.WaitOne(TotalPrefetchMaxWait))
            {
                bool bWasEmpty = false;
                lock (m_PrefetchListLock)
                {
                    bWasEmpty = m_PrefetchList.Count == 0;
                    m_PrefetchList.Add(cloned);
                    m_PrefetchList_CacheLocations.Add(iNodeID);

                    // Synchronous mode never closes the gate; its queue is drained by the next
                    // NGramLogprob call.
                    if (m_PrefetchList.Count >= MAX_PREFETCH_LIST_SIZE && m_bAsyncBulk)
                    {
                        this.m_PrefetchListNotTooBig.Reset();
                    }
                }

                // Only the change from empty to non-empty wakes the thread, because a non-empty
                // queue is picked up by its loop without waiting.
                if (bWasEmpty)
                {
                    this.m_PrefetchListBecameNoneEmpty.Set();
                }

                return true;
            }
            else
            {
                throw new TimeoutException(string.Format("Prefetch list still full after {0} ms", TotalPrefetchMaxWait));
            }
        }

        /// <summary>
        /// Background loop for async mode. It waits up to MAX_PREFETCH_WAIT_TIME for work, exits on
        /// m_bShutDown, swaps the live and alt buffers, scores the batch it took and signals
        /// m_PrefetchDone. Producers keep appending to the new live list while the batch is scored
        /// outside m_PrefetchListLock.
        /// </summary>
        protected void PrefetchThread()
        {
            try
            {
                while (true)
                {
                    if (m_PrefetchList.Count == 0)
                        this.m_PrefetchListBecameNoneEmpty.WaitOne(MAX_PREFETCH_WAIT_TIME);

                    if (m_bShutDown) // if LanguageModelCache is being shutdown then m_bShutDown will be true.
                        break;

                    if (m_PrefetchList.Count == 0) // Did not get any ngrams after MAX_PREFETCH_WAIT_TIME. Wait for some more time.
                        continue;

                    // Swap the buffers.
                    List<int[]> tmp;
                    List<int> tmpn;
                    lock (m_PrefetchListLock)
                    {
                        tmp = m_PrefetchList;
                        m_PrefetchList = m_PrefetchList_alt;
                        tmpn = m_PrefetchList_CacheLocations;
                        m_PrefetchList_CacheLocations = m_PrefetchList_alt_CacheLocations;

                        // The list that becomes live must be empty, since ProcessPrefetchList
                        // clears its input on every exit.
                        if (m_PrefetchList.Count != 0)
                        {
                            throw new Exception("Expected alt m_PrefetchList to be empty at this point");
                        }

                        // The new live list is empty, so producers blocked at
                        // MAX_PREFETCH_LIST_SIZE may continue.
                        this.m_PrefetchListNotTooBig.Set();
                    }

                    m_PrefetchList_alt = tmp;
                    m_PrefetchList_alt_CacheLocations = tmpn;

                    // A flush may have emptied the queue between the unlocked count check and the
                    // swap.
                    if (m_PrefetchList_alt.Count == 0)
                        continue; // nothing to score, start from beginning
					
                    ProcessPrefetchList(m_PrefetchList_alt, m_PrefetchList_alt_CacheLocations);
                    // Also signaled when the batch was skipped or its results discarded, so
                    // waiting lookups check their slots again.
                    m_PrefetchDone.Set();

                } // while (true) exits if and only if m_bShutdown is true.
            }
            catch (Exception ex)
            {
                // Logs and rethrows, which ends the loop.
                Logger.WriteLine("LM prefetch thread unhandled exception: {0}", ex.ToString());
                throw;
            }
        } //PrefetchThread

        /// <summary>
        /// Scores one batch through the wrapped model and writes each score to the slot at the same
        /// position in prefetchLocations. A failure puts a sentinel into every slot of the batch,
        /// results for an older generation are dropped, and both lists are emptied on every exit.
        /// </summary>
        protected void ProcessPrefetchList(List<int[]> prefetchList, List<int> prefetchLocations)
        {
            double[] scores = null;

            try
            {
                // A flush is in progress, so the slots this batch refers to have already been
                // cleared.
                if (m_iPrefetchGeneration != this.m_iCacheGeneration)
                {
                    Logger.WriteLine(String.Format("Skip querying {0} ngrams", prefetchList.Count), true);
                    return;
                }

                // Reset so that FlushCache waits for this batch to finish.
                this.m_BulkLoadEndEvent.Reset(); // Indicate that we are starting the Bulkload

                this.m_lmWrapped.ContextId = this.ContextId;

                bool scoreNgramBulkError = false;
                double ErrorCode = LOOKUP_ERROR;
                try
                {
                    // One bulk call when the wrapped model supports it, otherwise one call per
                    // n-gram.
                    if (this.canBulk)
                    {
                        m_lmWrapped.bulkLoad(prefetchList, out scores);
                    }
                    else
                    {
                        scores = new double[prefetchList.Count];
                        for (int i = 0; i < scores.Length; i++)
                        {
                            scores[i] = this.m_lmWrapped.NGramLogprob(prefetchList[i]);
                        }
                    }
                }
                catch (ModelException ex)
                {
                    // ModelException and other failures map to LOOKUP_ERROR, while
                    // NoActiveServerInPoolException gets its own sentinel so NGramLogprob can
                    // rethrow that type.
                    Logger.WriteLine(@"ScoreNgramBulk Exception: ErrorCode={0:X}, {1} ngrams, {2}",
                        ex.ErrorCode, prefetchList.Count, ex.ToString());
                    scoreNgramBulkError = true;
                    ErrorCode = LOOKUP_ERROR;
                }
                catch (NoActiveServerInPoolException ex)
                {
                    Logger.WriteLine("LM lookup failed for {0} ngrams with exception {1}",
                        prefetchList.Count,
                        ex.ToString());
                    scoreNgramBulkError = true;
                    ErrorCode = NO_ACTIVE_SERVER_IN_POOL_ERROR;
                }
                catch (Exception ex)
                {
                    Logger.WriteLine("LM lookup failed for {0} ngrams with exception {1}",
                        prefetchList.Count,
                        ex.ToString());
                    scoreNgramBulkError = true;
                    ErrorCode = LOOKUP_ERROR;
                }

                lock (m_ldLogprobsLock)
                {
                    // The generation may have changed during the wrapped call; those results refer
                    // to cleared slots and are discarded.
                    if (m_iPrefetchGeneration != this.m_iCacheGeneration)
                    {
                        Logger.WriteLine(String.Format("{0} ngrams retrieved for an older generation. Will be discarded.", prefetchList.Count), true);
                    }
                    else if (scoreNgramBulkError || scores == null)
                    {
                        // set all scores to ERROR CODE
                        if (this.m_ldLogprobs.Count > 0)
                        {
                            // Writing the sentinel releases lookups waiting on these slots, which
                            // then throw instead of timing out.
                            for (int j = 0; j < prefetchList.Count; j++)
                            {
                                this.m_ldLogprobs[prefetchLocations[j]] = ErrorCode;
                            }
                        }
                    }
                    else
                    {
                        for (int i = 0; i < scores.Length; i++)
                        {
                            // An infinite score or one equal to the no-server sentinel would be
                            // read as a slot state, so it is rejected with InvalidDataException.
                            if (!double.IsInfinity(scores[i])
                                && scores[i] != NO_ACTIVE_SERVER_IN_POOL_ERROR)
                            {
                                this.m_ldLogprobs[prefetchLocations[i]] = scores[i];
                            }
                            else
                            {
                                throw new InvalidDataException(string.Format("Invalid value '{0}' for LM probablity at index '{1}'", scores[i], i));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the score, n-gram and location counts against the slot count before
                // rethrowing.
                Logger.WriteLine("{0}={1}={2} ngrams queried, should be <= {3} storage capacity",
                    scores == null ? "null" : scores.Length.ToString(), prefetchList.Count, prefetchLocations.Count, this.m_ldLogprobs.Count);

                throw ex;
            }
            finally
            {
                // clear this prefetch generation
                prefetchList.Clear();
                // Emptying both lists keeps the alt buffer empty for the next swap and clears the
                // live list in synchronous mode. The end event below is set only when the live
                // list is empty or the cache is shutting down.
                prefetchLocations.Clear();

                // Indicate that we are done with the bulkload
                // The app must call wait until this even happens before flushing the cache.
                if (this.m_bShutDown || this.m_PrefetchList.Count == 0)
                    this.m_BulkLoadEndEvent.Set(); 
            }
        }
    } //LanguageModelCache
}//namespace Common.LanguageModeling
