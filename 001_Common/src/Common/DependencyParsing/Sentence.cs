/*
 * Represents a sentence as a list of tokens, and converts a phrase-structure tree through DepTree
 * into tokens plus a parent array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Parsing;
using Common.Collections;

namespace Common.DependencyParsing
{
    public class Sentence : List<Sentence.Token>
    {
        public string RawInput;

        public Sentence() { }

        public static Pair<Sentence, int[]> FromTree(ParseTree pt)
        {
            var depTree = new DepTree(pt);
            Sentence s = new Sentence();
            s.AddRange(depTree.Nodes.Select(n =>
                new Token()
                {
                    Index = n.Index + 1,
                    Word = n.token,
                    PartOfSpeech = n.POS
                }));

            // The parent array has one more slot than there are tokens: slot 0 is the root with
            // parent -1 and token i sits at slot i+1, matching the 1-based Index given to each
            // token.
            int[] parents = new int[s.Count + 1];
            parents[0] = -1;
            for (int i = 0; i < depTree.Nodes.Count; i++)
            {
                parents[i+1] = depTree[i].parentIndex;
            }
            return new Pair<Sentence,int[]>(s, parents);
        }

        public class Token
        {
            public Range<int> TokenCharSpan;
            public int Index;
            public String Word;
            public String NormalizedWord;
            public String PartOfSpeech;
            public String GoldPartOfSpeech;
            public String Lemma;
            public List<Token> Pieces;
        }
    }
}
