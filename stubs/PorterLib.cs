// Stand-in for PorterLib.PorterStemmer, the outside Porter stemmer of the PorterStemmer analyzer (not available): hands
// each word on to the Snowball Porter stemmer of the NuGet package Lucene.Net.Analysis.Common.
namespace PorterLib
{
    /// <summary>
    /// Porter's suffix-stripping stemmer: "running" becomes "run", "easily" becomes "easili".
    /// </summary>
    public class PorterStemmer
    {
        private Lucene.Net.Tartarus.Snowball.Ext.PorterStemmer m_stemmer;

        public void Init()
        {
            m_stemmer = new Lucene.Net.Tartarus.Snowball.Ext.PorterStemmer();
        }

        public string StemWord(string word)
        {
            m_stemmer.SetCurrent(word);
            m_stemmer.Stem();
            return m_stemmer.Current;
        }
    }
}
