/*
 * Builds count-of-count tables from a phrase count file and turns raw phrase-pair counts into
 * discounted counts, using absolute, Good-Turing or modified Good-Turing discounting as chosen by
 * ParamPhraseExtraction.DiscountType. The constructor reads each line once. It fills
 * CountsOfCounts and, when LengthBasedDiscount is set, CountsOfCountsWithLength. For modified
 * Good-Turing it then derives MidifiedDiscountValue from those tables. ComputeDiscountedCount
 * later fetches the neighbouring counts of counts through getCountsOfCounts for each phrase count.
 * The tables are allocated only for the two Good-Turing types, and only those types read them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;

using Common.IO;
using Common.Text;
using Common.Utils;
using Common.Collections;

namespace Common.MT.PhraseExtraction
{
    /// <summary>
    /// This class implement count discounting for phrase table scoring
    /// </summary>
    [Serializable]
    public class CountDiscounting
    {
        /*
         * Variables to store the counts of counts
         */
        public int[] CountsOfCounts;
        /// <summary>
        /// The key is (count, length), where length is the token count of the field between the
        /// first and second dividers; the dictionary exists only when LengthBasedDiscount is true.
        /// </summary>
        public Dictionary<Pair<int, int>, int> CountsOfCountsWithLength;
        public double MidifiedDiscountValue; // Modified GT discount value is calculated from count of counts 

        private ParamPhraseExtraction m_param;

        public CountDiscounting(string CountsFile, ParamPhraseExtraction Param)
        {
            m_param = Param;

            if (Param.DiscountType == PhraseDiscountingType.GTDiscount ||
                Param.DiscountType == PhraseDiscountingType.ModifiedGTDiscount)
            {
                // The count itself is the index, so DiscountLimit + 1 slots cover counts 0 through
                // DiscountLimit; larger counts are not tallied.
                CountsOfCounts = new int[Param.DiscountLimit + 1];
                if (Param.LengthBasedDiscount)
                {
                    CountsOfCountsWithLength = new Dictionary<Pair<int, int>, int>();
                }

                // With no counts file the tables stay all zero and MidifiedDiscountValue keeps its
                // default of 0.
                if (!string.IsNullOrEmpty(CountsFile))
                {
                    foreach (string line in FileEnum.GetLinesMaybeGZ(CountsFile, new UTF8Encoding(false)))
                    {
                        // Here we assume:
                        //     ||| num-of-lhs-words num-of-rhs-words [others] ||| count1
                        // or
                        //     ||| num-of-lhs-words num-of-rhs-words [others] ||| pos ||| count1
                        int pos1 = FindDivider(line);
                        // Each search starts 5 characters past the previous divider, the length of
                        // " ||| ", so the same divider is not found twice.
                        int pos2 = FindDivider(line, pos1 + 5);
                        int pos3 = FindDivider(line, pos2 + 5);
                        int pos4 = FindDivider(line, pos3 + 5);

                        // A line needs at least four dividers, each starting at or after the end
                        // of the one before; a missing or overlapping divider aborts the whole
                        // load.
                        if (pos1 < 0 || pos2 - pos1 - 5 < 0 || pos3 - pos2 - 5 < 0 || pos4 - pos3 - 5 < 0)
                        {
                            Logger.WriteLine("WARNING: Failed to parse: {0}", line);
                            throw new Exception("Failed to parse: " + line);
                        }

                        int pos5 = -1;
                        if (Param.UseSyntaxNGram)
                        {
                            pos5 = FindDivider(line, pos4 + 5);

                            if (pos5 - pos4 - 5 < 0 || pos5 < 0)
                            {
                                throw new Exception("Failed to parse: " + line);
                            }
                        }

                        // For "a b ||| c d e ||| x ||| y ||| 3 7" the field between the first two
                        // dividers is "c d e", giving length 3.
                        int length = WhitespaceTokenize.TokenCount(line.Substring(pos1 + 5, pos2 - pos1 - 5));

                        // The count is the first space-separated token after the last expected
                        // divider, so "3 7" in the example yields 3; non-numeric text makes
                        // int.Parse throw.
                        int count = int.Parse(
                            line.Substring((Param.UseSyntaxNGram ? pos5 : pos4) + 5).Split(' ')[0],
                            CultureInfo.InvariantCulture);
                        // With DiscountLimit 5, the example line increments CountsOfCounts[3] and
                        // the (3, 3) entry.
                        if (count <= Param.DiscountLimit)
                        {
                            CountsOfCounts[count]++;

                            if (m_param.LengthBasedDiscount)
                            {
                                Pair<int, int> key = new Pair<int, int>(count, length);
                                if (!CountsOfCountsWithLength.ContainsKey(key))
                                {
                                    CountsOfCountsWithLength[key] = 0;
                                }
                                CountsOfCountsWithLength[key]++;
                            }
                        }
                    }

                    if (Param.DiscountType == PhraseDiscountingType.ModifiedGTDiscount)
                    {
                        // This runs only after every line is tallied, because the value depends on
                        // the final counts of 1 and 2.
                        ComputeModifiedDiscount();
                    }
                }
            }

            Logger.Write("Initialized Phrase Table Discounting with:  {0} ", m_param.DiscountType.ToString());
            if (m_param.DiscountType == PhraseDiscountingType.AbsoluteDiscount)
            {
                Logger.WriteLine("AbsDiscountValue = {0}", m_param.AbsoluteDiscount);
            }
            if (m_param.DiscountType == PhraseDiscountingType.GTDiscount ||
                m_param.DiscountType == PhraseDiscountingType.ModifiedGTDiscount)
            {
                Logger.WriteLine("DiscountLimit = {0}, LengthBasedDiscount = {1}",
                    m_param.DiscountLimit, m_param.LengthBasedDiscount);
            }
        }

        /// <summary>
        /// Compute modified discount value
        /// </summary>
        public void ComputeModifiedDiscount()
        {
            // D = n1 / (n1 + 2 * n2); with n1 = 100 and n2 = 50 this gives 100 / 200 = 0.5.
            MidifiedDiscountValue = (double)CountsOfCounts[1] / ((double)CountsOfCounts[1] +
                2 * (double)CountsOfCounts[2]);
        }

        /// <summary>
        /// Compute a discounted count
        /// </summary>
        /// <param name="count">count</param>
        /// <param name="length">length is necessary because count of counts with length are
        /// stored</param>
        /// <returns>discounted count</returns>
        public double ComputeDiscountedCount(int count, int length)
        {
            // Absolute discounting subtracts a fixed amount and needs no counts of counts.
            if (m_param.DiscountType == PhraseDiscountingType.AbsoluteDiscount)
            {
                return (count - m_param.AbsoluteDiscount);
            }

            if (m_param.DiscountType == PhraseDiscountingType.GTDiscount ||
                m_param.DiscountType == PhraseDiscountingType.ModifiedGTDiscount)
            {
                int CountofCount, NextCountOfCount;
                getCountsOfCounts(count, length, out CountofCount, out NextCountOfCount);

                if (m_param.DiscountType == PhraseDiscountingType.GTDiscount)
                {
                    // Under plain Good-Turing, counts at or above the limit are returned
                    // unchanged.
                    if (count >= m_param.DiscountLimit)
                    {
                        return count;
                    }
                    // c* = (c + 1) * n(c+1) / n(c); with c = 1, n1 = 100 and n2 = 50 this is 2 *
                    // 0.5 = 1.0.
                    return (count + 1) * ((double)NextCountOfCount / (double)CountofCount);
                }
                else
                {
                    // This subtracts D times the Good-Turing ratio: with the numbers above, 1 - 2
                    // * 0.5 * 0.5 = 0.5. There is no cutoff here, so large counts use the clamped
                    // counts of counts from getCountsOfCounts.
                    return (count - (count + 1) * MidifiedDiscountValue *
                        ((double)NextCountOfCount / (double)CountofCount));
                }
            }

            // Any other discount type leaves the count as it is.
            return count;
        }

        private int FindDivider(string s)
        {
            return FindDivider(s, 0);
        }

        /// <summary>
        /// Returns the index of the first " ||| " at or after iPos, or -1; passing -1 carries a
        /// previous miss forward.
        /// </summary>
        private int FindDivider(string s, int iPos)
        {
            if (iPos == -1)
            {
                return -1;
            }
            for (int i = iPos; i < s.Length - 5; ++i)
            {
                if (s[i] == ' ' && s[i + 1] == '|' && s[i + 2] == '|' && s[i + 3] == '|' && s[i + 4] == ' ')
                {
                    return i;
                }
            }
            return -1;
        }

        private void getCountsOfCounts(int count, int length, out int CountofCount, out int NextCountOfCount)
        {
            // Clamping to DiscountLimit - 1 keeps MyNextCount inside the array; with DiscountLimit
            // 5, a count of 9 reads slots 4 and 5.
            int MyCount = Math.Min(count, m_param.DiscountLimit - 1);
            int MyNextCount = MyCount + 1;

            CountofCount = CountsOfCounts[MyCount];
            NextCountOfCount = CountsOfCounts[MyNextCount];

            if (m_param.LengthBasedDiscount)
            {
                Pair<int, int> key1 = new Pair<int, int>(MyCount, length);
                Pair<int, int> key2 = new Pair<int, int>(MyNextCount, length);

                // Length-specific values are used only when both neighbours exist for this length;
                // otherwise the global counts read above stand.
                if (CountsOfCountsWithLength.ContainsKey(key1) &&
                    CountsOfCountsWithLength.ContainsKey(key2))
                {
                    CountofCount = CountsOfCountsWithLength[key1];
                    NextCountOfCount = CountsOfCountsWithLength[key2];
                }
            }
        }
    }
}
