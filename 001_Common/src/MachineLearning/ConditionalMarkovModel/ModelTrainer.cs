/*
 * Trains a conditional Markov sequence model. The constructors size a parameter vector with one
 * block of TotalFeatures weights per outcome, limit each frequent input to the outcomes seen with
 * it, fit the weights by minimizing the per-position log loss, and, for the plain extractor,
 * precompute each frequent input's emission scores. The trainer is itself the objective: ValueAt
 * walks Dataset position by position and keeps a tag history that resets at fragment boundaries.
 * The dictionaries must be built before optimizing, because ValueAt reads InputVocabMapping and
 * the outcome lists, and the cache must be built last, because it reads the fitted Params.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Common.Collections;
using Common.Numeric;
using Common.Optimization;
using Common.Tagging;
using Common.Text;
using Common.Utils;

namespace Common.MachineLearning.ConditionalMarkovModel
{
    /// <summary>
    /// Exposes ValueAt so optimizers can minimize the training loss directly over this trainer's
    /// Dataset.
    /// </summary>
    public class ModelTrainer
        : IDifferentiableFunction
    {
        internal Data Dataset;
        /// <summary>
        /// Maps each id of the dataset's input vocabulary to its id in ModelData.InputVocab;
        /// ValueAt treats -1 as a rare input that uses RareInputOutcomes.
        /// </summary>
        internal int[] InputVocabMapping;

        /// <summary>
        /// Plain-extractor constructor; it keeps SkipOutcomeCache false so BuildOutcomeCache fills
        /// InputOutcomeCache from fe after training.
        /// </summary>
        public ModelTrainer(Data d, SequenceModel.FeatureExtractor fe, int iOrder, double dPrior, int outcomeThresh)
        {
            Dataset = d;

            // Build the empty data object
            ModelData = new SequenceModelData
            {
                Outcomes = d.TargetVocab.Count,
                EmitFeatures = d.FeatureVocab.Count,
                Order = iOrder,
                TargetVocab = d.TargetVocab,
                FeatureVocab = d.FeatureVocab,
                SkipOutcomeCache = false,
            };

            // Compute various dimensions
            int base_features = 0;
            if (iOrder > 1)
            {
                // Markov features cover every history of Order-1 previous outcomes, each drawn
                // from Outcomes real tags plus one start symbol, giving (Outcomes+1)^(Order-1);
                // e.g. Outcomes=3, Order=3 starts at 4 and one loop pass makes 16.
                base_features = ModelData.Outcomes + 1;
                for (int i = 2; i < ModelData.Order; i++) base_features *= ModelData.Outcomes + 1;
            }
            ModelData.TotalFeatures = d.FeatureVocab.Count + base_features;
            // Parameters form one block of TotalFeatures weights per target outcome, so weight f
            // for outcome o sits at o*TotalFeatures+f.
            int dimension = d.TargetVocab.Count * ModelData.TotalFeatures;

            Console.WriteLine("base features = {0}; markov features = {1}; total features = {2}; total dimension = {3}",
                ModelData.EmitFeatures, base_features, ModelData.TotalFeatures, dimension);

            // The order of these calls matters: the objective evaluated during optimization reads
            // the outcome dictionaries, and the cache reads the fitted parameters.
            BuildOutcomeDictionary(d, outcomeThresh);
            OptimizeParameters(dPrior, dimension);
            BuildOutcomeCache(fe);
        }

        /// <summary>
        /// Rich-extractor constructor; it sets SkipOutcomeCache so BuildOutcomeCache returns
        /// without caching, leaving SequenceModel to score rich features per position.
        /// </summary>
        public ModelTrainer(Data d, SequenceModel.RichFeatureExtractor fe, int iOrder, double dPrior, int outcomeThresh)
        {
            Dataset = d;

            // Build the empty data object
            ModelData = new SequenceModelData
            {
                Outcomes = d.TargetVocab.Count,
                EmitFeatures = d.FeatureVocab.Count,
                Order = iOrder,
                TargetVocab = d.TargetVocab,
                FeatureVocab = d.FeatureVocab,
                SkipOutcomeCache = true,
            };

            // Compute various dimensions
            int base_features = 0;
            if (iOrder > 1)
            {
                base_features = ModelData.Outcomes + 1;
                for (int i = 2; i < ModelData.Order; i++) base_features *= ModelData.Outcomes + 1;
            }
            ModelData.TotalFeatures = d.FeatureVocab.Count + base_features;
            int dimension = d.TargetVocab.Count * ModelData.TotalFeatures;

            Console.WriteLine("base features = {0}; markov features = {1}; total features = {2}; total dimension = {3}",
                ModelData.EmitFeatures, base_features, ModelData.TotalFeatures, dimension);

            BuildOutcomeDictionary(d, outcomeThresh);
            OptimizeParameters(dPrior, dimension);
            BuildOutcomeCache(fe);
        }

        private void BuildOutcomeDictionary(Data d, int outcomeThresh)
        {
            // Compute feature counters
            int[] inputCounts = new int[d.InputVocab.Count];
            // Inputs of -1 are skipped both when counting and when pairing inputs with targets.
            foreach (int i in d.Inputs)
                if (i != -1)
                    inputCounts[i]++;

            // Collect rare_outcome counts and full distributions
            Counter<int> rareOutcomeCounter = new Counter<int>();
            AutoInitDict<int, Counter<int>> fullOutcomeDist = new AutoInitDict<int, Counter<int>>(
                delegate() { return new Counter<int>(); });
            foreach (Pair<int, int> p in PairEnum<int, int>.E(d.Inputs, d.Targets))
            {
                if (p.First != -1)
                {
                    // Inputs seen at least outcomeThresh times keep their own outcome set; all
                    // rarer inputs pool their targets into one shared set.
                    if (inputCounts[p.First] >= outcomeThresh)
                        fullOutcomeDist[p.First].Increment(p.Second);
                    else
                        rareOutcomeCounter.Increment(p.Second);
                }
            }

            // Populate the model's dictionaries
            if (rareOutcomeCounter.Count == 0)
            {
                // With no rare tokens the shared set falls back to every outcome, so inputs unseen
                // at decode time may take any tag.
                ModelData.RareInputOutcomes = new int[ModelData.Outcomes];
                for (int i = 0; i < ModelData.Outcomes; i++) ModelData.RareInputOutcomes[i] = i;
            }
            else
                ModelData.RareInputOutcomes = rareOutcomeCounter.Keys.ToArray();
            ModelData.InputVocab = new Vocab(false);
            ModelData.InputOutcomes = new int[fullOutcomeDist.Count][];
            foreach (KeyValuePair<int, Counter<int>> kvp in fullOutcomeDist)
            {
                // Uses the current Count as the row index before Encode, keeping InputOutcomes
                // rows aligned with the ids the new vocabulary assigns.
                ModelData.InputOutcomes[ModelData.InputVocab.Count] = kvp.Value.Keys.ToArray();
                ModelData.InputVocab.Encode(d.InputVocab[kvp.Key]);
            }

            InputVocabMapping = new int[d.InputVocab.Count];
            for (int i = 0; i < d.InputVocab.Count; i++)
                InputVocabMapping[i] = ModelData.InputVocab.Lookup(d.InputVocab[i]);

            Console.WriteLine("tokens        : {0}", d.Inputs.Count);
            Console.WriteLine("types         : {0}", d.InputVocab.Count);
            Console.WriteLine("non-rare types: {0}", ModelData.InputVocab.Count);
            Console.WriteLine("rare outcomes : {0}", Statics.Map(ModelData.RareInputOutcomes, delegate(int i) { return d.TargetVocab[i]; }).Join(" "));
        }

        private void OptimizeParameters(double dPrior, int dimension)
        {
            double[] w = new double[dimension];

            // Train by optimization
            IDifferentiableFunction objective = new LogGaussianPriorWrapper(this, dPrior);
            // Starts from all-zero weights and runs RProp to a loose tolerance, then hands the
            // result to the second optimizer for refinement to 0.0001.
            w = new RProp { ConvergenceTolerance = 0.01 }.Minimize(objective, w);

            Optimizer opt = new Optimizer(5);
            ModelData.Params = opt.Minimize(objective, 0.0001, w);
        }

        private void BuildOutcomeCache(SequenceModel.FeatureExtractor fe)
        {
            ModelData.InputOutcomeCache = new double[ModelData.InputVocab.Count][];
            for (int i = 0; i < ModelData.InputVocab.Count; i++)
            {
                // Emission scores for each allowed outcome are summed without the Markov term,
                // which depends on the history and is added per candidate in SequenceModel.Search.
                string fv_string = fe(ModelData.InputVocab[i]);
                List<Common.Collections.Pair<int, double>> fv_list = new List<Common.Collections.Pair<int, double>>();
                foreach (string feature_string in fv_string.Split('\t'))
                {
                    fv_list.Add(Helpers.ParseFeature(feature_string, ModelData.FeatureVocab, true));
                }

                // Entry oi lines up with InputOutcomes[i][oi], not with the outcome id.
                double[] pscore = ModelData.InputOutcomeCache[i] = new double[ModelData.InputOutcomes[i].Length];

                for (int oi = 0; oi < pscore.Length; oi++)
                {
                    int outcome = ModelData.InputOutcomes[i][oi];
                    int base_offset = ModelData.TotalFeatures * outcome;

                    double val = 0.0;
                    foreach (Common.Collections.Pair<int, double> p in fv_list)
                        val += ModelData.Params[p.First + base_offset] * p.Second;
                    pscore[oi] = val;
                }
            }
        }

        private void BuildOutcomeCache(SequenceModel.RichFeatureExtractor fe)
        {
            if (ModelData.SkipOutcomeCache)
                return;

            // Reached only when SkipOutcomeCache is false, which the rich constructor never leaves
            // it.
            throw new NotImplementedException("Outcome cache is not supported with rich feature extractor");
        }

        public SequenceModelData ModelData { get; private set; }

        // Actually computes loss
        public double ValueAt(double[] input, double[] gradient)
        {
            // Returns the summed negative log-likelihood of each gold target under a softmax over
            // that position's allowed outcomes, and adds, rather than assigns, each position's
            // expected-minus-observed feature values into gradient.
            int outcomes = ModelData.Outcomes;
            int order = ModelData.Order;
            int features = ModelData.EmitFeatures;
            int total_features = ModelData.TotalFeatures;

            double[] S = new double[outcomes];

            int[] history = new int[order - 1];
            // The value outcomes, one past the last real tag, is the start symbol that fills the
            // history before a fragment's first token.
            for (int h = 0; h < history.Length; h++) history[h] = outcomes;

            double toreturn = 0.0;
            for (int pos = 0; pos < Dataset.Offsets.Count - 1; pos++)
            {
                // Check for a fragment boundary
                if (Dataset.Offsets[pos] == Dataset.Offsets[pos + 1])
                {   
                    // An empty feature range marks a fragment boundary: it resets the history and
                    // adds no loss or gradient.
                    for (int q = 0; q < history.Length; q++) history[q] = outcomes;
                    continue;
                }

                double weight = 1.0;
                double logZ = 0.0;
                double logSum;

                int markov_feat = Helpers.ComputeMarkovFeat(history, outcomes, features);

                // Get the distribution of outcomes to iterate over
                int ivm = InputVocabMapping[Dataset.Inputs[pos]];
                int[] outcome_dist;
                if (ivm != -1)
                    outcome_dist = ModelData.InputOutcomes[ivm];
                else
                    outcome_dist = ModelData.RareInputOutcomes;
                int outcome_dist_length = outcome_dist.Length;

                // With one allowed outcome its probability is 1, so the position adds no loss, and
                // the gradient terms below cancel when that outcome is the target.
                if (outcome_dist_length == 1)
                {
                    logSum = 0.0;
                    S[0] = 0.0;
                }
                else
                {
                    // Determine score for each outcome of this next position
                    for (int outcome_index = 0; outcome_index < outcome_dist_length; outcome_index++)
                    {
                        int outcome = outcome_dist[outcome_index];
                        int base_offset = total_features * outcome;

                        double val = (order > 1) ? input[markov_feat + base_offset] : 0.0;
                        for (int i = Dataset.Offsets[pos]; i < Dataset.Offsets[pos + 1]; i++)
                            val += input[Dataset.Features[i].First + base_offset] * Dataset.Features[i].Second;
                        // logZ collects minus the gold score, and adding the log-sum below gives
                        // -log p(target); e.g. scores 1 and 2 with gold 2 give log(e+e^2)-2 ≈
                        // 0.313.
                        if (outcome == Dataset.Targets[pos]) logZ -= val;
                        S[outcome_index] = val;
                    }
                    logSum = MathExt.SoftMax(S, outcome_dist_length);  // compute sum of scores (log space);
                    logZ += logSum;
                    toreturn += logZ * weight;
                }

                // Use that distribution to compute the gradient value
                for (int outcome_index = 0; outcome_index < outcome_dist_length; outcome_index++)
                {
                    int outcome = outcome_dist[outcome_index];
                    // score is the model probability of this outcome, so each feature gets its
                    // expected value added here and the gold outcome's observed value subtracted
                    // below.
                    double score = (outcome_dist_length == 1) ? 1.0 : Math.Exp(S[outcome_index] - logSum);
                    int base_offset = total_features * outcome;
                    if (order > 1) gradient[markov_feat + base_offset] += score * weight;
                    for (int i = Dataset.Offsets[pos]; i < Dataset.Offsets[pos + 1]; i++)
                        gradient[Dataset.Features[i].First + base_offset] += score * Dataset.Features[i].Second * weight;
                    if (outcome == Dataset.Targets[pos])
                    {
                        if (order > 1) gradient[markov_feat + base_offset] -= weight;
                        for (int i = Dataset.Offsets[pos]; i < Dataset.Offsets[pos + 1]; i++)
                            gradient[Dataset.Features[i].First + base_offset] -= Dataset.Features[i].Second * weight;
                    }
                }

                // Slides the history window and appends the gold target, so training conditions on
                // the true previous tags; with Order 1 the history is empty and nothing is stored.
                Statics.ShiftLeft(history);
                if (order > 1) history[history.Length - 1] = Dataset.Targets[pos];
            }
            return toreturn;
        }
    }
}
