/*
 * Trains two HMM word aligners over one parallel corpus, one aligning source words to target words
 * and one the reverse, and uses them to align files. PairHMM runs Model 1 estimation in both
 * directions from a uniform start and writes both tables. It then builds an HMM aligner on each
 * table and calls PairedIterate once per HMM iteration. Each PairedIterate pass computes
 * per-sentence posterior matrices in both directions and combines them with MixPosteriorMatrices,
 * so each direction's fractional counts reflect the other direction. It then renormalizes the
 * distributions of both aligners. PairedAlignFile reuses the same posterior step to write combined
 * alignments.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Common;
using Common.Text;
using Common.Utils;
using Common.Collections;

using Common.LinearAlgebra;
using Common.IO;
using Common.MT.ITG;

namespace Common.MT.WordAlignment
{
    public class PairedHMMAligner
    {
        /// <summary>
        /// Returns the aligners as (fore, back). Fore observes lines of sSourceFile, while back is
        /// built from the same two files with their roles swapped; fThreshold feeds both Model 1
        /// estimation and table writing, and threads is used only by Model 1.
        /// </summary>
        public static Pair<HMMAligner, HMMAligner> PairHMM(string sSourceFile, string sTargetFile, string sOutputForeFile, string sOutputBackFile, int iM1Iterations, int iHMMIterations, float fThreshold, bool fExtractPhrases, int threads)
        {
            using (Timer t0 = new Timer("Paired HMM alignment"))
            {
                // Corpus files are named by appending ".corpus" to each output path, so an output
                // "out.fore" gets "out.fore.corpus".
                string sCorpusForeFile = sOutputForeFile + ".corpus";
                string sCorpusBackFile = sOutputBackFile + ".corpus";

                // build the first fore m1 table
                IWordTranslationModel twmforeold = new UniformWordTranslationModel();
                ModelOneCorpus mocFore = new ModelOneCorpus(sSourceFile, sTargetFile, sCorpusForeFile);
                ITTableStorage tsForeNew = new BinarySearchTTableStorage(mocFore);
                IWordTranslationModel twmforenew = (IWordTranslationModel)tsForeNew;

                // build the first back m1 table
                IWordTranslationModel twmbackold = new UniformWordTranslationModel();
                // Swapping the file arguments gives the back corpus the target language as its
                // source vocabulary.
                ModelOneCorpus mocBack = new ModelOneCorpus(sTargetFile, sSourceFile, sCorpusBackFile);
                ITTableStorage tsBackNew = new BinarySearchTTableStorage(mocBack);
                IWordTranslationModel twmbacknew = (IWordTranslationModel)tsBackNew;

                for (int i = 1; i <= iM1Iterations; i++)
                {
                    using ( Timer t2 = new Timer("iteration "+i) )
                    {
                        // Each Compute call re-estimates the storage from the model passed as old;
                        // the two returned values are the log probabilities logged below.
                        double fore = ModelOneCompute.Compute(twmforeold, tsForeNew, mocFore.Pairs(), mocFore.SourceVocab, mocFore.TargetVocab, fThreshold, 0, threads);
                        double back = ModelOneCompute.Compute(twmbackold, tsBackNew, mocBack.Pairs(), mocBack.SourceVocab, mocBack.TargetVocab, fThreshold, 0, threads);

                        Logger.WriteLine("Logprob : {0} // {1}", fore, back);

                        // Replace the old model with the new one
                        twmforeold = twmforenew;
                        twmbackold = twmbacknew;
                    }
                }

 	            // The tables are written after Model 1 and before any HMM iteration, so the files
 	            // hold Model 1 estimates.
 	            using ( Timer t2 = new Timer("Writing fore m1 table"))
 		            using ( StreamWriter sw = new StreamWriter(sOutputForeFile) )
 		 	            ModelOne.WriteModel(sw, twmforenew, mocFore, fThreshold);

                using (Timer t3 = new Timer("Writing back m1 table"))
 		            using ( StreamWriter sw = new StreamWriter(sOutputBackFile) )
 		 	            ModelOne.WriteModel(sw, twmbacknew, mocBack, fThreshold);

                // The same storage object is passed both as table storage and as translation
                // model, so HMM training starts from the Model 1 estimates.
                HMMAligner foreAligner = new HMMAligner(mocFore.SourceVocab, mocFore.TargetVocab, tsForeNew, twmforenew, mocFore.NullToken);
                // Both aligners get identical settings; fertility is off, so PairedIterate skips
                // the fertility recompute.
                foreAligner.UseFertilityModel = false;
                foreAligner.UpdateType = UpdateType.Exact;
                foreAligner.AlignmentType = AlignmentType.Viterbi;
                
                HMMAligner backAligner = new HMMAligner(mocBack.SourceVocab, mocBack.TargetVocab, tsBackNew, twmbacknew, mocBack.NullToken);
                backAligner.UseFertilityModel = false;
                backAligner.UpdateType = UpdateType.Exact;
                backAligner.AlignmentType = AlignmentType.Viterbi;

                for (int i = 1; i <= iHMMIterations; i++)
                {
                    using (Timer t3 = new Timer("HMM iteration " + i))
                    {
                        // One call makes a full pass over the corpus and updates both aligners in
                        // place.
                        Pair<double, double> ld = PairedIterate(sSourceFile, sTargetFile, fThreshold, foreAligner, backAligner);
                        Logger.WriteLine("Logprob : {0} // {1}", ld.First, ld.Second);
                    }
                }

                return new Pair<HMMAligner, HMMAligner>(foreAligner, backAligner);
            }
        }


        public static void TT()
        {
            TreebankToker.TokenizeWithBackpointers("@SampleUser_Fans mandei 15 SMS  !!!  :(");
        }

        /***************************
         *                          *
         *    ALIGNMENT PROCEDURES  *
         *                          *
         ***************************/

        public static void PairedAlignFile(string sSrcFile, string sTgtFile, string sOutfile,
                                           double dSmoothingValue,
                                           HMMAligner haFore, HMMAligner haBack,
                                           bool fExtractPhrases)
        {
            int iPair = 0;
            double ldlogpfore = 0, ldlogpback = 0;
            using ( StreamWriter swAlign = new StreamWriter(sOutfile) )
            {
                // Source and target lines are paired by position.
                foreach (Pair<string, string> ssPair in PairEnum<string, string>.E(FileEnum.GetLines(sSrcFile), FileEnum.GetLines(sTgtFile)))
                {
                    iPair++;
                    if (iPair % 100 == 0)
                    {
                        Logger.WriteLine("Pair {0}", iPair);
                        Logger.Flush();
                    }

                    // Fore observations are source words and its states target words; the back
                    // direction below tokenizes the same two lines with roles reversed.
                    List<int> liSrcFore = new List<int>(VocabUtils.Tokenize(ssPair.First, haFore.ObsrvVocab));
                    List<int> liTgtFore = new List<int>(VocabUtils.Tokenize(ssPair.Second, haFore.StateVocab));
                    Matrix<double> mPost;
                    // As the loops below read it, mPost has one row per source word and twice as
                    // many columns as target words.
                    double d = haFore.LogprobPosterior(liSrcFore, liTgtFore, dSmoothingValue, out mPost);
                    ldlogpfore += d;

                    List<int> liSrcBack = new List<int>(VocabUtils.Tokenize(ssPair.Second, haBack.ObsrvVocab));
                    List<int> liTgtBack = new List<int>(VocabUtils.Tokenize(ssPair.First, haBack.StateVocab));
                    Matrix<double> mPostBack;
                    double dd = haBack.LogprobPosterior(liSrcBack, liTgtBack, dSmoothingValue, out mPostBack);
                    ldlogpback += dd;

                    // Each MPM alignment uses its own direction's unmixed posterior, unlike
                    // training, where the posteriors are mixed first.
                    WordAlignedPair wap1 = haFore.MPMAlignment(liSrcFore, liTgtFore, mPost);
                    WordAlignedPair wap2 = haBack.MPMAlignment(liSrcBack, liTgtBack, mPostBack);

                    // Back links are merged into the fore pair before the bidirectional
                    // associations are computed, and one alignment is written per line pair.
                    wap1.AddBackwards(wap2);
                    wap1.ComputeBidiAssocs();
                    wap1.WriteAlignment(swAlign);

                    // The chart is sized by sentence lengths and is handed to the pruning only
                    // when phrases are extracted.
                    ItgChart<double> dc = new ItgChart<double>(liSrcFore.Count, liTgtFore.Count, 1, 0);
                    // m1 collapses the posterior to one column per target word plus one final
                    // column.
                    Matrix<double> m1 = new Matrix<double>(liSrcFore.Count, liTgtFore.Count + 1);


                    for ( int i = 0; i < liSrcFore.Count; i++ )
                    {
                        for ( int j = 0; j < liTgtFore.Count; j++ )
                        {
                            m1[i, j] = mPost[i, j];
                        }

                        // Columns T through 2T-1 are summed into the last column of m1; with three
                        // target words, columns 3, 4 and 5 add into m1[i, 3].
                        double x = 0;
                        for ( int k = liTgtFore.Count; k < liTgtFore.Count * 2; k++ )
                        {
                            x += mPost[i, k];
                        }
                        m1[i, liTgtFore.Count] = x;
                    }

                    // m2 adds a heading row and column: row 0 holds target words with "[NULL]"
                    // over the summed column, and column 0 holds source words.
                    Matrix<string> m2 = new Matrix<string>(m1.Rows + 1, m1.Cols + 1);
                    m2[0, 0] = "";
                    m2[0, liTgtFore.Count + 1] = "[NULL]";

                    for ( int i = 0; i < liSrcFore.Count; i++ )
                        m2[i + 1, 0] = haFore.ObsrvVocab[liSrcFore[i]];
                    for ( int j = 0; j < liTgtFore.Count; j++ )
                        m2[0, j + 1] = haFore.StateVocab[liTgtFore[j]];

                    for ( int i = 0; i < m1.Rows; i++ )
                        for ( int j = 0; j < m1.Cols; j++ )
                            m2[i + 1, j + 1] = m1[i, j].ToString("0.000");

                    // Pruning uses thresholds 0.01 and 1e-99 on the collapsed fore matrix only.
                    if ( fExtractPhrases )
                        TicTacToePruning.PruneOneWay(m1, 0.01, 1e-99, dc, false);

                    // The same collapse for the back direction: rows are target words and columns
                    // are source words plus the summed column.
                    Matrix<double> m3 = new Matrix<double>(liSrcBack.Count, liTgtBack.Count + 1);
                    for ( int i = 0; i < liSrcBack.Count; i++ )
                    {
                        for ( int j = 0; j < liTgtBack.Count; j++ )
                        {
                            m3[i, j] = mPostBack[i, j];
                        }

                        double z = 0;
                        for ( int k = liTgtBack.Count; k < liTgtBack.Count * 2; k++ )
                        {
                            z += mPostBack[i, k];
                        }
                        m3[i, liTgtBack.Count] = z;
                    }

                    Matrix<string> m4 = new Matrix<string>(m3.Rows + 1, m3.Cols + 1);
                    m4[0, 0] = "";
                    m4[0, liTgtBack.Count + 1] = "[NULL]";

                    for ( int i = 0; i < liSrcBack.Count; i++ )
                        m4[i + 1, 0] = haBack.ObsrvVocab[liSrcBack[i]];
                    for ( int j = 0; j < liTgtBack.Count; j++ )
                        m4[0, j + 1] = haBack.StateVocab[liTgtBack[j]];

                    for ( int i = 0; i < m3.Rows; i++ )
                        for ( int j = 0; j < m3.Cols; j++ )
                            m4[i + 1, j + 1] = m3[i, j].ToString("0.000");
                }
            }
        }

        /// <summary>
        /// Writes source tokens i..j and target tokens k..l, both ranges inclusive, separated by "
        /// |||"; i=0, j=1 writes the first two source words.
        /// </summary>
        public static void PrintPhrase(StreamWriter swPhrases, List<int> liSrcFore, List<int> liTgtFore, Vocab vocab, Vocab vocab_5, int i, int j, int k, int l)
        {
            for ( int x = i; x <= j; x++ )
                swPhrases.Write(" {0}", vocab[liSrcFore[x]]);
            swPhrases.Write(" |||");
            for ( int y = k; y <= l; y++ )
                swPhrases.Write(" {0}", vocab_5[liTgtFore[y]]);
            swPhrases.WriteLine();
        }

        /***************************
         *                          *
         *    PAIRED ITERATE        *
         *                          *
         ***************************/

        public static Pair<double, double> PairedIterate(string sSourceFile, string sTargetFile,
                                                         double dSmoothingValue,
                                                         HMMAligner haFore, HMMAligner haBack)
        {
            // Both count tables are cleared before any pair of this pass adds counts.
            haFore.TCounts.ClearLambdaC();
            haBack.TCounts.ClearLambdaC();

            int iPair = 0;
            double ldlogp = 0, ldlogpb = 0;
            foreach (Pair<string, string> pair in
                PairEnum<string, string>.E(FileEnum.GetLines(sSourceFile), FileEnum.GetLines(sTargetFile)))
            {
                iPair++;
                if (iPair % 100 == 0)
                {
                    Logger.WriteLine("Pair {0}", iPair);
                    Logger.Flush();
                }
                List<int> lisrc = new List<int>(VocabUtils.Tokenize(pair.First, haFore.ObsrvVocab));
                // An empty sentence on either side is logged and skipped before any posterior is
                // computed; both tests tokenize with the fore vocabularies.
                if ( lisrc.Count == 0 )
                {
                    Logger.WriteLine("Empty source sentence at pair {0}; skipping.", iPair);
                    continue;
                }
                List<int> litgt = new List<int>(VocabUtils.Tokenize(pair.Second, haFore.StateVocab));
                if ( litgt.Count == 0 )
                {
                    Logger.WriteLine("Empty target sentence at pair {0}; skipping.", iPair);
                    continue;
                }
                try
                {
                    Matrix<double> mPost;
                    List<int> liSrcFore = new List<int>(VocabUtils.Tokenize(pair.First, haFore.ObsrvVocab));
                    List<int> liTgtFore = new List<int>(VocabUtils.Tokenize(pair.Second, haFore.StateVocab));
                    // Log probabilities are added as soon as they are computed, so a pair rejected
                    // by the checks below still counts toward the returned totals.
                    double dlogp = haFore.LogprobPosterior(liSrcFore, liTgtFore, dSmoothingValue, out mPost);
                    ldlogp += dlogp;

                    Matrix<double> mPostBack;
                    List<int> liSrcBack = new List<int>(VocabUtils.Tokenize(pair.Second, haBack.ObsrvVocab));
                    List<int> liTgtBack = new List<int>(VocabUtils.Tokenize(pair.First, haBack.StateVocab));
                    double dlogpb = haBack.LogprobPosterior(liSrcBack, liTgtBack, dSmoothingValue, out mPostBack);
                    ldlogpb += dlogpb;

                    // Each fore row must sum to 1 within 0.05 over all 2T columns; a throw here is
                    // caught below, and that pair adds no counts.
                    for ( int i = 0; i < liSrcFore.Count; i++ )
                    {
                        double dSum = 0;
                        for ( int j = 0; j < liTgtFore.Count * 2; j++ )
                            dSum += mPost[i, j];

                        if ( Math.Abs(1 - dSum) > 0.05 )
                            throw new Exception("bad fore posterior " + dSum);
                    }
                    for ( int i = 0; i < liSrcBack.Count; i++ )
                    {
                        double dSum = 0;
                        for ( int j = 0; j < liTgtBack.Count * 2; j++ )
                            dSum += mPostBack[i, j];

                        if ( Math.Abs(1 - dSum) > 0.05 )
                            throw new Exception("bad back posterior " + dSum);
                    }

                    // Check that the posterior probs are valid
                    PairedHMMAligner.CheckPosterior(mPost, true);
                    PairedHMMAligner.CheckPosterior(mPostBack, true);

                    // Mixing rewrites both matrices in place; it must follow the sum checks,
                    // because mixed rows no longer sum to 1.
                    PairedHMMAligner.MixPosteriorMatrices(liSrcFore.Count, liTgtFore.Count, mPost, mPostBack);

                    // Check that the mixed post probs are valid
                    PairedHMMAligner.CheckPosterior(mPost, false);
                    // After mixing, only the validity of each entry is checked.
                    PairedHMMAligner.CheckPosterior(mPostBack, false);

                    // Counts are drawn from the mixed matrices, so each direction is trained on
                    // posteriors agreed with the other.
                    haFore.AddFracCountsFromPosteriorMatrix(liSrcFore, liTgtFore, mPost);
                    haBack.AddFracCountsFromPosteriorMatrix(liSrcBack, liTgtBack, mPostBack);

                }
                catch (Exception e)
                {
                    // The pair is logged by its position and skipped; the pass goes on with the
                    // next pair.
                    Logger.WriteLine("Exception on line {0}: {1}", iPair, e.ToString());
                }
            }

            ((ITTableStorage2)haFore.TCounts).ComputeNormalizedProbsFromCounts(0, haFore.ObsrvVocab.Count);
            haFore.InitialStateDistribution.RecomputeProbs();
            haFore.JumpDistribution.RecomputeProbs();
            haFore.FinalStateDistribution.RecomputeProbs();
            // The fertility model is recomputed only when enabled.
            if ( haFore.UseFertilityModel )
                haFore.FertilityModel.RecomputeProbs();

            ((ITTableStorage2)haBack.TCounts).ComputeNormalizedProbsFromCounts(0, haBack.ObsrvVocab.Count);
            haBack.InitialStateDistribution.RecomputeProbs();
            haBack.JumpDistribution.RecomputeProbs();
            haBack.FinalStateDistribution.RecomputeProbs();
            if ( haBack.UseFertilityModel )
                haBack.FertilityModel.RecomputeProbs();

            // Returns the summed log probabilities as (fore, back).
            return new Pair<double, double>(ldlogp, ldlogpb);
        }


        /// <summary>
        /// Throws on the first entry failing IsValidProb; when fCheckSum is true, it also throws on
        /// any row whose sum is more than 0.01 from 1.
        /// </summary>
        public static void CheckPosterior(Matrix<double> m, bool fCheckSum)
        {
            for ( int i = 0; i < m.Rows; i++ )
            {
                double dSum = 0;
                for ( int j = 0; j < m.Cols; j++ )
                {
                    if ( !HMMAligner.IsValidProb(m[i, j]) )
                        throw new Exception("bad post prob -- " + m[i, j]);
                    dSum += m[i, j];
                }
                if ( fCheckSum && Math.Abs(1 - dSum) > 0.01 )
                    throw new Exception("post probs don't sum to 1 -- " + dSum);
            }
        }

        /// <summary>
        /// mForePost has source rows and 2×target columns, and mBackPost has target rows and
        /// 2×source columns. The upper half of each row holds the columns that PairedAlignFile
        /// labels [NULL].
        /// </summary>
        public static void MixPosteriorMatrices(int iSourceWords, int iTargetWords,
                                                Matrix<double> mForePost, Matrix<double> mBackPost)
        {
            // prodO[j] multiplies (1 - fore posterior) over all source words for target j; fore
            // posteriors of 0.8 and 0.5 give 0.2 × 0.5 = 0.1.
            double[] prodO = new double[iTargetWords];
            for ( int j = 0; j < iTargetWords; j++ )
            {
                double p = 1;
                for ( int i = 0; i < iSourceWords; i++ )
                    p *= (1 - mForePost[i, j]);
                prodO[j] = p;
            }
            // prodI[i] does the same for source word i, using the back posteriors.
            double[] prodI = new double[iSourceWords];
            for ( int i = 0; i < iSourceWords; i++ )
            {
                double p = 1;
                for ( int j = 0; j < iTargetWords; j++ )
                    p *= (1 - mBackPost[j, i]);
                prodI[i] = p;
            }

            // The upper columns of each back row j are scaled by prodO[j], the fore product
            // computed for that target word.
            if ( iSourceWords > 0 )
                for ( int j = 0; j < iTargetWords; j++ )
                    for ( int i = iSourceWords; i < iSourceWords * 2; i++ )
                        mBackPost[j, i] *= prodO[j];

            // Likewise, the upper columns of each fore row i are scaled by prodI[i].
            if ( iTargetWords > 0 )
                for ( int i = 0; i < iSourceWords; i++ )
                    for ( int j = iTargetWords; j < iTargetWords * 2; j++ )
                        mForePost[i, j] *= prodI[i];

            // Both products were taken from the unmixed values, so they must be built before this
            // loop overwrites the link cells. Each link cell becomes the product of both
            // directions; fore 0.8 and back 0.5 give 0.4 in both matrices.
            for ( int i = 0; i < iSourceWords; i++ )
            {
                for ( int j = 0; j < iTargetWords; j++ )
                {
                    double prod = mForePost[i, j] * mBackPost[j, i];
                    mForePost[i, j] = mBackPost[j, i] = prod;
                }
            }
        }
    }
}
