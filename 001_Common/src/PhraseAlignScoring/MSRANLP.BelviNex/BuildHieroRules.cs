/*
 * Builds the final hierarchical rule file from a parallel corpus and its word alignment.
 * ToExtractHieroRules can first sample the three parallel inputs through ReduceFileSize. It then
 * sets fixed temporary table names on the shared GV and runs rule extraction, word translation
 * probability estimation and phrase rule probability estimation in that order, each built on the
 * same GV. Finally the scored source-to-target rule file is moved to GV.finalHieroRuleFile, and
 * temporary and sampled files are removed unless GV.isKeepTmpFiles is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BelviNex;

namespace BelviNex
{
  
    class BuildHieroRules
    {
        private GV GV;

        public BuildHieroRules(GV _gv)
        {
            GV = _gv;
        }

        /// <summary>
        /// scale down train file as needed
        /// </summary>
        public void ToExtractHieroRules()
        {
            string subSrcFileName = GV.SrcText;
            string subTarFileName = GV.TarText;
            string subAlignFileName = GV.AlignTableFile;
            // A ratio of exactly 1.0 uses the full inputs unchanged; any other value writes
            // sampled copies named after the ratio, e.g. ratio 0.25 gives the source copy
            // GV.SrcText + ".0.25".
            if (GV.HieroExtractionRatio != 1.0f)
            {
                subSrcFileName = GV.SrcText + "." + GV.HieroExtractionRatio;
                subTarFileName = GV.TarText + "." + GV.HieroExtractionRatio;
                subAlignFileName = GV.AlignTableFile + "." + GV.HieroExtractionRatio;


                List<string> inFiles = new List<string>();
                List<string> outFiles = new List<string>();
                inFiles.Add(GV.SrcText);
                inFiles.Add(GV.TarText);
                inFiles.Add(GV.AlignTableFile);
                outFiles.Add(subSrcFileName);
                outFiles.Add(subTarFileName);
                outFiles.Add(subAlignFileName);
                ReduceFileSize(inFiles, outFiles);
            }

            // These names are stored on GV before the steps below are constructed, since each step
            // is handed this same GV.
            GV.wordTransTableC2E = "TempS2T.ws.txt";
            GV.wordTransTableE2C = "TempT2S.ws.txt";
            GV.PhraseC2EFile = "TempS2T.Rule.txt";
            GV.PhraseE2CFile = "TempT2S.Rule.txt";
            ElnoRo.RuleExtraction ruleExt = new ElnoRo.RuleExtraction(GV);
            ruleExt.ParallelExtractRules(subSrcFileName, subTarFileName, subAlignFileName);

            WordTransProbEstimate wordTransEst = new WordTransProbEstimate(GV);
            wordTransEst.ComputeWordProb();

            PhrRuleProbEstimate phrRuleEst = new PhrRuleProbEstimate(GV);
            phrRuleEst.ComputePhraseProb();

            if (!GV.isKeepTmpFiles)
            {
                // The source-to-target .Score file is not deleted here because it is moved to the
                // final rule file next.
                System.IO.File.Delete(GV.PhraseE2CFile + ".Score");
                System.IO.File.Delete(GV.SysPath + GV.wordTransTableC2E);
                System.IO.File.Delete(GV.SysPath + GV.wordTransTableE2C);
                System.IO.File.Delete(GV.PhraseC2EFile);
                System.IO.File.Delete(GV.PhraseE2CFile);
            }


            // File.Move fails if the destination exists, so any earlier rule file is removed
            // first.
            if (System.IO.File.Exists(GV.finalHieroRuleFile)) { System.IO.File.Delete(GV.finalHieroRuleFile); }

            System.IO.File.Move(System.IO.Path.Combine(GV.SysPath, GV.PhraseC2EFile) + ".Score", GV.finalHieroRuleFile);

            // Sampled copies exist only when the ratio differs from 1.0, so the original inputs
            // are never deleted here.
            if (!GV.isKeepTmpFiles && GV.HieroExtractionRatio != 1.0f )
            {
                System.IO.File.Delete(subSrcFileName);
                System.IO.File.Delete(subTarFileName);
                System.IO.File.Delete(subAlignFileName);
            }
            // After a successful move this path no longer exists, and File.Delete does nothing for
            // a missing file.
            System.IO.File.Delete(System.IO.Path.Combine(GV.SysPath, GV.PhraseC2EFile) + ".Score");
        }

        /// <summary>
        /// Samples the same random subset of lines from parallel files so they stay line-aligned:
        /// each iteration reads one line from every input and writes either all of them or none.
        /// </summary>
        private void ReduceFileSize(List<string> inputFile, List<string> outFile)
        {
            if (inputFile == null || outFile == null || inputFile.Count == 0 || inputFile.Count != outFile.Count)
            {
                Console.Error.WriteLine("Note: File sampling fails !!!");
                return;
            }
            Console.Error.WriteLine("Sampling training data with ration of {0} when building hierarchical rules ...", GV.HieroExtractionRatio);

            // Every output uses the encoding detected for the first input, while each input is
            // read with its own detected encoding.
            Encoding EncOfFirstFile = FileEncoding.GetFileEncoding(inputFile[0], GV.defaultEncoding);
            
            System.IO.StreamReader[] inFile = new System.IO.StreamReader[inputFile.Count];
            FileWriter[] outFIle = new FileWriter[outFile.Count];

            for (int i = 0; i < inputFile.Count; i++)
            {
                inFile[i] = new System.IO.StreamReader(inputFile[i], FileEncoding.GetFileEncoding(inputFile[i], GV.defaultEncoding));
                outFIle[i] = new FileWriter(outFile[i], false, EncOfFirstFile);
            }

            ulong count = 0;
            // Seed 1 makes the sample identical across runs with the same ratio.
            Random rn = new Random(1);
            string[] lineRead = new string[inputFile.Count];
            // Only the first file decides when to stop, so extra lines in the other files are
            // never read.
            while (!(inFile[0].EndOfStream))
            {
                count++;
                for (int i = 0; i < inputFile.Count; i++)
                {
                    lineRead[i] = inFile[i].ReadLine();
                }

                // NextDouble returns a value in [0, 1), so a ratio of 0.3 keeps about 30% of lines
                // and a ratio of 1 or more keeps every line.
                if (rn.NextDouble() <= GV.HieroExtractionRatio)
                {
                    for (int i = 0; i < outFile.Count; i++)
                    {
                        outFIle[i].WriteLine(lineRead[i]);
                    }
                }
            }

            for (int i = 0; i < outFile.Count; i++)
            {
                inFile[i].Close();
                outFIle[i].Close();
            }
        }
    }
}
