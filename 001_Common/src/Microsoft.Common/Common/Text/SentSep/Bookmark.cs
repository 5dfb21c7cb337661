namespace Common.Text.SentSep
{
    /// <summary>
    /// The state of SentenceFinder saved at a point it may return to.
    /// </summary>
    public class Bookmark
    {
        public bool Set;
        public int Words;
        public int WordChars;
        public int NonSpaceChars;
        public Token Token;
        public Token PrevToken;
        public Token PrevPrevToken;
        public GroupTracker GroupTracker;
        public QuoteTracker QuoteTracker;
    }
}
