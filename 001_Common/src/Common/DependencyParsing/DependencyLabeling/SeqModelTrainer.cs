/*
 * Trains a sequence labeler's weight vector with an averaged structured perceptron. Each training
 * item is decoded by SeqModelUtils.BeamSearch under the current weights. On a wrong sequence, the
 * gold labels' features are added and the prediction's subtracted through an
 * AveragingUpdateConsumer, which also keeps summedWeights. After each epoch the averaged weights
 * (summedWeights divided by the timestep) are scored by per-position label accuracy on the
 * held-out set, and the vector of the best epoch is kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Utils;

namespace Common.DependencyParsing.DependencyLabeling
{
    /// <summary>
    /// Trains the weights of a sequence labeler decoded by SeqModelUtils.BeamSearch: an averaged structured
    /// perceptron, keeping the epoch whose averaged weights label the held-out set best.
    /// </summary>
    public static class SeqModelTrainer<S, I, O>
    {
        // Each item is <side input, input, gold outputs>; outputs gets the distinct gold labels of both sets
        public static double[] PerceptronTrain(List<Tuple<S, I[], O[]>> train, List<Tuple<S, I[], O[]>> heldout,
            ISequenceFeaturizer<S, I, O> f, int nFeats, int epochs, int histogram, double threshold, out List<O> outputs)
        {
            // Labels come from both sets, so beam search can propose a label seen only in held-out
            // data.
            outputs = train.Concat(heldout).SelectMany(x => x.Item3).Distinct().ToList();
            double[] weights = new double[nFeats];
            double[] summedWeights = new double[nFeats];
            AveragingUpdateConsumer update = new AveragingUpdateConsumer(weights, summedWeights);
            double[] best = null;
            // Because the test below uses a strict >, a tie keeps the earlier epoch.
            double bestAccuracy = 0;

            for (int epoch = 1; epoch <= epochs; epoch++)
            {
                int errors = 0;
                foreach (var x in train)
                {
                    O[] predicted = SeqModelUtils<S, I, O>.BeamSearch(x.Item1, x.Item2, f, outputs, weights, histogram, threshold);
                    if (!predicted.SequenceEqual(x.Item3))
                    {
                        errors++;
                        // The +1 and -1 passes make a feature fired by both gold and predicted
                        // labels cancel out.
                        Update(f, x.Item1, x.Item2, x.Item3, update, 1.0);
                        Update(f, x.Item1, x.Item2, predicted, update, -1.0);
                    }
                    // Timestep is not reset between epochs here, so each average divides by all
                    // items seen so far.
                    update.Timestep++;
                }

                update.CompleteSummation();
                double[] averaged = new double[nFeats];
                for (int i = 0; i < nFeats; i++)
                    averaged[i] = summedWeights[i] / Math.Max(update.Timestep, 1);

                double accuracy = Accuracy(heldout, f, outputs, averaged, histogram, threshold);
                Logger.WriteLine("Epoch {0}: {1} training errors, held-out label accuracy {2:0.0000}", epoch, errors, accuracy);
                // With no held-out data, accuracy is always 0, so every epoch replaces best and
                // the last one wins.
                if (best == null || heldout.Count == 0 || accuracy > bestAccuracy)
                {
                    best = averaged;
                    bestAccuracy = accuracy;
                }
            }
            // best is null only when epochs is below 1, in which case the untouched zero weights
            // are returned.
            return best ?? weights;
        }

        private static void Update(ISequenceFeaturizer<S, I, O> f, S sideInput, I[] input, O[] labels,
            AveragingUpdateConsumer update, double strength)
        {
            update.UpdateStrength = strength;
            ArrayOutputView<O> view = new ArrayOutputView<O>(labels);
            // Positions run to input.Length inclusive, one past the last input symbol.
            for (int pos = 0; pos <= input.Length; pos++)
                f.GenerateFeatures(sideInput, input, view, pos, update);
        }

        private static double Accuracy(List<Tuple<S, I[], O[]>> data, ISequenceFeaturizer<S, I, O> f, List<O> outputs,
            double[] weights, int histogram, double threshold)
        {
            int correct = 0, total = 0;
            foreach (var x in data)
            {
                O[] predicted = SeqModelUtils<S, I, O>.BeamSearch(x.Item1, x.Item2, f, outputs, weights, histogram, threshold);
                for (int i = 0; i < predicted.Length; i++, total++)
                    if (EqualityComparer<O>.Default.Equals(predicted[i], x.Item3[i]))
                        correct++;
            }
            return total == 0 ? 0 : (double)correct / total;
        }
    }
}
