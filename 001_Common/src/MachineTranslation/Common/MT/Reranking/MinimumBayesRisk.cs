/*
 * Picks one hypothesis per sentence by minimum Bayes risk under a smoothed BLEU loss, and searches
 * for the score scale factor that gives the best corpus BLEU. Scores are multiplied by the scale
 * and turned into probabilities with softmax. Each hypothesis's risk is the probability-weighted
 * loss measured against all hypotheses acting as references, and the lowest risk wins.
 * BleuFindScaleFactor repeats this for each scale across 8 threads and returns the scale with the
 * highest BLEU.
 */
using Common.Collections;
using Common.MachineTranslation;
using Common.MT.BLEU;
using Common.Numeric;
using Common.Text;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Common.MT.Reranking
{
    public class MinimumBayesRisk
    {
        public static double BleuFindScaleFactor(List<Pair<List<string>,List<KeyValuePair<string,double>>>> refsAndHyps,bool printScores)
        {
            Argmax<        double, double> maxBleu        = new Argmax<        double, double>();
            if(printScores)
            {
                BleuFeatures bleuBaseline = new BleuFeatures(4);
                foreach(var p in refsAndHyps)
                {
                    string h    = p.Second.OrderByDescending(p2=>p2.Value).First().Key;
                    bleuBaseline.Add(new BleuFeatures(4,h,p.First.ToArray(),BleuFeatures.ReferenceLength.Average));
                }
                Console.WriteLine("baseline BLEU = {0}",bleuBaseline.AbbrevFeatures());
            }

            // Multiplies the scale by 2^(1/4) per step, giving four steps per doubling from 1 up
            // to 128.
            double scaleFactorPow = Math.Sqrt(Math.Sqrt(2));
            for(double scaleFactor = 1;scaleFactor<=128;scaleFactor*=scaleFactorPow)
            {
                BleuFeatures bf = new BleuFeatures(4);
                int stride = 8;
                List<Thread> threads = new List<Thread>();
                int remaining = stride;
                // Each thread handles the sentences whose 1-based number mod 8 equals its rank;
                // for example, rank 0 takes 8, 16, … and rank 1 takes 1, 9, ….
                for(int rank=0;rank<stride;rank++)
                {
                    // A for-loop variable is shared across iterations, so the lambda needs its own
                    // copy.
                    int lambda_rank = rank;
                    Thread thread       = new Thread(()=>
                    {
                        int sentnum = 0;
                        foreach(var p in refsAndHyps)
                        {
                            sentnum++;
                            if(sentnum % stride == lambda_rank)
                            {
                                if(lambda_rank == 0)    Console.Error.Write("{0}  \r",sentnum);
                                Console.Error.Flush();
                                int       minIdx     = BleuMBR(p.Second,scaleFactor);
                                BleuFeatures fvec    = new BleuFeatures(4,p.Second[minIdx].Key,p.First.ToArray(),BleuFeatures.ReferenceLength.Average);
                                // bf is shared by all threads, and the lock serialises Add.
                                lock(bf) bf.Add(fvec);
                            }
                        }
                        Interlocked.Decrement(ref remaining);
                    });
                    thread.Start();
                    threads.Add(thread);
                }
                // All threads must finish before bf's score is read.
                foreach(Thread thread in threads)   thread.Join();
                maxBleu.Update(bf.BleuScore(),scaleFactor);
                if(printScores)         Console.WriteLine("scale={0,20}\tBLEU={1}",scaleFactor,bf.AbbrevFeatures());
            }
            return maxBleu.Backtrace;
        }
        public static bool Debug = false;
        public static double LaplaceSmoothingConstant = 0.01;
        public static int NgramLength = 4;

        /// <summary>
        /// Uses a fresh vocabulary per call, so token ids are only comparable among this sentence's
        /// hypotheses.
        /// </summary>
        public static int BleuMBR(List<KeyValuePair<string,double>> hyps,double scaleFactor)
        {
            Vocab hypVocab = new Vocab();
            return MinimumRiskIndex(hyps.Select(h=>new KeyValuePair<List<int>,double>(VocabUtils.Tokenize(h.Key,hypVocab).ToList(),h.Value)).ToList(),BleuLoss,scaleFactor);
        }
        public static int MinimumRiskIndex<T>(List<KeyValuePair<T,double>> hyps,Func<T,Func<T,double>> loss,double scaleFactor)
        {
            return MinimumRiskIndex(NormalizeDistribution(hyps,scaleFactor).ToList(),loss);
        }
        /// <summary>
        /// Builds one loss function per hypothesis acting as reference, then maximises -risk.
        /// Example with probabilities 0.7 and 0.3, cross loss 0.4 and self loss taken as 0:
        /// risk0=0.12 and risk1=0.28, so index 0 wins.
        /// </summary>
        public static int MinimumRiskIndex<T>(List<KeyValuePair<T,double>> hyps,Func<T,Func<T,double>> loss)
        {
            var listLossesAndProbs = hyps.Select(kvp=>new KeyValuePair<Func<T,double>,double>( loss(kvp.Key)  , kvp.Value )).ToList();

            Argmax<double,int> minRisk = new Argmax<double,int>();
            for(int i=0;i<hyps.Count;i++)
            {
                double risk = Risk(hyps[i].Key,listLossesAndProbs);
                if(Debug)   Console.WriteLine("  {0}",risk);
                minRisk.Update(-risk,i);
            }
            return minRisk.Backtrace;
        }
        public static double Risk<T>(T t,List<KeyValuePair<Func<T,double>,double>> lossesAndProbs)
        {
            return lossesAndProbs.Select(p=>p.Value * p.Key(t)).Sum();
         }
        /// <summary>
        /// Each probability is exp(score·scale − Z), with Z computed by MyMath.SoftMax over the
        /// scaled scores. The items are enumerated twice.
        /// </summary>
        public static IEnumerable<KeyValuePair<T,double>> NormalizeDistribution<T>(IEnumerable<KeyValuePair<T,double>> items,double scaleFactor)
        {
            double Z = MyMath.SoftMax(items.Select(p=>p.Value * scaleFactor).ToList());
            return items.Select(p=>                new KeyValuePair<T,double>( p.Key , Math.Exp(  p.Value*scaleFactor -  Z ) ));
        }
        public static Func<List<int>,double> BleuLoss(List<int> refWords)
        {
            BleuMachine bleu = new BleuMachine(new List<int>[]{refWords},NgramLength,null);
            return hypWords=>
            {
                BleuFeatures feats = bleu.ComputeFeats(hypWords);
                // Smoothing starts at order index 1, so unigram counts stay raw. Each higher order
                // gains 0.01 matches and 0.02 n-grams, so an order with no matches does not drive
                // BLEU to zero. The loss is 1 − BLEU.
                for(int i=1;i<NgramLength;i++)
                {
                    feats.MatchedNGrams[i]  += LaplaceSmoothingConstant;
                    feats.NGrams[i]         += LaplaceSmoothingConstant+LaplaceSmoothingConstant;
                }
                if(Debug) Console.WriteLine(feats.AbbrevFeatures());
                return 1.0d - feats.BleuScore();
            };
        }
    }
}
