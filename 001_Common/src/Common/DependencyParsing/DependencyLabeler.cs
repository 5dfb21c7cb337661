/*
 * Trains, stores and applies a labeler that assigns a label string to each word of a sentence
 * whose dependency parse is already known. Train maps gold label strings to dense ids, wraps each
 * sentence and parse as a PreppedSentence, and hands the training and held-out sets to the
 * perceptron trainer. Label later runs beam search with the learned weights and maps the chosen
 * ids back to strings. SaveBinary and LoadBinary must write and read the same fields in the same
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Utils;
using Common.IO;
using Common.Collections;


namespace Common.DependencyParsing.DependencyLabeling
{
    public class DependencyLabeler
    {
        private DepLabelFeatures _features;
        /// <summary>
        /// _outputIds holds the label ids returned by training, which beam search chooses among;
        /// _outputNames is indexed by label id to recover the label string.
        /// </summary>
        private List<int> _outputIds;
        private List<string> _outputNames;
        private double[] _weights;
        /// <summary>
        /// Beam width and pruning threshold come from Train's histogram and threshold arguments.
        /// </summary>
        private int _beamWidth;
        private double _thresholdPruning;

        // each item is a tuple of <sentence, dep parse, gold labels>
        public static DependencyLabeler Train(
            IEnumerable<Tuple<Sentence, int[], string[]>> train,
            IEnumerable<Tuple<Sentence, int[], string[]>> heldout,
            int bits, int epochs, int histogram = 1, double threshold = 100)
        {
            // Label ids are assigned in order of first appearance, training set first and then
            // held-out set, so ids[k] is the name of id k; for example labels nsubj, dobj, nsubj
            // become 0, 1, 0.
            Dictionary<string, int> idMap = new Dictionary<string, int>();
            List<string> ids = new List<string>();
            Func<string, int> mapId = (s =>
                {
                    int id;
                    if (idMap.TryGetValue(s, out id)) return id;
                    id = ids.Count;
                    ids.Add(s);
                    idMap[s] = id;
                    return id;
                });
            Func<string[], int[]> strToId = (ls =>
                {
                    int[] ret = new int[ls.Length];
                    for (int i = 0; i < ls.Length; i++)
                    {
                        ret[i] = mapId(ls[i]);
                    }
                    return ret;
                });
            List<Tuple<PreppedSentence, int[], int[]>> trainSeq = new List<Tuple<PreppedSentence, int[], int[]>>(),
                evalSeq = new List<Tuple<PreppedSentence, int[], int[]>>();
            using (new Timer("Prepping data"))
            {
                foreach (var x in train)
                {
                    trainSeq.Add(Tuple.Create(new PreppedSentence(x.Item1, x.Item2), x.Item2, strToId(x.Item3)));
                }
                // Held-out labels go through the same map, so a label seen only there still gets
                // an id and a name.
                foreach (var x in heldout)
                {
                    evalSeq.Add(Tuple.Create(new PreppedSentence(x.Item1, x.Item2), x.Item2, strToId(x.Item3)));
                }
            }
            // Context width is fixed at 0 here, and SaveBinary records it so that loading rebuilds
            // identical features; the weight vector has 2^bits entries, e.g. 18 bits gives 262144.
            DepLabelFeatures features = new DepLabelFeatures(bits, 0);
            int nFeats = 1 << bits;
            List<int> outputIds;
            double[] weights;
            using (new Timer("training labeler"))
            {
                // PerceptronTrain returns the weights and, through outputIds, the label ids that
                // decoding will choose among.
                weights = SeqModelTrainer<PreppedSentence, int, int>
                    .PerceptronTrain(trainSeq, evalSeq, features, nFeats, epochs, histogram, threshold, out outputIds);
            }
            // histogram and threshold are stored as beam width and pruning threshold, so Label
            // searches with the same settings that training used.
            return new DependencyLabeler(features, outputIds, ids, weights, histogram, threshold);
        }

        public DependencyLabeler(
            DepLabelFeatures features,
            List<int> outputIds,
            List<string> outputNames,
            double[] weights,
            int beamWidth,
            double thresholdPruning)
        {
            _features = features;
            _outputIds = outputIds;
            _outputNames = outputNames;
            _weights = weights;
            _beamWidth = beamWidth;
            _thresholdPruning = thresholdPruning;
        }

        public DependencyLabeler(string filename)
        {
            using (SerializationBuffer sb = new SerializationBuffer(filename, System.IO.FileAccess.Read))
            {
                LoadBinary(sb);
            }
        }

        public DependencyLabeler(SerializationBuffer sb)
        {
            LoadBinary(sb);
        }

        public void Save(string s)
        {
            using (SerializationBuffer sb = new SerializationBuffer(s, System.IO.FileAccess.Write))
            {
                SaveBinary(sb);
            }
        }

        public void SaveBinary(SerializationBuffer sb)
        {
            // The leading and trailing marker strings let LoadBinary reject a buffer in another
            // format or one read out of step.
            sb.WriteString("DependencyLabeler_v1");
            sb.WriteInt(_features.Bits);
            sb.WriteInt(_features.ContextWidth);
            sb.WriteIntArray(_outputIds.ToArray());
            // Names are written after an explicit count so LoadBinary knows how many strings to
            // read back.
            sb.WriteInt(_outputNames.Count);
            for (int i = 0; i < _outputNames.Count; i++)
            {
                sb.WriteString(_outputNames[i]);
            }
            sb.WriteDoubleArray(_weights);
            sb.WriteInt(_beamWidth);
            sb.WriteDouble(_thresholdPruning);
            sb.WriteString("EndDependencyLabeler_v1");
        }

        /// <summary>
        /// Fields are read in exactly the order SaveBinary wrote them, and a mismatch in either
        /// marker throws.
        /// </summary>
        private void LoadBinary(SerializationBuffer sb)
        {
            if (sb.ReadString() != "DependencyLabeler_v1")
                throw new Exception("format of serialized dependency labeler is not correct");
            int nbits = sb.ReadInt();
            int nContext = sb.ReadInt();
            // Features are rebuilt from their bit count and context width rather than stored.
            _features = new DepLabelFeatures(nbits, nContext);
            _outputIds = sb.ReadIntArray().ToList();
            int nLabels = sb.ReadInt();
            _outputNames = new List<string>();
            for (int i = 0; i < nLabels; i++)
            {
                _outputNames.Add(sb.ReadString());
            }
            _weights = sb.ReadDoubleArray();
            _beamWidth = sb.ReadInt();
            _thresholdPruning = sb.ReadDouble();
            if (sb.ReadString() != "EndDependencyLabeler_v1")
                throw new Exception("format of serialized dependency labeler is not correct");
        }

        /// <summary>
        /// Builds the same PreppedSentence view used in training, searches for the best label id
        /// for each position, then maps each id to its name through the list built in Train.
        /// </summary>
        public string[] Label(Sentence s, int[] parse)
        {
            PreppedSentence ps = new PreppedSentence(s, parse);
            int[] lIds = SeqModelUtils<PreppedSentence, int, int>.BeamSearch(
                ps, parse, _features, _outputIds, _weights, _beamWidth, _thresholdPruning);
            string[] ret = new string[lIds.Length];
            for (int i = 0; i < lIds.Length; i++)
            {
                ret[i] = _outputNames[lIds[i]];
            }
            return ret;
        }
    }
}
