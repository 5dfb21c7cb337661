/*
 * Runs one EM iteration of the word translation model. The E-step spreads each source word's
 * occurrences over the target words and the null token, in proportion to the current model's
 * probabilities, and adds these fractional counts to the storage. The M-step then turns the counts
 * into new probabilities. Compute clears the counts first and runs EStep on one or several
 * threads, each taking every stride-th sentence pair. It sums their log-likelihoods, then
 * normalizes. Probabilities are read from m during the E-step and replaced only afterwards, so m
 * may be the storage itself.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;

#region HelperUsingStatements
using Thresh_t = System.Single;
using Prob_t = System.Single;
using Count_t = System.Single;
using NGram_t = System.Int32;
using Common.Collections;
using Common.Text;
using Common.Utils;
#endregion

namespace Common.MT.WordAlignment
{
    public class ModelOneCompute
    {
        public static double Compute(IWordTranslationModel m, ITTableStorage s, IEnumerable<IModelOneSentencePair> c, Common.Text.Vocab vocabSrc, Common.Text.Vocab vocabTgt, Thresh_t THRESH, double smoothing, int threads)
        {
            // The null token lets a source word be generated by no target word.
            int iNullToken = vocabTgt["[NULL]"];

            s.ClearLambdaC(); // clear these so we ready to get new counts..

            double dLogProb;
            if (threads == 1)
            {
                dLogProb = EStep(m, s, c, THRESH, iNullToken, 0, 1);
            }
            else
            {
                // Each worker writes only its own slot, and the slots are summed after every
                // thread has joined.
                double[] logprobs = new double[threads];
                Thread[] workers = new Thread[threads];

                for (int i = 0; i < threads; ++i)
                {
                    // Copying the loop variable gives each closure its own rank; capturing i
                    // directly could let a thread see a later value, even threads itself.
                    int iVar = i;
                    workers[i] = new Thread(() => { logprobs[iVar] = EStep(m, s, c, THRESH, iNullToken, iVar, threads); });
                    workers[i].Start();
                }

                foreach (Thread worker in workers)
                    worker.Join();

                dLogProb = logprobs.Sum();
            }
            // Storage that can normalize itself takes over the M-step; otherwise the M-step is
            // done below from the raw counts.
            if (s is ITTableStorage2)
            {
                // Normalize into probs
                ((ITTableStorage2)s).ComputeNormalizedProbsFromCounts(smoothing, vocabSrc.Count);
            }
            else
            {
                // Build lambda from c
                foreach (Pair<NGram_t, NGram_t> p in s.Keys())
                {
                    // Lambda for a target word is the total fractional count over all source words
                    // paired with it.
                    s.AddToLambda(p.Second, s.GetC(p.First, p.Second));
                }

                s.ClearProbs();

                foreach (Pair<NGram_t, NGram_t> p in s.Keys())
                {
                    // Example: count 2 and lambda 10 with smoothing 0 give 0.2; with smoothing 1
                    // and 100 source words the result is 3/110.
                    s.SetProb(p,
                        (Prob_t)((s.GetC(p.First, p.Second) + smoothing) / (s.GetLambda(p.Second) + smoothing * vocabSrc.Count))
                    );
                }
            }
            return dLogProb;
        }

        static double EStep(IWordTranslationModel m, ITTableStorage s, IEnumerable<IModelOneSentencePair> c, Thresh_t THRESH, NGram_t iNullToken, int rank, int stride)
        {
            int c_iLines = 0; ;
            // begin computing counts...


            double dLogProb = 0;

            foreach (IModelOneSentencePair p in c)
            {
                c_iLines++;

                if (c_iLines % stride != rank)
                    continue;
                // only log this once every 1000 lines

                if (c_iLines % 1000 == 0)
                {
                    Logger.WriteLine("Sentence {0}", c_iLines);
                    Logger.Flush();
                }
                // caching denom as we iterate through
                Prob_t dProb;
                // Pair.First is a word id and Pair.Second its count in the sentence. Example: f
                // occurs twice, null has 0.1, e1 occurs once at 0.2 and e2 twice at 0.1. Then dC
                // is 0.5, and the counts are 0.8, 0.8 and 0.4, adding up to f's 2 occurrences.
                foreach (Pair<NGram_t, NGram_t> f in p.Source())
                {
                    NGram_t i_f = f.First;
                    NGram_t i_e = iNullToken;
                    // cache the denominator as we compute it
                    Prob_t dC = m.Prob(i_f, i_e);
                    foreach (Pair<NGram_t, NGram_t> e in p.Target())
                    {
                        i_e = e.First;
                        // backtrack to multiply by the number of times something shows up in the sentence
                        dC += e.Second * m.Prob(i_f, i_e);
                    }

                    // loglike
                    dLogProb += f.Second * Math.Log(dC);

                    foreach (Pair<NGram_t, NGram_t> e in p.Target())
                    {
                        i_e = e.First;
                        dProb = m.Prob(i_f, i_e);
                        // Pairs below THRESH still count in dC but add no fractional count.
                        if (!(dProb < THRESH))
                        {
                            // backtrack to remultply the number of times e shows up in a sentence
                            dProb *= f.Second * e.Second;
                            dProb /= dC; // normalize
                            s.AddToC(i_f, i_e, dProb);
                        }
                    }

                    i_e = iNullToken;
                    dProb = m.Prob(i_f, i_e);
                    if (!(dProb < THRESH))
                    {
                        // backtrack to remultply the number of times e shows up in a sentence
                        dProb *= f.Second;
                        dProb /= dC; // normalize
                        s.AddToC(i_f, i_e, dProb);
                    }
                }
            }
            return dLogProb;
        }

    }
}
