/*
 * Carries one extracted phrase pair; WritePhrase counts it as 1/Denominator.
 */
namespace Common.MT.DiscPhrases
{
    public class RawPhrasePair
    {
        public string Source;
        public string Target;
        public string Alignment;
        public int Denominator;
    }
}
