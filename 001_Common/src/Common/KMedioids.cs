/*
 * Clusters weighted items around K representatives chosen from the items themselves, using a
 * caller-supplied distance. The constructor makes ten attempts: the first starts from the K
 * heaviest items, the others from K indices drawn by a SamplingCollection seeded with the attempt
 * number. Each attempt alternates assigning every item to the representative at the smallest
 * weighted distance and re-choosing each class's representative, until a pass's cost exactly
 * equals the previous one. The attempt with the lowest final cost is kept in Reps, Classes and
 * Cost.
 */
namespace Common.MachineLearning
{
    using System;
    using System.Collections.Generic;

    using Common.Collections;
    using Common.Utils;
    using Common.Numeric;

	public class KMedioids<T>
	{
        /// <summary>
        /// Distance between two items; assignment and cost multiply it by the item's weight.
        /// </summary>
        public interface IMetric
        {
            double Distance(T t1, T t2);
        }

        /// <summary>
        /// Reps[c] is the list index of cluster c's representative and Classes[c] the indices
        /// assigned to it, both taken from the best attempt.
        /// </summary>
        public int[] Reps;
        public List<int>[] Classes;
        /// <summary>
        /// Starts at infinity so the first attempt with a finite cost is accepted.
        /// </summary>
        public double Cost = double.PositiveInfinity;


        public KMedioids(List<Pair<T, double>> lt, IMetric m, int K)
        {
            Logger.WriteLine("Clustering {0} elements into {1} clusters", lt.Count, K);

            for (int seed = 0; seed < 10; seed++)
            {
                double total = 0;
                int[] reps;
                if (seed == 0)
                {
                    reps = new int[K];
                    int[] indices = new int[lt.Count];
                    for (int i = 0; i < lt.Count; i++)
                    {
                        total += lt[i].Second;
                        indices[i] = i;
                    }

                    // Sorts indices by descending weight: weights 2, 5, 3 give 1, 2, 0. The list
                    // must hold at least K items for the loop below.
                    Array.Sort(indices, (x, y) => Math.Sign(lt[y].Second - lt[x].Second));

                    for (int i = 0; i < K; i++)
                    {
                        Pair<T, double> p = lt[indices[i]];
                        Logger.WriteLine(p.Second.ToString());
                        reps[i] = indices[i];
                    }
                }
                else
                {
                    SamplingCollection<int> sc = new SamplingCollection<int>(K, seed);

                    for (int i = 0; i < lt.Count; ++i)
                    {
                        sc.AddToSample(i);
                        total += lt[i].Second;
                    }

                    reps = new int[K];
                    int j = 0;
                    foreach (int ti in sc.SampledSet)
                    {
                        reps[j++] = ti;
                    }
                }

                Logger.WriteLine("Total weight is {0}", total);

                List<int>[] classes = new List<int>[K];
                for (int i = 0; i < K; i++)
                {
                    classes[i] = new List<int>();
                }

                Logger.WriteLine("{0,8} {1,8} {2,8} {3,15} {4,15} {5,15}",
                    "min", "max", "stdev", 
                    "assigncompares", "cost", "repcompares");
                Logger.WriteLine("==========================================================================");

                double oldCost = double.PositiveInfinity;
                int count = 0;
                while (true)
                {
                    int numCompares = 0;
                    double cost = 0;
                    for (int i = 0; i < lt.Count; i++)
                    {
                        Argmax<double, int> am = new Argmax<double, int>();
                        for (int j = 0; j < K; j++)
                        {
                            // Scores are negated weighted distances, so the best score picks the
                            // nearest representative and subtracting it adds that distance to the
                            // cost.
                            am.Update(-m.Distance(lt[i].First, lt[reps[j]].First) * lt[i].Second, j);
                            numCompares++;
                        }
                        classes[am.Backtrace].Add(i);
                        cost -= am.Value;
                    }

                    OneVarStats ep = new OneVarStats();
                    for (int i = 0; i < K; i++)
                    {
                        ep.AddItem(classes[i].Count);
                    }
                    Logger.WriteLine("{0,8} {1,8} {2,8:0.0} {3,15} {4,15:0.00} ",
                        ep.Min, ep.Max, ep.Stdev, numCompares, cost);
                    Logger.Flush();

                    // Stops as soon as a cost repeats; the break comes before the classes are
                    // cleared, so they still hold the final assignment.
                    if (cost == oldCost)
                    {
                        if (++count >= 1)
                        {
                            Logger.WriteLine();
                            break;
                        }
                    }
                    else
                    {
                        count = 0;
                    }

                    oldCost = cost;
                    //reset
                    numCompares = 0;
                    for (int i = 0; i < K; i++)
                    {
                        Argmax<double, int> bestMedioid = new Argmax<double, int>();
                        // A candidate's score is minus the sum of squared weighted distances to
                        // its class members; since each term only lowers it, the candidate is
                        // abandoned once it falls below the best so far.
                        foreach (int x in classes[i])
                        {
                            double ecost = 0;
                            foreach (int y in classes[i])
                            {
                                numCompares++;
                                double d = m.Distance(lt[x].First, lt[y].First) * lt[y].Second;
                                ecost -= d * d;
                                if (bestMedioid.Initialized && ecost < bestMedioid.Value)
                                {
                                    break;
                                }
                            }
                            bestMedioid.Update(ecost, x);
                        }
                        reps[i] = bestMedioid.Backtrace;
                        classes[i].Clear();
                    }
                    Logger.WriteLine("{0,15}", numCompares);
                }

                // Mean weighted distance per unit of total item weight for this attempt.
                Logger.WriteLine("Average distance from medioid: {0}", oldCost / total);

                if (oldCost < Cost)
                {
                    Cost = oldCost;
                    Reps = reps;
                    Classes = classes;
                }
            }
        }
    }
}
