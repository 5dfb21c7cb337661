/*
 * Declares a split grammar that returns, for an int id, a production exposing its sub-productions.
 */
using System.Collections.Generic;

namespace Common.Parsing.SplitMerge
{
    public interface ISplitGrammar
    {
        ISplitProd GetISplitProd(int id);
    }

    public interface ISplitProd
    {
        IEnumerable<SubProd> SubProds { get; }
    }
}
