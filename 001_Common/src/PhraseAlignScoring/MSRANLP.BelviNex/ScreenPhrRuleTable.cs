/*
 * Filters a phrase table or hierarchical rule table down to the entries relevant to a development
 * set, driven by a command-line style argument list.
 */
using System;



namespace BelviNex
{
    class ScreenPhrRuleTable
    {
        private GV GV;

        public ScreenPhrRuleTable(GV _gv)
        {
            GV = _gv;
        }

        /// <summary>
        /// Extract sub phrase dictionary which are used to translate source sentences.
        /// </summary>
        public void GetLimitTable(string argstr)
        {
            // A null string does nothing; otherwise arguments are split on single spaces only, so
            // no argument can contain a space.
            if (argstr == null) { return; }
            string[] args = argstr.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
            GetLimitTable(args);
        }

        public void GetLimitTable(string[] args)
        {
            // Parameters are applied to the shared GV first, and a failure stops here with nothing
            // screened.
            if (!GV.SetParameters(args)) { return; }
            if (GV.IsScreenByDevdata == true)
            {
                ScreenCoreEntries csce = new ScreenCoreEntries(GV);
                if (GV.ToBuildPhrTable)
                {
                    csce.SelectCoreItemSet(GV.finalPhraseTable, GV.devFileForScreen, false, GV.screenedOutputFile);
                }
                else
                {
                    
                    // The third argument is true only here, when the hierarchical rule file is
                    // screened instead of the phrase table.
                    csce.SelectCoreItemSet(GV.finalHieroRuleFile, GV.devFileForScreen, true, GV.screenedOutputFile);
                }
            }
        }
    }
}
