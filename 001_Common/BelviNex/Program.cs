using System;
using System.Globalization;
using System.IO;

namespace BelviNex
{
    /// <summary>
    /// The toolkit's start: reads GV from "-name value" switches, converts a Redmond .wa file if one is given, builds
    /// the phrase table (or, with -ToBuildPhrTable false, the hierarchical rules) from -SrcText/-TarText/-AlignTableFile,
    /// and screens the result against -devFileForScreen when -IsScreenByDevdata is set.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Returns 1 when the switches are rejected or an IOException escapes, otherwise 0.
        /// </summary>
        internal static int Main(string[] args)
        {
            // Invariant culture on this and new threads keeps number parsing and formatting in the
            // table files independent of the machine locale.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            GV gv = new GV();
            if (!gv.SetParameters(args))
                return 1;
            try
            {
                if (gv.RedmondWAFile != "")
                    new ParseRedmondWA(gv).Redmond2BeltatecWA(gv.RedmondWAFile, gv.SrcText, gv.TarText, gv.AlignTableFile);
                if (gv.SrcText != "" && gv.ToBuildPhrTable)
                {
                    new ExtractingPhrase(gv).ParallelExtractPhraseTable();
                    new WordTransProbEstimate(gv).ComputeWordProb();
                    new PhrRuleProbEstimate(gv).ComputePhraseProb();
                    new FilterController(gv).ToProcessTable(Path.Combine(gv.SysPath, gv.PhraseC2EFile) + ".Score", gv.finalPhraseTable);
                    if (!gv.isKeepTmpFiles)
                    {
                        File.Delete(Path.Combine(gv.SysPath, gv.PhraseC2EFile) + ".Score");
                        // These two paths are joined by plain concatenation, unlike the .Score
                        // path, so SysPath needs its trailing separator here.
                        File.Delete(gv.SysPath + gv.wordTransTableC2E);
                        File.Delete(gv.SysPath + gv.wordTransTableE2C);
                    }
                }
                else if (gv.SrcText != "")
                    new BuildHieroRules(gv).ToExtractHieroRules();
                // Screening runs after either branch, and also when no source text was given.
                new ScreenPhrRuleTable(gv).GetLimitTable(args);
            }
            catch (IOException e)
            {
                Console.Error.WriteLine("Error: " + e.Message);
                return 1;
            }
            return 0;
        }
    }
}
