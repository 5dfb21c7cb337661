/*
 * Builds extractive summaries by greedily picking sentences whose non-stopword words are frequent.
 * Word scores are relative frequencies over non-stopword tokens. A sentence scores the sum of its
 * word scores divided by its word count raised to the length penalty. After a sentence is picked,
 * its words' scores are squared, which lowers any score below 1, and the remaining candidates are
 * rescored and resorted. Summarize takes word scores from the sentences themselves, while
 * SummarizeMultiple takes them from a background set and gives each list its own copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;

// Summarize sentences

namespace Microsoft.Research.Nlp.Analyzers
{
    public class SBSummarizer
    {
        private int i_sumsize;
        /// <summary>
        /// Exponent on a sentence's word count: 0 leaves scores as plain sums, and 1 turns them
        /// into averages.
        /// </summary>
        private double d_lengthpenalty;
        /// <summary>
        /// Looked up with the lowercased word, so only lowercase entries can match.
        /// </summary>
        private HashSet<string> di_stopwords;
        private ScoreSorter scoreSorter;

        /// <summary>
        /// Words are split on single spaces only, so tabs and newlines stay inside words.
        /// </summary>
        private char[] blank = new char[] { ' ' };

        public SBSummarizer(int i_initSumsize, double d_initLengthPenalty, IEnumerable<string> stopwords)
        {
            this.i_sumsize = i_initSumsize;
            this.d_lengthpenalty = d_initLengthPenalty;
            this.scoreSorter = new ScoreSorter();
            this.di_stopwords = new HashSet<string>(stopwords);
        }

        public List<string> Summarize(List<string> li_sentences)
        {
            var di_wordscores = GetCounts(li_sentences);
            return FillSummary(li_sentences, di_wordscores);
        }

        public List<List<string>> SummarizeMultiple(List<string> li_sentences_background, List<List<string>> li_sentencelists_tosum)
        {
            var li_summaries = new List<List<string>>();
            var di_wordscores_bg = GetCounts(li_sentences_background);
            Dictionary<string, double> di_wordscores;
            for (int i_cntr = 0; i_cntr < li_sentencelists_tosum.Count; i_cntr++)
            {
                var li_sentence_list = li_sentencelists_tosum[i_cntr];
                // Each list gets a fresh copy of the background scores because FillSummary squares
                // entries as it picks; without the copy, one summary's picks would lower scores
                // for the next list. Words absent from the background add nothing to a sentence's
                // score.
                di_wordscores = new Dictionary<string, double>(di_wordscores_bg);
                li_summaries.Add(FillSummary(li_sentence_list, di_wordscores));
            }

            return li_summaries;
        }

        /// <summary>
        /// Each pass adds the top candidate unless an identical sentence is already in the output,
        /// squares its words' scores, removes it, and rescores the rest. A duplicate still uses up
        /// an iteration without adding anything, so the loop stops at i_sumsize sentences or when
        /// candidates run out.
        /// </summary>
        private List<string> FillSummary(List<string> li_sentences, Dictionary<string, double> di_wordscores)
        {
            var li_output = new List<string>();
            var li_candidates = GetInitialCandidates(li_sentences);

            if (li_candidates.Count == 0)
            {
                return li_output;
            }

            ScoreCandidates(li_candidates, di_wordscores);

            while (li_output.Count < i_sumsize)
            {
                if (li_candidates.Count == 0)
                {
                    break;
                }

                var s_added = li_candidates[0].Sentence;
                if (!li_output.Contains(s_added))
                {
                    li_output.Add(s_added);
                    UpdateProbs(li_candidates[0], di_wordscores);
                }

                li_candidates.RemoveAt(0);

                ScoreCandidates(li_candidates, di_wordscores);
            }

            return li_output;
        }

        /// <summary>
        /// Counts non-stopword tokens case-sensitively and divides each count by the total. For
        /// example, "cat sat" and "cat ran" give 4 tokens: cat 0.5, sat 0.25, ran 0.25. If every
        /// word is a stopword, the dictionary stays empty and no division happens.
        /// </summary>
        private Dictionary<string, double> GetCounts(List<string> li_sentences)
        {
            var di_wordscores = new Dictionary<string, double>();

            int i_length = 0;
            foreach (var s in li_sentences)
            {
                var sp_words = s.Split(blank,
                     StringSplitOptions.RemoveEmptyEntries);
                foreach (var sp_word in sp_words)
                {
                    if (!di_stopwords.Contains(sp_word.ToLowerInvariant()))
                    {
                        i_length++;
                        if (di_wordscores.ContainsKey(sp_word))
                        {
                            di_wordscores[sp_word]++;
                        }
                        else
                        {
                            di_wordscores[sp_word] = 1;
                        }
                    }
                }
            }

            // Keys are copied first so values are rewritten over a fixed array rather than while
            // enumerating the live key collection.
            var s_keys = new String[di_wordscores.Keys.Count];
            di_wordscores.Keys.CopyTo(s_keys, 0);

            foreach (var s_key in s_keys)
            {
                var d_val = di_wordscores[s_key];
                d_val = d_val / i_length;
                di_wordscores[s_key] = d_val;
            }

            return di_wordscores;
        }

        /// <summary>
        /// Every sentence becomes a candidate, even one with no words left after stopword removal;
        /// such a sentence scores 0.
        /// </summary>
        private List<SentStats> GetInitialCandidates(List<string> li_sentences)
        {
            var li_output = new List<SentStats>();
            foreach (var s in li_sentences)
            {
                var words = s.Split(blank,
                     StringSplitOptions.RemoveEmptyEntries);
                SentStats cur_ss = new SentStats();
                cur_ss.Words = new List<string>();
                cur_ss.Sentence = s;

                foreach (var f in words)
                {
                    if (!di_stopwords.Contains(f.ToLowerInvariant()))
                    {
                        cur_ss.Words.Add(f);
                    }
                }

                li_output.Add(cur_ss);
            }

            return li_output;
        }

        private void ScoreCandidates(List<SentStats> li_Candidates, Dictionary<string, double> di_wordscores)
        {
            for (int i_candcntr = 0; i_candcntr < li_Candidates.Count; i_candcntr++)
            {
                var ss = li_Candidates[i_candcntr];
                ss.Score = ScoreSentence(ss, di_wordscores);
                // SentStats is a struct, so the rescored copy must be written back into the list.
                li_Candidates[i_candcntr] = ss;
            }

            // Sorts highest score first; List.Sort is unstable, so candidates with equal scores
            // may come out in any order.
            li_Candidates.Sort(scoreSorter);
        }

        /// <summary>
        /// A word repeated in the picked sentence is squared once per occurrence. Continuing the
        /// example, picking "cat sat" turns cat into 0.25 and sat into 0.0625.
        /// </summary>
        private void UpdateProbs(SentStats ss_SumSent, Dictionary<string, double> di_wordscores)
        {
            foreach (var f in ss_SumSent.Words)
            {
                if (di_wordscores.ContainsKey(f))
                    {
                    di_wordscores[f] = Math.Pow(di_wordscores[f], 2);
                }
            }
        }

        /// <summary>
        /// With the example scores and a penalty of 1, "cat sat" scores (0.5 + 0.25) / 2 = 0.375.
        /// After it is picked, "cat ran" scores (0.25 + 0.25) / 2 = 0.25. Repeated words count each
        /// time they occur.
        /// </summary>
        private double ScoreSentence(SentStats ss, Dictionary<string, double> di_wordscores)
        {
            double d_score = 0;
            if (ss.Words.Count == 0)
            {
                return d_score;
            }

            foreach (var f in ss.Words)
            {
                if (di_wordscores.ContainsKey(f))
                {
                    d_score += di_wordscores[f];
                }
            }

            d_score = d_score / (Math.Pow(ss.Words.Count, d_lengthpenalty));

            return d_score;
        }

        class ScoreSorter : IComparer<SentStats>
        {
            public int Compare(SentStats x, SentStats y)
            {
                if (x.Score > y.Score)
                {
                    return -1;
                }
                else if (x.Score < y.Score)
                {
                    return 1;
                }

                return 0;
            }
        }

        struct SentStats
        {
            public double Score;
            public List<string> Words;
            public string Sentence;
        }
    }
}
