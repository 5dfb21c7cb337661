/*
 * Builds a grammar whose rule weights come from a ProductionFeatures scorer: the constructor turns
 * loaded rules into preterminal, binary and unary productions, gives each the scorer's
 * context-free score, and records how many static productions exist. At parse time lookups take a
 * span and the tokens, and when the scorer has a context extractor they return copies whose
 * weights add a context score. Productions for fitted rules and for words lacking their own
 * preterminals are added after the static ones, and CleanUp trims them back off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Collections;
using Common.Text;

namespace Common.Parsing
{
    /// <summary>
    /// A version of MLEGrammar that incorporates compositional feature
    /// functions of rules into the weight returned for that rule.
    /// </summary>
    public class FeatureGrammar : StandardGrammar
    {
        /// <summary>
        /// Scorer read from the features text; gives the static weights in the constructor and the
        /// context scores on each lookup.
        /// </summary>
        protected ProductionFeatures m_features;
        /// <summary>
        /// Per-terminal lists of generated preterminal productions, checked before building new
        /// ones and emptied by CleanUp.
        /// </summary>
        protected Dictionary<int, List<Production>> m_dilTempProds = new Dictionary<int, List<Production>>();

        public FeatureGrammar() { }

        public FeatureGrammar(string grammar, string features)
        {
            m_vocab = new Vocab();
            IVocab vocab = m_vocab;
            vocab.Encode("_FITTED");

            List<WeightedRule> rules = new List<WeightedRule>();
            Dictionary<int, double> dilTermFreq = new Dictionary<int, double>();

            WeightedRule.LoadRules(grammar, rules, dilTermFreq, vocab);
            // The top symbol found among the rules becomes the start label through Init.
            string sTop = WeightedRule.FindTop(rules);
            Init(vocab.Encode(sTop));

            m_features = new ProductionFeatures(vocab);
            m_features.Read(features);

            int id = 0;
            // IDs are handed out only for rules actually added, so a skipped preterminal leaves no
            // gap; three-symbol rules with *PRETERM* in the middle map a tag to a word, other
            // three-symbol rules are binary, and the rest are unary.
            foreach (WeightedRule rule in rules)
            {
                if (rule.nts.Count == 3)
                {
                    if (rule.nts[1] == "*PRETERM*")
                    {
                        // Does this PRETERMINAL need to be included?  Only if it is
                        // a word-class symbol or has been observed more than a certain
                        // number of times in training data.
                        double dWordCt = 0;
                        // A word is kept when it starts with C_ or its count is strictly above 10:
                        // a word seen 10 times is dropped, one seen 11 times is kept.
                        if (rule.nts[2].StartsWith("C_") || (dilTermFreq.TryGetValue(vocab.Encode(rule.nts[2]), out dWordCt) && dWordCt > 10))
                            AddPreterminalProduction(new Production(id++, vocab.Encode(rule.nts[0]), vocab.Encode(rule.nts[2]), -1, 0, true));
                    }
                    else
                    {
                        AddBinaryProduction(new Production(id++, vocab.Encode(rule.nts[0]), vocab.Encode(rule.nts[1]), vocab.Encode(rule.nts[2]), 0, false));
                    }
                }
                else
                {
                    AddUnaryProduction(new Production(id++, vocab.Encode(rule.nts[0]), vocab.Encode(rule.nts[1]), -1, 0, false));
                }
            }
            // Static weight is the context-free feature score; lookups later add only the context
            // part on top.
            foreach (Production p in m_lProds)
                p.Weight = m_features.Score(p);

            // Productions from this position on are temporary and are removed by CleanUp.
            m_iMaxStaticProd = m_lProds.Count;
            FinishGrammar();

            // The scorer sets m_dFittedWeight, passed by reference, once the grammar is finished.
            m_features.SetFittedWeight(ref m_dFittedWeight);
        }

        /// <summary>
        /// Builds a rule from the fitted symbol to the given children with the fitted weight; its
        /// ID is its position at the end of m_lProds, and it stays there until CleanUp trims it.
        /// </summary>
        public override Production ConstructFittedProduction(int iLeftChildLabel, int iRightChildLabel)
        {
            Production p = new Production(m_lProds.Count, FittedSymbol, iLeftChildLabel, iRightChildLabel, FittedWeight, false);
            m_lProds.Add(p);
            return p;
        }

        /// <summary>
        /// Words with preterminals of their own get them as stored when there is no context
        /// extractor, or as copies with the same IDs whose weights add the context score for span
        /// iLeft, iRight over iToks.
        /// </summary>
        public override IList<Production> PreterminalProductions(int iChildTerminal, int iLeft, int iRight, IList<int> iToks)
        {
            // If a word has its own preterminals in the grammar, use those,
            // adding context scores when a context extractor is present.
            if (iChildTerminal < m_llPreterms.Count && m_llPreterms[iChildTerminal].Count > 0)
            {
                if (!m_features.HasContextExtractor())
                {
                    return m_llPreterms[iChildTerminal];
                }
                else
                {
                    List<Production> ret = new List<Production>();

                    foreach (Production p in m_llPreterms[iChildTerminal])
                    {
                        Production pNew = new Production(p.ProductionID, p.ParentLabel, p.LeftChildLabel, p.RightChildLabel, p.Weight, true);
                        pNew.Weight += m_features.Score(p, iLeft, iRight, iToks);
                        ret.Add(pNew);
                    }
                    return ret;
                }
            }
            else
            {
                // Else, we allow the word to be a member of any word category that
                // this word also belongs to.
                if (m_dilTempProds.ContainsKey(iChildTerminal))
                {
                    return m_dilTempProds[iChildTerminal];
                }

                // We generate the set upon every inquiry for this terminal because the pattern might only match in
                // a single instance.
                int iWordClass = m_vocab.Lookup(MLEGrammar.WordClass(m_vocab[iChildTerminal]));

                List<Production> rgNew = new List<Production>();
                foreach (Production p in m_llPreterms[iWordClass])
                {
                    Production pNew = new Production(m_lProds.Count, p.ParentLabel, iChildTerminal, -1, 0, true);
                    pNew.Weight = m_features.Score(pNew) + m_features.Score(pNew, iLeft, iRight, iToks);
                    AddProduction(pNew);
                    rgNew.Add(pNew);
                }
                rgNew.Sort();

                return rgNew;
            }
        }

        /// <summary>
        /// Lookups without span and tokens are not supported, since context scoring needs them.
        /// </summary>
        public override IList<Production> PreterminalProductions(int iChildTerminal)
        {
            throw new NotImplementedException("Look-up w/o context not implemented in FeatureGrammar");
        }

        /// <summary>
        /// Without an extractor the stored array is returned and shared with callers; otherwise
        /// copies keep ID, labels and terminal flag and add the context score to the static weight.
        /// </summary>
        public override Production[] UnaryProductions(int iChildLabel, int iLeft, int iRight, IList<int> iToks)
        {
            if (!m_features.HasContextExtractor())
                return m_lrgUnaries[iChildLabel];

            Production[] ret = new Production[m_lrgUnaries[iChildLabel].Length];
            int i = 0;
            foreach (Production p in m_lrgUnaries[iChildLabel])
            {
                Production pNew = new Production(p.ProductionID, p.ParentLabel, p.LeftChildLabel, p.RightChildLabel, p.Weight, p.IsTerminal);
                pNew.Weight += m_features.Score(p, iLeft, iRight, iToks);
                ret[i++] = pNew;
            }
            return ret;
        }

        public override Production[] UnaryProductions(int iChildLabel)
        {
            throw new NotImplementedException("Look-up w/o context not implemented in FeatureGrammar");
        }

        /// <summary>
        /// Same copying rule as UnaryProductions, indexed by left child label.
        /// </summary>
        public override Production[] BinaryProductionsFromLeft(int iLeftChildLabel, int iLeft, int iRight, IList<int> iToks)
        {
            if (!m_features.HasContextExtractor())
                return m_lrgBinariesL[iLeftChildLabel];

            Production[] ret = new Production[m_lrgBinariesL[iLeftChildLabel].Length];
            int i = 0;
            foreach (Production p in m_lrgBinariesL[iLeftChildLabel])
            {
                Production pNew = new Production(p.ProductionID, p.ParentLabel, p.LeftChildLabel, p.RightChildLabel, p.Weight, p.IsTerminal);
                pNew.Weight += m_features.Score(p, iLeft, iRight, iToks);
                ret[i++] = pNew;
            }
            return ret;
        }

        /// <summary>
        /// Same copying rule, indexed by right child label.
        /// </summary>
        public override Production[] BinaryProductionsFromRight(int iRightChildLabel, int iLeft, int iRight, IList<int> iToks)
        {
            if (!m_features.HasContextExtractor())
                return m_lrgBinariesR[iRightChildLabel];

            Production[] ret = new Production[m_lrgBinariesR[iRightChildLabel].Length];
            int i = 0;
            foreach (Production p in m_lrgBinariesR[iRightChildLabel])
            {
                Production pNew = new Production(p.ProductionID, p.ParentLabel, p.LeftChildLabel, p.RightChildLabel, p.Weight, p.IsTerminal);
                pNew.Weight += m_features.Score(p, iLeft, iRight, iToks);
                ret[i++] = pNew;
            }
            return ret;
        }

        public override Production[] BinaryProductionsFromLeft(int iLeftChildLabel)
        {
            throw new NotImplementedException("Look-up w/o context not implemented in FeatureGrammar");
        }

        public override Production[] BinaryProductionsFromRight(int iRightChildLabel)
        {
            throw new NotImplementedException("Look-up w/o context not implemented in FeatureGrammar");
        }


        /// <summary>
        /// Empties each cached list and the cache, then cuts m_lProds back to the static count,
        /// dropping fitted and word-class productions made since construction or the previous
        /// CleanUp.
        /// </summary>
        public override void CleanUp()
        {
            foreach (KeyValuePair<int, List<Production>> entry in m_dilTempProds)
            {
                entry.Value.Clear();
            }
            m_dilTempProds.Clear();

            if (m_lProds.Count > m_iMaxStaticProd)
                m_lProds.RemoveRange(m_iMaxStaticProd, m_lProds.Count - m_iMaxStaticProd);
        }
    }
}
