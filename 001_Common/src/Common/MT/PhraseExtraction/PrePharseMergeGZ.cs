/*
 * Follows one source/target pair over "source ||| target ||| alignment" lines, adding up its total
 * count and keeping the alignment that arrived with the largest single count. A caller creates it
 * from the first line and feeds it each next line until UpdateThisPhrase reports a different pair.
 */
namespace Common.MT.PhraseExtraction
{
    using System;

    using Common.IO;
    using Common.MachineLearning;
    using Common.MT.PhrasalDecoder;
    using Common.Text;
    using Common.Utils;

    public class PhrasePairInfo
    {
        public static string[] s_Delimiter = new string[] { OnePhrasePair.Div };

        public string[] SourceWords;
        public string[] TargetWords;
        public string SourcePhrase;
        public string TargetPhrase;

        public string MostCommonAlignment;
        public int MostCommonAlignmentCount = 0;
        public int Count = 0;

        public PhrasePairInfo()
        {
        }

        public PhrasePairInfo(string s, int iCount)
        {
            // The line needs at least three divider-separated columns. Phrases are split into
            // words on single spaces.
            string[] items = s.Split(s_Delimiter, StringSplitOptions.None);

            this.SourcePhrase = items[0];
            this.TargetPhrase = items[1];
            this.SourceWords = this.SourcePhrase.Split(' ');
            this.TargetWords = this.TargetPhrase.Split(' ');

            this.MostCommonAlignment = items[2];
            this.MostCommonAlignmentCount = iCount;
            this.Count = iCount;
        }

        public bool UpdateThisPhrase(string s, int iCount)
        {
            string[] items = s.Split(s_Delimiter, StringSplitOptions.None);
            if (items[0].Equals(this.SourcePhrase) && items[1].Equals(this.TargetPhrase))
            {
                this.Count += iCount;
                // Because the test is strict, an alignment whose count only ties the best keeps
                // the alignment seen earlier.
                if (iCount > this.MostCommonAlignmentCount)
                {
                    this.MostCommonAlignmentCount = iCount;
                    this.MostCommonAlignment = items[2];
                }

                return true;
            }

            // Nothing changes for a different pair, so the caller can start a new object for that
            // line.
            return false;
        }
    }
}
