/*
 * Holds one source/target phrase pair of a phrase table, with its counts, its alignment,
 * orientation and POS counters, and four or more translation scores. It moves the pair between
 * text lines, a binary buffer and sorted order. The string constructor parses a text line, and
 * ToFullString writes lines back with the same leading column order. ReadBinary and WriteBinary
 * must handle fields in one identical sequence. AggregateMe merges the counts of duplicate pairs,
 * Compare orders pairs by the comparing instance's sKey, and TotalScore folds the scores into one
 * weighted log sum through the LogProb helpers.
 */
namespace Common.MT.PhraseExtraction
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using Common.Collections;
    using Common.IO;
    using Common.Numeric;
    using Common.Text;
    using Common.Utils;

    /// <summary>
    /// Contains a phrase pair.
    /// </summary>
    [Serializable]
    public class OnePhrasePair : IComparer<OnePhrasePair>, IComparable<OnePhrasePair>, IReadWriteBinary, IEquatable<OnePhrasePair>, IDryadSort
    {
        /// <summary>
        /// Column divider " ||| "
        /// </summary>
        public static readonly string Div = " ||| ";

        /// <summary>
        /// 1e-300 (above double.MinValue = 4.9e-324)
        /// </summary>
        private static double Floor2 = 1e-300;

        /// <summary>
        /// log(1e-300) = -690.77
        /// </summary>
        private static double lnFloor2 = -690.77;

        /// <summary>
        /// Source phrase
        /// </summary>
        public string sSrc;

        /// <summary>
        /// Target phrase
        /// </summary>
        public string sTgt;

        /// <summary>
        /// Source phrase count
        /// </summary>
        public int iSource;

        /// <summary>
        /// Target phrase count
        /// </summary>
        public int iTarget;

        /// <summary>
        /// P(s,t)
        /// </summary>
        public int iJoint;

        /// <summary>
        /// Alignment and frequency
        /// </summary>
        public Dictionary<string, int> sAlign;

        /// <summary>
        /// POS pairs
        /// </summary>
        public Dictionary<string, int> sPos = new Dictionary<string, int>();

        /// <summary>
        /// Orientation and frequency
        /// </summary>
        public Dictionary<Orientation, int> sOrient;

        /// <summary>
        /// log P(t|s)
        /// </summary>
        public double dFwdMLE;

        /// <summary>
        /// log P(s|t)
        /// </summary>
        public double dRevMLE;

        /// <summary>
        /// log P_l(t|s)
        /// </summary>
        public double dFwdModel1;

        /// <summary>
        /// log P_l(s|t)
        /// </summary>
        public double dRevModel1;

        /// <summary>
        /// combination of translation probabilities and model one probabilities
        /// </summary>
        public float totalProb;

        /// <summary>
        /// translation length model score
        /// </summary>
        public float SrcTransLenProb;

        /// <summary>
        /// translation length modle score
        /// </summary>
        public float TgtTransLenProb;

        /// <summary>
        /// Whether this phrase has been pruned
        /// </summary>
        public bool fPruned;

        /// <summary>
        /// Whether the phrase table dump t->s probs
        /// </summary>
        public bool fDumpProbs;

        /// <summary>
        /// Sorting key
        /// </summary>
        public EnumSortKey sKey;

        /// <summary>
        /// rank
        /// </summary>
        public byte rank;

        /// <summary>
        /// Regular expression string
        /// </summary>
        public string re = "0/0";
        
        public string fullstring = "";

        /// <summary>
        /// Additional feature probabilities
        /// </summary>
        public float[] AdditionalProbs = new float[0];

        /// <summary>
        /// Initializes a new instance of the OnePhrasePair class.
        /// </summary>
        public OnePhrasePair()
        {
        }

        /// <summary>
        /// Initializes a new instance of the OnePhrasePair class.
        /// </summary>
        /// <param name="k">Sorting key</param>
        public OnePhrasePair(EnumSortKey k)
        {
            this.sKey = k;
        }

        /// <summary>
        /// Initializes a new instance of the OnePhrasePair class.
        /// </summary>
        /// <param name="s">Source</param>
        /// <param name="t">Target</param>
        public OnePhrasePair(string s, string t)
        {
            this.sSrc = s;
            this.sTgt = t;
        }

        /// <summary>
        /// Initializes a new instance of the OnePhrasePair class.
        /// </summary>
        /// <param name="s">Source phrase</param>
        /// <param name="t">Target Phrase</param>
        /// <param name="a">Alignment</param>
        /// <param name="o">Orientation</param>
        /// <param name="pos">POS mapping</param>
        /// <param name="weight">Observation</param>
        public OnePhrasePair(string s, string t, string a, Orientation o, string pos, int weight)
        {
            this.sSrc = s;
            this.sTgt = t;
            // All three counters start from this single observation, so alignment, orientation and
            // iJoint each hold the same weight; later observations are added through AggregateMe.
            this.sAlign = new Dictionary<string, int>();
            this.sAlign[a] = weight;
            this.sOrient = new Dictionary<Orientation, int>();
            this.sOrient[o] = weight;
            this.sPos = new Dictionary<string, int>();
            // A null or empty POS string leaves sPos empty, which makes ToFullString omit the POS
            // column.
            if (!string.IsNullOrEmpty(pos))
            {
                this.sPos[pos] = weight;
            }

            this.iJoint = weight;
            this.fPruned = false;
        }

        /// <summary>
        /// Parses one text line of the table; a malformed number throws from the Parse calls, and a
        /// structural problem throws an Exception that carries the whole line.
        /// </summary>
        public OnePhrasePair(string line, ParamPhraseExtraction param)
        {
            // Needs at least seven non-empty columns: source, target, scores, counts, alignment
            // counter, orientation counter and re; columns past the seventh are not read. Because
            // empty entries are removed, an empty column shifts later ones left.
            string[] col = line.Split(PhrasePairInfo.s_Delimiter, StringSplitOptions.RemoveEmptyEntries);
            if (col.Length < 7)
                throw new Exception(string.Format("{0}: ill format", line));

            int colIndex = 0;
            this.sSrc = col[colIndex++].Trim();
            this.sTgt = col[colIndex++].Trim();
            // Holds four space- or tab-separated numbers (forward MLE, reverse MLE, forward
            // Model1, reverse Model1), then two length scores when the length feature is on, then
            // any number of extra features; with the feature on and scores "a b c d e f g",
            // AdditionalProbs gets one value.
            string[] probs = col[colIndex++].Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (probs.Length < 4)
                throw new Exception(string.Format("{0}: ill format", line));
            this.dFwdMLE = double.Parse(probs[0], CultureInfo.InvariantCulture);
            this.dRevMLE = double.Parse(probs[1], CultureInfo.InvariantCulture);
            this.dFwdModel1 = double.Parse(probs[2], CultureInfo.InvariantCulture);
            this.dRevModel1 = double.Parse(probs[3], CultureInfo.InvariantCulture);

            // i marks where extra features begin: 4 normally, 6 once the two length scores are
            // consumed.
            int i = 4;
            if (param.UseTranslationLengthFeature)
            {
                if (probs.Length < 6)
                {
                    throw new Exception("With trans-length feature, #features should >= 6");
                }
                this.SrcTransLenProb = float.Parse(probs[4], CultureInfo.InvariantCulture);
                this.TgtTransLenProb = float.Parse(probs[5], CultureInfo.InvariantCulture);
                i = 6;
            }

            // With no extra scores AdditionalProbs keeps its empty array, so it is not null.
            if (probs.Length > i)
            {
                this.AdditionalProbs = new float[probs.Length - i];
                for (int j = i; j < probs.Length; j++)
                {
                    this.AdditionalProbs[j - i] = float.Parse(probs[j], CultureInfo.InvariantCulture);
                }
            }

            // Must be exactly three integers: source count, target count and joint count.
            string[] counts = col[colIndex++].Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (counts.Length != 3)
                throw new Exception(string.Format("{0}: ill format", line));
            this.iSource = int.Parse(counts[0], CultureInfo.InvariantCulture);
            this.iTarget = int.Parse(counts[1], CultureInfo.InvariantCulture);
            this.iJoint = int.Parse(counts[2], CultureInfo.InvariantCulture);

            int total = 0;
            this.sAlign = new Dictionary<string, int>();
            // Each entry is "weight:key", the number before the first colon being the count, so
            // "5:abc" adds key "abc" with 5. An entry without a colon throws, and a repeated key
            // throws from Dictionary.Add.
            foreach (string pair in col[colIndex++].Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int k = pair.IndexOf(':');
                string type = pair.Substring(k + 1);
                int weight = int.Parse(pair.Substring(0, k));
                this.sAlign.Add(type, weight);
                total += weight;
            }

            total = 0;
            this.sOrient = new Dictionary<Orientation, int>();
            // Orientation entries use the same "weight:value" form, with the value parsed as an
            // integer and narrowed to a byte before the cast, so "2:1" adds orientation 1 with
            // count 2.
            foreach (string pair in col[colIndex++].Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int k = pair.IndexOf(':');
                Orientation type = (Orientation)(byte)int.Parse(pair.Substring(k + 1));
                int weight = int.Parse(pair.Substring(0, k));
                this.sOrient.Add(type, weight);
                total += weight;
            }

            // The seventh column is kept verbatim, without trimming.
            this.re = col[colIndex];
            this.fPruned = false;
            // Pairs loaded from text start unpruned and keyed by the whole pair.
            this.sKey = EnumSortKey.pair;
        }

        public static string DumbPosTag(int num_target_words)
        {
            // One "N" per target word, joined by commas: 3 gives "N,N,N", and 0 gives an empty
            // string.
            string[] ret = new string[num_target_words];
            for (int i = 0; i < ret.Length; i++)
            {
                ret[i] = "N";
            }

            return string.Join(",", ret);
        }

        /// <summary>
        /// Count number of words in a phrase.
        /// </summary>
        public static int WordCount(string str)
        {
            if (string.IsNullOrEmpty(str))
                return 0;

            // Counts single spaces, so "a b c" gives 3, but doubled, leading or trailing spaces
            // each add a word; null or empty gives 0.
            int iCount = 0;
            foreach (char c in str)
            {
                if (c == ' ')
                {
                    iCount++;
                }
            }

            return iCount + 1;
        }

        /// <summary>
        /// Compares two OnePhrasePair object.
        /// Comparison method depends on sKey.
        /// </summary>
        /// <param name="a">phrase pair A</param>
        /// <param name="b">phrase pair B</param>
        /// <returns>-1,0,1 as normal C functions.</returns>
        public int Compare(OnePhrasePair a, OnePhrasePair b)
        {
            // Only this instance's sKey decides the order, and the keys stored in a and b are
            // ignored, so a comparer object needs its own key set through the key constructor or
            // SetSortingKey.
            switch (this.sKey)
            {
                // Descending by joint count so frequent pairs come first, with ties broken by
                // ordinal order of "source ||| target".
                case EnumSortKey.iJpoint:
                    if (a.iJoint > b.iJoint)
                        return -1;
                    else if (a.iJoint < b.iJoint)
                        return 1;
                    else
                        return string.CompareOrdinal(a.BiPhrase, b.BiPhrase);

                // Orders by target first and source second.
                case EnumSortKey.ipair:
                    return string.CompareOrdinal(a.iBiPhrase, b.iBiPhrase);

                case EnumSortKey.source:
                    return string.CompareOrdinal(a.sSrc, b.sSrc);

                case EnumSortKey.target:
                    return string.CompareOrdinal(a.sTgt, b.sTgt);

                // Appending the divider sorts targets the way whole lines beginning "target ||| "
                // sort: "a b" comes before "a" because 'b' is smaller than '|', whereas plain
                // ordinal order puts "a" first.
                case EnumSortKey.target_bar:
                    return string.CompareOrdinal(a.sTgt + OnePhrasePair.Div, b.sTgt + OnePhrasePair.Div);

                case EnumSortKey.totalprob_s:
                case EnumSortKey.totalprob_t:

                    // Descending by combined probability; ties, and NaN, which makes both tests
                    // false, fall back to source or target text depending on the key.
                    double dDiff = a.totalProb - b.totalProb;
                    if (dDiff > 0)
                    {
                        return -1;
                    }
                    else if (dDiff < 0)
                    {
                        return 1;
                    }
                    else
                    {
                        return this.sKey == EnumSortKey.totalprob_s ?
                            string.CompareOrdinal(a.sSrc, b.sSrc) : string.CompareOrdinal(a.sTgt, b.sTgt);
                    }

                // Descending by forward score, ties by target text.
                case EnumSortKey.p1:
                    dDiff = a.dFwdMLE - b.dFwdMLE;
                    if (dDiff > 0)
                        return -1;
                    else if (dDiff < 0)
                        return 1;
                    else
                        return string.CompareOrdinal(a.sTgt, b.sTgt);

                default:
                    return string.CompareOrdinal(a.BiPhrase, b.BiPhrase);
            }
        }

        /// <summary>
        /// Compare this to another.
        /// </summary>
        /// <param name="other">another OnePhrasePair.</param>
        /// <returns>-1,0,1 C standard compare</returns>
        public int CompareTo(OnePhrasePair other)
        {
            // Uses this instance's sKey for both operands.
            return Compare(this, other);
        }

        /// <summary>
        /// Tells whether a phrase pair is pruned.
        /// </summary>
        /// <param name="line">input phrase pair string.</param>
        /// <returns>whether this is a pruned phrases.</returns>
        public static bool IsPruned(string line)
        {
            // Matches the " X" marker that ToFullString appends to pruned pairs.
            return line.EndsWith(" X");
        }

        /// <summary>
        /// Computes log probability
        /// </summary>
        /// <param name="p">probability</param>
        /// <param name="fUseFloor">whether float at 1e-300</param>
        /// <returns>log probabilitiy</returns>
        public static double LogProb(double p, bool fUseFloor)
        {
            return fUseFloor ? LogProbwithFloor(p) : LogProbwithoutFloor(p);
        }

        /// <summary>
        /// Computes log probability and detect under-flow issue.
        /// </summary>
        /// <param name="p">probability</param>
        /// <returns>log probabilitiy, after flooring to 1e-300</returns>
        public static double LogProbwithFloor(double p)
        {
            // Any p at or below 1e-300, including zero and negatives, maps to the fixed -690.77.
            return p > OnePhrasePair.Floor2 ? Math.Log(p) : OnePhrasePair.lnFloor2;
        }

        /// <summary>
        /// Computes log probability.
        /// </summary>
        /// <param name="p">probability</param>
        /// <returns>log probabilitiy, after raising the probability to at least 1e-300</returns>
        public static double LogProbwithoutFloor(double p)
        {
            // Clamping before the log keeps zero and negative input from giving negative infinity
            // or NaN; anything at or below 1e-300 yields ln(1e-300), about -690.7755.
            p = Math.Max(p, 1e-300);
            return Math.Log(p);
        }

        public static int NumFeatures(bool fTransLength)
        {
            // Four base scores, plus source and target length scores when the length feature is
            // on.
            return fTransLength ? 6 : 4;
        }

        public double TotalScore(bool fTransLength, float[] channelWeights, bool fLoadingwithFloor)
        {
            // One weight per score column: with the length feature and two extra features the
            // array must hold 6 + 2 = 8 weights.
            int nChannels = NumFeatures(fTransLength) + AdditionalProbs.Length;

            if (channelWeights.Length != nChannels)
            {
                throw new Exception("#weights is wrong");
            }
            // The four base scores follow the caller's floor choice, while length and extra scores
            // below always use the clamped log.
            double total = channelWeights[0] * LogProb(this.dFwdMLE, fLoadingwithFloor) +
                        channelWeights[1] * LogProb(this.dRevMLE, fLoadingwithFloor) +
                        channelWeights[2] * LogProb(this.dFwdModel1, fLoadingwithFloor) +
                        channelWeights[3] * LogProb(this.dRevModel1, fLoadingwithFloor);

            // startingPos is the next weight index and moves past the two length weights when they
            // are present.
            int startingPos = 4;
            if (fTransLength)
            {
                total += channelWeights[startingPos] * LogProbwithoutFloor(this.SrcTransLenProb) +
                        channelWeights[startingPos + 1] * LogProbwithoutFloor(this.TgtTransLenProb);
                startingPos += 2;
            }

            for (int i = 0; i < this.AdditionalProbs.Length; i++)
            {
                total += channelWeights[startingPos + i] * LogProbwithoutFloor(this.AdditionalProbs[i]);
            }

            return total;
        }

        public string ToFullString(bool fUseTranslationLengthFeature, bool fLoadingwithFloor, float[] channelWeights, ChunkVQ vq)
        {
            // Only UseTransLength is set; the other dump options keep DumpParam's defaults.
            DumpParam dump = new DumpParam();
            dump.UseTransLength = fUseTranslationLengthFeature;
            return this.ToFullString(dump, fLoadingwithFloor, channelWeights, vq);
        }

        /// <summary>
        /// Converts object to string.
        /// </summary>
        /// <returns>An Moses input format string</returns>
        public string ToFullString(DumpParam dump, bool fLoadingwithFloor, float[] channelWeights, ChunkVQ vq)
        {
            equal_wt_pruning type = dump.EqPrune;
            bool fUseTransLength = dump.UseTransLength;
            bool fFwdPhrase = dump.Fwd;

            // With weights the line carries one combined score; otherwise p13 and p24 pruning drop
            // two of the four base scores, so no length feature, one extra score and p13 give 4 +
            // 1 - 2 = 3 columns.
            int nFeatureCount = NumFeatures(fUseTransLength) + AdditionalProbs.Length;
            if (channelWeights != null)
            {
                nFeatureCount = 1;
            }
            else
            {
                if (type == equal_wt_pruning.p13 || type == equal_wt_pruning.p24)
                    nFeatureCount -= 2;
            }

            string[] probs = new string[nFeatureCount];

            if (channelWeights != null)
            {
                // The combined score is the weighted log sum from TotalScore, written with four
                // significant digits or as the value vq.ComputeVQ returns.
                double score = this.TotalScore(fUseTransLength, channelWeights, fLoadingwithFloor);
                if (vq == null)
                {
                    probs[0] = string.Format("{0:g4}", score);
                }
                else
                {
                    int bytes = vq.ComputeVQ(score);
                    probs[0] = bytes.ToString();
                }
            }
            else if (vq == null)
            {
                // Without quantization the stored scores are printed as they are, not logged, in
                // g4 format under the current culture; p13 keeps forward MLE and forward Model1,
                // p24 the reverse pair.
                int i = 0;
                if (type == equal_wt_pruning.p13)
                {
                    probs[i++] = string.Format("{0:g4}", this.dFwdMLE);
                    probs[i++] = string.Format("{0:g4}", this.dFwdModel1);
                }
                else if (type == equal_wt_pruning.p24)
                {
                    probs[i++] = string.Format("{0:g4}", this.dRevMLE);
                    probs[i++] = string.Format("{0:g4}", this.dRevModel1);
                }
                else
                {
                    // For a reversed dump, forward and reverse values trade places so the columns
                    // read in the reversed direction.
                    if (fFwdPhrase)
                    {
                        probs[i++] = string.Format("{0:g4}", this.dFwdMLE);
                        probs[i++] = string.Format("{0:g4}", this.dRevMLE);
                        probs[i++] = string.Format("{0:g4}", this.dFwdModel1);
                        probs[i++] = string.Format("{0:g4}", this.dRevModel1);
                    }
                    else
                    {
                        probs[i++] = string.Format("{0:g4}", this.dRevMLE);
                        probs[i++] = string.Format("{0:g4}", this.dFwdMLE);
                        probs[i++] = string.Format("{0:g4}", this.dRevModel1);
                        probs[i++] = string.Format("{0:g4}", this.dFwdModel1);
                    }
                }

                if (fUseTransLength)
                {
                    probs[i++] = string.Format("{0:g4}", this.SrcTransLenProb);
                    probs[i++] = string.Format("{0:g4}", this.TgtTransLenProb);
                }

                for (int j = 0; j < this.AdditionalProbs.Length; j++)
                {
                    // i already points past the base and length columns.
                    probs[i + j] = string.Format("{0:g4}", this.AdditionalProbs[j]);
                }
            }
            else
            {
                //not support equalized wt pruning yet for PT quantization
                double logval = LogProb(this.dFwdMLE, fLoadingwithFloor);
                // Each value is turned into a log score before quantization, unlike the plain
                // branch, which prints raw values.
                int bytes = vq.ComputeVQ(logval);
                probs[0] = bytes.ToString();

                logval = LogProb(this.dRevMLE, fLoadingwithFloor);
                bytes = vq.ComputeVQ(logval);
                probs[1] = bytes.ToString();

                logval = LogProb(this.dFwdModel1, fLoadingwithFloor);
                bytes = vq.ComputeVQ(logval);
                probs[2] = bytes.ToString();

                logval = LogProb(this.dRevModel1, fLoadingwithFloor);
                bytes = vq.ComputeVQ(logval);
                probs[3] = bytes.ToString();

                // offset moves past the length columns the same way startingPos does in
                // TotalScore.
                int offset = 4;
                if (fUseTransLength)
                {
                    logval = LogProbwithoutFloor(this.SrcTransLenProb);
                    bytes = vq.ComputeVQ(logval);
                    probs[offset] = bytes.ToString();

                    logval = LogProbwithoutFloor(this.TgtTransLenProb);
                    bytes = vq.ComputeVQ(logval);
                    probs[offset + 1] = bytes.ToString();

                    offset += 2;
                }

                for (int j = 0; j < this.AdditionalProbs.Length; j++)
                {
                    logval = LogProbwithoutFloor(this.AdditionalProbs[j]);
                    bytes = vq.ComputeVQ(logval);
                    probs[offset + j] = bytes.ToString();
                }
            }

            // Layout is first phrase, second phrase, scores, then "first second joint" counts;
            // when Fwd is false both phrases and the source/target counts swap, while iJoint stays
            // last.
            string ret =
                string.Format(
                    "{1}{0}{2}{0}{3}{0}{4} {5} {6}",
                    OnePhrasePair.Div,
                    dump.Fwd ? this.sSrc : this.sTgt,
                    dump.Fwd ? this.sTgt : this.sSrc,
                    string.Join(" ", probs),
                    dump.Fwd ? this.iSource : this.iTarget,
                    dump.Fwd ? this.iTarget : this.iSource,
                    this.iJoint);

            // Whether alignment is kept.
            string st = "";
            // Alignment, orientation and re columns are written only for no pruning or p13, so p24
            // lines end after the counts; orientation keys become ints so they print as numbers.
            if (type == equal_wt_pruning.none || type == equal_wt_pruning.p13)
            {
                Dictionary<int, int> di = new Dictionary<int, int>();
                foreach (Orientation k in this.sOrient.Keys)
                {
                    di[(int)k] = this.sOrient[k];
                }

                st = string.Format(
                    "{0}{1}{0}{2}{0}{3}",
                    OnePhrasePair.Div,
                    PhraseTableBuilder.CounterToString<string, int>(this.sAlign),
                    PhraseTableBuilder.CounterToString<int, int>(di),
                    this.re);
            }

            ret += st;
            // POS column is appended only when POS counts exist, so pairs built without POS give
            // one column fewer.
            if (sPos != null && sPos.Count > 0)
            {
                string str_POSPair = PhraseTableBuilder.CounterToString<string, int>(sPos);
                ret = ret + Div + str_POSPair;
            }

            // append this if necessary.
            if (this.fPruned)
            {
                // Appended last so IsPruned can detect it with EndsWith.
                ret += " X";
            }

            return ret;
        }

        public string BiPhrase
        {
            get
            {
                // "source ||| target", the key behind GetHashCode and the default and iJpoint
                // orderings.
                return this.sSrc + OnePhrasePair.Div + this.sTgt;
            }
        }

        public string iBiPhrase
        {
            get
            {
                // "target ||| source", used by Equals and the ipair ordering.
                return this.sTgt + OnePhrasePair.Div + this.sSrc;
            }
        }

        /// <summary>
        /// Reverses source and target
        /// </summary>
        public void Reverse()
        {
            // Only phrases, counts and the four base scores swap; length scores, extra scores and
            // the alignment, orientation and POS counters stay as they are.
            Statics.Swap<string>(ref this.sSrc, ref this.sTgt);
            Statics.Swap<int>(ref this.iSource, ref this.iTarget);
            Statics.Swap<double>(ref this.dFwdMLE, ref this.dRevMLE);
            Statics.Swap<double>(ref this.dFwdModel1, ref this.dRevModel1);
        }

        public static int FindDivider(string x, int iStart)
        {
            // Ordinal scan for the first " ||| " at or after iStart; returns its start index, or
            // -1 once fewer than five characters remain.
            for (int i = iStart; (i + OnePhrasePair.Div.Length) <= x.Length; i++)
                if (string.CompareOrdinal(x, i, OnePhrasePair.Div, 0, OnePhrasePair.Div.Length) == 0)
                    return i;
            return -1;
        }

        public static string FirstTwoColumns(string x)
        {
            // "a ||| b ||| c" gives "a ||| b"; with zero or one divider the whole string comes
            // back.
            int iStart = OnePhrasePair.FindDivider(x, 0);
            if (iStart < 0)
                return x;
            int iEnd = OnePhrasePair.FindDivider(x, iStart + OnePhrasePair.Div.Length);
            if (iEnd < 0)
                iEnd = x.Length;
            return x.Substring(0, iEnd);
        }

        public static string FirstColumn(string x)
        {
            // "a ||| b" gives "a"; with no divider the whole string comes back.
            int iEnd = OnePhrasePair.FindDivider(x, 0);
            if (iEnd < 0)
                iEnd = x.Length;
            return x.Substring(0, iEnd);
        }

        public static string SecondColumn(string x)
        {
            // Text between the first and second divider: "a ||| b ||| c" gives "b" (start 1+5=6,
            // length 7-1-5=1). With no divider the whole string is returned, not an empty one.
            int iStart = OnePhrasePair.FindDivider(x, 0);
            if (iStart < 0)
                return x;
            int iEnd = OnePhrasePair.FindDivider(x, iStart + OnePhrasePair.Div.Length);
            if (iEnd < 0)
                iEnd = x.Length;
            return x.Substring(iStart + OnePhrasePair.Div.Length, iEnd - iStart - OnePhrasePair.Div.Length);
        }

        /// <summary>
        /// The hash code of phrase pair.
        /// </summary>
        /// <returns>Hash code of the source and target phrases</returns>
        public override int GetHashCode()
        {
            // Hash and Equals depend only on the source and target text, so pairs with equal
            // phrases hash alike whatever their counts or scores.
            return this.BiPhrase.GetHashCode();
        }

        /// <summary>
        /// Determines whether two OnePhrasePair object are equal.
        /// Considers source and target phrases.
        /// </summary>
        /// <param name="other">another object</param>
        /// <returns>whether the source and target phrases are the same</returns>
        public bool Equals(OnePhrasePair other)
        {
            // Compares the reversed form; a null argument throws.
            return this.iBiPhrase == other.iBiPhrase;
        }

        /// <summary>
        /// Sets the sorting key type
        /// </summary>
        /// <param name="sKeyEnum"></param>
        public void SetSortingKey(object sKeyEnum)
        {
            // The argument must unbox to EnumSortKey, or the cast throws.
            this.sKey = (EnumSortKey)sKeyEnum;
        }

        /// <summary>
        /// Add another phrase pair.
        /// </summary>
        /// <param name="other">another phrase pair with identical source/target</param>
        public void AggregateMe(object other)
        {
            // Sums joint counts and merges the three counters key by key, leaving iSource, iTarget
            // and all scores untouched. Both pairs need non-null sAlign and sOrient, which the
            // parameterless, key and two-string constructors do not set.
            OnePhrasePair me = this;
            OnePhrasePair another = (OnePhrasePair)other;
            me.iJoint += another.iJoint;

            foreach (string k in another.sAlign.Keys)
            {
                if (me.sAlign.ContainsKey(k))
                {
                    me.sAlign[k] += another.sAlign[k];
                }
                else
                {
                    me.sAlign[k] = another.sAlign[k];
                }
            }

            foreach (string k in another.sPos.Keys)
            {
                if (me.sPos.ContainsKey(k))
                {
                    me.sPos[k] += another.sPos[k];
                }
                else
                {
                    me.sPos[k] = another.sPos[k];
                }
            }

            foreach (Orientation k in another.sOrient.Keys)
            {
                if (me.sOrient.ContainsKey(k))
                {
                    me.sOrient[k] += another.sOrient[k];
                }
                else
                {
                    me.sOrient[k] = another.sOrient[k];
                }
            }
        }

        /// <summary>
        /// Implement IReadWriteBinary interface method.
        /// Re-create class by reading from a binary stream.
        /// </summary>
        /// <param name="sb">Binary stream which can contains any number of objects
        /// at its current position. </param>
        /// <returns>object or null if ReadBinary reads the end. </returns>
        public object ReadBinary(SerializationBuffer sb)
        {
            OnePhrasePair p = new OnePhrasePair();
            try
            {
                // Only an end of stream at the very first field means no more objects and returns
                // null; a stream ending later inside a record lets the exception propagate.
                p.sSrc = sb.ReadString();
            }
            catch (EndOfStreamException)
            {
                return null;
            }

            p.sTgt = sb.ReadString();
            p.iSource = sb.ReadInt();
            p.iTarget = sb.ReadInt();
            p.iJoint = sb.ReadInt();
            // Each counter is read as a count followed by that many key/value entries, mirroring
            // WriteBinary.
            Dictionary<string, int> di = new Dictionary<string, int>();
            int count = sb.ReadInt();
            for (int i = 0; i < count; i++)
            {
                string key = sb.ReadString();
                int val = sb.ReadInt();
                di[key] = val;
            }

            p.sAlign = di;
            di = new Dictionary<string, int>();
            count = sb.ReadInt();
            for (int i = 0; i < count; i++)
            {
                string key = sb.ReadString();
                int val = sb.ReadInt();
                di[key] = val;
            }

            p.sPos = di;

            Dictionary<Orientation, int> do2 = new Dictionary<Orientation, int>();
            count = sb.ReadInt();
            for (int i = 0; i < count; i++)
            {
                // Orientation is stored as one byte.
                Orientation key = (Orientation)sb.ReadByte();
                int val = sb.ReadInt();
                do2[key] = val;
            }

            p.sOrient = do2;
            p.re = sb.ReadString();

            // Flags are single bytes, and any non-zero value means true.
            byte b_tmp;
            b_tmp = sb.ReadByte();
            p.fPruned = b_tmp != 0;

            EnumSortKey t = (EnumSortKey)sb.ReadByte();
            p.sKey = t;

            b_tmp = sb.ReadByte();
            p.fDumpProbs = b_tmp != 0;

            // Scores follow only when the dump flag was written as true; otherwise they stay zero
            // and AdditionalProbs stays empty.
            if (p.fDumpProbs)
            {
                p.dFwdMLE = sb.ReadDouble();
                p.dRevMLE = sb.ReadDouble();
                p.dFwdModel1 = sb.ReadDouble();
                p.dRevModel1 = sb.ReadDouble();
                p.totalProb = sb.ReadFloat();
                p.SrcTransLenProb = sb.ReadFloat();
                p.TgtTransLenProb = sb.ReadFloat();
                p.AdditionalProbs = new float[sb.ReadInt()];
                for (int i = 0; i < p.AdditionalProbs.Length; i++)
                {
                    p.AdditionalProbs[i] = sb.ReadFloat();
                }
            }

            return p;
        }

        /// <summary>
        /// Implement IReadWriteBinary interface method.
        /// Write class to a binary stream.
        /// </summary>
        /// <param name="sb">Binary stream</param>
        public void WriteBinary(SerializationBuffer sb)
        {
            // Order must match ReadBinary exactly: phrases, three counts, alignment, POS and
            // orientation counters, re, pruned flag, sort key byte, dump flag, then optional
            // scores. sAlign, sPos and sOrient must all be non-null.
            sb.WriteString(sSrc);
            sb.WriteString(sTgt);
            sb.WriteInt(iSource);
            sb.WriteInt(iTarget);
            sb.WriteInt(iJoint);
            sb.WriteInt(sAlign.Count);
            foreach (KeyValuePair<string, int> i in sAlign)
            {
                sb.WriteString(i.Key);
                sb.WriteInt(i.Value);
            }

            sb.WriteInt(sPos.Count);
            foreach (KeyValuePair<string, int> i in sPos)
            {
                sb.WriteString(i.Key);
                sb.WriteInt(i.Value);
            }

            sb.WriteInt(sOrient.Count);
            foreach (KeyValuePair<Orientation, int> i in sOrient)
            {
                byte b = (byte)i.Key;
                sb.WriteByte(b);
                sb.WriteInt(i.Value);
            }

            sb.WriteString(re);

            byte b_tmp;

            // Convert.ToByte writes 1 for true and 0 for false.
            b_tmp = Convert.ToByte(this.fPruned);
            sb.WriteByte(b_tmp);

            EnumSortKey t = sKey;
            sb.WriteByte((byte)t);

            b_tmp = Convert.ToByte(this.fDumpProbs);
            sb.WriteByte(b_tmp);

            // Without fDumpProbs no scores are stored, so a write-read round trip loses them.
            if (fDumpProbs)
            {
                sb.WriteDouble(dFwdMLE);
                sb.WriteDouble(dRevMLE);
                sb.WriteDouble(dFwdModel1);
                sb.WriteDouble(dRevModel1);
                sb.WriteFloat(totalProb);
                sb.WriteFloat(SrcTransLenProb);
                sb.WriteFloat(TgtTransLenProb);
                sb.WriteInt(AdditionalProbs.Length);
                foreach (float f in AdditionalProbs)
                {
                    sb.WriteFloat(f);
                }
            }
        }
    }
}
