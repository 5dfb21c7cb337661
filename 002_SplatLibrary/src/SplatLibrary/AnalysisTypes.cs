using System.Collections.Generic;

namespace Microsoft.Research.Nlp
{
    /// <summary>
    /// Sentences of the input, each with its tokens; offsets and lengths count characters of the input.
    /// </summary>
    public class Tokenization : List<Tokenization.Sentence>
    {
        public class Sentence
        {
            public int Offset;
            public int Len;
            public List<TokenInfo> Tokens = new List<TokenInfo>();
        }

        public class TokenInfo
        {
            public string RawToken;
            public string NormalizedToken;
            public int Offset;
            public int Len;
        }
    }

    /// <summary>
    /// The words of a sentence in order; Parent is the 1-based index of the head word, 0 for the root.
    /// </summary>
    public class DependencyTree : List<DependencyTree.DependencyNode>
    {
        public class DependencyNode
        {
            public string Word;
            public string Tag;
            public int Parent;
        }
    }

    /// <summary>
    /// The mentions that refer to one entity.
    /// </summary>
    public class CoReferenceChain : List<CoReferenceChain.CoReferenceNode>
    {
        public class CoReferenceNode
        {
            public int Sentence;
            public int StartTokenOffset;
            public int LengthInTokens;
        }
    }
}
