/*
 * Represents one span of a tagged sentence. The constructor splits each "word:tag" token in the
 * span, records the span's sentence positions and wiki tags, and asks an IPhraseCountDictionary
 * for tag counts of the joined phrase. Those counts become a normalized distribution with a
 * pseudocount for NONE. GetTag condenses the span's tags into one label string, once over its own
 * tags and once over the sentence-wide wiki tags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common.Collections;

namespace Common.MachineLearning.SemiMarkovConditionalRandomField
{
    // this extension class represents an Entity 
    public class Entity
    {
        // entities defined on raw Wiki tags
        private string[] words;
        private string[] tags;       
        private string[] tagsByWiki;
        /// <summary>
        /// Sentence index of each word in the span, ascending from iBegin to iEnd; words, tags and
        /// tagsByWiki share this indexing.
        /// </summary>
        private int[] positions;

        /// <summary>
        /// Computed by GetTag over the span's own tags treated as a whole sentence, so
        /// "&lt;eos&gt;" is always added: the result is either the bare label (span began with
        /// "B-") or starts with "_" and ends in "&lt;eos&gt;".
        /// </summary>
        public string tag;       
        /// <summary>
        /// Computed by GetTag over the sentence-wide wiki tags, so the token after the span decides
        /// whether the span counts as closed.
        /// </summary>
        private string tagByWiki;

        private bool m_isgold;

        public string combinedTag;
        public string StanfordTag;
        public string globalTaggerTag;
        /// <summary>
        /// Tag to probability, filled by SetGlobalDistribution; it always holds a "NONE" entry and
        /// its values sum to 1.
        /// </summary>
        public Dictionary<string, double> globalTagProbs;

        public int index;

        private static string[] alltags = new string[] { "GPE", "PER", "DATE", "ORG" };

        public bool Isgold
        {
            get
            {
                return m_isgold;
            }
            set
            {
                m_isgold = value;
            }
        }

        /// <summary>
        /// Shared by every instance: true makes GuessedSourceTag return tag, false returns
        /// tagByWiki.
        /// </summary>
        public static bool SourceGoldOnly = false;
        public string GuessedSourceTag()
        {
            if (Entity.SourceGoldOnly)
            {
                return this.GetTag();
            }
            else
            {
                return GetTagByWiki();
            }
        }

        /// <summary>
        /// Key holding the pseudocount, and the globalTaggerTag when no reported tag beats it.
        /// </summary>
        private static string noEntity = "NONE";
        // pseudocount for NONE
        private static double nEPseudoC = 2.0;

        /// <summary>
        /// Returns the normalized probability of tag, or 0.001 for a tag missing from the
        /// distribution.
        /// </summary>
        public double GetProb(string tag)
        {
            double p = 0.0;
            
            if (globalTagProbs.TryGetValue(tag,out p))
            {
                return p;
            }
            else
            {
                return 0.001;
            }
        }

        /// <summary>
        /// Joins with single spaces and trims the trailing one: ["New", "York"] gives "New York";
        /// an empty list gives an empty string.
        /// </summary>
        public static string ToString(List<string> items)
        {
            if (items.Count == 0)
            {
                return "";
            }
            StringBuilder b = new StringBuilder();
            foreach (string w in items)
            {
                b.Append(w);
                b.Append(" ");
            }
            return b.ToString(0, b.Length - 1);
        }

        /// <summary>
        /// NONE starts at the pseudocount 2.0 and every reported count adds to the total. For
        /// example, counts PER=6 and ORG=2 give a total of 10 and probabilities NONE 0.2, PER 0.6
        /// and ORG 0.2, so globalTaggerTag is PER. A null result gives NONE a probability of 1.0.
        /// </summary>
        private void SetGlobalDistribution(List<string> ws, IPhraseCountDictionary gTagger)
        {
            string query = ToString(ws);
            Counter<string> tagCounts = gTagger.TagCounts(query);

            globalTagProbs = new Dictionary<string, double>();
            
            /* global probability has pseudocount for NONE */
            double tagctr = nEPseudoC;
            globalTagProbs.Add(noEntity, Entity.nEPseudoC);

            if (tagCounts != null)
            {
                foreach (string t in tagCounts.Keys)
                {
                    tagctr += tagCounts.GetCount(t);
                    globalTagProbs.Add(t, tagCounts.GetCount(t));
                }
            } 

            double maxprob = 0.0;
            globalTaggerTag = noEntity;

            // normalize to make distribution
            foreach (string t in new List<string>(globalTagProbs.Keys))
            {
                // Loops over a copy of the keys because the values are rewritten here; with the
                // strict > test, the earlier key wins a tie.
                globalTagProbs[t] = globalTagProbs[t] / tagctr;
                if (globalTagProbs[t] > maxprob)
                {
                    maxprob = globalTagProbs[t];
                    globalTaggerTag = t;
                }
            }
        }

        /// <summary>
        /// Builds the inclusive span iBegin..iEnd from ws, whose items are "word:tag" tokens, and
        /// from wikitags, which must cover the same sentence indices.
        /// </summary>
        public Entity(List<string> ws, string[] wikitags, int iBegin, int iEnd, string stanfordTag, IPhraseCountDictionary gTagger)
        {
            words = new string[iEnd-iBegin+1];
            tags = new string[iEnd-iBegin+1];
            positions = new int[iEnd-iBegin+1];
            tagsByWiki = new string[iEnd - iBegin + 1];
            StanfordTag = stanfordTag;

            for (int j = iBegin; j < iEnd+1; j++)
            {
                string[] wordntag = Entity.GetSplitPair(ws[j] );
                words[j - iBegin] = wordntag[0];
                tags[j - iBegin] = wordntag[1];
                positions[j - iBegin] = j;

                tagsByWiki[j - iBegin] = wikitags[j].Replace("B-", "");
            }

            // set global tagger probability distributions for this query
            SetGlobalDistribution(new List<string>(words), gTagger);

            tag = tags[0] != "" ? tags[0] : "";
            tagByWiki = tagsByWiki[0] != "" ? tagsByWiki[0] : "";

            // extend by the positions of each one
            int[] thepos = new int[tags.Length];
            // Local indices 0..n-1 let GetTag read the span's own tags array, whose length then
            // acts as the sentence length.
            for (int i = 0; i < thepos.Length; i++)
            {
                thepos[i] = i;
            }
            tag = Entity.GetTag(tags, thepos, tags.Length);
            // Passes the unstripped wiki tags with real sentence positions, so GetTag can see "B-"
            // starts and the token after the span.
            tagByWiki = Entity.GetTag(wikitags, positions, wikitags.Length);

            m_isgold = false;
        }

        /// <summary>
        /// A "B-X" tag appends "$X". Any other tag loses an "E-" prefix and is appended only when
        /// it differs from the previous base. "&lt;eos&gt;" is added when the span ends the
        /// sentence or the next tag is "O", empty or "B-". "_" then marks an open start or end, and
        /// a label with both "$" and "&lt;eos&gt;" loses both. For example, ["B-PER","PER"]
        /// followed by "O" gives "$PER&lt;eos&gt;", returned as "PER"; ["PER","PER"] followed by
        /// "PER" gives "_PER_".
        /// </summary>
        public static string GetTag(string[] otherTags, int[] positions, int sentLength)
        {
            string thetag = "";
            string prevBase = "";
            for (int i = 0; i < positions.Length; i++)
            {
                if (otherTags[positions[i]].StartsWith("B-"))
                {
                    thetag += "$";
                    prevBase = otherTags[positions[i]].Substring(2);
                    thetag += prevBase;
                }
                else
                {
                    string thisTag = otherTags[positions[i]];
                    if (thisTag.StartsWith("E-"))
                    {
                        thisTag = thisTag.Substring(2);
                    }
                    if (thisTag != prevBase)
                    {
                        prevBase = thisTag;
                        thetag += prevBase;
                    }
                }
            }

            if (positions[positions.Length-1] == (sentLength-1))
            {
                thetag += "<eos>";
            }
            else
            {

                int next = positions[positions.Length - 1] + 1;

                if (otherTags[next].Equals("O") || otherTags[next].Equals("") ||
                    otherTags[next].StartsWith("B-"))
                {
                    thetag += "<eos>";
                }
            }
            if (!thetag.StartsWith("$"))
            {
                thetag = "_" + thetag;
            }
            if (!thetag.EndsWith("<eos>"))
            {
                thetag = thetag + "_";
            }

            // also delete sentence markers...
            if (thetag.StartsWith("$") && thetag.EndsWith("<eos>"))
            {
                thetag = thetag.Substring(1, thetag.Length - 6);
            }

            return thetag;
        }

        /// <summary>
        /// Splits at the last colon so earlier colons stay in the word: "12:30:DATE" gives
        /// ["12:30", "DATE"]; without a colon the array has only the whole input.
        /// </summary>
        public static string[] GetSplitPair(String pair)
        {
            int i = pair.LastIndexOf(":");
            if (i < 0)
            {
                return new String[] {pair};
            }
            string a = pair.Substring(0, i);
            string b = pair.Substring(i + 1);
            return new String[] {a, b};
         }

        public bool HasPosition(int idx)
        {
            foreach (int p in positions)
            {
                if (idx == p)
                {
                    return true;
                }
            }
            
            return false;
        }

        public string GetName()
        {
            return String.Join(" ", words);
        }

        public string[] GetWords()
        {
            return words;
        }

        public string GetWord(int i)
        {
            return words[i];
        }

        public int[] GetPositions()
        {
            return positions;
        }

        public string[] GetTags()
        {
            return tags;
        }

        public String GetTag()
        {
            return tag;
        }

        public string[] GetTagsByWiki()
        {
            return tagsByWiki;
        }
        
        public string GetTagByWiki()
        {
            return tagByWiki;
        }
    }
}
