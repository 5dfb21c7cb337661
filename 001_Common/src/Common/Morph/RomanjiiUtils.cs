using System.Collections.Generic;
using Common.Collections;

namespace Common.Morph
{
    /// <summary>
    /// Helpers for the hand-written transliteration tables.
    /// </summary>
    public static class RomanjiiUtils
    {
        /// <summary>
        /// One pair per row of a two-column table.
        /// </summary>
        public static IEnumerable<Pair<T, T>> PairsFrom2DArray<T>(T[,] table)
        {
            for (int i = 0; i < table.GetLength(0); i++)
                yield return new Pair<T, T>(table[i, 0], table[i, 1]);
        }
    }
}
