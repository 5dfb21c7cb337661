using System;

namespace Common.MT.PhraseExtraction
{
    /// <summary>
    /// Interface for Dryad sorting
    /// </summary>
    public interface IDryadSort
    {
        /// <summary>
        /// Interface to set sorting key
        /// </summary>
        /// <param name="sKeyEnum"></param>
        void SetSortingKey(object sKeyEnum);

        /// <summary>
        /// Interface to implement aggregator
        /// </summary>
        /// <param name="other"></param>
        void AggregateMe(object other);
    }


    /// <summary>
    /// Invariants that we must guarantee for Dryad sorting:
    /// 1. TranslationRule is IComparable
    /// 2. TranslationRule is IDryadSort
    /// 3. Key Sorter public variable in TranslationRule = string
    /// 4. Pair Key, TranslationRule allocated
    /// </summary>
    public enum EnumSortKey
    {
        /// <summary>
        /// Members take implicit values from 0 in declaration order, so inserting or reordering
        /// changes their numbers and the default, pair.
        /// </summary>
        pair,
        source,
        target,
        target_bar,
        p1,
        ipair,
        iJpoint,
        totalprob_s,
        totalprob_t
    }
}
