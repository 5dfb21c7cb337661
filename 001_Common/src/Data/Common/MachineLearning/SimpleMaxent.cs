/*
 * Wraps a maximum-entropy classifier around whitespace-separated lines of the form "target weight
 * feat feat name=value ...". Train builds target, binary-feature and real-feature vocabularies and
 * turns each line into one weighted group with one example per candidate class. It then locks the
 * vocabularies and fits MaxEntModel. Test, the Eval methods and the contribution methods reparse
 * lines against those vocabularies, so they need Train or Load first. A class-specific parameter
 * sits at featureId * classCount + classId, and the weight readers place real-feature parameters
 * after all binary ones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Common.Collections;
using Common.IO;
using Common.LinearAlgebra;
using Common.Numeric;
using Common.Text;
using Common.Utils;

namespace Common.MachineLearning {
    public class SimpleMaxent {
        /// <summary>
        /// One parsed line: the target id, the group weight, the binary feature ids and the (real
        /// feature id, value) pairs.
        /// </summary>
        public class Event {
            public double Weight;
            public Int32 Target;
            public Int32[] Feats;
            public Pair<Int32,double>[] RFeats;

            public Event(string sLine, Vocab vTgt, Vocab vBinaryFeats, Vocab vRealFeats) { 
                string[] rgs = WhitespaceTokenize.TokenizeToArray(sLine);
                Target = vTgt[rgs[0]];
                Weight = double.Parse(rgs[1], CultureInfo.InvariantCulture);

                // The first pass only counts each kind of token, so that both arrays can be sized
                // exactly before the second pass fills them.
                int cBin=0, cReal=0;
                for(int i=2; i<rgs.Length; i++) {
                    // Any token holding '=' is real-valued and every other token is binary; tokens
                    // 0 and 1 are the target and the weight.
                    if(-1 != rgs[i].IndexOf('=')) {
                        cReal++;
                    } else {
                        cBin++;
                    }
                }

                Feats = new Int32[cBin];
                RFeats = new Pair<Int32,double>[cReal];

                cBin=0; cReal=0;
                for(int i=2; i<rgs.Length; i++) {
                    if(-1 != rgs[i].IndexOf('=')) {
                        RFeats[cReal++] = ParseRealFeat(rgs[i], vRealFeats);
                    } else {
                        Feats[cBin++] = vBinaryFeats[rgs[i]];
                    }
                }
            }

            /// <summary>
            /// Splits at the first '=', so "x=0.5" becomes (id of "x", 0.5); the value is parsed
            /// with the invariant culture.
            /// </summary>
            Pair<Int32,double> ParseRealFeat(string s, Vocab vRealFeats) {
                int iFind = s.IndexOf('=');
                return new Pair<Int32,double>(vRealFeats[s.Substring(0,iFind)], double.Parse(s.Substring(iFind+1), CultureInfo.InvariantCulture));
            }
        }

        protected Vocab m_vocabBinary = null;
        protected Vocab m_vocabReal = null;
        protected Vocab m_vocabTarget = null;
        /// <summary>
        /// Target ids in the order given to Train; Generator offers them as candidates, and a
        /// position in this array is the row or column used in Test's confusion matrix.
        /// </summary>
        protected Int32[] m_rgiTgt = null;
        protected MaxEntModel<Event> m_model = null;

        public SimpleMaxent() {
        }

        public void Train(string sOutputClasses, string sFilename, double dPrior) {
            // Uses 4 threads by default.
            Train(sOutputClasses, sFilename, dPrior, 4);
        }

        public Vocab TargetVocab {
            get {
                return m_vocabTarget;
            }
        }
        public Vocab BinaryFeatureVocab {
            get {
                return m_vocabBinary;
            }
        }
        public Vocab RealValuedFeatureVocab {
            get {
                return m_vocabReal;
            }
        }
        public MaxEntModel<Event> MEModel {
            get {
                return m_model;
            }
        }
        public void Train(string sOutputClasses, string sFilename, double dPrior, int threads) {
            Train(sOutputClasses, IO.FileEnum.GetLines(sFilename), dPrior, threads);
        }

        /// <summary>
        /// Resets all state before reading, so a second call discards the earlier model and
        /// vocabularies.
        /// </summary>
        public void Train(string sOutputClasses, IEnumerable<string> vectors, double dPrior, int threads) {
            m_model = null;
            PolychotClassifierDataset ds = new PolychotClassifierDataset();
            ds.ThreadCount = threads;
            Features f = null;
            m_rgiTgt = null;
            m_vocabTarget = new Vocab(false);
            m_vocabBinary = new Vocab(false);
            m_vocabReal = new Vocab(false);

            // sOutputClasses lists the class names; their ids fix the candidate set and the class
            // count used in every parameter index.
            m_rgiTgt = VocabUtils.TokenizeToArray(sOutputClasses, m_vocabTarget);
            f = new Features(m_rgiTgt.Length);

            m_model = new MaxEntModel<Event>(f, new Generator(m_rgiTgt));

            Logger.WriteLine("Read {0} target classes", m_rgiTgt.Length);

            using(new Timer("Extract features")) {
                ds.BeginTraining();
                foreach (string sLine in vectors) {
                    
                    Event e = new Event(sLine, m_vocabTarget, m_vocabBinary, m_vocabReal);
                    // Each line becomes one group carrying the line's weight, with one example per
                    // candidate class. With classes A, B, C and target B, three examples are added
                    // and only the second is marked as correct.
                    ds.BeginGroup(e.Weight);

                    for(int y=0; y<m_rgiTgt.Length; y++) {
                        ds.BeginExample(m_rgiTgt[y]==e.Target);
                        ds.AddBinaryFeatures(f.BinaryFeatures(e, m_rgiTgt[y], false));
                        ds.AddRealFeatures(f.RealFeatures(e, m_rgiTgt[y], false));
                        ds.EndExample();
                    }

                    ds.EndGroup();
                }
                ds.EndTraining();
            }

            // The vocabularies are locked once all training lines are read and before fitting;
            // Load locks them the same way.
            m_vocabBinary.Lock();
            m_vocabReal.Lock();
            m_vocabTarget.Lock();

            m_model.Train(ds, dPrior);
        }

        public void Test(string sFilename) {
            // The extra row and column (index classCount) collect targets or labels that FindIndex
            // cannot place in m_rgiTgt, shown as "???".
            Matrix<double> m = new Matrix<double>(m_rgiTgt.Length+1, m_rgiTgt.Length+1);
            double dAcc = 0, dTot = 0;
            int iNonZeroCells= 0;

            foreach (string sLine in IO.FileEnum.GetLines(sFilename)) {
                Event e = new Event(sLine, m_vocabTarget, m_vocabBinary, m_vocabReal);
                dTot += e.Weight;
                int iLabel = m_model.Label(e);
                if(iLabel == e.Target) dAcc += e.Weight;
                // The cell is counted when it is still zero before the add, giving the number of
                // distinct cells in use for the layout choice below.
                if(0 == m[FindIndex(e.Target, m_rgiTgt), FindIndex(iLabel, m_rgiTgt)]) {
                    iNonZeroCells++;
                }
                m[FindIndex(e.Target, m_rgiTgt), FindIndex(iLabel, m_rgiTgt)] += e.Weight;
            }
            // Accuracy is weighted by event weight, not by line count; an empty file gives 0/0.
            Logger.WriteLine("Accuracy = {0} / {1} = {2:0.00}", dAcc, dTot, dAcc*100/dTot);

            string[] rgsNames = new string[m_rgiTgt.Length+1];
            for(int i=0; i<m_rgiTgt.Length; i++) {
                rgsNames[i] = m_vocabTarget[m_rgiTgt[i]];
            }
            rgsNames[m_rgiTgt.Length] = "???";
            Logger.WriteLine("Confusion matrix");
            // The full grid is printed only when there are fewer than 20 names and at least a
            // third of the class-by-class cells are used. With 4 classes that needs 5 or more
            // cells (16/3 in integer division); otherwise each actual class is listed with its
            // predicted labels.
            if(rgsNames.Length < 20 && iNonZeroCells >= (m_rgiTgt.Length*m_rgiTgt.Length/3)) {
                Logger.WriteLine(m.LabelMatrix(rgsNames, rgsNames).PrettyPrint());
            } else {
                for(int i=0; i<m_rgiTgt.Length+1; i++) {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendFormat("Actual: {0}", rgsNames[i]);
                    List<Pair<double,string>> guesses = new List<Pair<double,string>>();
                    for(int j=0; j<m_rgiTgt.Length+1; j++) {
                        if(m[i,j]>0) {
                            guesses.Add(new Pair<double,string>(m[i,j],rgsNames[j]));
                        }
                    }
                    // Predicted labels are ordered by descending weight.
                    guesses.Sort((p1,p2) => Math.Sign(p2.First - p1.First));
                    foreach (Pair<double,string> p in guesses) {
                        sb.AppendFormat("\t{0}:{1}", p.Second, p.First);
                    }
                    Logger.WriteLine(sb.ToString());
                }
            }            
        }

        /// <summary>
        /// The loop index serves both as the vocabulary id for the name and as the class passed to
        /// Score.
        /// </summary>
        public KeyValuePair<string,double>[] EvalLine(string sLine) {
            KeyValuePair<string,double>[] rgc = new KeyValuePair<string,double>[m_rgiTgt.Length];
            Event e = new Event(sLine, m_vocabTarget, m_vocabBinary, m_vocabReal);
            for (int i = 0; i < m_rgiTgt.Length; i++) {
                rgc[i] = new KeyValuePair<string, double>(m_vocabTarget[i], m_model.Score(e, i));
            }
            return rgc;
        }

        public KeyValuePair<string, double>[] EvalDistribution(string sLine) {
            KeyValuePair<string, double>[] rgc = new KeyValuePair<string, double>[m_rgiTgt.Length];
            Event e = new Event(sLine, m_vocabTarget, m_vocabBinary, m_vocabReal);
            // Each class fills its own slot; a slot that Distribution does not return keeps its
            // default (null name, 0).
            foreach(Pair<int,double> po in m_model.Distribution(e)) {
                rgc[po.First] = new KeyValuePair<string, double>(m_vocabTarget[po.First], po.Second);
            }
            return rgc;
        }

        public KeyValuePair<string, double>[] EvalFeatureSet(HashSet<string> features) {
            string s = "";
            if (features.Count > 0) {
                s = features.Aggregate((x, y) => x + " " + y);
            }
            // "?" stands in the target field and 1.0 in the weight field, so the features alone
            // decide the scores; an empty set leaves only those two tokens.
            s = string.Format("? 1.0 {0}", s);
            return EvalLine(s);
        }

        public List<KeyValuePair<string, double>> GetRealFeatureWeights(int targetClass) {
            List<KeyValuePair<string, double>> weights = new List<KeyValuePair<string, double>>();
            for (int i = 0; i < m_vocabReal.Count; i++) {
                // Real-feature parameters follow all binary ones, so real feature i of class c is
                // at (binaryCount + i) * classCount + c.
                weights.Add(new KeyValuePair<string, double>(m_vocabReal[i], m_model.Params[(i + m_vocabBinary.Count) * m_rgiTgt.Length + targetClass]));
            }
            return weights;
        }

        public List<KeyValuePair<string, double>> GetBinaryFeatureWeights(int targetClass) {
            List<KeyValuePair<string, double>> weights = new List<KeyValuePair<string, double>>();
            for (int i = 0; i < m_vocabBinary.Count; i++) {
                // Binary feature i of class c is at i * classCount + c, the same layout Features
                // produces.
                weights.Add(new KeyValuePair<string, double>(m_vocabBinary[i], m_model.Params[i * m_rgiTgt.Length + targetClass]));
            }
            return weights;
        }

        public List<KeyValuePair<string, double>>[] GetFeatureContributions(Event e) {
            List<KeyValuePair<string, double>>[] cl = new List<KeyValuePair<string, double>>[m_rgiTgt.Length];
            for (int i = 0; i < m_rgiTgt.Length; i++) {
                cl[i] = new List<KeyValuePair<string, double>>();
                List<KeyValuePair<int, double>> bins  = m_model.BinaryFeatureContributions(e, i);
                List<KeyValuePair<int, double>> reals = m_model.RealFeatureContributions(e, i);
                foreach(KeyValuePair<int,double> x in bins) {
                    // Integer division by the class count turns a parameter index back into a
                    // feature id, because index = featureId * classCount + class.
                    cl[i].Add(new KeyValuePair<string, double>(m_vocabBinary[x.Key / m_rgiTgt.Length], x.Value));
                }
                foreach(KeyValuePair<int,double> y in reals) {
                    cl[i].Add(new KeyValuePair<string, double>(m_vocabReal[y.Key / m_rgiTgt.Length], y.Value));
                }
            }
            return cl;
        }

        public List<KeyValuePair<string, double>>[] GetFeatureContributions(string sLine) {
            Event e = new Event(sLine, m_vocabTarget, m_vocabBinary, m_vocabReal);
            return GetFeatureContributions(e);
        }
        public List<KeyValuePair<string, double>>[] GetSortedFeatureContributions(Event e, bool sortAbs) {
            List<KeyValuePair<string, double>>[] cs = GetFeatureContributions(e);
            for (int i = 0; i < m_rgiTgt.Length; i++) {
                if(sortAbs) {
                    // Sorts descending, either by absolute size or by signed value.
                    cs[i].Sort((x, y) => Math.Abs(y.Value).CompareTo(Math.Abs(x.Value)));
                } else {
                    cs[i].Sort((x, y) => y.Value.CompareTo(x.Value));
                }
            }
            return cs;
        }

        public List<KeyValuePair<string, double>>[] GetSortedFeatureContributions(string sLine, bool sortAbs) {
            Event e = new Event(sLine, m_vocabTarget, m_vocabBinary, m_vocabReal);
            return GetSortedFeatureContributions(e, sortAbs);
        }
        public void Explain(Event e) {
        }

        /// <summary>
        /// Linear search that returns the position of p, or m_rgiTgt.Length when p is absent, which
        /// selects the "???" bucket.
        /// </summary>
        int FindIndex(Int32 p, Int32[] m_rgiTgt) {
            for(int i=0; i<m_rgiTgt.Length; i++) {
                if(m_rgiTgt[i] == p) return i;
            }
            return m_rgiTgt.Length;
        }

        /// <summary>
        /// Every event gets all target ids as candidates, and the same array is returned each time.
        /// </summary>
        class Generator : IPolychotGenerator<Event> {
            protected Int32[] m_rgiOut = null;

            public Generator(Int32[] rgiOut) {
                m_rgiOut = rgiOut;
            }

            public IEnumerable<int> Candidates(Event e) {
                return m_rgiOut;
            }
        }

        class Features : IPolychotFeatures<Event> {
            protected int m_iTgts;

            public Features(int iTgts) {
                m_iTgts = iTgts;
            }            

            #region IPolychotFeatures<Event> Members

            /// <summary>
            /// Binary feature x for class y maps to x * classCount + y; with 3 classes, feature 5
            /// of class 2 is parameter 17. Ids of -1 are skipped.
            /// </summary>
            public IEnumerable<int> BinaryFeatures(Event e, int y, bool fTest) {
                foreach (Int32 x in e.Feats) {
                    if(x!=-1) yield return x*m_iTgts+y;
                }
            }

            /// <summary>
            /// Real features use the same mapping and keep their value; ids of -1 are skipped.
            /// </summary>
            public IEnumerable<Pair<int, double>> RealFeatures(Event e, int y, bool fTest) {
                foreach (Pair<Int32, double> x in e.RFeats) {
                    if(x.First!=-1) yield return new Pair<int,double>(x.First*m_iTgts+y, x.Second);
                }
            }

            #endregion
        }

        public void Load(string sFilename) {
            using (SerializationBuffer sb = new SerializationBuffer(sFilename, System.IO.FileAccess.Read)) {
                Load(sb);
            }
        }

        /// <summary>
        /// Reads fields in the order Save writes them: target, binary and real vocabularies, target
        /// ids, parameters, then the binary feature count. Changing either side alone breaks the
        /// file format.
        /// </summary>
        public void Load(SerializationBuffer sb) {
            m_vocabTarget = new Vocab(false);
            m_vocabTarget.LoadBinary(sb);
            m_vocabBinary = new Vocab(false);
            m_vocabBinary.LoadBinary(sb);
            m_vocabReal = new Vocab(false);
            m_vocabReal.LoadBinary(sb);
            m_rgiTgt = sb.ReadIntArray();
            double []rgdParams = sb.ReadDoubleArray();
            int cBinFeats = sb.ReadInt();
            m_model = new MaxEntModel<Event>(new Features(m_rgiTgt.Length), new Generator(m_rgiTgt), rgdParams, cBinFeats);
            m_vocabBinary.Lock();
            m_vocabReal.Lock();
            m_vocabTarget.Lock();
        }

        public void Save(string sFilename) {
            using (SerializationBuffer sb = new SerializationBuffer(sFilename, System.IO.FileAccess.Write)) {
                Save(sb);
            }
        }

        /// <summary>
        /// Needs a trained or loaded model, since it writes m_model's parameters and binary feature
        /// count.
        /// </summary>
        public void Save(SerializationBuffer sb) {
            m_vocabTarget.SaveBinary(sb);
            m_vocabBinary.SaveBinary(sb);
            m_vocabReal.SaveBinary(sb);
            sb.WriteIntArray(m_rgiTgt);
            sb.WriteDoubleArray(m_model.Params);
            sb.WriteInt(m_model.BinaryFeats);
        }

        public void Describe() {
            for (int i = 0; i < m_vocabTarget.Count; i++) {
                OneVarStats tStats = new OneVarStats();
                for (int j = 0; j < m_vocabBinary.Count; j++) {
                    // Here the class count is taken from the target vocabulary size; binary
                    // weights sit at j * classCount + i.
                    tStats.AddItem(m_model.Params[j *m_vocabTarget.Count+ i]);
                }
                for (int j = 0; j < m_vocabReal.Count; j++) {
                    // Real weights sit after the binaryCount * classCount binary block.
                    tStats.AddItem(m_model.Params[j*m_vocabTarget.Count + i+m_vocabBinary.Count*m_vocabTarget.Count]);
                }
                Logger.WriteLine("binary features");
                for (int j = 0; j < m_vocabBinary.Count; j++) {
                    Logger.WriteLine("  {0,10:0.000000} y={1,10} x={2}",
                        m_model.Params[j * m_vocabTarget.Count + i],
                        m_vocabTarget[i], m_vocabBinary[j]);
                }
                Logger.WriteLine("real features");
                for (int j = 0; j < m_vocabReal.Count; j++) {
                    Logger.WriteLine("  {0,10:0.000000} y={1,10} x={2}",
                        m_model.Params[j * m_vocabTarget.Count + i + m_vocabBinary.Count * m_vocabTarget.Count],
                        m_vocabTarget[i], m_vocabReal[j]);
                }
            }

        }

        /// <summary>
        /// Only logs sizes and the number of nonzero parameters; the parameters are left unchanged.
        /// </summary>
        public void Compact() {
            double[] rgdParams = m_model.Params;
            Logger.WriteLine("output count  : {0}", m_vocabTarget.Count);
            Logger.WriteLine("feature count : {0}", m_vocabBinary.Count);
            Logger.WriteLine("param count   : {0}", rgdParams.Length);
            int nonzero = 0;
            for (int i = 0; i < rgdParams.Length; i++) {
                if (rgdParams[i] != 0) nonzero++;
            }
            Logger.WriteLine("nonzero params: {0}", nonzero);
        }
    }
}
