/*
 * Declares a rule-extraction callback taking an id and three file paths, and a struct of four int
 * span bounds.
 */
namespace ElnoRo
{
    internal delegate void ExtractRuleDelegate(int id, string srcFile, string trgFile, string aliFile);

    internal struct PhrasePair
    {
        public int ssi;
        public int sei;
        public int tsi;
        public int tei;
    }
}
