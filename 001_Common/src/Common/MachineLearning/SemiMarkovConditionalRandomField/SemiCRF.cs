/*
 * Trains and applies a semi-Markov conditional random field that labels variable-length segments
 * of an input sequence. Train first walks the gold segmentations to grow the bool-feature,
 * real-feature and label indexes, freezes the feature indexes, then hands the object to an
 * Optimizer as a differentiable function whose ValueAt returns an L2-regularized negative
 * log-likelihood and its gradient. For each sentence, ExtractExamples scores the candidate
 * segments offered by the example factory and every allowed label transition, and stores them in
 * shared fields that the forward-backward, Viterbi and gradient methods then read, so it must run
 * on the current input before any of them. GuessedLabels decodes with a max-product pass, Test
 * turns decoded segments into tagged lines and match counts, and TrainPR fits non-positive weights
 * for separate constraint features against given bounds. Weights are stored as tab-separated
 * name/value lines, bool features first and real features after them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Common.Collections;
using Common.Text;
using Common.Numeric;
using Common.Optimization;
using System.IO;

namespace Common.MachineLearning.SemiMarkovConditionalRandomField
{
    /// <summary>
    /// Implements IDifferentiableFunction so the Optimizer can call ValueAt. All weight vectors
    /// share one layout: bool feature i sits at index i, and real feature j sits at index j +
    /// BoolFeatures.Count.
    /// </summary>
    public class SemiCRF<L, O, C> : IDifferentiableFunction
    {
        /// <summary>
        /// Scores single segments; its feature names share the bool and real indexes with the
        /// transition extractor below, so both kinds of feature draw on one weight vector.
        /// </summary>
        IFeatureGenerator<SemiCRFExample<L, O, C>> m_featureExtractor;
        /// <summary>
        /// Scores a move from a previous label to the label of a segment that begins at a given
        /// position.
        /// </summary>
        IFeatureGenerator<SemiCRFTransitionExample<L, O, C>> m_transitionFeatureExtractor;
        /// <summary>
        /// Supplies the gold examples for a segmentation, the candidate examples starting at each
        /// position, and MaxSegmentLength, which bounds the lattice buckets built in
        /// ExtractExamples.
        /// </summary>
        IExampleFactory<L, O, C> m_exampleFactory;

        /// <summary>
        /// Maps bool feature names to the first block of _weights; its Count is the offset at which
        /// real-feature weights start.
        /// </summary>
        Index<string> _boolFeatures;
        public Index<string> BoolFeatures
        {
            get { return _boolFeatures; }
            set { _boolFeatures = value; }
        }

        /// <summary>
        /// Read only when m_useConstraints is set, which TrainPR does; its real feature names go
        /// into _realConstraintFeatures.
        /// </summary>
        IFeatureGenerator<SemiCRFExample<L, O, C>> m_constraintFeatureExtractor;
        Index<string> _realConstraintFeatures;
        Index<string> _boolConstraintFeatures;
        /// <summary>
        /// One weight per real constraint feature, applied with offset 0; FitConstraintAlphas only
        /// ever assigns values of the form -candidate with candidate &gt;= 0, so entries stay at or
        /// below zero.
        /// </summary>
        double[] _constraintWeights;
        /// <summary>
        /// Indexed like _realConstraintFeatures; FindConstraintDerivatives loops over this array's
        /// length, so it must not be longer than the gradient array sized from that index.
        /// </summary>
        double[] _constraintBounds;
        /// <summary>
        /// Maps real feature names to the second block of _weights, offset by _boolFeatures.Count.
        /// </summary>
        Index<string> _realFeatures;
        public Index<string> RealFeatures
        {
            get { return _realFeatures; }
            set { _realFeatures = value; }
        }

        /// <summary>
        /// Label id 0 is always the start-of-sequence label added by the constructor; the lattice
        /// loops skip id 0 as a transition target.
        /// </summary>
        Index<L> _labelIndex;
        public Index<L> LabelIndex
        {
            get { return _labelIndex; }
            set { _labelIndex = value; }
        }

        double[] _weights;
        public double[] Weights
        {
            get { return _weights; }
            set { _weights = value; }
        }

        /// <summary>
        /// Strength of the L2 penalty in ValueAt: value gains _regWeight/2 times the squared norm,
        /// and the gradient gains _regWeight times each weight.
        /// </summary>
        double _regWeight = 1.0;
        /// <summary>
        /// Replaces the indexes and weights as a whole; the weight array must hold
        /// BoolFeatures.Count + RealFeatures.Count entries in the shared layout for scoring and
        /// SaveModel to line up.
        /// </summary>
        public void SetParams(Index<string> boolF, Index<string> realF, Index<L> labelI, double[] weights)
        {
            _boolFeatures = boolF;
            _realFeatures = realF;
            _labelIndex = labelI;
            _weights = weights;
        }

        /// <summary>
        /// Needed before TrainPR, since constraint featurization and FindConstraintDerivatives read
        /// the extractor and bounds set here.
        /// </summary>
        public void SetConstraints(IFeatureGenerator<SemiCRFExample<L, O, C>> fCExtractor, double[] constraintBounds)
        {
            m_constraintFeatureExtractor = fCExtractor;
            _constraintBounds = constraintBounds;
        }

        /// <summary>
        /// Used as the previous label of the first segment in Transitions and ExtractFeatures.
        /// </summary>
        L sosLabel;
        /// <summary>
        /// Adding sosLabel to a fresh label index is what gives it id 0, the value hard-coded into
        /// sosLabelId a few lines down.
        /// </summary>
        public SemiCRF(IFeatureGenerator<SemiCRFExample<L, O, C>> fExtractor, IFeatureGenerator<SemiCRFTransitionExample<L, O, C>> transExtractor, IExampleFactory<L, O, C> exampleFactory, L sosLabel)
        {
            this.m_featureExtractor = fExtractor;
            this.m_transitionFeatureExtractor = transExtractor;
            this.m_exampleFactory = exampleFactory;
            this.sosLabel = sosLabel;

            _boolFeatures = new Index<string>();
            _realFeatures = new Index<string>();
            _labelIndex = new Index<L>();
            _labelIndex.Add(sosLabel);
            sosLabelId = 0;

            _realConstraintFeatures = new Index<string>();
            _boolConstraintFeatures = new Index<string>();
        }

        /// <summary>
        /// Writes the bool count, one "name&lt;TAB&gt;weight" line per bool feature, then the real
        /// count and its lines; real weight j is read from _weights[j + bool count]. Invariant
        /// culture keeps '.' as the decimal point whatever the machine's locale, matching
        /// ReadModel.
        /// </summary>
        public void SaveModel(string modelFile)
        {
            using (StreamWriter writer = new StreamWriter(File.Create(modelFile)))
            {
                writer.WriteLine(_boolFeatures.Count);
                for (int i = 0; i < _boolFeatures.Count; i++)
                {
                    writer.WriteLine(_boolFeatures[i] + "\t" + _weights[i].ToString(System.Globalization.CultureInfo.InvariantCulture));
                }

                writer.WriteLine(_realFeatures.Count);
                for (int i = 0; i < _realFeatures.Count; i++)
                {
                    writer.WriteLine(_realFeatures[i] + "\t" + _weights[i + _boolFeatures.Count].ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
            }
        }

        /// <summary>
        /// Reads the layout SaveModel writes. Feature names are passed to Add on the current
        /// indexes, while the weight array is rebuilt only from the file; the label index is not
        /// stored in the file.
        /// </summary>
        public void ReadModel(string modelFile)
        {
            using (StreamReader reader = new StreamReader(File.OpenRead(modelFile)))
            {
                int boolCount = int.Parse(reader.ReadLine());
                // Bool weights are buffered because the full array size is known only after the
                // real-count line has been read.
                List<double> boolWeights = new List<double>();
                for (int i = 0; i < boolCount; i++)
                {
                    // Field 0 is the feature name and field 1 its weight, parsed with invariant
                    // culture.
                    string[] splitted = reader.ReadLine().Split("\t".ToCharArray());
                    _boolFeatures.Add(splitted[0]);
                    boolWeights.Add(double.Parse(splitted[1], System.Globalization.CultureInfo.InvariantCulture));
                }

                int realCount = int.Parse(reader.ReadLine());
                // Example: 3 bool and 2 real lines give an array of 5, with the real weights in
                // slots 3 and 4.
                _weights = new double[boolCount + realCount];
                for (int i = 0; i < boolCount; i++) _weights[i] = boolWeights[i];
                for (int i = 0; i < realCount; i++)
                {
                    string[] splitted = reader.ReadLine().Split("\t".ToCharArray());
                    _realFeatures.Add(splitted[0]);
                    _weights[i + boolCount] = double.Parse(splitted[1], System.Globalization.CultureInfo.InvariantCulture);
                }
            }

            // Train freezes the indexes the same way before sizing its weights; Featurize then
            // drops any feature whose index lookup is negative.
            _boolFeatures.Frozen = true;
            _realFeatures.Frozen = true;
        }

        /// <summary>
        /// Same layout as SaveModel, but the weights are printed with the current culture's number
        /// format.
        /// </summary>
        public void WriteModelToConsole()
        {
            TextWriter writer = Console.Out;
            writer.WriteLine(_boolFeatures.Count);
            for (int i = 0; i < _boolFeatures.Count; i++)
            {
                writer.WriteLine(_boolFeatures[i] + "\t" + _weights[i]);
            }

            writer.WriteLine(_realFeatures.Count);
            for (int i = 0; i < _realFeatures.Count; i++)
            {
                writer.WriteLine(_realFeatures[i] + "\t" + _weights[i + _boolFeatures.Count]);
            }
        }

        /// <summary>
        /// For each test sentence, decodes with GuessedLabels, writes one "token:tag" line to
        /// outtaggedfile, and adds to three running totals: decoded segments, gold segments, and
        /// matched gold segments, where partial matches add a fraction.
        /// </summary>
        public void Test(IEnumerable<Pair<List<Segment<L>>, SemiCRFGlobalContext<O,C>>> testData, out double numCorrectResponses, out double numResponses, out double numKey, string outtaggedfile)
        {
            numCorrectResponses = 0;
            numResponses = 0;
            numKey = 0;


            int testExampleNum = 0;
            using (StreamWriter taggedwriter = new StreamWriter(File.Create(outtaggedfile)))
            {
                foreach (Pair<List<Segment<L>>, SemiCRFGlobalContext<O,C>> example in testData)
                {
                    testExampleNum++;
                    // Each sentence has its own try, so a failure is logged and the loop goes on;
                    // totals already added for that sentence stay.
                    try
                    {
                        StringBuilder observedSen = new StringBuilder();
                        foreach (O observedWord in example.Second.inputSequence) observedSen.Append(observedWord + "\t");
                        Console.Error.WriteLine("Testing on sentence " + observedSen);


                        List<Segment<L>> labeledSegs = GuessedLabels(example.Second);

                        StringBuilder sb = new StringBuilder();
                        List<O> observedSentence = example.Second.inputSequence;
                        string[] possibleOutput = new string[observedSentence.Count];
                        // Segments for which CheckLabel(looking) is true are left untagged and are
                        // not counted in any total.
                        Segment<string> looking = new Segment<string>(-1, -1, "O");

                        // Untagged tokens keep an empty string and so print as "token:".
                        for (int i = 0; i < possibleOutput.Length; i++) possibleOutput[i] = "";
                        foreach (Segment<L> seg in labeledSegs)
                        {
                            if (!seg.CheckLabel(looking))
                            {
                                // The first token of a segment gets a "B-" prefix and the
                                // remaining tokens the bare label; a segment over tokens 2 to 4
                                // labelled X yields "B-X", "X", "X".
                                possibleOutput[seg.startPos] = "B-" + seg.label;
                                for (int i = seg.startPos + 1; i <= seg.endPos; i++) possibleOutput[i] = seg.label.ToString();
                            }
                        }

                        for (int i = 0; i < observedSentence.Count; i++)
                            sb.Append(observedSentence[i].ToString() + ":" + possibleOutput[i] + "\t");

                        string lineToWrite = "";
                        // Drops the trailing tab; an empty sentence leaves lineToWrite empty.
                        if (sb.Length > 0)
                            lineToWrite = sb.ToString(0, sb.Length - 1);

                        Console.Error.WriteLine(lineToWrite);

                        List<Segment<L>> correctSegments = example.First;

                        string toPrintM = "Guess>>";
                        foreach (Segment<L> seg in labeledSegs)
                        {
                          if (!seg.CheckLabel(looking))
                          {
                            toPrintM = toPrintM + "(" + seg.startPos + "-" + seg.endPos + "):" + seg.label + ", ";
                            // Each counted decoded segment is one response.
                            numResponses += 1;
                          }
                        }
                        Console.WriteLine(toPrintM);

                        toPrintM = "Correct>>";
                        foreach (Segment<L> seg in correctSegments)
                        {
                          if (!seg.CheckLabel(looking))
                          {
                            toPrintM = toPrintM + "(" + seg.startPos + "-" + seg.endPos + "):" + seg.label + ", ";
                            numKey += 1;
                            // Scans the decoded segments in order: an exact Equals match adds 1,
                            // otherwise the first positive PartiallyMatched value is added, and
                            // the scan stops at whichever comes first, so numCorrectResponses can
                            // be fractional.
                            foreach (Segment<L> lseg in labeledSegs)
                            {
                              if (seg.Equals(lseg))
                              {
                                numCorrectResponses += 1;
                                break;
                              }
                              double pm = seg.PartiallyMatched(lseg);
                              if (pm > 0) { numCorrectResponses += pm; break; }
                            }
                          }
                        }
                        Console.WriteLine(toPrintM);

                        taggedwriter.WriteLine(lineToWrite);

                        // Progress is reported every tenth sentence.
                        if (testExampleNum % 10 == 0) Console.Error.WriteLine("Processed sentences " + testExampleNum);
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("Exception " + e.ToString() + " at example " + example.Second.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Constraint fitting per sentence: ExtractExamples scores emissions with the current
        /// _weights, so a model must already be loaded or set, and SetConstraints must have been
        /// called.
        /// </summary>
        public void TrainPR(IEnumerable<Pair<List<Segment<L>>, SemiCRFGlobalContext<O, C>>> trainData)
        {
            m_trainData = trainData;
            // Must be set before ExtractConstraintFeatures and ExtractExamples, which only touch
            // constraint data when this flag is true.
            m_useConstraints = true;
            bool first = true;
            foreach (Pair<List<Segment<L>>, SemiCRFGlobalContext<O, C>> example in trainData)
            {
                try
                {
                    // ExtractExamples scores constraint examples with _constraintWeights, so an
                    // array must exist before it runs; FitConstraintAlphas then replaces it with
                    // one sized to the constraint feature count.
                    _constraintWeights = new double[1000];
                    currentInput = example.Second;
                    // Constraint feature names are collected from the first sentence only.
                    if (first)
                    {
                        ExtractConstraintFeatures(example.Second, example.First);
                        first = false;
                    }
                    ExtractExamples(example.Second);
                    // Learning rate 10 and at most 50 steps per sentence.
                    FitConstraintAlphas(10.0, 50);
                }
                catch (Exception e)
                { Console.Error.WriteLine("Exception at " + example.Second); Console.Error.WriteLine(e.ToString()); }
            }
        }

        /// <summary>
        /// Two phases: index building from gold segmentations, then numerical minimization of
        /// ValueAt over all sentences, after which the learned weights are printed.
        /// </summary>
        public void Train(IEnumerable<Pair<List<Segment<L>>, SemiCRFGlobalContext<O, C>>> trainData)
        {
            m_trainData = trainData;
            foreach (Pair<List<Segment<L>>, SemiCRFGlobalContext<O, C>> example in trainData)
            {
                try
                {
                    // Only gold segments and gold transitions feed the indexes, so a feature that
                    // appears only on non-gold candidates is later dropped by Featurize.
                    ExtractFeatures(example.Second, example.First);
                }
                catch (Exception)
                {
                    Console.Error.WriteLine("Exception at " + example.Second);
                }
            }
            // Freezing the indexes fixes the weight vector size computed on the next lines.
            _boolFeatures.Frozen = true;
            _realFeatures.Frozen = true;

            _weights = new double[_boolFeatures.Count + _realFeatures.Count];
            // ValueAt copies the optimizer's current point into _weights on every call, so this
            // 0.1 fill is replaced on the first evaluation, which starts from the zero vector
            // below.
            for (int i = 0; i < _weights.Length; i++) _weights[i] = 0.1;
            c_gradient = new double[_boolFeatures.Count + _realFeatures.Count];
            var optimizer = new Optimizer(10);
            double lowThreshold = 0.001;
            double[] weights = new double[c_gradient.Length];
            for (int i = 0; i < weights.Length; i++) weights[i] = 0.0;
            // lowThreshold is passed to Minimize as its threshold; the returned point becomes the
            // model.
            weights = optimizer.Minimize(this, lowThreshold, weights);
            _weights = weights;
            WriteModelToConsole();
        }

        /// <summary>
        /// Log partition value of the sentence last processed by InputValue; the gradient methods
        /// subtract it to turn lattice scores into posteriors.
        /// </summary>
        double currentLogZ;
        /// <summary>
        /// Log partition value of the lattice that also adds constraint scores, set at the end of
        /// ComputeForwardBackwardWithConstraints.
        /// </summary>
        double currentLogZWC;

        /// <summary>
        /// Lazily pairs each segment with the label of the one before it; the first segment's
        /// previous label is sosLabel. Example: labels A, B give transitions sos to A and A to B.
        /// </summary>
        public IEnumerable<SemiCRFTransitionExample<L,O,C>> Transitions(IEnumerable<SemiCRFExample<L,O,C>> segments)
        {
            L prevLabel = sosLabel;
            foreach (var ex in segments)
            {
                var tExample = new SemiCRFTransitionExample<L, O, C>();
                tExample.context = ex.context;
                tExample.startPosition = ex.startPosition;
                tExample.currentLabel = ex.currentLabel;
                tExample.previousLabel = prevLabel;
                yield return tExample;
                prevLabel = tExample.currentLabel;
            }
        }

        /// <summary>
        /// Adds the feature names of each gold segment and of the transition into it to the
        /// indexes, and the segment's label to the label index.
        /// </summary>
        private void ExtractFeatures(SemiCRFGlobalContext<O, C> input, List<Segment<L>> correctSegments)
        {
            L prevLabel = sosLabel;
            foreach (var example in m_exampleFactory.GetObservedExamples(correctSegments, input))
            {
                foreach (var ft in m_featureExtractor.GetBoolFeatures(example))
                    _boolFeatures.Add(ft);
                foreach (var ft in m_featureExtractor.GetRealFeatures(example))
                    _realFeatures.Add(ft.Name);
                // Under TrainPR, constraint feature names are also gathered here.
                if (m_useConstraints)
                {
                    foreach (var ft in m_constraintFeatureExtractor.GetRealFeatures(example))
                        _realConstraintFeatures.Add(ft.Name);
                }
                _labelIndex.Add(example.currentLabel);

                // Builds the same transition Transitions would yield for this segment, so feature
                // names match those seen later in GenerateCorrectSequence.
                var tExample = new SemiCRFTransitionExample<L, O, C>();
                tExample.context = example.context;
                tExample.currentLabel = example.currentLabel;
                tExample.previousLabel = prevLabel;
                tExample.startPosition = example.startPosition;
                foreach (var ft in m_transitionFeatureExtractor.GetBoolFeatures(tExample))
                    _boolFeatures.Add(ft);
                foreach (var ft in m_transitionFeatureExtractor.GetRealFeatures(tExample))
                    _realFeatures.Add(ft.Name);
                prevLabel = example.currentLabel;
            }
        }

        /// <summary>
        /// Collects constraint feature names from the gold segments only; without the flag it
        /// enumerates the examples and adds nothing.
        /// </summary>
        private void ExtractConstraintFeatures(SemiCRFGlobalContext<O, C> input, List<Segment<L>> correctSegments)
        {
            foreach (var example in m_exampleFactory.GetObservedExamples(correctSegments, input))
            {

                if (m_useConstraints)
                {
                    foreach (var ft in m_constraintFeatureExtractor.GetRealFeatures(example))
                        _realConstraintFeatures.Add(ft.Name);
                }
            }
        }

        /// <summary>
        /// Scored gold emissions and transitions of the current sentence; their summed score is the
        /// numerator of the likelihood and their feature counts the observed term of the gradient.
        /// </summary>
        List<FeaturizedExample> observedEmissions;
        List<FeaturizedTransitionExample> observedTransitions;
        delegate List<L> PossibleLabels(SemiCRFExample<L, O, C> input);

        /// <summary>
        /// Enumerates the gold examples twice, once directly for emissions and once through
        /// Transitions, and scores each against the current _weights.
        /// </summary>
        private void GenerateCorrectSequence(SemiCRFGlobalContext<O,C> input, List<Segment<L>> correctSegments)
        {
            observedEmissions = new List<FeaturizedExample>();
            observedTransitions = new List<FeaturizedTransitionExample>();
            foreach (var example in m_exampleFactory.GetObservedExamples(correctSegments, input))
            {
                FeaturizedExample feEmissionExample = FeaturizedEmission(example);
                feEmissionExample.ScoreExample(_weights, _boolFeatures.Count);
                observedEmissions.Add(feEmissionExample);
            }
            foreach (var tExample in Transitions(m_exampleFactory.GetObservedExamples(correctSegments, input)))
            {
                var feTransitionExample = FeaturizedTransition(tExample);
                feTransitionExample.ScoreExample(_weights, _boolFeatures.Count);
                observedTransitions.Add(feTransitionExample);
            }
        }

        /// <summary>
        /// Always 0, which holds because the constructor adds sosLabel to an empty label index.
        /// </summary>
        int sosLabelId;

        /// <summary>
        /// logAlphas[k][y] sums, in log space, all segmentations of the first k tokens whose last
        /// segment has label y; logAlphasTrans[s][y] sums prefixes ending just before s plus a
        /// transition into label y at position s.
        /// </summary>
        List<double[]> logAlphas;
        List<double[]> logAlphasTrans;

        /// <summary>
        /// logBetas[s][y] sums all completions whose next segment starts at s with label y, that
        /// segment's emission included; logBetasTrans[s][p] sums completions from s given previous
        /// label p, transition included.
        /// </summary>
        List<double[]> logBetas;
        List<double[]> logBetasTrans;

        /// <summary>
        /// Same tables as above, with each emission score increased by the matching constraint
        /// example's score.
        /// </summary>
        List<double[]> logAlphasWC;
        List<double[]> logAlphasTransWC;

        List<double[]> logBetasWC;
        List<double[]> logBetasTransWC;

        // beginning at the first token and ending at the last one
        List<double[]> logBest;
        /// <summary>
        /// For cell [k][y], holds the end position and label of the segment before the best path
        /// into that cell; an end position of -1 marks the start-of-sequence cell.
        /// </summary>
        List<Pair<int,int>[]> bestBackPointers;

        /// <summary>
        /// Input shared by the lattice methods; GuessedLabels, InputValue and TrainPR set it before
        /// building the lattice, whose row count comes from its inputLength.
        /// </summary>
        SemiCRFGlobalContext<O,C> currentInput;

        /// <summary>
        /// Computes the best labeling associated with an input
        /// </summary>
        public List<Segment<L>> GuessedLabels(SemiCRFGlobalContext<O, C> input)
        {
            // Rebuilds the lattice with the current weights, fills logBest row by row with
            // MoveMaxToPosition, then follows back pointers from the best final cell.
            var returnSegments = new List<Segment<L>>();
            //need viterbi algorithm
            currentInput = input;
            ExtractExamples(currentInput);
            logBest = new List<double[]>();
            bestBackPointers = new List<Pair<int, int>[]>();
            for (int i = 0; i <= currentInput.inputLength; i++)
            {
                double[] thisArray = new double[_labelIndex.Count];
                for (int j = 0; j < thisArray.Length; j++)
                    thisArray[j] = double.NegativeInfinity;
                logBest.Add(thisArray);
                Pair<int, int>[] backPointerThing = new Pair<int, int>[_labelIndex.Count];
                bestBackPointers.Add(backPointerThing);
            }

            // Only the start-of-sequence label is reachable before the first token; every other
            // cell in row 0 stays at negative infinity.
            logBest[0][sosLabelId] = 0.0;
            for (int i = 0; i < currentInput.inputLength; i++)
            {
                MoveMaxToPosition(i);
            }

            double bestScore = double.NegativeInfinity;
            Pair<int, int> endCell = new Pair<int,int>();
            // The strict comparison keeps the lowest label id among equal best scores; endCell
            // records the last token position and that label.
            for (int i = 0; i < _labelIndex.Count; i++)
            {
                if (logBest[currentInput.inputLength][i] > bestScore)
                {
                    bestScore = logBest[currentInput.inputLength][i];
                    endCell = new Pair<int, int>(currentInput.inputLength - 1, i);
                }
            }
            //go backwards from the last cell, using backpointers

            var path = new List<Pair<int, int>>();
            path.Add(endCell);

            // Each step jumps to the cell stored for the row after the current end position; the
            // sentinel with First == -1 is appended before the loop stops.
            while (true)
            {
                var currCell = bestBackPointers[endCell.First + 1][endCell.Second];
                path.Add(currCell);
                if (currCell.First == -1)
                    break;
                endCell = currCell;
            }
            // After reversing, path[0] is the sentinel and each later entry gives a segment's end
            // and label id, its start being the previous end plus one. Example: (-1,0),(2,3),(4,1)
            // gives segments 0-2 with label id 3 and 3-4 with label id 1.
            path.Reverse();
            int startPos = 0;
            for (int i = 1; i < path.Count; i++)
            {
                var end = path[i].First;
                int label = path[i].Second;
                returnSegments.Add(new Segment<L>(startPos, end, _labelIndex[label]));
                startPos = end + 1;
            }
            return returnSegments;
        }

        /// <summary>
        /// Negative log-likelihood of one sentence's gold segmentation: log Z of the full lattice
        /// minus the summed gold emission and transition scores.
        /// </summary>
        double InputValue(SemiCRFGlobalContext<O,C> input, List<Segment<L>> correctSegments)
        {
            currentInput = input;
            GenerateCorrectSequence(input, correctSegments);
            // Builds the lattice that ComputeForwardBackward reads; it must follow the assignment
            // of currentInput and precede the forward-backward pass.
            ExtractExamples(currentInput);
            ComputeForwardBackward();
            // Forward and backward log Z must agree within 1e-4; a mismatch is only logged and the
            // pass goes on.
            if (!CheckOk())
                Console.Error.WriteLine("Large difference found");
            double logZ = logZForward();
            // Stored for IncrementEmissionDerivatives and IncrementTransitionDerivatives, which
            // run right after this method in ValueAt.
            currentLogZ = logZ;
            double unnormalizedResult = 0.0;
            foreach (var example in observedEmissions)
            { unnormalizedResult += example.Score;}
            foreach (var transition in observedTransitions)
            { unnormalizedResult += transition.Score; }
            double returnVal = -unnormalizedResult + logZ;
            // A negative value is only logged; it is still returned and added to the loss.
            if (-unnormalizedResult + logZ < 0.0) Console.Error.WriteLine("Value smaller than zero!");
            return returnVal;
        }

        /// <summary>
        /// Re-applies the current constraint weights to every constraint example. The same objects
        /// also sit in m_allConstraintExamplesByEnd, so the forward pass, which reads that
        /// structure, sees the new scores too.
        /// </summary>
        void RescoreConstraintExamples()
        {
            foreach (var allExamples in m_allConstraintExamples)
            {
                foreach (Pair<int, List<FeaturizedExample>> entities in allExamples)
                {
                    foreach (FeaturizedExample ex in entities.Second)
                        ex.ScoreExample(_constraintWeights, 0);
                }
            }
        }

        /// <summary>
        /// Fills the gradient of the constraint objective: expected constraint feature values under
        /// the constrained lattice minus the bounds.
        /// </summary>
        void FindConstraintDerivatives(double[] cfeatgradients)
        {
            RescoreConstraintExamples();
            ComputeForwardBackwardWithConstraints();
            CheckOkWC();
            // Start each component at minus its bound so the loop below adds the expectation on
            // top of it.
            for (int i = 0; i < _constraintBounds.Length; i++) cfeatgradients[i] = -_constraintBounds[i];
            // p is a start position and k the order of its end-position groups; the constraint
            // lists line up with m_allExamples entry for entry because both were filled from the
            // same GetPossibleExamples enumeration in the same order.
            for (int p = 0; p < m_allConstraintExamples.Count; p++)
            {
                var allExamples = m_allConstraintExamples[p];
                for (int k = 0; k < allExamples.Count; k++)
                {
                    Pair<int, List<FeaturizedExample>> entities = allExamples[k];
                    for (int n = 0; n < entities.Second.Count; n++)
                    {
                        FeaturizedExample ex = entities.Second[n];
                        // Posterior of this segment under the constrained lattice: incoming mass,
                        // emission score, constraint score and outgoing mass, divided by the
                        // constrained partition value.
                        double beta = Math.Exp(logAlphasTransWC[ex.startPosition][ex.labelId] + m_allExamples[p][k].Second[n].Score + ex.Score
                            + logBetasTransWC[ex.endPosition + 1][ex.labelId] - currentLogZWC);
                        for (int i = 0; i < ex.realFeatureIndices.Count; i++)
                        {
                            cfeatgradients[ex.realFeatureIndices[i]] += ex.realFeatureValues[i] * beta;
                        }
                    }
                }
            }
            // Only the first gradient component is logged.
            Console.Error.WriteLine("Difference " + cfeatgradients[0]);
        }

        /// <summary>
        /// Projected gradient steps that keep every constraint weight at or below zero, stopping
        /// early once a full step changes nothing.
        /// </summary>
        void FitConstraintAlphas(double lrnRate, int nSteps)
        {
            // Sized to the real constraint index, the same length as the gradient arrays below.
            _constraintWeights = new double[_realConstraintFeatures.Count];
            for (int step = 0; step < nSteps; step++)
            {
                double[] cfeatgradients = new double[_realConstraintFeatures.Count];
                FindConstraintDerivatives(cfeatgradients);
                // currentValue is computed only for the log and does not steer the steps.
                double currentValue = 0.0;
                for (int i = 0; i < _constraintWeights.Length; i++)
                {
                    currentValue += _constraintBounds[i] * _constraintWeights[i];
                    currentValue -= currentLogZWC;
                }
                Console.Error.WriteLine("Current value " + currentValue);
                double l2 = 0.0;
                foreach (double g in cfeatgradients) { l2 += g * g; }
                Console.Error.WriteLine("L2 " + l2);
                bool changed = false;
                for (int i = 0; i < _constraintWeights.Length; i++)
                {
                    // The proposed weight is w - lrnRate * g, stored negated; it is accepted only
                    // when g is non-zero and the result is non-positive. Example: w = 0, g = 0.05,
                    // rate 10 gives candidate 0.5 and w = -0.5; g = -0.05 gives -0.5, which is
                    // rejected.
                    double candidate = -_constraintWeights[i] + lrnRate * cfeatgradients[i];
                    if (cfeatgradients[i] != 0.0 && candidate >= 0.0)
                    {
                        _constraintWeights[i] = -candidate;
                        changed = true;
                    }
                }
                if (!changed)
                    break;
            }
        }

        /// <summary>
        /// Data part of the gradient, summed over all sentences inside ValueAt and added to the
        /// regularizer gradient; its length equals the full weight vector.
        /// </summary>
        double[] c_gradient;

        /// <summary>
        /// Subtracts the gold emissions' feature counts and adds each candidate segment's feature
        /// values weighted by its posterior, so a feature's entry nears zero when the model's
        /// expectation matches the data.
        /// </summary>
        void IncrementEmissionDerivatives()
        {
            foreach (var thisEx in observedEmissions)
            {
                foreach (int ft in thisEx.boolFeatures) { c_gradient[ft]--; }
                for (int i = 0; i < thisEx.realFeatureIndices.Count; i++)
                {
                    // Real feature indices are shifted by the bool count to reach their slots in
                    // the shared layout.
                    c_gradient[thisEx.realFeatureIndices[i] + _boolFeatures.Count] -= thisEx.realFeatureValues[i];
                }
            }

            foreach (var allExamples in m_allExamples)
            {
                foreach (var entities in allExamples)
                {
                    foreach (var ex in entities.Second)
                    {
                        // Posterior of the segment: mass of prefixes transitioning into its label
                        // at its start, its own score, and the mass of everything after its end,
                        // all divided by Z.
                        double beta = Math.Exp(logAlphasTrans[ex.startPosition][ex.labelId] + ex.Score
                            + logBetasTrans[ex.endPosition + 1][ex.labelId] - currentLogZ);
                        foreach (int ft in ex.boolFeatures) { c_gradient[ft] += beta; }
                        for (int i = 0; i < ex.realFeatureIndices.Count; i++)
                        {
                            c_gradient[ex.realFeatureIndices[i] + _boolFeatures.Count] += ex.realFeatureValues[i] * beta;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same update as for emissions, applied to gold transitions and to every candidate
        /// transition in the lattice.
        /// </summary>
        void IncrementTransitionDerivatives()
        {
            foreach (var thisTEx in observedTransitions)
            {
                foreach (int ft in thisTEx.boolFeatures) { c_gradient[ft]--; }
                for (int i = 0; i < thisTEx.realFeatureIndices.Count; i++)
                {
                    c_gradient[thisTEx.realFeatureIndices[i] + _boolFeatures.Count] -= thisTEx.realFeatureValues[i];
                }
            }

            // Each (start, previous label, next label) key occurs once in the dictionary, so each
            // possible transition is counted once.
            foreach (var pair in m_allTransitionExamples)
            {
                var tex = pair.Value;

                // logBetas[start][label] already contains the emission of the segment that
                // follows, so this sum covers every path that takes this transition.
                double beta = Math.Exp(logAlphas[tex.startPosition][tex.prevLabelId] + tex.Score
                    + logBetas[tex.startPosition][tex.labelId] - currentLogZ);
                foreach (int ft in tex.boolFeatures) { c_gradient[ft] += beta; }
                for (int i = 0; i < tex.realFeatureIndices.Count; i++)
                {
                    c_gradient[tex.realFeatureIndices[i] + _boolFeatures.Count] += tex.realFeatureValues[i] * beta;
                }
            }
        }

        /// <summary>
        /// Row index in the alpha and best tables for a segment ending at endPosition; row 0 stands
        /// for the empty prefix.
        /// </summary>
        private int AlphaIndex(int endPosition)
        {
            return endPosition + 1;
        }

        /// <summary>
        /// Allocates n+1 rows per table, all at negative infinity, seeds the start-of-sequence
        /// cell, runs the forward pass over every end position and the backward pass down to
        /// position 0.
        /// </summary>
        private void ComputeForwardBackward()
        {
            logAlphas = new List<double[]>();
            logAlphasTrans = new List<double[]>();
            for (int i = 0; i <= currentInput.inputLength; i++)
            {
                logAlphas.Add(new double[_labelIndex.Count]);
                logAlphasTrans.Add(new double[_labelIndex.Count]);
                for (int j = 0; j < logAlphas[0].Length; j++) { logAlphas[i][j] = double.NegativeInfinity; logAlphasTrans[i][j] = double.NegativeInfinity; }
            }
            logAlphas[0][sosLabelId] = 0.0;

            // Transitions out of the start label at position 0 use key (0, 0, i), with 0 being
            // sosLabelId; label 0 itself is never a target.
            for (int i = 1; i < _labelIndex.Count; i++)
            {
                Triple<int, int, int> indices = new Triple<int, int, int>(0, 0, i);
                FeaturizedTransitionExample thisTrans;
                if (m_allTransitionExamples.TryGetValue(indices, out thisTrans))
                {
                    logAlphasTrans[0][i] = thisTrans.Score;
                }
            }
            for (int i = 0; i < currentInput.inputLength; i++)
            {
                MoveForwardToPosition(i);
            }

            //! Beta computation

            logBetas = new List<double[]>();
            logBetasTrans = new List<double[]>();
            for (int i = 0; i <= currentInput.inputLength; i++)
            {
                logBetas.Add(new double[_labelIndex.Count]);
                logBetasTrans.Add(new double[_labelIndex.Count]);
                for (int j = 0; j < logAlphas[0].Length; j++)
                { logBetas[i][j] = double.NegativeInfinity; logBetasTrans[i][j] = double.NegativeInfinity; }
            }

            for (int i = 1; i < _labelIndex.Count; i++)
            {
                // After the last token nothing remains to emit, so every real label has log mass 0
                // there; the start label keeps negative infinity.
                logBetasTrans[currentInput.inputLength][i] = 0.0;
            }

            // The loop variable is the end of the previous segment, so -1 makes the last step fill
            // row 0, where logZBackward reads.
            for (int i = currentInput.inputLength - 2; i >= -1; i--)
            {
                MoveBackwardToPosition(i);
            }
        }

        /// <summary>
        /// Mirrors ComputeForwardBackward on the WC tables, adding constraint scores to emissions,
        /// and ends by storing the constrained log partition value.
        /// </summary>
        private void ComputeForwardBackwardWithConstraints()
        {
            logAlphasWC = new List<double[]>();
            logAlphasTransWC = new List<double[]>();
            for (int i = 0; i <= currentInput.inputLength; i++)
            {
                logAlphasWC.Add(new double[_labelIndex.Count]);
                logAlphasTransWC.Add(new double[_labelIndex.Count]);
                for (int j = 0; j < logAlphasWC[0].Length; j++) { logAlphasWC[i][j] = double.NegativeInfinity; logAlphasTransWC[i][j] = double.NegativeInfinity; }
            }
            logAlphasWC[0][sosLabelId] = 0.0;

            for (int i = 1; i < _labelIndex.Count; i++)
            {
                Triple<int, int, int> indices = new Triple<int, int, int>(0, 0, i);
                FeaturizedTransitionExample thisTrans;
                if (m_allTransitionExamples.TryGetValue(indices, out thisTrans))
                {
                    logAlphasTransWC[0][i] = thisTrans.Score;
                }
            }
            for (int i = 0; i < currentInput.inputLength; i++)
            {
                MoveForwardToPositionWithConstraints(i);
            }

            //! Beta computation

            logBetasWC = new List<double[]>();
            logBetasTransWC = new List<double[]>();
            for (int i = 0; i <= currentInput.inputLength; i++)
            {
                logBetasWC.Add(new double[_labelIndex.Count]);
                logBetasTransWC.Add(new double[_labelIndex.Count]);
                for (int j = 0; j < logAlphasWC[0].Length; j++)
                { logBetasWC[i][j] = double.NegativeInfinity; logBetasTransWC[i][j] = double.NegativeInfinity; }
            }

            for (int i = 1; i < _labelIndex.Count; i++)
            {
                logBetasTransWC[currentInput.inputLength][i] = 0.0;
            }

            for (int i = currentInput.inputLength - 2; i >= -1; i--)
            {
                MoveBackwardToPositionWithConstraints(i);
            }

            currentLogZWC = MyMath.SoftMax(logAlphasWC[currentInput.inputLength]);
        }

        /// <summary>
        /// Folds a new log-space term into an accumulator with MyMath.SoftMax, the same function
        /// that reduces the last alpha row to log Z.
        /// </summary>
        private void LogAdd(ref double value, double othervalue)
        {
            value = MyMath.SoftMax(value, othervalue);
        }

        /// <summary>
        /// Fills row endEntityPosition + 1 of both beta tables from rows further right, so the
        /// callers must go from right to left.
        /// </summary>
        private void MoveBackwardToPosition(int endEntityPosition)
        {
            //the tokens for the next position are used in the sums
            foreach (var TEsByEndPosition in m_allExamples[endEntityPosition + 1])
            {
                // In m_allExamples the pair's First is the segment's end position, so startIndex +
                // 1 is the position right after the segment.
                int startIndex = TEsByEndPosition.First;
                foreach (var example in TEsByEndPosition.Second)
                {
                    double tally = logBetasTrans[startIndex + 1][example.labelId] + example.Score;
                    LogAdd(ref logBetas[endEntityPosition + 1][example.labelId], tally);
                }
            }
            // Previous label 0 is included so the start label can reach row 0 of logBetasTrans,
            // while next label 0 is skipped.
            for (int previousLabel = 0; previousLabel < _labelIndex.Count; previousLabel++)
            {
                for (int nextLabel = 1; nextLabel < _labelIndex.Count; nextLabel++)
                {
                    Triple<int, int, int> transitionIndices = new Triple<int, int, int>(endEntityPosition + 1, previousLabel, nextLabel);
                    FeaturizedTransitionExample transitionExample = null;
                    if (m_allTransitionExamples.TryGetValue(transitionIndices, out transitionExample))
                    {
                        LogAdd(ref logBetasTrans[endEntityPosition + 1][previousLabel], logBetas[endEntityPosition + 1][nextLabel] + transitionExample.Score);
                    }
                }
            }
        }

        private void MoveBackwardToPositionWithConstraints(int endEntityPosition)
        {
            // cPosition and cexnum walk the constraint lists in step with the emission lists,
            // relying on both having been filled in the same order.
            int cPosition = 0;
            //the tokens for the next position are used in the sums
            foreach (var TEsByEndPosition in m_allExamples[endEntityPosition + 1])
            {
                int startIndex = TEsByEndPosition.First;
                var constraintList = m_allConstraintExamples[endEntityPosition + 1][cPosition].Second;
                int cexnum = 0;
                foreach (var example in TEsByEndPosition.Second)
                {
                    double tally = logBetasTransWC[startIndex + 1][example.labelId] + example.Score + constraintList[cexnum].Score;
                    LogAdd(ref logBetasWC[endEntityPosition + 1][example.labelId], tally);
                    cexnum++;
                }
                cPosition++;
            }
            for (int previousLabel = 0; previousLabel < _labelIndex.Count; previousLabel++)
            {
                for (int nextLabel = 1; nextLabel < _labelIndex.Count; nextLabel++)
                {
                    Triple<int, int, int> transitionIndices = new Triple<int, int, int>(endEntityPosition + 1, previousLabel, nextLabel);
                    FeaturizedTransitionExample transitionExample = null;
                    if (m_allTransitionExamples.TryGetValue(transitionIndices, out transitionExample))
                    {
                        LogAdd(ref logBetasTransWC[endEntityPosition + 1][previousLabel], logBetasWC[endEntityPosition + 1][nextLabel] + transitionExample.Score);
                    }
                }
            }
        }

        /// <summary>
        /// Compares the constrained log partition from both directions, logs both values and
        /// reports whether they agree within 1e-4.
        /// </summary>
        private bool CheckOkWC()
        {
            double zForwardC = MyMath.SoftMax(logAlphasWC[currentInput.inputLength]);

            double zBackwardC = logBetasTransWC[0][sosLabelId];

            double maxDifference = Math.Abs(zForwardC - zBackwardC);
            Console.Error.WriteLine("Forward {0} backward {1}", zForwardC, zBackwardC);
            return maxDifference < 1e-4;
        }

        /// <summary>
        /// True when forward and backward log Z of the unconstrained lattice agree within 1e-4.
        /// </summary>
        private bool CheckOk()
        {
            double zForward = logZForward();
            double zBackward = logZBackward();

            double maxDifference = Math.Abs(zForward - zBackward);

            return maxDifference < 1e-4;
        }

        private double logZForward()
        {
            // Sums over all labels of the final alpha row, covering every complete segmentation.
            return MyMath.SoftMax(logAlphas[currentInput.inputLength]);
        }

        private double logZBackward()
        {
            // All completions from position 0 that leave the start label.
            return logBetasTrans[0][sosLabelId];
        }

        /// <summary>
        /// Viterbi counterpart of MoveForwardToPosition: folds the emission and transition into one
        /// step and keeps the maximum, not the log sum, for every segment ending at
        /// endEntityPosition.
        /// </summary>
        private void MoveMaxToPosition(int endEntityPosition)
        {
            foreach (var entitesByEnd in m_allExamplesByEnd[endEntityPosition])
            {
                int startPosition = entitesByEnd.First;

                foreach (var entity in entitesByEnd.Second)
                {
                    for (int previousLabel = 0; previousLabel < _labelIndex.Count; previousLabel++)
                    {
                        Triple<int, int, int> transitionIndices = new Triple<int, int, int>(startPosition, previousLabel, entity.labelId);
                        FeaturizedTransitionExample transitionExample = null;
                        // At start 0 only keys with the start label as previous exist, since
                        // ExtractExamples seeds position -1 with that label alone.
                        if (m_allTransitionExamples.TryGetValue(transitionIndices, out transitionExample))
                        {
                            double logPossibility = logBest[startPosition][previousLabel]
                                + entity.Score
                                + transitionExample.Score;
                            // Strict comparison keeps the first previous label that reaches the
                            // best score; the back pointer stores the end of the previous segment
                            // as startPosition - 1.
                            if (logBest[endEntityPosition + 1][entity.labelId] < logPossibility)
                            {
                                logBest[endEntityPosition + 1][entity.labelId] = logPossibility;
                                bestBackPointers[endEntityPosition + 1][entity.labelId] = new Pair<int, int>(startPosition - 1, previousLabel);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds every segment ending at endEntityPosition into alpha row endEntityPosition + 1,
        /// then pushes that row through the transitions that start at the next position.
        /// </summary>
        private void MoveForwardToPosition(int endEntityPosition)
        {
            foreach (var entitesByEnd in m_allExamplesByEnd[endEntityPosition])
            {
                int startPosition = entitesByEnd.First;

                foreach (var entity in entitesByEnd.Second)
                {
                    double tally = logAlphasTrans[startPosition][entity.labelId] + entity.Score;
                    LogAdd(ref logAlphas[endEntityPosition + 1][entity.labelId], tally);
                }
            }
            // No segment can start at inputLength, so the transition step is skipped after the
            // last token.
            if (endEntityPosition + 1 >= currentInput.inputLength)
                return;
            for (int previousLabel = 0; previousLabel < _labelIndex.Count; previousLabel++)
            {
                for (int nextLabel = 1; nextLabel < _labelIndex.Count; nextLabel++)
                {
                    Triple<int, int, int> transitionIndices = new Triple<int, int, int>(endEntityPosition + 1, previousLabel, nextLabel);
                    FeaturizedTransitionExample transitionExample = null;
                    if (m_allTransitionExamples.TryGetValue(transitionIndices, out transitionExample))
                    {
                        LogAdd(ref logAlphasTrans[endEntityPosition + 1][nextLabel], logAlphas[endEntityPosition + 1][previousLabel] + transitionExample.Score);
                    }
                }
            }
        }

        private void MoveForwardToPositionWithConstraints(int endEntityPosition)
        {
            int cPosition = 0;
            foreach (var entitesByEnd in m_allExamplesByEnd[endEntityPosition])
            {
                int startPosition = entitesByEnd.First;
                int cexnum = 0;
                // Bucket cPosition here matches bucket cPosition of m_allExamplesByEnd because
                // both were built by identical loops.
                var constraintList = m_allConstraintExamplesByEnd[endEntityPosition][cPosition].Second;
                foreach (var entity in entitesByEnd.Second)
                {
                    double tally = logAlphasTransWC[startPosition][entity.labelId] + entity.Score + constraintList[cexnum].Score;
                    LogAdd(ref logAlphasWC[endEntityPosition + 1][entity.labelId], tally);
                    cexnum++;
                }
                cPosition++;
            }
            if (endEntityPosition + 1 >= currentInput.inputLength)
                return;
            for (int previousLabel = 0; previousLabel < _labelIndex.Count; previousLabel++)
            {
                for (int nextLabel = 1; nextLabel < _labelIndex.Count; nextLabel++)
                {
                    Triple<int, int, int> transitionIndices = new Triple<int, int, int>(endEntityPosition + 1, previousLabel, nextLabel);
                    FeaturizedTransitionExample transitionExample = null;
                    if (m_allTransitionExamples.TryGetValue(transitionIndices, out transitionExample))
                    {
                        LogAdd(ref logAlphasTransWC[endEntityPosition + 1][nextLabel], logAlphasWC[endEntityPosition + 1][previousLabel] + transitionExample.Score);
                    }
                }
            }
        }

        //Extract all examples for MFHMM
        bool m_useConstraints;
        /// <summary>
        /// Indexed by start position; each pair holds an end position and the candidate segments
        /// spanning that range, in the enumeration order of a Dictionary filled during
        /// ExtractExamples.
        /// </summary>
        List<List<Pair<int, List<FeaturizedExample>>>> m_allExamples;
        /// <summary>
        /// Indexed by end position; each pair holds a start position and its segments, with starts
        /// running from the end down to end - MaxSegmentLength, stopping at 0.
        /// </summary>
        List<List<Pair<int, List<FeaturizedExample>>>> m_allExamplesByEnd;
        /// <summary>
        /// Constraint-scored copies of the candidates in the same layout; the objects are shared
        /// with m_allConstraintExamplesByEnd.
        /// </summary>
        List<List<Pair<int, List<FeaturizedExample>>>> m_allConstraintExamples;
        List<List<Pair<int, List<FeaturizedExample>>>> m_allConstraintExamplesByEnd;
        /// <summary>
        /// Keyed by (start position, previous label id, next label id).
        /// </summary>
        Dictionary<Triple<int, int, int>, FeaturizedTransitionExample> m_allTransitionExamples;

        /// <summary>
        /// Builds the lattice for one input: empty end-position buckets, every candidate segment
        /// featurized and scored, optional constraint copies of the same, and one scored transition
        /// for each label that can end just before a position combined with each label that can
        /// start there.
        /// </summary>
        private void ExtractExamples(SemiCRFGlobalContext<O, C> input)
        {
            m_allExamples = new List<List<Pair<int, List<FeaturizedExample>>>>();
            m_allExamplesByEnd = new List<List<Pair<int, List<FeaturizedExample>>>>();
            if (m_useConstraints)
            {
                m_allConstraintExamples = new List<List<Pair<int, List<FeaturizedExample>>>>();
                m_allConstraintExamplesByEnd = new List<List<Pair<int, List<FeaturizedExample>>>>();
            }
            // possibleLabelTransitions[e] lists labels of candidates ending at e, with entry -1
            // holding only the start label; possibleOutLabels[s] lists labels of candidates
            // starting at s.
            Dictionary<int, List<int>> possibleLabelTransitions = new Dictionary<int, List<int>>();
            Dictionary<int, List<int>> possibleOutLabels = new Dictionary<int, List<int>>();

            m_allTransitionExamples = new Dictionary<Triple<int, int, int>, FeaturizedTransitionExample>();

            for (int i = 0; i < input.inputLength; i++)
            {
                possibleLabelTransitions.Add(i, new List<int>());
                possibleOutLabels.Add(i, new List<int>());
            }
            List<int> temp = new List<int>();
            temp.Add(sosLabelId);
            possibleLabelTransitions.Add(-1, temp);

            int cnt = 0;
            for (int endPosition = 0; endPosition < input.inputLength; endPosition++)
            {
                List<Pair<int, List<FeaturizedExample>>> thisExamplesByStart = new List<Pair<int, List<FeaturizedExample>>>();
                // Example: MaxSegmentLength 2 and end 1 give buckets for starts 1 and 0; end 5
                // gives starts 5, 4 and 3.
                for (int startPosition = endPosition; startPosition >= endPosition - m_exampleFactory.MaxSegmentLength; startPosition--)
                {
                    if (startPosition < 0) break;
                    thisExamplesByStart.Add(new Pair<int, List<FeaturizedExample>>(startPosition, new List<FeaturizedExample>()));
                }
                m_allExamplesByEnd.Add(thisExamplesByStart);
            }
            if (m_useConstraints)
            {
                for (int endPosition = 0; endPosition < input.inputLength; endPosition++)
                {
                    List<Pair<int, List<FeaturizedExample>>> thisExamplesByStart = new List<Pair<int, List<FeaturizedExample>>>();
                    for (int startPosition = endPosition; startPosition >= endPosition - m_exampleFactory.MaxSegmentLength; startPosition--)
                    {
                        if (startPosition < 0) break;
                        thisExamplesByStart.Add(new Pair<int, List<FeaturizedExample>>(startPosition, new List<FeaturizedExample>()));
                    }
                    m_allConstraintExamplesByEnd.Add(thisExamplesByStart);
                }
            }
            for (int position = 0; position < input.inputLength; position++)
            {
                List<Pair<int, List<FeaturizedExample>>> examplesByStart = new List<Pair<int, List<FeaturizedExample>>>();
                Dictionary<int, List<FeaturizedExample>> examplesByEnd = new Dictionary<int, List<FeaturizedExample>>();

                foreach (var example in m_exampleFactory.GetPossibleExamples(position, input))
                {
                    // Last token covered by the candidate; a candidate of length 1 ends where it
                    // starts.
                    int endPos = position + example.length - 1;
                    cnt++;
                    if (cnt % 10 == 0) Console.Error.WriteLine("Processed examples " + cnt);
                    var feEmissionExample = FeaturizedEmission(example);
                    // Contains checks keep both label lists free of duplicates, which keeps the
                    // transition keys built later unique.
                    if (!possibleOutLabels[position].Contains(feEmissionExample.labelId))
                        possibleOutLabels[position].Add(feEmissionExample.labelId);

                    if (!possibleLabelTransitions[feEmissionExample.endPosition].Contains(feEmissionExample.labelId))
                        possibleLabelTransitions[feEmissionExample.endPosition].Add(feEmissionExample.labelId);

                    feEmissionExample.ScoreExample(_weights, _boolFeatures.Count);

                    List<FeaturizedExample> valList = null;
                    if (!examplesByEnd.TryGetValue(endPos, out valList))
                    {
                        valList = new List<FeaturizedExample>();
                        examplesByEnd.Add(endPos, valList);
                    }
                    valList.Add(feEmissionExample);
                    // The segment goes into the bucket with its start; a segment whose start has
                    // no bucket appears in m_allExamples but not in the by-end structure the
                    // forward pass reads.
                    foreach (var decider in m_allExamplesByEnd[feEmissionExample.endPosition])
                    {
                        int startPart = decider.First;
                        if (startPart.Equals(feEmissionExample.startPosition))
                        {
                            decider.Second.Add(feEmissionExample);
                            break;
                        }
                    }
                }
                // The enumeration order of examplesByEnd becomes the pair order; the constraint
                // pass reproduces it by inserting the same candidates in the same order.
                foreach (var pair in examplesByEnd)
                {
                    examplesByStart.Add(new Pair<int, List<FeaturizedExample>>(pair.Key, pair.Value));
                }
                m_allExamples.Add(examplesByStart);
            }

            //constraint examples
            if (m_useConstraints)
            {
                for (int position = 0; position < input.inputLength; position++)
                {
                    List<Pair<int, List<FeaturizedExample>>> examplesByStart = new List<Pair<int, List<FeaturizedExample>>>();
                    Dictionary<int, List<FeaturizedExample>> examplesByEnd = new Dictionary<int, List<FeaturizedExample>>();

                    foreach (var example in m_exampleFactory.GetPossibleExamples(position, input))
                    {
                        int endPos = position + example.length - 1;
                        cnt++;
                        if (cnt % 10 == 0) Console.Error.WriteLine("Processed examples " + cnt);
                        // Uses the constraint feature indexes and is scored with
                        // _constraintWeights at offset 0.
                        var feEmissionExample = FeaturizedEmissionConstraint(example);
                        feEmissionExample.ScoreExample(_constraintWeights, 0);

                        List<FeaturizedExample> valList = null;
                        if (!examplesByEnd.TryGetValue(endPos, out valList))
                        {
                            valList = new List<FeaturizedExample>();
                            examplesByEnd.Add(endPos, valList);
                        }
                        valList.Add(feEmissionExample);
                        foreach (var decider in m_allConstraintExamplesByEnd[feEmissionExample.endPosition])
                        {
                            int startPart = decider.First;
                            if (startPart.Equals(feEmissionExample.startPosition))
                            {
                                decider.Second.Add(feEmissionExample);
                                break;
                            }
                        }
                    }
                    foreach (var pair in examplesByEnd)
                    {
                        examplesByStart.Add(new Pair<int, List<FeaturizedExample>>(pair.Key, pair.Value));
                    }
                    m_allConstraintExamples.Add(examplesByStart);
                }
            }

            //extract all TE examples
            for (int beginEntityPosition = 0; beginEntityPosition < input.inputLength; beginEntityPosition++)
            {
                // For each start position, links every label able to end just before it to every
                // label able to start at it; at position 0 the only previous label is the start
                // label.
                foreach (int previousLabelIndex in possibleLabelTransitions[beginEntityPosition - 1])
                {
                    foreach (int nextLabelIndex in possibleOutLabels[beginEntityPosition])
                    {
                        var thisTransition = new SemiCRFTransitionExample<L, O, C>();
                        thisTransition.currentLabel = _labelIndex[nextLabelIndex];
                        thisTransition.previousLabel = _labelIndex[previousLabelIndex];
                        thisTransition.startPosition = beginEntityPosition;
                        thisTransition.context = input;
                        FeaturizedTransitionExample feEx = FeaturizedTransition(thisTransition);
                        feEx.ScoreExample(_weights, _boolFeatures.Count);

                        // Dictionary.Add throws on a duplicate key; the de-duplicated label lists
                        // keep each key unique.
                        m_allTransitionExamples.Add(new Triple<int, int, int>(beginEntityPosition, previousLabelIndex, nextLabelIndex), feEx);
                    }
                }
            }

        }

        /// <summary>
        /// Maps generated feature names to index positions; names whose lookup is negative are
        /// dropped, and realFts and realFtValues stay parallel, entry i of one belonging to entry i
        /// of the other.
        /// </summary>
        public void Featurize<T>(T example, IFeatureGenerator<T> fGenerator, 
            out List<int> boolFts, out List<int> realFts, out List<double> realFtValues,
            Index<string> boolIndex, Index<string> realIndex)
        {
            boolFts = new List<int>();
            realFts = new List<int>();
            realFtValues = new List<double>();
            foreach (var ft in fGenerator.GetBoolFeatures(example))
            {
                int ftIndex = boolIndex[ft];
                if(ftIndex > -1)
                    boolFts.Add(ftIndex);
            }
            foreach (var ft in fGenerator.GetRealFeatures(example))
            {
                int ftIndex =realIndex[ft.Name];
                if (ftIndex > -1)
                {
                    realFts.Add(ftIndex);
                    realFtValues.Add(ft.Value);
                }
            }
        }

        /// <summary>
        /// Featurizes one candidate segment; a label not yet indexed is added here, so the label
        /// count can grow while the lattice is being built. End position is start + length - 1, so
        /// start 3 and length 2 give end 4.
        /// </summary>
        public FeaturizedExample FeaturizedEmission(SemiCRFExample<L, O, C> example)
        {
            List<int> boolFts, realFts;
            List<double> realFtValues;
            this.Featurize(example, m_featureExtractor, out boolFts, out realFts, out realFtValues,
                _boolFeatures, _realFeatures);
            if (!_labelIndex.Contains(example.currentLabel))
                _labelIndex.Add(example.currentLabel);
            int labelId = _labelIndex[example.currentLabel];
            return new FeaturizedExample(example.startPosition, example.startPosition + example.length - 1,
                                            labelId, boolFts, realFts, realFtValues);
        }

        /// <summary>
        /// Same as FeaturizedEmission but looks names up in the constraint indexes, so its indices
        /// address _constraintWeights directly.
        /// </summary>
        public FeaturizedExample FeaturizedEmissionConstraint(SemiCRFExample<L, O, C> example)
        {
            List<int> boolFts, realFts;
            List<double> realFtValues;
            this.Featurize(example, m_constraintFeatureExtractor, out boolFts, out realFts, out realFtValues,
                _boolConstraintFeatures, _realConstraintFeatures);
            if (!_labelIndex.Contains(example.currentLabel))
                _labelIndex.Add(example.currentLabel);
            int labelId = _labelIndex[example.currentLabel];
            return new FeaturizedExample(example.startPosition, example.startPosition + example.length - 1,
                                            labelId, boolFts, realFts, realFtValues);
        }

        /// <summary>
        /// Uses the same feature indexes as emissions so both share one weight vector; both labels
        /// must already be in the label index.
        /// </summary>
        public FeaturizedTransitionExample FeaturizedTransition(SemiCRFTransitionExample<L,O,C> example)
        {
            List<int> boolFts, realFts;
            List<double> realFtValues;
            this.Featurize(example, m_transitionFeatureExtractor, out boolFts, out realFts, out realFtValues,
                _boolFeatures, _realFeatures);
            int prevLabelId = _labelIndex[example.previousLabel], curLabelId = _labelIndex[example.currentLabel];
            return new FeaturizedTransitionExample(example.startPosition, prevLabelId, curLabelId,
                                            boolFts, realFts, realFtValues);
        }

        /// <summary>
        /// Enumerated again on every ValueAt call, so it must be re-enumerable with a stable order.
        /// </summary>
        IEnumerable<Pair<List<Segment<L>>, SemiCRFGlobalContext<O,C>>> m_trainData;

        /// <summary>
        /// Returns the regularized loss at x and writes its gradient. Example: _regWeight 1 and x =
        /// [0.2, -0.1] give a penalty of 0.025 and a starting gradient of [0.2, -0.1], to which the
        /// summed sentence losses and c_gradient are then added.
        /// </summary>
        public double ValueAt(double[] x, double[] gradient)
        {
            double value = 0.0;
            for (int i = 0; i < x.Length; i++)
            {
                value += x[i] * x[i];
            }
            value *= _regWeight / 2.0;
            Array.Clear(gradient, 0, gradient.Length);
            for (int i = 0; i < x.Length; i++)
                gradient[i] = x[i] * _regWeight;
            // c_gradient collects the data term across sentences and must start from zero on each
            // evaluation.
            Array.Clear(c_gradient, 0, c_gradient.Length);
            // Lattice scoring reads _weights, so the optimizer's point is copied in before any
            // sentence is processed; x must be as long as _weights.
            for (int j = 0; j < x.Length; j++) _weights[j] = x[j];
            
            foreach (var example in m_trainData)
            {
                // A sentence that throws is logged and skipped, though any gradient already added
                // for it before the throw stays in c_gradient.
                try
                {
                    value += InputValue(example.Second, example.First);

                    IncrementEmissionDerivatives();
                    IncrementTransitionDerivatives();
                }
                catch (Exception e)
                { Console.Error.WriteLine("Exception at " + e.ToString() + "\t" + example.Second); }
            }
            for (int i = 0; i < c_gradient.Length; i++)
            {
                // Adds the summed data gradient to the penalty gradient, matching the value built
                // from the same two parts.
                gradient[i] += c_gradient[i];
            }
            Console.Error.WriteLine("Returning loss " + value);
            return value;
        }
    }
}
