/*
 * Trains and applies an HMM word aligner over two line-aligned sentence files, where each observed
 * word is emitted from a hidden position in the paired state sentence and every state word also
 * has a null copy that emits through the null token. ComputeHMM runs Model 1 rounds to seed a
 * shared translation table, then optional HMM rounds with exact forward-backward counts and
 * optional rounds that add a fertility model decoded by dual decomposition. Each Iterate call
 * clears the table counts, runs the E-step (split across threads with cloned distortion tables,
 * while all threads add t-table counts to the same storage), and then renormalizes every model.
 * Per-sentence work always starts from ComputeLocalMarkovMatrices, whose emission, initial, jump
 * and final matrices feed forward-backward, Viterbi, Gibbs sampling, dual decomposition or lattice
 * building. SaveBinary and LoadBinary share one fixed field order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading;

using Common.Collections;
using Common.LinearAlgebra;
using Common.IO;
using Common.Text;
using Common.Numeric;
using Common.Utils;

using Common.Collections;
using Pair = Common.Collections.Pair<string,string>;
using Timer = Common.Utils.Timer;

namespace Common.MT.WordAlignment
{
    //---------------------------------------------------------
    public class HMMAligner
    {
        /// <summary>Compute an HMM aligner.</summary>

        public static HMMAligner ComputeHMM(
            string sObsrvFile,
            string sStateFile,
            string sOutputFile,
            int iM1Iterations,
            int iHMMIterations,
            int iHMMFertIterations,
            float fThreshold,
            bool fDumpIntermediate,
            List<WordAlignedPair> lwaRef,
            double smoothing = 0)
        {
            // Runs the whole training pipeline: Model 1 rounds seed the t-table, then optional
            // plain HMM rounds and optional fertility rounds, each stage writing its t-table,
            // distortion tables and an alignment of the training files next to sOutputFile.
            // fThreshold is passed to Iterate and AlignFile both as the emission smoothing value
            // and as the threshold, while smoothing is used when counts are turned into t-table
            // probabilities.
            string sHMMCorpusFile;

            // ModelOneCorpus writes its indexed copy of the two input files to this path; both
            // vocabularies and the null token used below come from it.
            sHMMCorpusFile = sOutputFile + ".corpus";
            {
                UniformWordTranslationModel uwtm;
                ModelOneCorpus mocCorpus;
                ITTableStorage imos;
                IWordTranslationModel iwtmFrom;
                IWordTranslationModel iwtmTo;

                uwtm = new UniformWordTranslationModel();
                mocCorpus = new ModelOneCorpus(
                    sObsrvFile, sStateFile,
                    sHMMCorpusFile);
                // One BinarySearchTTableStorage object serves as both the count store (imos) and
                // the probability model (iwtmFrom), so counts added during one round become the
                // probabilities read in the next once renormalized.
                imos = new BinarySearchTTableStorage(mocCorpus);
                iwtmFrom = (IWordTranslationModel)imos;
                // The first Model 1 round reads translation probabilities from the uniform model;
                // after it, iwtmTo points at the table being estimated, so rounds two onward read
                // the previous round's estimates.
                iwtmTo = uwtm;
                for (int iter = 1; iter <= iM1Iterations; ++iter)
                {
                    using(Timer t = new Timer("iteration " + iter))
                    {

                    double logprob;
                    logprob = ModelOneCompute.Compute(
                        iwtmTo, imos, mocCorpus.Pairs(),
                        mocCorpus.ObsrvVocab, mocCorpus.StateVocab,
                        fThreshold, smoothing, 1);
                    Logger.WriteLine("Logprob : {0}", logprob);

                    iwtmTo = iwtmFrom;

                    // Intermediate tables are written for every round except the last, because the
                    // last round's table goes to sOutputFile itself below; with iM1Iterations of 3
                    // this yields sOutputFile.1 and sOutputFile.2.
                    if (fDumpIntermediate && iter < iM1Iterations)
                    {
                        using(StreamWriter sw = new StreamWriter(sOutputFile + "." + iter))
                        {
                            ModelOne.WriteModel(sw, iwtmFrom, mocCorpus, fThreshold);
                        }
                    }
                    }
                }
                using (StreamWriter sw = new StreamWriter(sOutputFile))
                {
                    ModelOne.WriteModel(sw, iwtmFrom, mocCorpus, fThreshold);
                }

                HMMAligner halign;
                // The aligner shares the Model 1 table object instead of getting a copy, so HMM
                // training continues from the Model 1 estimates and later writes of iwtmFrom show
                // the HMM-trained table.
                halign = new HMMAligner(
                    mocCorpus.ObsrvVocab, mocCorpus.StateVocab,
                    imos, iwtmFrom, mocCorpus.NullToken);


                if (iHMMIterations > 0)
                {
                    // Plain HMM stage: exact forward-backward counts, no fertility factor, and
                    // Viterbi decoding for the alignment file written after the rounds.
                    halign.UseFertilityModel = false;
                    halign.UpdateType = UpdateType.Exact;
                    halign.AlignmentType = AlignmentType.Viterbi;
                    for (int iteration=1; iteration<=iHMMIterations; ++iteration)
                    {
                        using(Timer t = new Timer("HMM iteration " + iteration))
                        {
                        // No alignment file is written during training (null path, fAlign false);
                        // lwaRef only decides which pairs get an alignment built inside the
                        // E-step.
                        halign.Iterate(
                            sObsrvFile,
                            sStateFile,
                            null,
                            fThreshold,
                            fThreshold,
                            false,
                            lwaRef,
                            smoothing);
                        }
                    }
                    using (StreamWriter sw = new StreamWriter(sOutputFile + ".hmm_ttable"))
                    {
                        ModelOne.WriteModel(sw, iwtmFrom, mocCorpus, fThreshold);
                    }
                    halign.WriteDistortionModel(sOutputFile + ".hmm_distortion");
                    halign.AlignFile(sObsrvFile, sStateFile,
                        sOutputFile + ".hmm_alignment",
                        fThreshold, fThreshold);
                }

                if (iHMMFertIterations > 0)
                {
                    // Fertility stage: both counting and decoding use dual decomposition, which
                    // reconciles the HMM path with per-state fertility choices; UseFertilityModel
                    // also turns on fertility counting and renormalization inside Iterate.
                    halign.UseFertilityModel = true;
                    halign.UpdateType = UpdateType.DualDecompositionMax;
                    halign.AlignmentType = AlignmentType.DualDecomposition;
                    (halign.FertilityModel as FeaturizedFertilityModel).m_vocab = halign.StateVocab;

                    // The fertility model was given the state vocabulary just above; that relies
                    // on FertilityModel still holding the FeaturizedFertilityModel created by the
                    // constructor, since the as-cast yields null for any other type and the
                    // assignment would then throw.
                    for (int iteration = 1; iteration <= iHMMFertIterations; ++iteration)
                    {
                        using(Timer t = new Timer("HMM+fert iteration " + iteration))
                        {

                        halign.Iterate(
                            sObsrvFile,
                            sStateFile,
                            null,
                            fThreshold,
                            fThreshold,
                            false,
                            lwaRef,
                            smoothing);

                        // ovsIterations gathers how many dual-decomposition rounds each sentence
                        // needed; it is logged and replaced after every training round so each log
                        // line covers one round.
                        Logger.WriteLine(ovsIterations.ToString());
                        ovsIterations = new OneVarStats();
                        }
                    }
                    using (StreamWriter sw = new StreamWriter(sOutputFile + ".fhmm_ttable"))
                    {
                        ModelOne.WriteModel(sw, iwtmFrom, mocCorpus, fThreshold);
                    }
                    halign.WriteDistortionModel(sOutputFile + ".fhmm_distortion");
                    halign.WriteFertilityModel(sOutputFile + ".fhmm_fertility");
                    halign.AlignFile(sObsrvFile, sStateFile,
                        sOutputFile + ".fhmm_alignment",
                        fThreshold, fThreshold);
                }

                // The returned aligner keeps the update and alignment types set by the last stage
                // that ran.
                return halign;
            }
        }

        //-----------------------------------------------------
        public int GibbsBurnIn = 50;
        /// <summary>
        /// Gibbs settings: GibbsBurnIn sweeps are discarded, then GibbsSamples sweeps run and every
        /// GibbsTread-th one is counted (i % GibbsTread == 0), so 200 samples with a tread of 1
        /// count all 200 sweeps and with a tread of 4 only 50; GibbsTread must be nonzero since it
        /// is a modulus.
        /// </summary>
        public int GibbsSamples = 200;
        public int GibbsTread = 1;
        /// <summary>
        /// When true, sampling starts from the Viterbi path; otherwise each position starts in a
        /// random non-null state.
        /// </summary>
        public bool GibbsInitWithViterbi = true;

        /// <summary>
        /// Static, so dual-decomposition iteration counts from every aligner instance and every
        /// training thread land in the same statistics object.
        /// </summary>
        private static Common.Numeric.OneVarStats ovsIterations = new Common.Numeric.OneVarStats();

        /// <summary>
        /// Round limit for DualDecompositionAlignment; at the limit the Viterbi half of the last
        /// round is returned even if the two halves still disagree.
        /// </summary>
        public int MaxDualDecompositionIterations = 40;

        /// <summary>
        /// Fixed seed, so Gibbs starts and samples repeat exactly across runs that make the same
        /// calls in the same order.
        /// </summary>
        private IRandom m_irandom = new MersenneTwister(1);

        /// <summary>
        /// Turns on the per-round choice grid and primal/dual logging inside
        /// DualDecompositionAlignment.
        /// </summary>
        public static bool DebugDualDecomposition = false;

        //---------------------------------------------------------
        public class Arc
        {
            /// <summary>
            /// Index of the observed word this arc emits, which is also the arc's layer in the
            /// lattice.
            /// </summary>
            public int Obsrv;
            /// <summary>
            /// State at the previous observed position, or -1 for arcs leaving the start; values at
            /// or above the state sentence length are null copies.
            /// </summary>
            public int StatePrev;
            public int StateCur;
            /// <summary>
            /// Local log score; first-position arcs include the initial jump and last-position arcs
            /// include the final jump.
            /// </summary>
            public double OrigScore;
            /// <summary>
            /// Log score of the best complete path forced through this arc, the value used to
            /// decide which arcs enter the lattice.
            /// </summary>
            public double OrigViterbiScore;
            /// <summary>
            /// Log score after RenormalizeLattice applies its chosen scheme.
            /// </summary>
            public double RenormalizedScore;
            /// <summary>
            /// Lattice node ids that RenormalizeLattice assigns from (position, state) pairs.
            /// </summary>
            public int FromState;
            public int ToState;
        }

        public class Lattice
        {
            /// <summary>
            /// Number of observed words, equal to the number of arc layers.
            /// </summary>
            public int VisibleWordCount;
            public int HiddenWordCount;
            /// <summary>
            /// Number of distinct lattice nodes, the shared start node included.
            /// </summary>
            public int StateCount;
            public int StartState;
            /// <summary>
            /// Nodes reached by arcs at the last observed position.
            /// </summary>
            public int[] FinalStates;
            public List<Arc> Arcs;
            /// <summary>
            /// DesiredArcCount is density times the observed length, truncated to an int; the
            /// actual arc count can exceed it when several arcs tie near the cutoff score.
            /// </summary>
            public double DesiredDensity;
            public int DesiredArcCount;
            /// <summary>
            /// Best complete path log score from the backward Viterbi pass.
            /// </summary>
            public double BestScore;
        };


        /// <summary>
        /// Probability of moving into a null copy; the value -1 makes ComputeLocalMarkovMatrices
        /// use 1/(state length + 1) instead.
        /// </summary>
        protected double m_dNullProb = .3;
        /// <summary>
        /// Posterior cutoff used by PosteriorThresholdAlignment.
        /// </summary>
        protected double m_dPosteriorThreshold = .20;

        //---------------------------------------------------------
        /// <summary>Basic constructor</summary>
        public HMMAligner(
            Common.Text.Vocab vObs,
            Common.Text.Vocab vSta,
            ITTableStorage imos,
            IWordTranslationModel iwtm,
            int iNullToken)
        {
            // The three distortion tables cover the first position (Init), the moves between later
            // positions (m_idm) and the end (Final); all are created with the same argument.
            m_idm=new SimpleDistortionModel(10);
            m_idmInit=new SimpleDistortionModel(10);
            m_idmFinal=new SimpleDistortionModel(10);
            m_fm=new FeaturizedFertilityModel();

            m_vocabObs=vObs;
            m_vocabSta=vSta;

            m_iNullToken=iNullToken;

            // imos receives counts and iwtm supplies probabilities; ComputeHMM passes the same
            // object for both.
            m_imos=imos;
            m_iwtm=iwtm;
        }

        /// <summary>Load from binary file</summary>
        public HMMAligner(string s)
        {
            // Opens the file read-only with shared read access and lets LoadBinary fill every
            // field; the buffer is disposed once loading ends.
            using (SerializationBuffer sb = new SerializationBuffer(new FileStream(s, FileMode.Open, FileAccess.Read, FileShare.Read), FileAccess.Read, true, 4096))
            {
                LoadBinary(sb);
            }
        }

        /// <summary>Load from binary SerializationBuffer</summary>
        public HMMAligner(SerializationBuffer sb)
        {
            LoadBinary(sb);
        }

        /// <summary>Load from binary (used by constructors)</summary>
        private void LoadBinary(SerializationBuffer sb)
        {
            // Reads sections in exactly the order SaveBinary writes them: two vocabularies, three
            // distortion tables, fertility model, null token, t-table, then settings; each
            // section's byte size is logged from the change in stream position.
            long lPos;
            lPos = sb.Position;

            m_vocabObs=new Vocab();
            m_vocabObs.LoadBinary(sb);

            Logger.WriteLine("Obsrv vocab      : {0}", sb.Position - lPos);
            lPos = sb.Position;

            m_vocabSta=new Vocab();
            m_vocabSta.LoadBinary(sb);

            Logger.WriteLine("State vocab      : {0}", sb.Position - lPos);
            lPos = sb.Position;

            m_idm=new SimpleDistortionModel(sb);
            m_idmInit=new SimpleDistortionModel(sb);
            m_idmFinal=new SimpleDistortionModel(sb);

            Logger.WriteLine("Distortion models : {0}", sb.Position - lPos);
            lPos = sb.Position;

            m_fm = new FeaturizedFertilityModel(sb);

            Logger.WriteLine("Fertility model   : {0}", sb.Position - lPos);
            lPos = sb.Position;

            m_iNullToken=sb.ReadInt();
            // The loaded t-table serves as both probability model and count store, as in
            // ComputeHMM, so SaveBinary's cast back to BinarySearchTTableStorage holds for loaded
            // aligners.
            m_iwtm = new BinarySearchTTableStorage(sb);
            m_imos = (ITTableStorage)m_iwtm;

            Logger.WriteLine("T-table           : {0}", sb.Position - lPos);
            lPos = sb.Position;

            m_ut = (UpdateType)sb.ReadInt();
            m_at = (AlignmentType)sb.ReadInt();
            m_dNullProb = sb.ReadDouble();
            // SaveBinary writes 1 - m_dNullProb at this point; it is read and discarded, leaving
            // the stream positioned at the Gibbs settings.
            sb.ReadDouble();
            GibbsBurnIn = sb.ReadInt();
            GibbsSamples = sb.ReadInt();
            GibbsTread = sb.ReadInt();
            // Booleans are stored as one byte each, nonzero meaning true.
            GibbsInitWithViterbi = sb.ReadByte() != 0;
            UseFertilityModel = sb.ReadByte() != 0;

            Logger.WriteLine("Config options    : {0}",
                    sb.Position - lPos);
            lPos = sb.Position;
        }


        /// <summary>Save to binary file.</summary>
        public void SaveBinary(string sFilename)
        {
            // FileMode.Create creates the file or overwrites an existing one.
            using(SerializationBuffer sb = new SerializationBuffer(new FileStream(sFilename, FileMode.Create, FileAccess.Write), FileAccess.Write, true, 1048576))
            {
                SaveBinary(sb);
            }
        }
        
        /// <summary>Save to SerializationBuffer</summary>
        public void SaveBinary(SerializationBuffer sb)
        {
            // Field order here must match LoadBinary exactly; moving, adding or removing a field
            // in one method without the other makes saved files unreadable.
            m_vocabObs.SaveBinary(sb);
            m_vocabSta.SaveBinary(sb);

            m_idm.SaveBinary(sb);
            m_idmInit.SaveBinary(sb);
            m_idmFinal.SaveBinary(sb);

            m_fm.SaveBinary(sb);

            // Null token, then the t-table; the cast on the next line requires m_iwtm to be a
            // BinarySearchTTableStorage, as it is after ComputeHMM or LoadBinary, and throws
            // InvalidCastException otherwise.
            sb.WriteInt(m_iNullToken);
            ((BinarySearchTTableStorage)m_iwtm).SaveBinary(sb);
            
            sb.WriteInt((int)m_ut);
            sb.WriteInt((int)m_at);
            sb.WriteDouble(m_dNullProb);
            // Stored next to the null probability; LoadBinary reads and skips it.
            sb.WriteDouble(1 - m_dNullProb);
            sb.WriteInt(GibbsBurnIn);
            sb.WriteInt(GibbsSamples);
            sb.WriteInt(GibbsTread);
            sb.WriteByte((byte)(GibbsInitWithViterbi ? 1 : 0));
            sb.WriteByte((byte)(UseFertilityModel ? 1 : 0));
        }

        /// <summary>Do a trimming step on the t-table.</summary>
        public void Trim(float dThresh)
        {
            ((BinarySearchTTableStorage)m_iwtm).Trim(dThresh);
        }

        /// <summary>
        /// Writes the initial, jump and final distortion tables into one file, each after its own
        /// header line, in that order.
        /// </summary>
        public void WriteDistortionModel(string sFile)
        {
            using(StreamWriter sw = new StreamWriter(sFile))
            {
                sw.WriteLine("INIT TABLE");
                m_idmInit.Write(sw);
                sw.WriteLine("JUMP TABLE");
                m_idm.Write(sw);
                sw.WriteLine("FINAL TABLE");
                m_idmFinal.Write(sw);
            }
        }

        /// <summary>
        /// Delegates to the fertility model, which receives the state vocabulary for labelling its
        /// entries.
        /// </summary>
        public void WriteFertilityModel(string sFile)
        {
            m_fm.WriteModel(m_vocabSta, sFile);
        }

        /// <summary>
        /// Single-threaded overload; the two similar arguments differ in use: dSmoothingValue
        /// smooths each sentence's emission matrix, while smoothing is applied when t-table counts
        /// are turned into probabilities.
        /// </summary>
        public double Iterate(
            string sObsFile, string sStaFile, string sOutFile,
            double dSmoothingValue, float fThreshold, bool fAlign,
            List<WordAlignedPair> lwa, double smoothing)
        {
            return Iterate(
                sObsFile, sStaFile, sOutFile,
                dSmoothingValue, fThreshold, fAlign,
                lwa, smoothing, 1);

        }

        /// <summary>
        /// One EM round: clear t-table counts, collect expected counts over the corpus, then
        /// renormalize the t-table, all three distortion tables and, with UseFertilityModel, the
        /// fertility model; returns the summed log probability of every aligned pair.
        /// </summary>
        public double Iterate(
            string sObsFile, string sStaFile, string sOutFile,
            double dSmoothingValue, float fThreshold, bool fAlign,
            List<WordAlignedPair> lwa, double smoothing, int threads)
        {
            // Counts from the previous round are cleared first, otherwise they would carry into
            // this round's renormalization.
            m_imos.ClearLambdaC();

            // Every EStep call opens its own writer on sOutFile, so writing alignments is allowed
            // only with one thread.
            if (fAlign && threads > 1)
            {
                throw new ArgumentException("Currently can't write alignments with more than one thread");
            }

            double logprob = 0.0;

            WordAlignedPair.Eval s;
            if (threads == 1)
            {
                // With one thread, distortion counts go straight into the aligner's own tables.
                DistortionModels dms = new DistortionModels
                {
                    Init = m_idmInit,
                    Steady = m_idm,
                    Final = m_idmFinal,
                };

                s = EStep(sObsFile, sStaFile, dSmoothingValue, fThreshold, fAlign, lwa, sOutFile, 0, 1, dms, out logprob);
            }
            else
            {
                // With several threads, each one counts distortions into its own clones, merged
                // into the aligner's tables after Join; t-table counts from every thread go
                // directly into the shared m_imos.
                Thread[] thrds = new Thread[threads];
                DistortionModels[] dms = new DistortionModels[threads];
                double[] logprobs = new double[threads];
                WordAlignedPair.Eval[] es = new WordAlignedPair.Eval[threads];

                for (int i=0;i<threads;++i)
                {
                    // Copy of the loop variable so each delegate captures its own rank; capturing
                    // i itself would let a thread see a later value of i.
                    int x = i;
                    thrds[x] = new Thread(
                        delegate()
                        {
                            dms[x] = new DistortionModels
                            {
                                Init = m_idmInit.Clone(),
                                Steady = m_idm.Clone(),
                                Final = m_idmFinal.Clone(),
                            };

                            // Thread x handles pairs whose 1-based index modulo threads equals x,
                            // so with 3 threads thread 0 gets pairs 3, 6, 9 and thread 1 gets
                            // pairs 1, 4, 7.
                            es[x] = EStep(sObsFile, sStaFile,
                                dSmoothingValue, fThreshold, fAlign,
                                lwa, sOutFile, x, threads, dms[x],
                                out logprobs[x]);
                        });
                    thrds[x].Start();
                }

                // Joining before merging guarantees each thread's clones are complete when their
                // counts are added.
                for (int i = 0; i < threads; ++i)
                {
                    thrds[i].Join();
                    m_idmInit.AddCounts(dms[i].Init);
                    m_idm.AddCounts(dms[i].Steady);
                    m_idmFinal.AddCounts(dms[i].Final);
                }

                // Per-thread evaluation results are combined with the Eval + operator.
                s = es.Aggregate(
                    delegate(WordAlignedPair.Eval e1, WordAlignedPair.Eval e2)
                    {
                        return e1 + e2;
                    });

                logprob = logprobs.Sum();
            }

            ((ITTableStorage2)m_imos).ComputeNormalizedProbsFromCounts(smoothing, this.ObsrvVocab.Count);

            // The t-table was just renormalized through ITTableStorage2, so m_imos must implement
            // that interface; the distortion tables are then recomputed from this round's counts.
            m_idm.RecomputeProbs();
            m_idmInit.RecomputeProbs();
            m_idmFinal.RecomputeProbs();

            // Fertility counts are gathered only while UseFertilityModel is set, so fertility
            // probabilities are recomputed only then.
            if (UseFertilityModel)
            {
                m_fm.RecomputeProbs();
            }


            Logger.WriteLine(s.ToString());
            Logger.WriteLine("Logprob : {0}", logprob);
            // Machine-readable summary line: AER, precision and recall as percentages, then the
            // log probability.
            Logger.WriteLine(@"@@{0:0.00},{1:0.00},{2:0.00},{3}", s.AER() * 100, s.Precision() * 100, s.Recall() * 100, logprob);

            return logprob;
        }

        /// <summary>
        /// Bundles the three distortion tables that one E-step writes its counts into.
        /// </summary>
        public class DistortionModels
        {
            public SimpleDistortionModel Init;
            public SimpleDistortionModel Steady;
            public SimpleDistortionModel Final;
        }

        /// <summary>
        /// E-step over one slice of the corpus: tokenizes each kept pair, skips pairs with an empty
        /// side, and lets AlignAndUpdate add counts into dm and the shared t-table; returns the
        /// Eval created at the start and, through dTotalLogprob, the sum of per-pair log
        /// probabilities.
        /// </summary>
        private WordAlignedPair.Eval EStep(
            string sObsFile, string sStaFile,
            double dSmoothingValue, float fThreshold, bool fAlign,
            List<WordAlignedPair> lwa,
            string sOutFile,
            int rank, int stride,
            DistortionModels dm,
            out double dTotalLogprob)
        {
            StreamWriter swOutput=null;
            if(fAlign)
            {
                swOutput=new StreamWriter(sOutFile);
            }

            int index=0;

            int ccWrite=-1;

            // Number of reference alignments; pairs whose index is at most this count get an
            // alignment built even when nothing is written.
            int cc = lwa == null ? 0 : lwa.Count;

            int ctrSentencePairs = 0;
            int msecWaypointTimer = Environment.TickCount;
            int msecInAlignerSAU = 0;

            dTotalLogprob = 0;

            WordAlignedPair.Eval e = new WordAlignedPair.Eval();

            foreach (Pair p in PairEnum<string, string>.E(
                FileEnum.GetLines(sObsFile),
                FileEnum.GetLines(sStaFile)))
            {
                ++index;

                // Rank/stride slicing on a 1-based index; with stride 1 and rank 0 every pair is
                // kept.
                if ((index % stride) != rank)
                {
                    continue;
                }
                

                // make sure we read in an obs and a state vector
                List<int> liObsrv =
                    new List<int>(VocabUtils.Tokenize(p.First, m_vocabObs));
                // Empty sides are skipped because the matrix builders index the first and last
                // positions of both sentences; a skipped pair still consumes an index, so thread
                // slices stay in step.
                if (liObsrv.Count == 0)
                {
                    Logger.WriteLine("Empty obsrv sentence at pair {0}; skipping.", index);
                    continue;
                }

                List<int> liState =
                    new List<int>(VocabUtils.Tokenize(p.Second, m_vocabSta));
                if (liState.Count == 0)
                {
                    Logger.WriteLine("Empty state sentence at pair {0}; skipping.", index);
                    continue;
                }

                // An alignment is built when writing or when the pair falls within the reference
                // count; otherwise AlignAndUpdate returns null after updating counts.
                bool fStillNeedToWrite = fAlign || index <= ccWrite || index <= cc;

                double dLogprob;

                int msecStart = Environment.TickCount;
                // align the pair and update our fractional counts
                WordAlignedPair wa = AlignAndUpdate(
                    liObsrv, liState, dSmoothingValue,
                    fThreshold, fStillNeedToWrite,
                    dm.Init, dm.Steady, dm.Final,
                    out dLogprob);
                if (fAlign)
                {
                    wa.WriteAlignment(swOutput);
                }

                dTotalLogprob += dLogprob;
                msecInAlignerSAU += Environment.TickCount - msecStart;
                ++ctrSentencePairs;
            }

            // The writer exists only when fAlign is set.
            if(fAlign)
            {
                swOutput.Close();
            }

            return e;
        }

        /// <summary>
        /// Aligns every pair of the two files with the current alignment type and writes one
        /// alignment per pair, in input order, as UTF-8 with a byte order mark.
        /// </summary>
        public void AlignFile(
            string sObsFile, string sStaFile, string sOutFile,
            double dSmoothingValue, float fThreshold)
        {
            using(StreamWriter sw = new StreamWriter(
                sOutFile,
                false,
                new UTF8Encoding(true)))
            {

            int index=0;
            foreach(Pair p in PairEnum<string, string>.E(
                FileEnum.GetLines(sObsFile),
                FileEnum.GetLines(sStaFile)))
            {
                ++index;

                // make sure we read in an obs and a state vector
                List<int> liObsrv =
                    new List<int>(VocabUtils.Tokenize(p.First, m_vocabObs));

                List<int> liState =
                    new List<int>(VocabUtils.Tokenize(p.Second, m_vocabSta));

                // Pairs with an empty side still get an alignment with no links, keeping the
                // output in step with the input.
                if (liObsrv.Count == 0 || liState.Count == 0)
                {
                    WordAlignedPair wa = new WordAlignedPair(p.First, p.Second);
                    wa.WriteAlignment(sw);
                    continue;
                }

                // Wrapping puts the 1-based pair index into the message and keeps the original
                // exception as the inner one.
                try
                {
                    WordAlignedPair wa = Align(
                        liObsrv, liState,
                        dSmoothingValue, fThreshold);
                    wa.WriteAlignment(sw);
                }
                catch(Exception x)
                {
                    throw new Exception("Failed to align sentence pair " + index, x);
                }
            }
            }
        }

        /// <summary>
        /// For each pair, writes both sentences, a summary of its pruned alignment lattice and one
        /// line per arc, then a separator; density sets the arc budget per observed word.
        /// </summary>
        public void LatticeAlignFile(
            string sObsFile, string sStaFile, string sOutFile,
            double density)
        {
            using(StreamWriter sw = new StreamWriter(sOutFile))
            {

            int index=0;
            foreach(Pair p in PairEnum<string, string>.E(
                FileEnum.GetLines(sObsFile),
                FileEnum.GetLines(sStaFile)))
            {
                ++index;
                // Progress is logged and flushed every 100 pairs.
                if((index % 100) == 0)
                {
                    Logger.WriteLine(index.ToString());
                    Logger.Flush();
                }

                // make sure we read in an obs and a state vector
                List<int> liObsrv =
                    new List<int>(VocabUtils.Tokenize(p.First, m_vocabObs));

                List<int> liState =
                    new List<int>(VocabUtils.Tokenize(p.Second, m_vocabSta));

                sw.WriteLine(p.First);
                sw.WriteLine(p.Second);

                // Pairs with an empty side get only their sentences and the separator.
                if (liObsrv.Count == 0 || liState.Count == 0)
                {
                    sw.WriteLine("============");
                    continue;
                }

                Lattice l = AlignToLattice(liObsrv, liState, density);

                sw.WriteLine("desired arc count: {0}", l.DesiredArcCount);
                sw.WriteLine("actual arc count : {0}", l.Arcs.Count);
                sw.WriteLine("best score       : {0}", l.BestScore);

                sw.WriteLine("statecount={0} startstate={1} finalstates={2}",
                    l.Arcs.Count,
                    l.StartState,
                    Statics.Join(
                        Statics.Map(
                            l.FinalStates,
                            delegate(int i) { return i.ToString(); }),
                        " "));
                sw.WriteLine("fromstate tostate cost srcidx tgtidx srcword tgtword");

                // Each arc line gives its lattice nodes, renormalized log score, observed and
                // state positions and both words; a null copy (position at or above the state
                // length) prints as [].
                foreach (Arc a in l.Arcs)
                {
                    sw.WriteLine("{0} {1} {2} {3} {4} {5} {6}",
                        a.FromState,
                        a.ToState,
                        a.RenormalizedScore,
                        a.Obsrv,
                        a.StateCur,
                        m_vocabObs[liObsrv[a.Obsrv]],
                        a.StateCur >= liState.Count ? 
                            "[]" : m_vocabSta[liState[a.StateCur]]);
                }

                sw.WriteLine("============");
            }
            }
        }

        /// <summary>
        /// Writes each pair's posterior matrix: one row per state word with its posterior for every
        /// observed word in tab-separated columns to two decimals, then a row of observed words
        /// under those columns; null-copy columns are not printed.
        /// </summary>
        public void PosteriorsFile(
            string sObsFile,
            string sStaFile,
            string sOutFile)
        {
            using(StreamWriter sw = new StreamWriter(sOutFile))
            {

            int index=0;
            foreach(Pair p in PairEnum<string, string>.E(
                FileEnum.GetLines(sObsFile),
                FileEnum.GetLines(sStaFile)))
            {
                ++index;
                if((index % 100) == 0)
                {
                    Logger.WriteLine(index.ToString());
                    Logger.Flush();
                }

                // make sure we read in an obs and a state vector
                List<int> liObsrv =
                    new List<int>(VocabUtils.Tokenize(p.First, m_vocabObs));

                List<int> liState =
                    new List<int>(VocabUtils.Tokenize(p.Second, m_vocabSta));

                sw.WriteLine(p.First);
                sw.WriteLine(p.Second);
                sw.WriteLine(liObsrv.Count);
                sw.WriteLine(liState.Count);

                if(liObsrv.Count > 0 && liState.Count > 0)
                {
                    Matrix<double> mAlpha, mBeta, mPost;
                    Matrix<double> mT, mInitJump, mJump, mFinalJump;
                    // Emission smoothing is fixed at 1e-5 here.
                    ComputeLocalMarkovMatrices(
                        liObsrv, liState,
                        1e-5,
                        out mT, out mInitJump, out mJump, out mFinalJump);

                    ComputeForwardBackwardPosterior(
                        liObsrv, liState, out mAlpha, out mBeta, out mPost,
                        mT, mInitJump, mJump, mFinalJump);

                    for(int i=0; i<liState.Count; ++i)
                    {
                        sw.Write("{0}", StateVocab[liState[i]]);
                        for(int j=0; j<liObsrv.Count; ++j)
                        {
                            // mPost is indexed [observed position, state position], so rows here
                            // print the matrix transposed.
                            sw.Write("\t{0:0.00}", mPost[j, i]);
                        }
                        sw.WriteLine();
                    }
                    for(int j=0; j<liObsrv.Count; ++j)
                    {
                        sw.Write("\t{0}", ObsrvVocab[liObsrv[j]]);
                    }
                    sw.WriteLine();
                }

                sw.WriteLine();
            }
            }
        }


        /// <summary>
        /// Reports state words whose high-posterior observed words number more than one and lie
        /// close together, as a line starting with ## followed by those observed words.
        /// </summary>
        public void MultiwordsFile(
            string sObsFile,
            string sStaFile,
            double thresh,
            string sOutFile)
        {
            using(StreamWriter sw = new StreamWriter(sOutFile))
            {

            int index=0;
            foreach(Pair p in PairEnum<string, string>.E(
                FileEnum.GetLines(sObsFile),
                FileEnum.GetLines(sStaFile)))
            {
                ++index;
                if((index % 100) == 0)
                {
                    Logger.WriteLine(index.ToString());
                    Logger.Flush();
                }

                // make sure we read in an obs and a state vector
                List<int> liObsrv =
                    new List<int>(VocabUtils.Tokenize(p.First, m_vocabObs));

                List<int> liState =
                    new List<int>(VocabUtils.Tokenize(p.Second, m_vocabSta));

                sw.WriteLine(p.First);
                sw.WriteLine(p.Second);
                sw.WriteLine(liObsrv.Count);
                sw.WriteLine(liState.Count);

                if(liObsrv.Count > 0 && liState.Count > 0)
                {
                    Matrix<double> mAlpha, mBeta, mPost;
                    Matrix<double> mT, mInitJump, mJump, mFinalJump;
                    ComputeLocalMarkovMatrices(
                        liObsrv, liState,
                        1e-5,
                        out mT, out mInitJump, out mJump, out mFinalJump);

                    ComputeForwardBackwardPosterior(
                        liObsrv, liState, out mAlpha, out mBeta, out mPost,
                        mT, mInitJump, mJump, mFinalJump);

                    for(int i=0; i<liState.Count; ++i)
                    {
                        Counter<int> ctr = new Counter<int>();
                        int prevpos=-1;
                        bool fGood = true;
                        // A selected observed position more than two places after the previous
                        // selected one rejects the state word: positions 3 and 5 pass, positions 3
                        // and 6 do not.
                        for(int j=0; j<liObsrv.Count; ++j)
                        {
                            if(mPost[j,i] > thresh)
                            {
                                if(prevpos != -1 && j - prevpos > 2)
                                {
                                    fGood = false;
                                    break;
                                }
                                prevpos = j;
                                ctr.Increment(liObsrv[j]);
                            }
                        }

                        
                        // Only state words whose counter holds more than one entry are reported.
                        if(ctr.Count > 1 && fGood)
                        {
                            sw.Write("##{0}:", StateVocab[liState[i]]);
                            for(int j=0; j<liObsrv.Count; ++j)
                            {
                                if(mPost[j,i] > thresh)
                                {
                                    sw.Write(" {0}", ObsrvVocab[liObsrv[j]]);
                                }
                            }
                            sw.WriteLine();
                        }
                    }
                }

                sw.WriteLine();
            }
            }
        }

        /// <summary>Align with any alignment method
        /// (Viterbi / Posterior / MPM).</summary>
        public WordAlignedPair Align(
            List<int> liObsrv, List<int> liState,
            double dSmoothingValue, float fDecodingThreshold)
        {
            // Decodes without the total log probability, which under the Viterbi type saves a
            // forward pass.
            double logprob;
            return AlignHelper(liObsrv, liState, dSmoothingValue, fDecodingThreshold, false, out logprob);
        }

        public WordAlignedPair Align(
            List<int> liObsrv, List<int> liState,
            double dSmoothingValue, float fDecodingThreshold,
            out double totalLogprob)
        {
            // Also returns the total log probability; the GibbsMPM type cannot give one and
            // throws.
            return AlignHelper(liObsrv, liState, dSmoothingValue, fDecodingThreshold, true, out totalLogprob);
        }

        protected WordAlignedPair AlignHelper(
            List<int> liObsrv, List<int> liState,
            double dSmoothingValue, float fDecodingThreshold,
            bool computeTotal, out double totalLogprob)
        {
            // Builds the sentence matrices once, then dispatches on the alignment type; Viterbi
            // reports NaN as the total unless computeTotal is set, while the posterior types get
            // the total as a by-product.
            Matrix<double> mAlpha, mBeta, mPost, mT, mInitJump, mJump, mFinalJump;
            Matrix<int> mGibbs = null;
            ComputeLocalMarkovMatrices(
                liObsrv, liState, dSmoothingValue,
                out mT, out mInitJump, out mJump, out mFinalJump);

            switch (m_at)
            {
                case AlignmentType.Viterbi:
                    if (computeTotal)
                    {
                        mAlpha = ComputeForward(liObsrv.Count, liState.Count, mT, mInitJump, mJump);
                        totalLogprob = ComputeLogprob(liObsrv.Count, liState.Count, mAlpha, mFinalJump);
                    }
                    else
                    {
                        totalLogprob = double.NaN;
                    }
                    return ViterbiAlignment(liObsrv, liState, mT, mInitJump, mJump, mFinalJump);

                case AlignmentType.PosteriorThreshold:
                    totalLogprob = ComputeForwardBackwardPosterior(
                        liObsrv, liState, out mAlpha, out mBeta, out mPost,
                        mT, mInitJump, mJump, mFinalJump);
                    return PosteriorThresholdAlignment(liObsrv, liState, mPost);

                case AlignmentType.MPM:
                    totalLogprob = ComputeForwardBackwardPosterior(
                        liObsrv, liState, out mAlpha, out mBeta, out mPost,
                        mT, mInitJump, mJump, mFinalJump);
                    return MPMAlignment(liObsrv, liState, mPost);

                case AlignmentType.GibbsMPM:
                    if (computeTotal)
                    {
                        throw new Exception("can't comptue total with gibbs...");
                    }
                    totalLogprob = double.NaN;
                    List<int> liStates;
                    double dLp = 0.0;
                    if (GibbsInitWithViterbi)
                    {
                        liStates = ViterbiStateSequence(
                            liObsrv, liState, mT, mInitJump, mJump, mFinalJump,
                            out dLp);
                    }
                    else
                    {
                        // Random start: each position gets a non-null state chosen modulo the
                        // state length.
                        liStates = new List<int>(liObsrv.Count);
                        for (int i = 0; i < liObsrv.Count; ++i)
                        {
                            liStates.Add((int)(m_irandom.NextRandom() % liState.Count));
                        }
                    }

                    // Burn-in sweeps move the sequence away from its start before any sample is
                    // counted.
                    for (int i = 0; i < GibbsBurnIn; ++i)
                    {
                        GibbsSampleOnSequence(liObsrv, liState, liStates, mT, mInitJump, mJump, mFinalJump);
                    }

                    // Sample counts per observed position and per state, null copies included,
                    // hence twice the state length in columns.
                    mGibbs = new Matrix<int>(liObsrv.Count, liState.Count * 2);
                    for (int i = 0; i < GibbsSamples; ++i)
                    {
                        GibbsSampleOnSequence(liObsrv, liState, liStates, mT, mInitJump, mJump, mFinalJump);

                        if (i % GibbsTread == 0)
                        {
                            for (int j = 0; j < liStates.Count; ++j)
                            {
                                ++mGibbs[j, liStates[j]];
                            }
                        }
                    }

                    return GibbsMPMAlignment(liObsrv, liState, mGibbs);

                case AlignmentType.DualDecomposition:
                    // Dual decomposition yields a state sequence like Viterbi; its dual value
                    // becomes the reported total.
                    List<int> mle = DualDecompositionAlignment(liObsrv, liState, mT, mInitJump, mJump, mFinalJump, out totalLogprob);
                    return WordAlignmentFromStateSequence(liObsrv, liState, mle);

                default:
                    throw new Exception("Unknown alignment type!");
            }
        }

        /// <summary>
        /// Builds a pruned lattice for one pair from matrices smoothed with 1e-9; they are built
        /// fresh here because ComputeLattice converts them to logs in place.
        /// </summary>
        public Lattice AlignToLattice(
            List<int> liObsrv, List<int> liState,
            double density)
        {
            Matrix<double> mT, mInitJump, mJump, mFinalJump;
            ComputeLocalMarkovMatrices(
                liObsrv, liState, 1e-9,
                out mT, out mInitJump, out mJump, out mFinalJump);

            return ComputeLattice(
                liObsrv.Count, liState.Count,
                mT, mInitJump, mJump, mFinalJump,
                density);
        }

        /// <summary>
        /// Align, and update fractional counts while aligning.
        /// </summary>
        public WordAlignedPair AlignAndUpdate(
            List<int> liObsrv, List<int> liState,
            double dSmoothingValue,
            double fThreshold,
            bool fAlign,
            out double dLogprob)
        {
            // Overload that counts into the aligner's own distortion tables.
            return AlignAndUpdate(
                liObsrv, liState, dSmoothingValue, fThreshold, fAlign,
                m_idmInit, m_idm, m_idmFinal,
                out dLogprob);
        }

        public WordAlignedPair AlignAndUpdate(
            List<int> liObsrv, List<int> liState,
            double dSmoothingValue,
            double fThreshold,
            bool fAlign,
            SimpleDistortionModel dmInit,
            SimpleDistortionModel dmSteady,
            SimpleDistortionModel dmFinal,
            out double dLogprob)
        {
            // Updates counts according to m_ut, then, if fAlign, decodes with m_at from what the
            // update left behind. PosteriorThreshold and MPM need the Exact update, since the
            // others leave mPost null; GibbsMPM needs the Gibbs update, the only one that fills
            // mGibbs; DualDecomposition decoding reads liStates, which only the non-Exact updates
            // set.
            Matrix<double> mAlpha, mBeta, mPost, mT, mInitJump, mJump, mFinalJump;
            Matrix<int> mGibbs = null;

            dLogprob = 0;
            List<int> liStates = null;

            switch (m_ut)
            {
                case UpdateType.Exact:
                    dLogprob = AlignStats(
                        liObsrv, liState, dSmoothingValue,
                        out mAlpha, out mBeta, out mPost,
                        out mT, out mInitJump, out mJump, out mFinalJump);

                    // A NaN or infinite log probability, as when the sentence probability is zero,
                    // is logged and that pair adds no counts.
                    if (double.IsNaN(dLogprob) || double.IsInfinity(dLogprob))
                    {
                        Logger.WriteLine("Invalid LogProb detected : {0}", dLogprob);
                    }
                    else
                    {
                        AddFracCountsExact(
                            liObsrv, liState,
                            mAlpha, mBeta, mPost,
                            mT, mInitJump, mJump, mFinalJump,
                            dmInit, dmSteady, dmFinal,
                            dLogprob);
                    }
                    break;

                case UpdateType.Viterbi:
                    ComputeLocalMarkovMatrices(
                        liObsrv, liState, dSmoothingValue,
                        out mT, out mInitJump, out mJump, out mFinalJump);

                    // Hard counts: the single best path adds weight 1 to every transition and
                    // emission it uses.
                    liStates = ViterbiStateSequence(
                        liObsrv, liState, mT, mInitJump, mJump, mFinalJump,
                        out dLogprob);

                    AddFracCountsFromStateSequence(
                        liObsrv, liState,
                        liStates, 1.0,
                        dmInit, dmSteady, dmFinal);

                    mPost = null;
                    break;
                case UpdateType.Gibbs:
                    ComputeLocalMarkovMatrices(
                        liObsrv, liState, dSmoothingValue,
                        out mT, out mInitJump, out mJump, out mFinalJump);

                    // With a random start dLogprob stays 0 for this pair.
                    if (GibbsInitWithViterbi)
                    {
                        liStates = ViterbiStateSequence(
                            liObsrv, liState, mT, mInitJump, mJump, mFinalJump,
                            out dLogprob);
                    }
                    else
                    {
                        liStates = new List<int>(liObsrv.Count);
                        for (int i = 0; i < liObsrv.Count; ++i)
                        {
                            liStates.Add((int)(m_irandom.NextRandom() % liState.Count));
                        }
                    }

                    for (int i = 0; i < GibbsBurnIn; ++i)
                    {
                        GibbsSampleOnSequence(liObsrv, liState, liStates, mT, mInitJump, mJump, mFinalJump);
                    }

                    mGibbs = new Matrix<int>(liObsrv.Count, liState.Count * 2);
                    for (int i = 0; i < GibbsSamples; ++i)
                    {
                        GibbsSampleOnSequence(liObsrv, liState, liStates, mT, mInitJump, mJump, mFinalJump);

                        if (i % GibbsTread == 0)
                        {
                            // Each counted sample adds a full count of 1, so with the default
                            // settings one pair contributes 200 path counts per round, against 1
                            // under the Viterbi update.
                            AddFracCountsFromStateSequence(
                                liObsrv, liState,
                                liStates, 1.0,
                                dmInit, dmSteady, dmFinal);
                            for (int j = 0; j < liStates.Count; ++j)
                            {
                                ++mGibbs[j, liStates[j]];
                            }
                        }
                    }

                    mPost = null;
                    break;

                case UpdateType.DualDecompositionMax:
                    ComputeLocalMarkovMatrices(
                        liObsrv, liState, dSmoothingValue,
                        out mT, out mInitJump, out mJump, out mFinalJump);
                    // Counts come from the dual-decomposition path, and the pair's log probability
                    // is the dual value it reports.
                    liStates = DualDecompositionAlignment(liObsrv, liState, mT, mInitJump, mJump, mFinalJump, out dLogprob);
                    AddFracCountsFromStateSequence(
                        liObsrv, liState,
                        liStates, 1.0,
                        dmInit, dmSteady, dmFinal);
                    mPost = null;
                    break;
                default: 
                    throw new Exception("Unknown update type!");
            }

            // Callers that need no alignment get null.
            if (!fAlign)
            {
                return null;
            }

            switch (m_at)
            {
                case AlignmentType.Viterbi:
                    return ViterbiAlignment(
                        liObsrv, liState,
                        mT, mInitJump, mJump, mFinalJump);
                case AlignmentType.PosteriorThreshold:
                    return PosteriorThresholdAlignment(
                        liObsrv, liState, mPost);
                case AlignmentType.MPM:
                    return MPMAlignment(
                        liObsrv, liState, mPost);
                case AlignmentType.GibbsMPM:
                    return GibbsMPMAlignment(liObsrv, liState, mGibbs);
                case AlignmentType.DualDecomposition:
                    return WordAlignmentFromStateSequence(liObsrv, liState, liStates);
                default: 
                    throw new Exception("Unknown alignment type!");
            }
        }

        /// <summary>
        /// Turns Gibbs counts into one most-sampled state per position, then into links.
        /// </summary>
        private WordAlignedPair GibbsMPMAlignment(
            List<int> liObsrv, List<int> liState,
            Matrix<int> mGibbs)
        {
            return WordAlignmentFromStateSequence(liObsrv, liState, GibbsMPMStateSeq(liObsrv, liState, mGibbs));
        }

        /// <summary>
        /// For each observed position picks the column with the most samples; ties keep the lowest
        /// index because the comparison is strict, and the winner may be a null copy, which
        /// WordAlignmentFromStateSequence later drops.
        /// </summary>
        private List<int> GibbsMPMStateSeq(List<int> liObsrv, List<int> liState,
            Matrix<int> mGibbs)
        {
            int iStates = liState.Count;

            List<int> liStates = new List<int>(liObsrv.Count);
            for (int i = 0; i < liObsrv.Count; ++i)
            {
                int iBest = -1;
                int ctrBest = -1;

                for (int j = 0; j < iStates * 2; ++j)
                {
                    if (mGibbs[i, j] > ctrBest)
                    {
                        iBest = j;
                        ctrBest = mGibbs[i, j];
                    }
                }
                liStates.Add(iBest);
            }
            return liStates;
        }

        /// <summary>
        /// One sequential Gibbs sweep that resamples liStates left to right in place. Each
        /// position's weights multiply the jump in from the already resampled previous state, the
        /// emission, and the jump out to the next position's current state, with the initial or
        /// final jump at the ends; with UseFertilityModel each weight also carries the change in
        /// fertility probability caused by moving the word.
        /// </summary>
        private void GibbsSampleOnSequence(
            List<int> liObsrv, List<int> liState,
            List<int> liStates,
            Matrix<double> mT,
            Matrix<double> mInitJump, Matrix<double> mJump, Matrix<double> mFinalJump)
        {
            int iObs = liObsrv.Count;
            int iSta = liState.Count;

            double[] rgdProbs = new double[iSta * 2];
            List<int> counts;

            // A single observed word is scored by initial jump, fertility 1 for a real state,
            // emission and final jump; this branch applies the fertility factor whether or not
            // UseFertilityModel is set.
            if (1 == iObs) // special case for only one token, most things will get optimized away
            {
                int t = 0;
                for (int i = 0; i < iSta * 2; ++i)
                {
                    // Math.Min maps every null copy to mT's single null-emission column.
                    rgdProbs[i] = mInitJump[0, i] * (i < iSta ? m_fm.FertilityProb(liState[i], 1) : 1) * mT[t, Math.Min(i, iSta)] * mFinalJump[0, i];
                }
                liStates[t] = SampleFromDistribution(rgdProbs);
                return;
            }

            // counts holds how many observed words each real state currently emits; null copies
            // are not counted.
            counts = new List<int>(iSta);
            for (int i = 0; i < iSta; ++i)
            {
                counts.Add(0);
            }

            for (int t = 0; t < iObs; ++t)
            {
                if (liStates[t] < iSta)
                {
                    ++counts[liStates[t]];
                }
            }

            // Before resampling, the position's current state is removed from counts, so
            // candidates are scored against the other positions' assignments only.
            int j = 0;
            if (liStates[j] < iSta)
            {
                --counts[liStates[j]];
            }


            // Removing the word lowers its old state's fertility from count+1 to count, and the
            // correction divides that out. Example: old state w had 3 words, now 2, so the
            // correction is F(w,2)/F(w,3); proposing w again multiplies by F(w,3)/F(w,2), so
            // staying put has no net fertility change.
            double fJumpCorrection = 1;
            if (UseFertilityModel && liStates[j] < iSta)
            {
                fJumpCorrection /= m_fm.FertilityProb(liState[liStates[j]], counts[liStates[j]] + 1);
                fJumpCorrection *= m_fm.FertilityProb(liState[liStates[j]], counts[liStates[j]]);
            }

            for (int i = 0; i < iSta * 2; ++i)
            {
                double ppp = fJumpCorrection;
                if (UseFertilityModel && i < iSta)
                {
                    ppp /= m_fm.FertilityProb(liState[i], counts[i]);
                    ppp *= m_fm.FertilityProb(liState[i], counts[i] + 1);
                }
                rgdProbs[i] = mInitJump[0, i] * ppp * mT[j, Math.Min(i, iSta)] * mJump[i, liStates[j + 1]];
            }

            liStates[j] = SampleFromDistribution(rgdProbs);

            // The new state is added back so later positions see it.
            if (liStates[j] < iSta)
            {
                ++counts[liStates[j]];
            }

            // Interior positions; with two observed words this loop does not run.
            for (j = 1; j < iObs - 1; ++j)
            {
                if (liStates[j] < iSta)
                {
                    --counts[liStates[j]];
                }

                fJumpCorrection = 1;
                if (UseFertilityModel && liStates[j] < iSta)
                {
                    fJumpCorrection /= m_fm.FertilityProb(liState[liStates[j]], counts[liStates[j]] + 1);
                    fJumpCorrection *= m_fm.FertilityProb(liState[liStates[j]], counts[liStates[j]]);
                }

                for (int i = 0; i < iSta * 2; ++i)
                {
                    double ppp = fJumpCorrection;
                    if (UseFertilityModel && i < iSta)
                    {
                        ppp /= m_fm.FertilityProb(liState[i], counts[i]);
                        ppp *= m_fm.FertilityProb(liState[i], counts[i] + 1);
                    }
                    rgdProbs[i] = mJump[liStates[j - 1], i] * ppp * mT[j, Math.Min(i, iSta)] * mJump[i, liStates[j + 1]];
                }

                liStates[j] = SampleFromDistribution(rgdProbs);

                if (liStates[j] < iSta)
                {
                    ++counts[liStates[j]];
                }
            }

            // The last position uses the final jump in place of a jump out.
            j = iObs - 1;
            if (liStates[j] < iSta)
            {
                --counts[liStates[j]];
            }

            fJumpCorrection = 1;
            if (UseFertilityModel && liStates[j] < iSta)
            {
                fJumpCorrection /= m_fm.FertilityProb(liState[liStates[j]], counts[liStates[j]] + 1);
                fJumpCorrection *= m_fm.FertilityProb(liState[liStates[j]], counts[liStates[j]]);
            }

            for (int i = 0; i < iSta * 2; ++i)
            {
                double ppp = fJumpCorrection;
                if (UseFertilityModel && i < iSta)
                {
                    ppp /= m_fm.FertilityProb(liState[i], counts[i]);
                    ppp *= m_fm.FertilityProb(liState[i], counts[i] + 1);
                }

                rgdProbs[i] = mJump[liStates[j - 1], i] * ppp * mT[j, Math.Min(i, iSta)] * mFinalJump[0, i];
            }

            liStates[j] = SampleFromDistribution(rgdProbs);

            if (liStates[j] < iSta)
            {
                ++counts[liStates[j]];
            }
        }

        /// <summary>
        /// Draws an index with probability proportional to its weight: negative weights throw and
        /// an all-zero array gives a uniform pick. Example: weights {1, 3} sum to 4; a draw of 2.5
        /// exceeds 1, leaving 1.5, which is within 3, so index 1 is returned.
        /// </summary>
        private int SampleFromDistribution(double[] rgd)
        {
            double dNorm = 0;
            foreach (double d in rgd)
            {
                if (d < 0)
                    throw new Exception("bad distribution!");
                dNorm += d;
            }

            if (dNorm == 0)
            {
                return (int)(m_irandom.NextRandom() % rgd.Length);
            }

            // Scales the generator output by dNorm / uint.MaxValue, mapping it into the range 0 to
            // dNorm.
            double rnd = (m_irandom.NextRandom() * dNorm) / uint.MaxValue;

            for (int i = 0; i < rgd.Length; ++i)
            {
                if (rnd <= rgd[i])
                    return i;
                rnd -= rgd[i];
            }

            // Reached only when the subtraction walk passes the end, as when rounding leaves rnd
            // above the last weight.
            throw new Exception("Failed to generate random state!");
        }

        /// <summary>
        /// Tabulates each state word's fertility probability for every count from 0 to the observed
        /// length, then runs the static decomposition with the instance's round limit.
        /// </summary>
        public List<int> DualDecompositionAlignment(List<int> liObsrv, List<int> liState,
            Matrix<double> mT, Matrix<double> mInitJump, Matrix<double> mJump, Matrix<double> mFinalJump,
            out double logprob)
        {
            Matrix<double> mFert = new Matrix<double>(liState.Count, liObsrv.Count + 1);
            for (int i = 0; i < liState.Count; ++i)
            {
                for (int j = 0; j < liObsrv.Count + 1; ++j)
                {
                    mFert[i, j] = m_fm.FertilityProb(liState[i], j);
                }
            }
            return DualDecompositionAlignment(liObsrv, liState, mT, mInitJump, mJump, mFinalJump, mFert, MaxDualDecompositionIterations, out logprob);
        }

        /// <summary>
        /// Finds a state sequence that the HMM and a per-state fertility model agree on. Each
        /// emission is split evenly between two halves by taking its square root; the HMM half is
        /// scaled by exp(+L) and the fertility half by exp(-L) for a shared multiplier matrix L, so
        /// the scalings cancel when both halves are multiplied. Stops on agreement or at maxIter;
        /// logprob is the sum of both halves' scores, not the path's own score.
        /// </summary>
        public static List<int> DualDecompositionAlignment(List<int> liObsrv, List<int> liState,
            Matrix<double> mT, Matrix<double> mInitJump, Matrix<double> mJump, Matrix<double> mFinalJump, Matrix<double> mFertility,
            int maxIter,
            out double logprob)
        {
            Matrix<double> mFullEdgesLogprobs = MapMatrix<double, double>(mT, x => Math.Sqrt(x));
            Matrix<double> mHMMEdgesLogprobs = new Matrix<double>(mT.Rows, mT.Cols);
            Matrix<double> mFertilityEdgesLogprobs = new Matrix<double>(mT.Rows, mT.Cols);
            Matrix<double> mLagrangian = new Matrix<double>(mT.Rows, mT.Cols);

            int cImprovements = 0;
            double bestDual = 0;

            int k = 1;
            while (true)
            {
                // Step size is 1/(n+1), where n counts rounds whose dual sum exceeded bestDual.
                double stepSize = 1.0 / (cImprovements + 1);

                MixMatrices(mFullEdgesLogprobs, 1.0, mLagrangian, mHMMEdgesLogprobs);

                double viterbiLogprob;
                List<int> vStates = HMMAligner.ViterbiStateSequence(liObsrv, liState, mHMMEdgesLogprobs, mInitJump, mJump, mFinalJump, out viterbiLogprob);

                MixMatrices(mFullEdgesLogprobs, -1.0, mLagrangian, mFertilityEdgesLogprobs);

                double fertilityLogprob;
                List<List<int>> bestFertFromEach = MaxFertilityAssignment(liObsrv, liState, mFertilityEdgesLogprobs, mFertility, out fertilityLogprob);

                if (DebugDualDecomposition)
                {
                    // Debug grid with observed positions as rows and state positions as columns: <
                    // marks the Viterbi choice, > a fertility choice, X both.
                    Matrix<char> tmp = new Matrix<char>(liObsrv.Count, liState.Count);
                    for (int i = 0; i < tmp.Rows; ++i)
                    {
                        for (int j = 0; j < tmp.Cols; ++j)
                        {
                            tmp[i, j] = ' ';
                        }
                    }
                    for (int j = 0; j < vStates.Count; ++j)
                    {
                        int x = vStates[j];
                        if (x < tmp.Rows)
                        {
                            tmp[j, x] = '<';
                        }
                        foreach (int r in bestFertFromEach[j])
                        {
                            if (tmp[j, r] == '<')
                            {
                                tmp[j, r] = 'X';
                            }
                            else
                            {
                                tmp[j, r] = '>';
                            }
                        }
                    }
                    Logger.WriteLine(tmp.PrettyPrint());
                    Logger.WriteLine("viterbi logprob   + lagrangian : {0}", viterbiLogprob);
                    Logger.WriteLine("fertility logprob + lagrangian : {0}", fertilityLogprob);
                }

                double ubJ = viterbiLogprob + fertilityLogprob;
                // At maxIter the Viterbi sequence is returned even when the fertility half still
                // disagrees.
                if (k == maxIter || ConsistentAlignments(vStates, bestFertFromEach, liState.Count))
                {
                    if (DebugDualDecomposition)
                    {
                        double p = ComputePrimal(liObsrv, liState, mT, mInitJump, mJump, mFinalJump, mFertility, vStates, bestFertFromEach);
                        Logger.WriteLine("primal = {0}", p);
                        Logger.WriteLine("dual   = {0}", ubJ);
                    }
                    logprob = ubJ;
                    ovsIterations.AddItem(k);
                    return vStates;
                }

                // Subgradient step: lowering L at the Viterbi choice makes it less attractive to
                // the HMM half, and raising L at each fertility choice makes it more attractive to
                // the HMM half and less to the fertility half; where both halves chose the same
                // cell the two steps cancel.
                for (int j = 0; j < vStates.Count; ++j)
                {
                    int x = vStates[j];
                    if (x < liState.Count)
                    {
                        mLagrangian[j, x] -= stepSize;
                    }
                    foreach (int r in bestFertFromEach[j])
                    {
                        mLagrangian[j, r] += stepSize;
                    }
                }

                if (DebugDualDecomposition)
                {
                    Logger.WriteLine(mLagrangian.PrettyPrint());
                    double p = ComputePrimal(liObsrv, liState, mT, mInitJump, mJump, mFinalJump, mFertility, vStates, bestFertFromEach);
                    Logger.WriteLine("primal = {0}", p);
                    Logger.WriteLine("dual   = {0}", ubJ);
                }

                if (ubJ > bestDual)
                {
                    ++cImprovements;
                }
                ++k;
            }
        }

        /// <summary>
        /// Log score of the Viterbi sequence under the full model plus the fertility probability of
        /// each state word's count; used only for debug logging beside the dual value.
        /// </summary>
        private static double ComputePrimal(List<int> liObsrv, List<int> liState,
            Matrix<double> mT, Matrix<double> mInitJump, Matrix<double> mJump, Matrix<double> mFinalJump, Matrix<double> mFertility,
            List<int> liViterbi, List<List<int>> lliFertBest)
        {
            double logscore = 0;
            logscore += Math.Log(mInitJump[0, liViterbi[0]]) + Math.Log(mT[0, liViterbi[0]]);

            int[] counts = new int[liState.Count];
            if (liViterbi[0] < liState.Count)
                ++counts[liViterbi[0]];
            for (int j = 1; j < liObsrv.Count; ++j)
            {
                if (liViterbi[j] < liState.Count)
                    ++counts[liViterbi[j]];
                logscore += Math.Log(mJump[liViterbi[j - 1], liViterbi[j]]) + Math.Log(mT[j, liViterbi[j]]);
            }
            logscore += Math.Log(mFinalJump[0, liViterbi[liObsrv.Count - 1]]);

            for (int i = 0; i < liState.Count; ++i)
            {
                logscore += Math.Log(mFertility[i, counts[i]]);
            }

            return logscore;
        }

        /// <summary>
        /// Solves the fertility half separately per state word: sort observed positions by edge
        /// score, score each count n from 0 to the observed length as the product of the top n
        /// edges times the fertility probability of n, and keep the best n. Example: scores 0.5,
        /// 0.4, 0.1 with fertilities 0.2, 0.5, 0.2, 0.1 give 0.2, 0.25, 0.04, 0.002, so n = 1. The
        /// result is indexed by observed position and lists the states choosing it, so a position
        /// can get none or several.
        /// </summary>
        public static List<List<int>> MaxFertilityAssignment(List<int> liObsrv, List<int> liState,
            Matrix<double> mT, Matrix<double> mFertility, out double fertilityLogProb)
        {
            List<List<int>> lists = new List<List<int>>();
            for (int i = 0; i < liObsrv.Count; ++i)
            {
                lists.Add(new List<int>());
            }

            fertilityLogProb = 0;

            for (int j = 0; j < liState.Count; ++j)
            {
                var l = new List<KeyValuePair<int, double>>();
                for (int i = 0; i < liObsrv.Count; ++i)
                {
                    l.Add(new KeyValuePair<int, double>(i, mT[i, j]));
                }
                // Sorts by descending score; the comparator returns the sign of the difference.
                l.Sort((p1, p2) => Math.Sign(p2.Value - p1.Value));

                double p = 1;
                var arg = new Common.Collections.Argmax<double, int>();
                for (int i = 0; i <= l.Count; ++i)
                {
                    if (i > 0)
                        p *= l[i - 1].Value;
                    double x = p * mFertility[j, i];
                    arg.Update(x, i);
                }

                // The log of the chosen product is added, so a best product of zero makes the
                // total negative infinity.
                fertilityLogProb += Math.Log(arg.Value);
                for (int i = 0; i < arg.Backtrace; ++i)
                {
                    int obsrv = l[i].Key;
                    lists[obsrv].Add(j);
                }
            }

            return lists;
        }

        /// <summary>
        /// The halves agree when every null-copy Viterbi position got no fertility state and every
        /// real Viterbi position got exactly that one state.
        /// </summary>
        private static bool ConsistentAlignments(List<int> liViterbi, List<List<int>> lliFertBest, int nullPos)
        {
            for (int j = 0; j < liViterbi.Count; ++j)
            {
                if (liViterbi[j] >= nullPos)
                {
                    if (lliFertBest[j].Count != 0)
                    {
                        return false;
                    }
                    continue;
                }
                if (lliFertBest[j].Count != 1)
                {
                    return false;
                }
                if (lliFertBest[j][0] != liViterbi[j])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Sets result to m1 times exp(w2 * m2) elementwise; with square-rooted emissions as m1
        /// this gives the scaled emission for either half.
        /// </summary>
        private static void MixMatrices(Matrix<double> m1, double w2, Matrix<double> m2, Matrix<double> result)
        {
            for (int i = 0; i < m1.Rows; ++i)
            {
                for (int j = 0; j < m2.Cols; ++j)
                {
                    result[i, j] = m1[i, j] * Math.Exp(w2 * m2[i, j]);
                }
            }
        }

        /// <summary>
        /// Applies f to every entry, producing a new matrix of the same shape.
        /// </summary>
        private static Matrix<U> MapMatrix<T, U>(Matrix<T> m, System.Func<T, U> f)
        {
            Matrix<U> d = new Matrix<U>(m.Rows, m.Cols);
            for (int i = 0; i < m.Rows; ++i)
            {
                for (int j = 0; j < m.Cols; ++j)
                {
                    d[i, j] = f(m[i, j]);
                }
            }
            return d;
        }

        /// <summary>
        /// Viterbi decode turned into links, with the path's log probability stored as
        /// AlignmentScore.
        /// </summary>
        public WordAlignedPair ViterbiAlignment(
            List<int> liObsrv, List<int> liState,
            Matrix<double> mT, Matrix<double> mInitJump, Matrix<double> mJump, Matrix<double> mFinalJump)
        {
            double dLogprob;
            List<int> liStates = ViterbiStateSequence(
                liObsrv, liState, mT, mInitJump, mJump, mFinalJump,
                out dLogprob);

            WordAlignedPair wa =
                WordAlignmentFromStateSequence(liObsrv, liState, liStates);
            wa.AlignmentScore = dLogprob;
            return wa;
        }

        /// <summary>
        /// Links each observed position to its state position; positions sitting in a null copy
        /// (index at or above the state length) get no link.
        /// </summary>
        public WordAlignedPair WordAlignmentFromStateSequence(
            List<int> liObsrv,
            List<int> liState,
            List<int> liStates)
        {
            int iObservedLength = liObsrv.Count;
            int iStateLength = liState.Count;

            WordAlignedPair wa = new WordAlignedPair(
                VocabUtils.Untokenize(liObsrv, m_vocabObs),
                VocabUtils.Untokenize(liState, m_vocabSta));

            for (int i = 0; i < iObservedLength; ++i)
            {
                int iState = liStates[i];
                if (iState < iStateLength)
                {
                    wa.AddAssoc(new WordAlignedPair.Association(
                        WordAlignedPair.AssociationType.Bidi, i, iState));
                }
            }
            return wa;
        }

        /// <summary>
        /// Viterbi over twice the state length: real states 0..n-1 and their null copies n..2n-1,
        /// which emit through mT's null column. mLogprobs holds products of probabilities, not
        /// logs; only the final best value is turned into a log.
        /// </summary>
        public static List<int> ViterbiStateSequence(
            List<int> liObsrv, List<int> liState,
            Matrix<double> mT,
            Matrix<double> mInitJump, Matrix<double> mJump, Matrix<double> mFinalJump,
            out double dLogprob)
        {
            Matrix<int> mBacktrace = new Matrix<int>(liObsrv.Count, liState.Count * 2);
            Matrix<double> mLogprobs = new Matrix<double>(liObsrv.Count, liState.Count * 2);
            int iObs = liObsrv.Count;
            int iSta = liState.Count;

            int t = 0;
            for (int s = 0; s < iSta; ++s)
            {
                // -1 marks the start of the backtrace.
                mBacktrace[t, s] = -1;
                mBacktrace[t, s + iSta] = -1;
                mLogprobs[t, s] = mInitJump[0, s] * mT[t, s];
                mLogprobs[t, s + iSta] = mInitJump[0, s + iSta] * mT[t, iSta];
            }

            for (t = 1; t < iObs; ++t)
            {
                for (int s = 0; s < iSta * 2; ++s)
                {
                    int bestsrc = -1;
                    double bestp = double.NegativeInfinity;
                    // Every state, real or null, is a candidate predecessor; mJump is zero for
                    // moves into any null copy other than the predecessor's own.
                    for (int seqsrc = 0; seqsrc < iSta * 2; ++seqsrc)
                    {
                        double p = mLogprobs[t - 1, seqsrc];
                        p *= mJump[seqsrc, s];
                        if (p > bestp)
                        {
                            bestp = p;
                            bestsrc = seqsrc;
                        }
                    }
                    // bestsrc stays -1 only when no candidate compares above negative infinity, as
                    // with NaN scores.
                    if (bestsrc == -1)
                        throw new Exception("Bad viterbi!");
                    bestp *= mT[t, Math.Min(iSta, s)];
                    mLogprobs[t, s] = bestp;
                    mBacktrace[t, s] = bestsrc;
                }
            }

            int maxt = iObs - 1;
            double maxp = double.NegativeInfinity;
            int maxs = -1;
            for (int s = 0; s < iSta * 2; ++s)
            {
                // The final jump is folded into the last row in place before the end state is
                // chosen.
                double p = mLogprobs[maxt, s] = mLogprobs[maxt, s] * mFinalJump[0, s];
                if (p > maxp)
                {
                    maxs = s;
                    maxp = p;
                }
            }
            if (maxs == -1)
                throw new Exception("Bad viterbi!");

            dLogprob = Math.Log(maxp);

            // chain the backtraces together
            List<int> liStates = new List<int>(iObs);
            // Walks the backtrace from the last position until iObs states are collected, then
            // reverses them into position order.
            while (true)
            {
                if (maxs == -1)
                {
                    throw new Exception("Bad viterbi!");
                }

                liStates.Add(maxs);

                if (liStates.Count == iObs)
                {
                    break;
                }

                maxs = mBacktrace[maxt, maxs];
                --maxt;
            }

            liStates.Reverse();

            return liStates;
        }

        /// <summary>
        /// Links each observed position to its highest-posterior real state; null-copy posteriors
        /// are ignored, so every position gets exactly one link.
        /// </summary>
        public WordAlignedPair MPMAlignment(
            List<int> liObsrv, List<int> liState,
            Matrix<double> mPosterior)
        {
            WordAlignedPair wa = new WordAlignedPair(
                VocabUtils.Untokenize(liObsrv, m_vocabObs),
                VocabUtils.Untokenize(liState, m_vocabSta));

            for (int t = 0; t < liObsrv.Count; ++t)
            {
                int ibest = -1;
                double dBest = double.NegativeInfinity;
                for (int s = 0; s < liState.Count; ++s)
                {
                    if (mPosterior[t, s] > dBest)
                    {
                        dBest = mPosterior[t, s];
                        ibest = s;
                    }
                }
                wa.AddAssoc(
                    new WordAlignedPair.Association(
                    WordAlignedPair.AssociationType.Bidi, t, ibest));
            }
            return wa;
        }

        /// <summary>
        /// Links every (observed, real state) pair whose posterior exceeds m_dPosteriorThreshold; a
        /// position can get none or several links.
        /// </summary>
        public WordAlignedPair PosteriorThresholdAlignment(
            List<int> liObsrv, List<int> liState,
            Matrix<double> mPosterior)
        {
            WordAlignedPair wa = new WordAlignedPair(
                VocabUtils.Untokenize(liObsrv, m_vocabObs),
                VocabUtils.Untokenize(liState, m_vocabSta));
            for (int t = 0; t < liObsrv.Count; ++t)
            {
                for (int s = 0; s < liState.Count; ++s)
                {
                    if (mPosterior[t, s] > m_dPosteriorThreshold)
                    {
                        wa.AddAssoc(new WordAlignedPair.Association(
                            WordAlignedPair.AssociationType.Bidi, t, s));
                    }
                }
            }
            return wa;
        }

        /// <summary>
        /// Adds soft counts from a posterior matrix alone into the aligner's own tables; null
        /// columns fold onto their word for distortion counts (j % length) and onto the null token
        /// for t-table counts.
        /// </summary>
        public void AddFracCountsFromPosteriorMatrix(
            List<int> liObsrv, List<int> liState,
            Matrix<double> mPosterior)
        {
            int iObservedLength = liObsrv.Count;
            int iStateLength = liState.Count;

            for (int j = 0; j < iStateLength * 2; ++j)
            {
                m_idmInit.AddToFractionalCount(0, j % iStateLength, (float)mPosterior[0, j]);
                m_imos.AddToC(liObsrv[0], j < iStateLength ? liState[j] : m_iNullToken, (float)mPosterior[0, j]);
            }

            float[] rg = new float[iStateLength];

            for (int i = 1; i < iObservedLength; ++i)
            {
                for (int j = 0; j < iStateLength * 2; ++j)
                {
                    float p = (float)mPosterior[i, j];

                    // A move into real state j at position i is counted from each previous state k
                    // with the product of the two positions' posteriors, the previous one summed
                    // over k and its null copy.
                    if (p > 0 && j < iStateLength)
                    {
                        for (int k = 0; k < iStateLength; ++k)
                        {
                            float q = (float)(mPosterior[i - 1, k] + mPosterior[i - 1, k + iStateLength]);
                            rg[k] = p * q;
                        }
                        m_idm.BatchAddToFractionalCounts(rg, j, iStateLength);
                    }
                    m_imos.AddToC(liObsrv[i], j < iStateLength ? liState[j] : m_iNullToken, p);
                }
            }

            // End counts use the last position's posteriors, folded the same way.
            int t = iObservedLength - 1;
            for (int s = 0; s < iStateLength * 2; ++s)
            {
                m_idmFinal.AddToFractionalCount(iStateLength - 1, s % iStateLength, (float)mPosterior[t, s]);
            }
        }

        /// <summary>Add fractional counts from a state sequence.</summary>
        public void AddFracCountsFromStateSequence(
            List<int> liObsrv, List<int> liState,
            List<int> liStateSequence,
            double dFrac)
        {
            // Overload counting into the aligner's own distortion tables.
            AddFracCountsFromStateSequence(
                liObsrv, liState, liStateSequence, dFrac,
                m_idmInit, m_idm, m_idmFinal);
        }

        /// <summary>
        /// Adds weight dFrac for one state sequence: initial, steady and final distortion counts
        /// with null copies folded onto their word, one t-table count per observed word (null token
        /// for null copies), and with UseFertilityModel each state word's fertility count, zero
        /// included. Example with state length 2 and sequence [0, 3, 1]: init (0, 0); steady (0, 1)
        /// and (1, 1); the middle word counts against the null token; final (1, 1); fertility 1 for
        /// each state.
        /// </summary>
        private void AddFracCountsFromStateSequence(
            List<int> liObsrv, List<int> liState,
            List<int> liStateSequence,
            double dFrac,
            SimpleDistortionModel dmInit,
            SimpleDistortionModel dmSteady,
            SimpleDistortionModel dmFinal)
        {
            int iObservedLength = liObsrv.Count;
            int iStateLength = liState.Count;
            float fFrac = (float)dFrac;

            List<int> counts = new List<int>(iStateLength);
            for (int i = 0; i < iStateLength; ++i)
            {
                counts.Add(0);
            }

            int sPrev;
            int j = 0;
            {
                int s = liStateSequence[j];
                dmInit.AddToFractionalCount(0, s % iStateLength, fFrac);
                m_imos.AddToC(liObsrv[j], s < iStateLength ? liState[s] : m_iNullToken, fFrac);
                sPrev = s;
                {
                    int tmp = s;
                    if (tmp < iStateLength)
                    {
                        ++counts[tmp];
                    }
                }
            }

            for (int j1 = 1; j1 < liStateSequence.Count; ++j1)
            {
                int s1 = liStateSequence[j1];
                dmSteady.AddToFractionalCount(sPrev % iStateLength, s1 % iStateLength, fFrac);
                m_imos.AddToC(liObsrv[j1], s1 < iStateLength ? liState[s1] : m_iNullToken, fFrac);

                {
                    int tmp = s1;
                    if (tmp < iStateLength)
                    {
                        ++counts[tmp];
                    }
                }
                sPrev = s1;
            }

            dmFinal.AddToFractionalCount(
                iStateLength - 1,
                sPrev % iStateLength,
                fFrac);

            if (UseFertilityModel)
            {
                for (int i = 0; i < iStateLength; ++i)
                {
                    m_fm.AddToFractionalCount(liState[i], counts[i], fFrac);
                }
            }
        }

        /// <summary>Add fractional counts from alpha, beta, and posterior matrices.
        /// Called by AlignAndUpdate().  This is the exact update type.</summary>
        public void AddFracCountsExact(
            List<int> liObsrv, List<int> liState,
            Matrix<double> mAlpha,
            Matrix<double> mBeta,
            Matrix<double> mPosterior,
            Matrix<double> mT,
            Matrix<double> mInitJump,
            Matrix<double> mJump,
            Matrix<double> mFinalJump,
            SimpleDistortionModel dmInit,
            SimpleDistortionModel dmSteady,
            SimpleDistortionModel dmFinal,
            double dLogprob)
        {
            // Exact counts from forward-backward: each real-state posterior becomes a t-table
            // count, and all null columns of a position are summed into one null-token count;
            // initial and final counts add each real state's posterior to its null copy's.
            int iObservedLength = liObsrv.Count;
            int iStateLength = liState.Count;

            for (int i = 0; i < iObservedLength; ++i)
            {
                for (int j = 0; j < iStateLength; ++j)
                {
                    m_imos.AddToC(liObsrv[i], liState[j], (float)mPosterior[i, j]);
                }
                double dNull = 0;
                for (int j = iStateLength; j < iStateLength * 2; ++j)
                {
                    dNull += mPosterior[i, j];
                }
                m_imos.AddToC(liObsrv[i], m_iNullToken, (float)dNull);
            }

            {
                int t = 0;
                for (int s1 = 0; s1 < iStateLength; ++s1)
                {
                    dmInit.AddToFractionalCount(0, s1, (float)(mPosterior[t, s1] + mPosterior[t, s1 + iStateLength]));
                }
            }

            for (int t = 1; t < iObservedLength; ++t)
            {
                // alpha and beta rows are stored divided by scales whose logs sit in column 2n;
                // dNorm restores those scales and divides by the sentence probability, so p below
                // is the posterior of moving from s2 at t-1 into real state s1 at t.
                double dNorm = Math.Exp(mAlpha[t - 1, iStateLength * 2] +
                    mBeta[t, iStateLength * 2] - dLogprob);

                for (int s1 = 0; s1 < iStateLength; ++s1)
                {
                    double pp = mT[t, s1] * mBeta[t, s1] * dNorm;

                    // Moves into null copies are not counted; a null predecessor s2 is folded onto
                    // its word by s2 % length.
                    for (int s2 = 0; s2 < iStateLength * 2; ++s2)
                    {
                        double p = mAlpha[t - 1, s2] * mJump[s2, s1] * pp;
                        dmSteady.AddToFractionalCount(s2 % iStateLength, s1, (float)p);
                    }
                }
            }

            {
                int t = iObservedLength - 1;
                for (int s2 = 0; s2 < iStateLength; ++s2)
                {
                    double p = mPosterior[t, s2] + mPosterior[t, s2 + iStateLength];
                    dmFinal.AddToFractionalCount(iStateLength - 1, s2, (float)p);
                }
            }
        }

        /// <summary>Get a posterior matrix.  Return overall logprob.</summary>
        public double LogprobPosterior(
            List<int> liObsrv, List<int> liState,
            double dSmoothingValue,
            out Matrix<double> mPosterior)
        {
            // Posterior matrix and sentence log probability for one pair under the current model.
            Matrix<double> mAlpha, mBeta, mT, mInitJump, mJump, mFinalJump;
            ComputeLocalMarkovMatrices(
                liObsrv, liState, dSmoothingValue,
                out mT, out mInitJump, out mJump, out mFinalJump);

            return ComputeForwardBackwardPosterior(
                liObsrv, liState, out mAlpha, out mBeta, out mPosterior,
                mT, mInitJump, mJump, mFinalJump);
        }

        /// <summary>Compute the various local alignment matrices</summary>
        public void ComputeLocalMarkovMatrices(
            List<int> liObsrv, List<int> liState, double dSmoothingValue,
            out Matrix<double> mT,
            out Matrix<double> mInitJump,
            out Matrix<double> mJump,
            out Matrix<double> mFinalJump)
        {
            // Builds the per-sentence HMM from the current tables. States 0..n-1 are state words
            // and n..2n-1 their null copies; a null copy keeps the position of its word, so later
            // jumps are measured from there.
            int cObs = liObsrv.Count;
            int cSta = liState.Count;

            double dNullProb = m_dNullProb;
            // -1 selects a null probability of 1/(n + 1); with 4 state words that is 0.2.
            if (m_dNullProb == -1)
            {
                // marginalize over our one parameter
                dNullProb = 1.0 / ((double)cSta + 1.0);
            }

            double dTotalNonNullProb = 1.0 - dNullProb;
            // dSmoothingValue is taken out of every t-table probability and serves as the fill
            // value for all-zero rows.
            double dCleanProb = 1.0 - dSmoothingValue;

            // Get the T-matrix
            mT = new Matrix<double>(cObs, (cSta + 1));
            {
                List<double> ldStateWeights = null;
                // Optional interpolation with BackoffWordModel: each state word gets weight w/(w +
                // Kappa) for its own t-table probability, so w = 3 and Kappa = 1 mix 0.75 of the
                // t-table with 0.25 of the backoff.
                if (Kappa > 0 && StateWeights != null)
                {
                    ldStateWeights = new List<double>();
                    foreach (int iState in liState)
                    {
                        double dWeight = StateWeights(iState);
                        ldStateWeights.Add(dWeight / (dWeight + Kappa));
                    }
                }

                for (int i = 0; i < cObs; ++i)
                {
                    // Column n holds the null token's emission; rows are not normalized, and
                    // dNormalize serves here to detect an all-zero row.
                    double dNormalize = mT[i, cSta] =
                        dCleanProb * m_iwtm.Prob(liObsrv[i], m_iNullToken);
                    for (int j = 0; j < cSta; ++j)
                    {
                        double dProb = dCleanProb * m_iwtm.Prob(liObsrv[i], liState[j]);
                        if (Kappa != 0 && StateWeights != null && BackoffWordModel != null)
                        {
                            double dLambda = ldStateWeights[j];
                            dProb = dLambda * dProb + (1 - dLambda) * BackoffWordModel.Prob(liObsrv[i], liState[j]);
                        }
                        dNormalize += mT[i, j] = dProb;
                    }

                    // A row with zero probability in every column gets dSmoothingValue everywhere,
                    // null column included.
                    if (dNormalize == 0)
                    {
                        mT[i, cSta] = dSmoothingValue;
                        for (int j = 0; j < cSta; ++j)
                        {
                            dNormalize += mT[i, j] = dSmoothingValue;
                        }
                    }
                }
            }

            // Initial jump split between a word and its null copy: a jump probability of 0.5 with
            // null probability 0.3 gives 0.35 and 0.15.
            mInitJump = new Matrix<double>(1, cSta * 2);
            {
                double dInitDenom = m_idmInit.JumpDenominator(0, cSta);
                for (int i = 0; i < cSta; ++i)
                {
                    double dInitJump = m_idmInit.JumpNumerator(0, i, cSta) / dInitDenom;

                    mInitJump[0, i] = dInitJump * dTotalNonNullProb;
                    mInitJump[0, i + cSta] = dInitJump * dNullProb;
                }
            }

            // Get the Jump matrix
            mJump = new Matrix<double>((cSta * 2), (cSta * 2));
            // Rows i and i + n are identical, so leaving a null copy behaves like leaving its
            // word; a null copy is entered only from its own word or from itself, with the null
            // probability, and all real moves are scaled by 1 - null probability.
            for (int i = 0; i < cSta; ++i)
            {
                double dNormalize = 0;

                double dDenom = m_idm.JumpDenominator(i, cSta);
                for (int j = 0; j < cSta; ++j)
                {
                    double dNumer = m_idm.JumpNumerator(i, j, cSta);
                    double d = dTotalNonNullProb * dNumer / dDenom;
                    dNormalize += mJump[i, j] = d;
                    mJump[i + cSta, j] = d;

                    if (i == j)
                    {
                        dNormalize += mJump[i, j + cSta] = dNullProb;
                        mJump[i + cSta, j + cSta] = dNullProb;
                    }
                    else
                    {
                        mJump[i, j + cSta] = 0;
                        mJump[i + cSta, j + cSta] = 0;
                    }
                }
            }

            // Final jump from the last state position, split evenly between each word and its null
            // copy.
            mFinalJump = new Matrix<double>(1, cSta * 2);
            {
                double dNormalize = 0;
                double dDenom = m_idmFinal.JumpDenominator(cSta - 1, cSta);
                for (int j = 0; j < cSta; ++j)
                {
                    double dNumer = m_idmFinal.JumpNumerator(cSta - 1, j, cSta);
                    double d = dNumer / dDenom / 2;

                    dNormalize += mFinalJump[0, j] = d;
                    dNormalize += mFinalJump[0, j + cSta] = d;
                }
            }
        }

        /// <summary>
        /// Computes the local matrices and runs forward-backward, returning the sentence log
        /// probability together with every matrix that count collection needs.
        /// </summary>
        public double AlignStats(
            List<int> liObsrv, List<int> liState,
            double dSmoothingValue,
            out Matrix<double> mAlpha,
            out Matrix<double> mBeta,
            out Matrix<double> mPosterior,
            out Matrix<double> mT,
            out Matrix<double> mInitJump,
            out Matrix<double> mJump,
            out Matrix<double> mFinalJump)
        {
            ComputeLocalMarkovMatrices(
                liObsrv, liState, dSmoothingValue,
                out mT,
                out mInitJump,
                out mJump,
                out mFinalJump);

            return ComputeForwardBackwardPosterior(
                liObsrv, liState, out mAlpha, out mBeta, out mPosterior,
                mT, mInitJump, mJump, mFinalJump);
        }

        /// <summary>
        /// Forward pass, then backward pass with posteriors; the log probability comes from the
        /// backward step.
        /// </summary>
        private double ComputeForwardBackwardPosterior(
            List<int> liObsrv, List<int> liState,
            out Matrix<double> mAlpha,
            out Matrix<double> mBeta,
            out Matrix<double> mPosterior,
            Matrix<double> mT,
            Matrix<double> mInitJump,
            Matrix<double> mJump,
            Matrix<double> mFinalJump)
        {
            int iObsC = liObsrv.Count;
            int iStaC = liState.Count;

            // Forward algorithm
            mAlpha = ComputeForward(iObsC, iStaC, mT, mInitJump, mJump);

            double dNorm;
            ComputeBackwardAndPosterior(iObsC, iStaC, mT, mInitJump, mJump, mFinalJump,
                mAlpha, out mBeta, out mPosterior, out dNorm);

            return dNorm;
        }

        /// <summary>
        /// Sentence log probability from the forward matrix alone: last row times final jump, each
        /// null copy using its word's final value, plus the accumulated log scale in column 2n.
        /// </summary>
        private double ComputeLogprob(
            int iObsC, int iStaC,
            Matrix<double> mAlpha,
            Matrix<double> mFinalJump)
        {
            int iStas = iStaC * 2;

            double dNorm = 0;
            double[] rgd = new double[iStaC * 2];

            int t = iObsC - 1;
            double minnonzero = 1;
            for (int s2 = 0; s2 < iStaC; ++s2)
            {
                double p = (mFinalJump[0, s2]);

                if (p > 0 && p < minnonzero)
                {
                    minnonzero = p;
                }

                dNorm += mAlpha[t, s2] * (p);
                dNorm += mAlpha[t, s2 + iStaC] * (p);
            }

            dNorm = Math.Log(dNorm) + mAlpha[iObsC - 1, iStas];

            return dNorm;
        }

        /// <summary>
        /// Backward pass with scaling and posteriors; like mAlpha, each beta row is divided by a
        /// scale whose running log sits in column 2n, and posteriors are computed against the
        /// unscaled sentence probability so they come out as true probabilities.
        /// </summary>
        private void ComputeBackwardAndPosterior(
            int iObsC, int iStaC,
            Matrix<double> mT,
            Matrix<double> mInitJump, Matrix<double> mJump,
            Matrix<double> mFinalJump,
            Matrix<double> mAlpha,
            out Matrix<double> mBeta,
            out Matrix<double> mPosterior,
            out double fTotalObsProb)
        {
            mBeta = new Matrix<double>(iObsC, (iStaC * 2 + 1));
            int iStas = iStaC * 2;

            fTotalObsProb = 0;
            double[] inprob = new double[iStaC * 2];
            mPosterior = new Matrix<double>(iObsC, (iStaC * 2));

            int t = iObsC - 1;
            double minnonzero = 1;
            for (int s = 0; s < iStaC; ++s)
            {
                double p = mFinalJump[0, s];

                mBeta[t, s] = p;
                mBeta[t, iStaC + s] = p;

                if (p > 0 && p < minnonzero)
                {
                    minnonzero = p;
                }

                fTotalObsProb += mAlpha[t, s] * mBeta[t, s];
                fTotalObsProb += mAlpha[t, s + iStaC] * mBeta[t, s + iStaC];
            }

            fTotalObsProb = Math.Log(fTotalObsProb) + mAlpha[iObsC - 1, iStas];

            double norm = 0;
            for (int s = 0; s < iStaC; ++s)
            {
                // Posterior at the last position: alpha times beta over the sentence probability,
                // with alpha's stored scale taken out of the divisor.
                norm += mPosterior[t, s] = mAlpha[t, s] * mBeta[t, s] /
                    Math.Exp(fTotalObsProb - mAlpha[t, iStas]);

                norm += mPosterior[t, iStaC + s] = mAlpha[t, iStaC + s] * mBeta[t, iStaC + s] /
                    Math.Exp(fTotalObsProb - mAlpha[t, iStas]);


                // inprob holds beta times the emission at t, the factor the step to t-1 multiplies
                // by each jump.
                inprob[s] = mBeta[t, s] = (mBeta[t, s] / minnonzero);
                inprob[iStaC + s] = mBeta[t, iStaC + s] = (mBeta[t, iStaC + s] / minnonzero);

                inprob[s] *= mT[t, s];
                inprob[iStaC + s] *= mT[t, iStaC];

            }
            mBeta[t, iStas] = Math.Log(minnonzero);

            // Backward algorithm
            for (t = iObsC - 2; t >= 0; --t)
            {
                // Scaling divisor: the smallest positive beta in the row, capped at 1, so a row
                // whose values are all at least 1 is left unscaled.
                double normalization = 1.0;
                // First, the pre-null states
                for (int s = 0; s < iStaC * 2; ++s)
                {
                    // For pre-null states:
                    //  a) either we emit t
                    //  b) or state is not changed and no word is emitted

                    double p = 0;

                    // a.
                    for (int s2 = 0; s2 < iStaC; ++s2)
                    {
                        // From state s the next state is any real state or the null copy of s's
                        // word; all other null copies have zero jump probability and are left out.
                        p += (mJump[s, s2]) * inprob[s2];
                    }

                    // b.
                    int s2m = iStaC + s % iStaC;
                    p += (mJump[s, s2m]) * inprob[s2m];

                    mBeta[t, s] = p;

                    if (p > 0 && p < normalization)
                    {
                        normalization = p;
                    }

                    // The posterior uses the unscaled p, so the divisor removes alpha's scale and
                    // the scale of beta's row t+1.
                    mPosterior[t, s] = mAlpha[t, s] * p /
                        Math.Exp(fTotalObsProb - mAlpha[t, iStas] - mBeta[t + 1, iStas]);
                }

                for (int s = 0; s < iStaC * 2; ++s)
                {
                    // Normalize it
                    inprob[s] = mBeta[t, s] = (mBeta[t, s] / normalization);

                    inprob[s] *= mT[t, Math.Min(iStaC, s)];
                }

                // Running log scale: this row's divisor plus those of all later rows.
                mBeta[t, iStas] = (Math.Log(normalization)) + mBeta[t + 1, iStas];
            }
        }

        /// <summary>
        /// Scaled forward pass: each row is divided by its smallest positive entry (capped at 1)
        /// and the running sum of log divisors is kept in column 2n, so a stored value v stands for
        /// v times exp(column 2n). Example: if row 0's smallest positive value is 1e-3, the row is
        /// multiplied by 1000 and column 2n holds about -6.91.
        /// </summary>
        private Matrix<double> ComputeForward(
            int iObsC, int iStaC,
            Matrix<double> mT,
            Matrix<double> mInitJump, Matrix<double> mJump)
        {
            Matrix<double> mAlpha;


            int iStas = iStaC * 2;
            mAlpha = new Matrix<double>(iObsC, (iStaC * 2 + 1));
            double[] prearr = new double[iStaC * 2];

            double minprob = 1;
            for (int s = 0; s < iStaC; ++s)
            {
                double p = mAlpha[0, s] = (mInitJump[0, s]) * mT[0, s];

                if (p > 0 && p < minprob)
                {
                    minprob = p;
                }

                p = mAlpha[0, iStaC + s] = (mInitJump[0, iStaC + s]) *
                    mT[0, iStaC];

                if (p > 0 && p < minprob)
                {
                    minprob = p;
                }
            }

            mAlpha[0, iStas] = Math.Log(minprob);

            for (int s = 0; s < iStaC * 2; ++s)
            {
                prearr[s] = mAlpha[0, s] = (mAlpha[0, s] / minprob);
            }

            for (int t = 1; t < iObsC; ++t)
            {
                // Calculate alphas for the pre-null states
                double minprob3 = 1;
                // Real states can be entered from any state; zero predecessors are skipped.
                for (int s2 = 0; s2 < iStaC; ++s2)
                {
                    double prob = 0;

                    for (int prev = 0; prev < iStaC * 2; ++prev)
                    {
                        double p = prearr[prev];
                        if (p == 0)
                            continue;
                        prob += p * (mJump[prev, s2]);
                    }

                    prob *= (mT[t, s2]);
                    mAlpha[t, s2] = prob;
                    if (prob > 0 && prob < minprob3)
                    {
                        minprob3 = prob;
                    }
                }

                // A null copy is reached only from itself or from its own word.
                for (int s2 = iStaC; s2 < iStaC * 2; ++s2)
                {
                    double p =
                        (prearr[s2] * mJump[s2, s2]) +
                        (prearr[s2 - iStaC] * mJump[s2 - iStaC, s2]);

                    p *= mT[t, iStaC];

                    mAlpha[t, s2] = p;
                    if (p > 0 && p < minprob3)
                    {
                        minprob3 = p;
                    }
                }

                mAlpha[t, iStas] = (Math.Log(minprob3)) + mAlpha[t - 1, iStas];

                // save a copy of this one for computing the next one
                for (int s = 0; s < iStaC * 2; ++s)
                {
                    prearr[s] = mAlpha[t, s] = (mAlpha[t, s] / minprob3);
                }
            }

            return mAlpha;
        }

 
        /// <summary>
        /// Builds the pruned lattice: converts the four matrices to logs in place, runs max forward
        /// and backward passes, scores every arc by its best complete path, and keeps arcs scoring
        /// within the best observed-length times density scores.
        /// </summary>
        public Lattice ComputeLattice(
            int iObsC, int iStaC,
            Matrix<double> mT,
            Matrix<double> mInitJump, Matrix<double> mJump,
            Matrix<double> mFinalJump,
            double density)
        {
            Lattice l = new Lattice();
            l.VisibleWordCount = iObsC;
            l.HiddenWordCount = iStaC;

            // In-place conversion: the caller's matrices hold logs afterwards, and zero entries
            // become negative infinity.
            LogDomain(mT);
            LogDomain(mInitJump);
            LogDomain(mJump);
            LogDomain(mFinalJump);

            var mAlpha = ComputeForwardViterbi(iObsC, iStaC, mT, mInitJump, mJump);
            var mBeta = ComputeBackwardViterbi(iObsC, iStaC, mT, mJump, mFinalJump, mAlpha, out l.BestScore);

            // Keeps the best iObsC times density arc scores; with 10 observed words and density 3
            // that is 30.
            var q = new FixedSizePrioQueue<double>((int)(iObsC * density));

            double bestViterbiAllowed;

            if (iObsC == 1)
            {
                int t = 0;
                for (int s = 0; s < iStaC; ++s)
                {
                    q.Enqueue(mInitJump[0, s] + mT[t, s] + mFinalJump[0, s]);
                    q.Enqueue(mInitJump[0, s + iStaC] + mT[t, iStaC] + mFinalJump[0, s + iStaC]);
                }
            }
            else
            {
                int t = 0;
                for (int s2 = 0; s2 < iStaC; ++s2)
                {
                    q.Enqueue(mInitJump[0, s2] + mT[t, s2] + mBeta[t, s2]);
                    q.Enqueue(mInitJump[0, iStaC + s2] + mT[t, iStaC] + mBeta[t, iStaC + s2]);
                }

                for (t = 1; t < iObsC - 1; ++t)
                {
                    for (int s1 = 0; s1 < iStaC * 2; ++s1)
                    {
                        for (int s2 = 0; s2 < iStaC; ++s2)
                        {
                            q.Enqueue(mAlpha[t - 1, s1] + mJump[s1, s2] + mT[t, s2] + mBeta[t, s2]);
                        }

                        int s2n = s1 % iStaC + iStaC;
                        q.Enqueue(mAlpha[t - 1, s1] + mJump[s1, s2n] + mT[t, iStaC] + mBeta[t, s2n]);
                    }
                }

                t = iObsC - 1;
                for (int s1 = 0; s1 < iStaC * 2; ++s1)
                {
                    for (int s2 = 0; s2 < iStaC; ++s2)
                    {
                        q.Enqueue(mAlpha[t - 1, s1] + mJump[s1, s2] + mT[t, s2] + mFinalJump[0, s2]);
                    }
                    int s2n = s1 % iStaC + iStaC;

                    q.Enqueue(mAlpha[t - 1, s1] + mJump[s1, s2n] + mT[t, iStaC] + mFinalJump[0, s2n]);
                }
            }
            if (q.Count == 0)
            {
                throw new Exception("Queue is empty!");
            }
            if (!q.PeekAtBest().IsFinite())
            {
                throw new Exception("best path is not finite!");
            }
            // The cutoff is the worst kept score minus a small margin, so arcs tied with it pass.
            bestViterbiAllowed = q.PeekAtWorst() - .00001;
            // If the worst kept score is not finite, the cutoff drops to just below the lowest
            // finite score in the queue, found by popping best-first until a non-finite score
            // appears.
            if (!bestViterbiAllowed.IsFinite())
            {
                bestViterbiAllowed = q.PeekAtBest() - .00001;
                while (q.Count > 0)
                {
                    double d = q.PopBest();
                    if (!d.IsFinite())
                        break;
                    bestViterbiAllowed = d - .00001;
                }
            }

            // Arcs are added position by position, keeping them in the order the arc-order sweeps
            // in RenormalizeLattice depend on.
            var arcs = new List<Arc>();
            if (iObsC == 1)
            {
                int i = 0;
                for (int j = 0; j < iStaC; ++j)
                {
                    double d = mInitJump[0, j] + mT[i, j] + mFinalJump[0, j];
                    if (d >= bestViterbiAllowed)
                        arcs.Add(new Arc
                        {
                            Obsrv = i,
                            StatePrev = -1,
                            StateCur = j,
                            OrigScore = d,
                            OrigViterbiScore = d,
                        });
                    d = mInitJump[0, j + iStaC] + mT[i, iStaC] + mFinalJump[0, j + iStaC];
                    if (d >= bestViterbiAllowed)
                        arcs.Add(new Arc
                        {
                            Obsrv = i,
                            StatePrev = -1,
                            StateCur = j + iStaC,
                            OrigScore = d,
                            OrigViterbiScore = d,
                        });
                }
            }
            else
            {
                // First-position arcs keep initial jump plus emission as OrigScore, middle arcs
                // keep only jump plus emission, and last-position arcs add the final jump.
                int i = 0;
                for (int j = 0; j < iStaC; ++j)
                {
                    double d = mInitJump[0, j] + mT[i, j] + mBeta[i, j];
                    if (d >= bestViterbiAllowed)
                        arcs.Add(new Arc
                        {
                            Obsrv = i,
                            StatePrev = -1,
                            StateCur = j,
                            OrigScore = mInitJump[0, j] + mT[i, j],
                            OrigViterbiScore = d,
                        });
                    d = mInitJump[0, iStaC + j] + mT[i, iStaC] + mBeta[i, iStaC + j];
                    if (d >= bestViterbiAllowed)
                        arcs.Add(new Arc
                        {
                            Obsrv = i,
                            StatePrev = -1,
                            StateCur = iStaC + j,
                            OrigScore = mInitJump[0, iStaC + j] + mT[i, iStaC],
                            OrigViterbiScore = d,
                        });
                }

                for (i = 1; i < iObsC - 1; ++i)
                {
                    for (int j = 0; j < iStaC * 2; ++j)
                    {
                        for (int k = 0; k < iStaC; ++k)
                        {
                            double d = mAlpha[i - 1, j] + mJump[j, k] + mT[i, k] + mBeta[i, k];
                            if (d >= bestViterbiAllowed)
                                arcs.Add(new Arc
                                {
                                    Obsrv = i,
                                    StatePrev = j,
                                    StateCur = k,
                                    OrigScore = mJump[j, k] + mT[i, k],
                                    OrigViterbiScore = d,
                                });
                        }
                        // The null move from j goes only to the null copy of j's word.
                        int k1 = j % iStaC + iStaC;
                        double d1 = mAlpha[i - 1, j] + mJump[j, k1] + mT[i, iStaC] + mBeta[i, k1];
                        if (d1 >= bestViterbiAllowed)
                            arcs.Add(new Arc
                            {
                                Obsrv = i,
                                StatePrev = j,
                                StateCur = k1,
                                OrigScore = mJump[j, k1] + mT[i, iStaC],
                                OrigViterbiScore = d1,
                            });
                    }

                }

                i = iObsC - 1;
                for (int j = 0; j < iStaC * 2; ++j)
                {
                    for (int k = 0; k < iStaC; ++k)
                    {
                        if (mAlpha[i - 1, j] + mJump[j, k] + mT[i, k] + mFinalJump[0, k] >= bestViterbiAllowed)
                            arcs.Add(new Arc
                            {
                                Obsrv = i,
                                StatePrev = j,
                                StateCur = k,
                                OrigScore = mJump[j, k] + mT[i, k] + mFinalJump[0, k],
                            });
                    }
                    int k1 = j % iStaC + iStaC;
                    if (mAlpha[i - 1, j] + mJump[j, k1] + mT[i, iStaC] + mFinalJump[0, k1] >= bestViterbiAllowed)
                        arcs.Add(new Arc
                        {
                            Obsrv = i,
                            StatePrev = j,
                            StateCur = k1,
                            OrigScore = mJump[j, k1] + mT[i, iStaC] + mFinalJump[0, k1],
                        });
                }
            }

            l.Arcs = arcs;
            l.DesiredDensity = density;
            l.DesiredArcCount = (int)(density * iObsC);

            RenormalizeLattice(l, RenormalizationAlgorithm.PerState);
            return l;
        }

        /// <summary>
        /// Assigns node ids to (position, state) pairs and fills RenormalizedScore; the start node
        /// is the pair (-1, -1), which is also the source of every first-position arc since those
        /// have StatePrev -1.
        /// </summary>
        private void RenormalizeLattice(Lattice l, RenormalizationAlgorithm alg)
        {
            var atomizer = new Atomizer<Common.Collections.Pair<int, int>>();

            var dead = atomizer[new Common.Collections.Pair<int, int>(-1, -1)];
            l.StartState = dead;
            var fs = new Dictionary<int, bool>();

            foreach (Arc ai in l.Arcs)
            {
                Common.Collections.Pair<int, int> s_prev = new Common.Collections.Pair<int, int>(ai.Obsrv - 1, ai.StatePrev);
                Common.Collections.Pair<int, int> s_cur = new Common.Collections.Pair<int, int>(ai.Obsrv, ai.StateCur);

                ai.FromState = atomizer[s_prev];
                ai.ToState = atomizer[s_cur];

                if (ai.Obsrv == l.VisibleWordCount - 1)
                {
                    fs[ai.ToState] = true;
                }
            }

            l.FinalStates = new List<int>(fs.Keys).ToArray();
            l.StateCount = atomizer.Count;

            switch (alg)
            {
                case RenormalizationAlgorithm.None:

                    foreach (Arc ai in l.Arcs)
                    {
                        ai.RenormalizedScore = ai.OrigScore;
                    }

                    break;

                // PerState: subtracts from each arc the MathExt.SoftMax of all arc scores leaving
                // its source node, so a node's outgoing scores are normalized against each other.
                case RenormalizationAlgorithm.PerState:

                    double[] statescore = new double[l.StateCount];
                    MyMath.Fill(statescore, double.NegativeInfinity);

                    foreach (Arc ai in l.Arcs)
                    {
                        if (!ai.OrigScore.IsFinite())
                        {
                            throw new Exception("OrigScore score is not finite!");
                        }
                        statescore[ai.FromState] = MathExt.SoftMax(statescore[ai.FromState], ai.OrigScore);
                    }

                    foreach (Arc ai in l.Arcs)
                    {
                        if (!statescore[ai.FromState].IsFinite())
                        {
                            throw new Exception("State score is not finite!");
                        }
                        ai.RenormalizedScore = ai.OrigScore - statescore[ai.FromState];
                        if (!ai.RenormalizedScore.IsFinite())
                        {
                            throw new Exception("RenormalizedScore score is not finite!");
                        }
                    }

                    break;

                // Expectations: a forward sweep in arc order and a backward sweep in reverse
                // order, then each arc scored by its path total relative to the start node's
                // backward score; both sweeps rely on arcs being sorted by position.
                case RenormalizationAlgorithm.Expectations:

                    double[] partialscore = new double[l.StateCount];
                    double[] backwardscore = new double[l.StateCount];
                    MyMath.Fill(partialscore, double.NegativeInfinity);
                    MyMath.Fill(backwardscore, double.NegativeInfinity);

                    partialscore[dead] = 0;

                    foreach (int f in l.FinalStates)
                    {
                        backwardscore[f] = 0;
                    }

                    for (int i = 0; i < l.Arcs.Count; ++i)
                    {
                        var ai = l.Arcs[i];
                        partialscore[ai.ToState] = MathExt.SoftMax(
                            partialscore[ai.ToState], partialscore[ai.FromState] + ai.OrigScore);
                    }

                    for (int i = l.Arcs.Count - 1; i >= 0; --i)
                    {
                        var ai = l.Arcs[i];
                        backwardscore[ai.FromState] = MathExt.SoftMax(
                            backwardscore[ai.FromState], backwardscore[ai.ToState] + ai.OrigScore);
                    }

                    var total = backwardscore[dead];

                    foreach (Arc ai in l.Arcs)
                    {
                        ai.RenormalizedScore = partialscore[ai.FromState] + ai.OrigScore + backwardscore[ai.ToState] - total;
                    }

                    break;

                // DividePartitionEqually: the start node's backward total is split evenly across
                // observed words and subtracted from every arc.
                case RenormalizationAlgorithm.DividePartitionEqually:

                    double[] bs = new double[l.StateCount];
                    MyMath.Fill(bs, double.NegativeInfinity);

                    foreach (int f in l.FinalStates)
                    {
                        bs[f] = 0;
                    }

                    for (int i = l.Arcs.Count - 1; i >= 0; --i)
                    {
                        var ai = l.Arcs[i];
                        bs[ai.FromState] = MathExt.SoftMax(
                            bs[ai.FromState], bs[ai.ToState] + ai.OrigScore);
                    }

                    {
                        var totalPerWord = bs[dead];
                        totalPerWord /= l.VisibleWordCount;

                        foreach (Arc ai in l.Arcs)
                        {
                            ai.RenormalizedScore = ai.OrigScore - totalPerWord;
                        }
                    }


                    break;

                default:
                    throw new NotImplementedException("Unknown renormalization algorithm " + alg);
            }
        }

        /// <summary>
        /// Replaces each entry by its natural log, in place.
        /// </summary>
        private void LogDomain(Matrix<double> mT)
        {
            for (int i = 0; i < mT.Rows; ++i)
            {
                for (int j = 0; j < mT.Cols; ++j)
                {
                    mT[i, j] = Math.Log(mT[i, j]);
                }
            }
        }

        /// <summary>Compute Viterbi forward matrix.</summary>
        private Matrix<double> ComputeForwardViterbi(
            int iObsC, int iStaC,
            Matrix<double> mT,
            Matrix<double> mInitJump, Matrix<double> mJump)
        {
            // Log-domain max version of ComputeForward without scaling; null copies are again
            // reachable only from themselves or their word.
            Matrix<double> mAlpha = new Matrix<double>(iObsC, iStaC * 2);

            for (int s = 0; s < iStaC; ++s)
            {
                mAlpha[0, s] = mInitJump[0, s] + mT[0, s];
                mAlpha[0, iStaC + s] = mInitJump[0, iStaC + s] + mT[0, iStaC];
            }

            for (int t = 1; t < iObsC; ++t)
            {
                // Calculate alphas for the pre-null states
                for (int s = 0; s < iStaC; ++s)
                {
                    double prob = double.NegativeInfinity;

                    for (int prev = 0; prev < iStaC * 2; ++prev)
                    {
                        prob = Math.Max(prob, mAlpha[t - 1, prev] + mJump[prev, s]);
                    }

                    prob = prob + mT[t, s];
                    mAlpha[t, s] = prob;
                }

                for (int s = iStaC; s < iStaC * 2; ++s)
                {
                    double prob = Math.Max(
                        mAlpha[t - 1, s] + mJump[s, s],
                        mAlpha[t - 1, s - iStaC] + mJump[s - iStaC, s]);

                    prob = prob + mT[t, iStaC];
                    mAlpha[t, s] = prob;
                }
            }

            return mAlpha;
        }

        /// <summary>Compute the maximum path through any point in the lattice.</summary>
        private Matrix<double> ComputeBackwardViterbi(
            int iObsC, int iStaC,
            Matrix<double> mT,
            Matrix<double> mJump, Matrix<double> mFinalJump,
            Matrix<double> mAlpha,
            out double fBestPath)
        {
            // mBeta[t, s] is the best log score from state s at t to the end, counting emissions
            // after t and the final jump; fBestPath is the best complete path.
            Matrix<double> mBeta = new Matrix<double>(iObsC, iStaC * 2);

            fBestPath = double.NegativeInfinity;

            int t = iObsC - 1;
            for (int s = 0; s < iStaC; ++s)
            {
                double p = mFinalJump[0, s];

                mBeta[t, s] = p;
                mBeta[t, iStaC + s] = p;

                fBestPath = Math.Max(
                    fBestPath,
                    Math.Max(
                        mAlpha[t, s] + p,
                        mAlpha[t, s + iStaC] + p));
            }

            for (t = iObsC - 2; t >= 0; --t)
            {
                for (int s = 0; s < iStaC * 2; ++s)
                {
                    double p = double.NegativeInfinity;
                    for (int s2 = 0; s2 < iStaC; ++s2)
                    {
                        p = Math.Max(
                            p,
                            (mJump[s, s2]) + mT[t + 1, s2] + mBeta[t + 1, s2]
                        );
                    }

                    int s2n = iStaC + s % iStaC;
                    p = Math.Max(
                        p,
                        (mJump[s, s2n]) + (mT[t + 1, iStaC]) + mBeta[t + 1, s2n]
                    );

                    mBeta[t, s] = p;
                }
            }

            return mBeta;
        }

        //----------------------------------------------------------
        public static bool IsPositive(double d)
        {
            // True only for finite values that are zero or above.
            return !double.IsNaN(d) && !double.IsInfinity(d) && d >= 0;
        }

        public static bool IsValidProb(double d)
        {
            // Allows 0.01 of slack on either side of [0, 1], so 1.005 passes and 1.02 does not.
            return !double.IsNaN(d) && !double.IsInfinity(d) && d >= -.01 && d <= 1.01;
        }

        public Common.Text.Vocab ObsrvVocab
        {
            get { return m_vocabObs; }
        }

        public Common.Text.Vocab StateVocab
        {
            get { return m_vocabSta; }
        }

        public enum RenormalizationAlgorithm
        {
            None,
            PerState,
            DividePartitionEqually,
            Expectations,
        };

        public UpdateType UpdateType
        {
            get { return m_ut; }
            set { m_ut = value; }
        }

        public AlignmentType AlignmentType
        {
            get { return m_at; }
            set { m_at = value; }
        }

        public double PosteriorThreshold
        {
            get { return m_dPosteriorThreshold; }
            set { m_dPosteriorThreshold = value; }
        }

        /// <summary>
        /// Per-state-word weight for backoff interpolation in ComputeLocalMarkovMatrices, used
        /// together with Kappa and BackoffWordModel.
        /// </summary>
        public System.Func<int, double> StateWeights;
        public double Kappa;
        public IWordTranslationModel BackoffWordModel;

        /// <summary>
        /// After ComputeHMM or LoadBinary this and TModel return the same object.
        /// </summary>
        public ITTableStorage TCounts
        {
            get { return m_imos; }
        }

        public IWordTranslationModel TModel
        {
            get { return m_iwtm; }
        }

        public SimpleDistortionModel InitialStateDistribution
        {
            get { return m_idmInit; }
        }

        public SimpleDistortionModel JumpDistribution
        {
            get { return m_idm; }
        }

        public SimpleDistortionModel FinalStateDistribution
        {
            get { return m_idmFinal; }
        }

        /// <summary>
        /// Replacing the fertility model also changes what SaveBinary writes and what ComputeHMM
        /// casts to FeaturizedFertilityModel.
        /// </summary>
        public IFertilityModel FertilityModel
        {
            get { return m_fm; }
            set { m_fm = value; }
        }

        //-------------------------------------
        protected Common.Text.Vocab m_vocabObs;
        protected Common.Text.Vocab m_vocabSta;

        /// <summary>
        /// Vocabulary id of the null word in the t-table; null-copy emissions and counts use it.
        /// </summary>
        protected int            m_iNullToken;
        protected UpdateType     m_ut;
        protected AlignmentType  m_at;

        protected ITTableStorage m_imos;
        protected IWordTranslationModel m_iwtm;
        protected SimpleDistortionModel  m_idm;
        protected SimpleDistortionModel  m_idmInit;
        protected SimpleDistortionModel  m_idmFinal;

        /// <summary>
        /// Turns on fertility factors in Gibbs sampling and fertility counting and renormalization
        /// during training.
        /// </summary>
        public bool UseFertilityModel;
        protected IFertilityModel m_fm;

    }
}
