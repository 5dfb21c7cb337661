/*
 * Declares the grammar a binary parser queries. Preterminal, unary and binary productions are
 * looked up by child label, either alone or together with a span and token list. Unary productions
 * can also be found by parent, and any production by id. A fitted production joins two child
 * labels, and properties report symbols and sizes. A collector adds productions and holds a root.
 */
using System.Collections.Generic;
using Common.Text;

namespace Common.Parsing
{
    public interface IBinaryGrammar
    {
        IList<Production> PreterminalProductions(int iChildTerminal, int iLeft, int iRight, IList<int> iToks);
        IList<Production> PreterminalProductions(int iChildTerminal);
        Production[] UnaryProductions(int iChildLabel, int iLeft, int iRight, IList<int> iToks);
        Production[] UnaryProductions(int iChildLabel);
        Production[] UnaryProductionsFromParent(int iParentLabel);
        Production[] BinaryProductionsFromLeft(int iLeftChildLabel, int iLeft, int iRight, IList<int> iToks);
        Production[] BinaryProductionsFromLeft(int iLeftChildLabel);
        Production[] BinaryProductionsFromRight(int iRightChildLabel, int iLeft, int iRight, IList<int> iToks);
        Production[] BinaryProductionsFromRight(int iRightChildLabel);
        Production GetProduction(int iProductionID);
        Production ConstructFittedProduction(int iLeftChildLabel, int iRightChildLabel);
        void CleanUp();
        int TopSymbol { get; }
        int FittedSymbol { get; }
        double FittedWeight { get; }
        int MaxNonterm { get; }
        int MaxProdID { get; }
        IVocab Vocab { get; }
        bool ForceSingleUnary { get; }
    }

    public interface IGrammarCollector
    {
        /// <summary>
        /// Add returns an int, the same kind of id that GetProduction takes.
        /// </summary>
        int Add(Production p);
        Production GetProduction(int iProdId);
        int Root { get; set; }
    }
}
