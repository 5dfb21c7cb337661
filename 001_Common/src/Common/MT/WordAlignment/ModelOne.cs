/*
 * Trains an IBM Model 1 word translation table from two line-aligned text files and writes it as
 * "source target prob" lines. Legacy tools read such tables back to inspect or compare them.
 * ComputeModelOne builds a cached integer corpus or reuses one, then runs EM iterations through
 * ModelOneCompute.Compute. The first iteration reads a uniform model, and later iterations read
 * the same table storage they are filling. WriteModel writes both intermediate and final tables.
 * The legacy section groups entries by one word into WordInfo lines, each holding a running sum, a
 * maximum and a size-limited queue of TransPair entries.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Globalization;
using System.Linq;

#region HelperUsingStatements
using Thresh_t = System.Single;
using Prob_t = System.Single;
using Count_t = System.Single;
using NGram_t = System.String;
using Common.Collections;
using Common.Text;
using Common.IO;
using Common.Utils;
#endregion

namespace Common.MT.WordAlignment
{
    public class ModelOne
    {
        /// <summary>
        /// Convenience overload: corpus files stay on disk so a later run with the same output path
        /// can reuse them, and training runs on one thread.
        /// </summary>
        public static void ComputeModelOne(string sSourceFile, string sTargetFile, string sOutputFile, int iIterations,
            float fThreshold, bool fDumpIntermediate)
        {
            // By default, keep the corpus (since this takes a while to write out)
            ComputeModelOne(sSourceFile, sTargetFile, sOutputFile, iIterations, fThreshold, fDumpIntermediate, true, 1);
        }

        public static void ComputeModelOne(string sSourceFile, string sTargetFile, string sOutputFile, int iIterations,
            float fThreshold, bool fDumpIntermediate, bool saveCorpus, int numThreads)
        {
            // If we don't keep the corpus, delete any existing one at the beginning (otherwise it is used as a cache)
            string strCorpusFile = sOutputFile + ".corpus";
            // Deleting only the .corpus file is enough to force a rebuild, because ModelOneCorpus
            // reuses stored data only when the corpus file and both vocab files exist.
            if (!saveCorpus && File.Exists(strCorpusFile))
                File.Delete(strCorpusFile);

            ModelOneCorpus c = new ModelOneCorpus(sSourceFile, sTargetFile, strCorpusFile);
            // The storage object is the count accumulator passed to Compute, and through the cast
            // below it is also the model that later iterations read from.
            ITTableStorage s = new BinarySearchTTableStorage(c);
            // The first E-step reads probabilities from a uniform model, so every alignment starts
            // equally likely.
            IWordTranslationModel iwtmOld = new UniformWordTranslationModel();
            IWordTranslationModel iwtm = (IWordTranslationModel)s;

            for (int i = 1; i <= iIterations; i++)
            {
                using (new Timer("iteration " + i))
                {
                    // Smoothing is fixed at 0. Compute clears the counts, runs the E-step against
                    // iwtmOld, then rewrites the probabilities in s; the returned value is the
                    // corpus log-likelihood under iwtmOld.
                    double dLogProb = ModelOneCompute.Compute(iwtmOld, s, c.Pairs(), c.SourceVocab, c.TargetVocab, fThreshold,0, numThreads);
                    Logger.WriteLine("Logprob : {0}", dLogProb);
                    // From the second iteration on, the old model is the storage itself; this
                    // works because Compute finishes its E-step reads before it normalizes new
                    // probabilities.
                    iwtmOld = iwtm;

                    // Intermediate tables go to files suffixed with the iteration number; the last
                    // iteration is skipped here because the final table is written after the loop.
                    if (fDumpIntermediate && i < iIterations)
                    {
                        // On the last iteration, we dump from the online index.
                        using (TextWriter tw = new StreamWriter(sOutputFile + "." + i))
                        {
                            WriteModel(tw, iwtm, c, fThreshold);
                        }
                    }
                }
            }

            using (TextWriter tw = new StreamWriter(sOutputFile))
            {
                WriteModel(tw, iwtm, c, fThreshold);
            }
            // Removes the .corpus file and both vocab files only when the caller did not ask to
            // keep them.
            if (!saveCorpus)
                c.Delete();
        }


        /// <summary>
        /// Writes one line per key, mapping both ids back to words through the corpus vocabularies;
        /// entries below fThresh are dropped, and entries equal to it are kept.
        /// </summary>
        public static void WriteModel(TextWriter tw, IWordTranslationModel m, ModelOneCorpus c, float fThresh)
        {
            foreach (Pair<int, int> p in m.Keys())
            {
                float dP = m.Prob(p.First, p.Second);
                if (!(dP < fThresh))
                {
                    tw.WriteLine(
                        "{0} {1} {2}",
                        c.SourceVocab[p.First],
                        c.TargetVocab[p.Second],
                        dP);
                }
            }
        }


        #region Legacy

        /// <summary>
        /// Writes one UTF-16 line per source word, in sorted string order, using the layout built
        /// by WordInfo.ToString.
        /// </summary>
        public static void InspectTTable(IWordTranslationModel iwtm, IVocab vocSrc, IVocab vocTgt, string sOut)
        {
            SortedDictionary<NGram_t, WordInfo> dwi = Inspect(iwtm, vocSrc, vocTgt);

            using (StreamWriter sw = new StreamWriter(sOut, false, System.Text.Encoding.Unicode))
            {
                foreach (WordInfo wi in dwi.Values)
                {
                    sw.WriteLine(wi.ToString());
                }
            }
        }

        /// <summary>
        /// Per-word summary: ProbSum and MaxProb cover every pair added, while q holds only as many
        /// pairs as the queue size passed in, which is 10 at every call here; MaxProb starts at 0.
        /// </summary>
        class WordInfo
        {
            public NGram_t Word;
            public double ProbSum;
            public double MaxProb;
            public FixedSizePrioQueue<TransPair> q;
            public WordInfo(NGram_t sWord, int iMaxKeepShort)
            {
                this.Word = sWord;
                q = new FixedSizePrioQueue<TransPair>(iMaxKeepShort);
            }
            public void AddPair(NGram_t sWord, double dProb)
            {
                ProbSum += dProb;
                MaxProb = Math.Max(MaxProb, dProb);
                TransPair p = new TransPair(sWord, dProb);
                q.Enqueue(p);
            }
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                // Each line is max, sum and word, separated by tabs, followed by one tab-separated
                // prob=word entry for each pair in the queue.
                sb.AppendFormat("{0:0.0000}\t{1:0.0000}\t{2}", MaxProb, ProbSum, Word);
                // this should leave q in sorted order...
                foreach (TransPair p in q)
                {
                    sb.AppendFormat("\t{1:0.0000}={0}", p.Word, p.Prob);
                }
                return sb.ToString();
            }
        }

        class TransPair : IComparable<TransPair>, IComparable
        {
            public NGram_t Word;
            public double Prob;
            public TransPair(NGram_t s, double d)
            {
                Word = s;
                Prob = d;
            }
            // compare by prob, so that the smallest prob is removed first
            public int CompareTo(TransPair other)
            {
                // Taking the sign keeps the result in -1..1; casting the raw difference to int
                // would turn any gap smaller than 1 into 0 and make such pairs compare equal.
                return (int)Math.Sign(this.Prob - other.Prob);
            }
            public int CompareTo(Object obj)
            {
                // Any object that is not a TransPair, including null, sorts as smaller than this
                // one.
                if (!(obj is TransPair))
                    return 1;
                else
                    return CompareTo((TransPair)obj);
            }
        }

        /// <summary>
        /// Groups every model entry under its source word string, creating a WordInfo on first
        /// sight, then adds the target word and its probability to it.
        /// </summary>
        static SortedDictionary<NGram_t, WordInfo> Inspect(IWordTranslationModel iwtm, IVocab vocSrc, IVocab vocTgt)
        {
            SortedDictionary<NGram_t, WordInfo> dwi = new SortedDictionary<NGram_t, WordInfo>();
            foreach (Pair<int, int> p in iwtm.Keys())
            {
                WordInfo wi;
                if (!dwi.TryGetValue(vocSrc[p.First], out wi))
                {
                    dwi[vocSrc[p.First]] = wi = new WordInfo(vocSrc[p.First], 10);
                }
                wi.AddPair(vocTgt[p.Second], iwtm.Prob(p.First, p.Second));
            }

            return dwi;
        }

        /// <summary>
        /// Reads a written table back as text and groups it by the second column, so each output
        /// line lists the first-column words seen with one second-column word; output order follows
        /// Dictionary enumeration and is not sorted.
        /// </summary>
        public static void InspectModelOne(string sModelFile, string sDebugOutput)
        {
            Dictionary<NGram_t, WordInfo> dwi = new Dictionary<NGram_t, WordInfo>();
            foreach (NGram_t s in FileEnum.GetLines(sModelFile))
            {
                string[] rgs = s.Split(' ');
                // read a model one file...
                NGram_t strF = rgs[1]; // source is called 'f' becuase we are looking ot find the best English (source) f translation
                NGram_t strE = rgs[0];
                // The invariant culture expects a dot as the decimal separator.
                double dProb = Double.Parse(rgs[2], CultureInfo.InvariantCulture);

                WordInfo wi;
                if (!dwi.TryGetValue(strF, out wi))
                {
                    dwi[strF] = wi = new WordInfo(strF, 10);
                }
                wi.AddPair(strE, dProb);
            }

            // now output...
            using (StreamWriter sw = new StreamWriter(sDebugOutput, false, System.Text.Encoding.Unicode))
            {
                foreach (WordInfo wi in dwi.Values)
                {
                    sw.WriteLine(wi.ToString());
                }
            }
        }

        /// <summary>
        /// Builds full lists per second-column word rather than WordInfo summaries; entries at or
        /// below dThresh are skipped, so a value exactly at the threshold is excluded.
        /// </summary>
        static Dictionary<NGram_t, List<TransPair>> ReadDict(string sModelFile, double dThresh)
        {
            Dictionary<NGram_t, List<TransPair>> dwi = new Dictionary<NGram_t, List<TransPair>>();
            foreach (NGram_t s in FileEnum.GetLines(sModelFile))
            {
                string[] rgs = s.Split(' ');
                // read a model one file...
                NGram_t strF = rgs[1]; // source is called 'f' becuase we are looking ot find the best English (source) f translation
                NGram_t strE = rgs[0];
                double dProb = Double.Parse(rgs[2], CultureInfo.InvariantCulture);
                if (dProb <= dThresh) continue;
                List<TransPair> lProb;
                if (!dwi.TryGetValue(strF, out lProb))
                {
                    dwi[strF] = lProb = new List<TransPair>();
                }
                lProb.Add(new TransPair(strE, dProb));
            }
            // sort these lists
            foreach (List<TransPair> l in dwi.Values)
            {
                // Sorts each list by ascending probability through TransPair.CompareTo;
                // CompareModelOne re-sorts by word before merging.
                l.Sort();
            }
            return dwi;
        }

        /// <summary>
        /// For each grouping key of the first model, reports how each word's probability changed in
        /// the second model; keys found only in the second model are never visited.
        /// </summary>
        public static void CompareModelOne(string sFirstModel, string sSecondModel, double dThresh, string sDebugOutput)
        {
            // read both tables into memory...
            Dictionary<NGram_t, List<TransPair>> dwi1 = ReadDict(sFirstModel, dThresh);
            Dictionary<NGram_t, List<TransPair>> dwi2 = ReadDict(sSecondModel, dThresh);

            Dictionary<NGram_t, WordInfo> dwiDiff = new Dictionary<NGram_t, WordInfo>(); ;

            Comparison<TransPair> sortTP = delegate(TransPair tp1, TransPair tp2) { return tp1.Word.CompareTo(tp2.Word); };

            // output the differences...
            using (StreamWriter sw = new StreamWriter(sDebugOutput, false, System.Text.Encoding.Unicode))
            {
                foreach (KeyValuePair<NGram_t, List<TransPair>> kvp in dwi1)
                {
                    List<TransPair> l1 = kvp.Value;
                    List<TransPair> l2;
                    if (!dwi2.TryGetValue(kvp.Key, out l2))
                    {
                        Logger.WriteLine("WARNING: missing key in 2: {0}", kvp.Key);
                        continue;
                    }

                    // sort these so that we compare them word by word...
                    l1.Sort(sortTP);
                    // Both lists must be in the same word order so the merge lines up equal words.
                    l2.Sort(sortTP);

                    WordInfo wiDiff = new WordInfo(kvp.Key, 10);

                    // A null side means the word is present in only one list, and that side counts
                    // as probability 0.
                    foreach (Pair<TransPair, TransPair> p in PairMerge<TransPair>.Merge(l1, l2, sortTP))
                    {
                        if (p.First == null && p.Second == null)
                        {
                            throw new Exception("problem -- both values are null!");
                        }
                        else
                        {
                            NGram_t sWord;
                            double dProb;
                            sWord = (p.First != null ? p.First.Word : p.Second.Word);
                            // dProb is second minus first. Example: 0.3 in the first and 0.1 in
                            // the second gives -0.2, written as -word with 0.2. A word found only
                            // in the second at 0.4 gives +word with 0.4. No change gives +word
                            // with 0.
                            dProb = -((p.First != null ? p.First.Prob : 0) - (p.Second != null ? p.Second.Prob : 0));
                            if (dProb < 0)
                                sWord = "-" + sWord;
                            else
                                sWord = "+" + sWord;
                            // Only the magnitude is stored and the direction lives in the prefix,
                            // so ProbSum and MaxProb become the total and the largest absolute
                            // change.
                            wiDiff.AddPair(sWord, Math.Abs(dProb));
                        }
                    }
                    sw.WriteLine(wiDiff.ToString());

                }
            }
        }
        #endregion
    }
}
