/*
 * Turns productions, parse trees and token lists into integer feature codes and scores them as
 * sums of per-feature weights. A space-separated selection string picks extractors, and each one
 * renders a production or token sequence as strings through a label decoder that may rewrite
 * symbols. The feature vocabulary maps those strings to codes, and each code indexes a weight list
 * that grows on demand. A tree's score sums context-free and context features over every
 * nonterminal node, plus token features over its terminals. Weights come from an MLEGrammar or a
 * tab-separated file.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Linq;

using Common.IO;
using Common.Collections;
using Common.Text;


namespace Common.Parsing
{
    public class ProductionFeatures
    {
        /// <summary>
        /// Symbol vocabulary used to turn production and token codes back into the label strings
        /// the extractors work on.
        /// </summary>
        private IVocab m_symbolCodes;
        /// <summary>
        /// Maps feature strings to codes; a code is also the index into m_featureWeights.
        /// </summary>
        private Vocab m_featureCodes;
        /// <summary>
        /// Weight per feature code; FWeight reads codes past the end as 0, and SetFeatWeight pads
        /// with zeros to reach a code.
        /// </summary>
        private List<double> m_featureWeights;
        /// <summary>
        /// Extractors applied to a production alone and to the terminal sequence of a tree.
        /// </summary>
        private List<IExtractor> m_extractors;
        /// <summary>
        /// Extractors that also need the span and the sentence tokens; only _ntcon_ and _ntconfreq_
        /// add to this list.
        /// </summary>
        private List<IExtractor> m_contextExtractors;//productions which require a context
        //"_word1gram_" : order-1 ngram of words
        //"_word2gram_" : order-2 ngram of words
        //"_word3gram_" : order-3 ngram of words
        //"_prods_": A feature for each production rule
        //"_prods-p_" : like productions, with unsplit labels
        //"_wordcl_": A feature for the concat. of each previous nonterminal and the POS of the next word
        //"_wordcl-p_": like wordcl, with unsplit labels
        //"_unaryExp_": A feature for each expansion of a production rule which includes unaries, in which
        //              each level of unaries is expanded as a single unit
        //"_unaryExp-p_": _unaryExp_ with unsplit labels
        //"--freqFile" filename : Next option uses the list given by filename to mark words as in or not in the list
        //"_ntcon_" : Features marking the nonterminal (possibly with unaries) of a production and its context
        //"_ntconfreq_" : Features marking the nonterminal (possibly with unaries) of a production and its context
        //                for nodes where the expansion is unary over a terminal, and the terminal is in the above list of words (vocabulary)
        public ProductionFeatures(IVocab symbols) : this(symbols, "") { }
        /// <summary>
        /// Extractors are chosen before the feature vocabulary and weight list are created;
        /// SelectFeatureExtractors touches neither of them. An empty selection splits into one
        /// empty token and adds no extractors.
        /// </summary>
        public ProductionFeatures(IVocab symbols, string selectedFeatures)
        {
            m_symbolCodes = symbols;//needed to reference rules by int indices
            m_extractors = new List<IExtractor>();
            m_contextExtractors = new List<IExtractor>();
            SelectFeatureExtractors(selectedFeatures);
            m_featureCodes = new Vocab();
            m_featureWeights = new List<double>();
        }
        /// <summary>
        /// Builds weights straight from a grammar using only the _prods_ and _wordcl_ extractors.
        /// m_selectedFeatures is set directly rather than through SelectFeatureExtractors, so Write
        /// records this pair and Read can rebuild the same extractors. The steps run in a fixed
        /// order: the fitted weight, then nonterminal rules, then word-class backoff from probe
        /// words, then per-word corrections computed against that backoff.
        /// </summary>
        public ProductionFeatures(MLEGrammar g)
        {
            ILabelDecoder baseLd = new LDBase();
            ILabelDecoder wcLD = new LDWordClass();
            IExtractor ea = new ExtAllProductions(g.Vocab, baseLd);
            IExtractor ep = new ExtPreTerms(g.Vocab, wcLD);
            m_selectedFeatures = "_prods_ _wordcl_";
            m_extractors = new List<IExtractor> { ea, ep };
            m_contextExtractors = new List<IExtractor>();
            m_symbolCodes = g.Vocab;//needed to reference rules by int indices
            m_featureCodes = new Vocab();
            m_featureWeights = new List<double>();

            //Initial score for new trees
            int code = m_featureCodes.Encode(this.FittedString);
            // GetFeatures returns only this code for productions whose parent label is "_FITTED".
            SetFeatWeight(code, g.FittedWeight);
            // Production IDs are taken as 0 to MaxProdID-1. Each nonterminal rule's _prods_
            // string, such as "NP->DT_NN", gets the rule's own weight.
            for (int iProd = 0; iProd < g.MaxProdID; ++iProd)
            {
                Production p = g.GetProduction(iProd);
                if (p.IsTerminal)
                {
                    continue;//Do not assign Fitted Weight for word classes
                }
                // ExtAllProductions always returns exactly one string, so index 0 is the whole
                // feature.
                int iCode = m_featureCodes.Encode(ea.Extract(p)[0]);
                SetFeatWeight(iCode, p.Weight);
            }
            //Assign the score for word classes (Production - W_Word, where word has been replaced with a word class)
            int iFirstNewProd = g.Vocab.VocabSize;//Words encountered above should be in the vocabulary.  
            //We're about to add some words that didn't appear in the data-set, and these should thus get a backed off probablity.  We start with words in the vocabulary that didn't appear in the parsed dataset
            //Note that unseen words are those which have previously been assigned the unk code, and will now have a code > VocabSize
            foreach (string unk in new string[] { "!%!%%%!@", "1234567890", "asdfgs", "asdfging", "asdfed", "asdf", "ASDF", "Asdf", "AsDf%" })
            {
                // Each probe string is encoded into the symbol vocabulary. A code at or above the
                // size captured before probing shows that the word was unseen, and the probe's
                // preterminal rules then supply the word-class weights.
                int iUnk = g.Vocab.Encode(unk);
                if (iUnk < iFirstNewProd)
                {
                    throw new Exception("Guessed unk didn't turn out to be unk");
                }
                foreach (Production p in g.PreterminalProductions(iUnk))
                {
                    // ep writes the rule with the word replaced by its word class, so probes that
                    // share a class write the same feature, and a later probe overwrites an
                    // earlier one's weight.
                    string s = ep.Extract(p)[0];
                    int iCode = m_featureCodes.Encode(s);
                    SetFeatWeight(iCode, p.Weight);
                }
            }
            //Now we've added the backed off probabilities to the word classes weights, like so: Production_wordClass_or_Unk - W_wordClass_or_Unk.  There are new Productions with words other than Unk, like Production-W_TheCapitalOfTheUSA, and these have probabilities like Production-W_capital
            //To account for this, we need to have new production/feature-category like Production_W_TheCapitalOfTheUSA -> Production_wordClass_or_Unk- W_TheCapitalOfTheUSA, with a weight for the transition such that it re-evalutes to one.  
            g.CleanUp();
            //Production p will be in the grammar by the time we get here only if it actually exists, which we can see from the vocabulary.  Inefficient, but works.  To save space, we avoid adding W_<TerminalWord>
            for (int ptn = g.MaxNonterm; ptn < g.Vocab.VocabSize; ++ptn)
            {
                // Scans the symbols from MaxNonterm up to the current vocabulary size, skips those
                // beginning with "C_", and takes the preterminal rules of the rest.
                if (g.Vocab[ptn].StartsWith("C_"))
                {
                    continue;
                }
                foreach (Production p in g.PreterminalProductions(ptn))
                {
                    // The word-specific feature of the rule, built with the plain decoder.
                    int iFeat_wTerminal = m_featureCodes.Encode(ea.Extract(p)[0]);
                    // The word-class feature of the same rule, whose weight was set by the probe
                    // loop above.
                    int iFeat_Weight_wClass = m_featureCodes.Encode(ep.Extract(p)[0]);
                    // The backoff weight already held by the class feature, or 0 if that code has
                    // no slot yet.
                    double bcWeight = FWeight(iFeat_Weight_wClass);

                    // The word feature stores only the difference, so the two features that
                    // GetFeatures yields for this rule add back to its weight. For example,
                    // p.Weight -2.5 with a class weight of -3.0 stores 0.5, and -3.0 + 0.5 = -2.5.
                    double weight = p.Weight - bcWeight;
                    if (weight == 0)
                    {
                        // A zero difference writes nothing, so the list is not padded for this
                        // code and FWeight reads it as 0 unless an earlier step set it.
                        continue;
                    }
                    //we should really check to see if this production even exists, but that's only neccessary if the weights are badly corrupted.  Assume not.
                    SetFeatWeight(iFeat_wTerminal, weight);
                }
            }
        }

        /// <summary>
        /// Reads the feature weights from the given file.
        /// </summary>
        public void Read(string FeatureFile)
        {
            // Lines with a tab are "feature<TAB>weight" pairs. Any other line, such as the
            // selection line Write emits first, goes to SelectFeatureExtractors and adds
            // extractors to those already present.
            char[] cA = new char[] { '\t' };
            foreach (string l in FileEnum.GetLines(FeatureFile))
            {
                if (l.Contains("\t"))
                {
                    // Only fields 0 and 1 are read, so a feature string must not contain a tab,
                    // and a malformed number makes double.Parse throw.
                    string[] lsTok = l.Split(cA);
                    int iFeat = m_featureCodes.Encode(lsTok[0]);
                    double weight = double.Parse(lsTok[1]);
                    SetFeatWeight(iFeat, weight);
                }
                else
                {
                    SelectFeatureExtractors(l);
                }
            }
        }

        /// <summary>
        /// Writes out the feature weights.
        /// </summary>
        public void Write(string oFile)
        {
            // The output matches Read: the selection line comes first, then one tab-separated line
            // per code whose weight is nonzero. Zero weights are left out because missing codes
            // score as 0 anyway.
            using (TextWriter tw = new StreamWriter(oFile))
            {
                tw.WriteLine(this.m_selectedFeatures);
                for (int iFeat = 0; iFeat < m_featureCodes.Count; ++iFeat)
                {
                    double weight = FWeight(iFeat);
                    if (weight != 0)
                        tw.WriteLine("{0}\t{1}", m_featureCodes[iFeat], weight);
                }
            }
        }

        #region Query Code

        /// <summary>
        /// Once this is true, callers have to pass spans and token codes to the four-argument
        /// GetFeatures or Score to get the context features.
        /// </summary>
        public bool HasContextExtractor()
        {
            return m_contextExtractors.Count > 0;
        }


        #region Setup Code

        //Adds the extractors named in the given definition
        private string m_selectedFeatures = "";
        /// <summary>
        /// Selection adds up across calls: each call appends its string to m_selectedFeatures and
        /// its extractors to the lists. Naming a token twice therefore creates two extractors and
        /// counts that feature twice.
        /// </summary>
        public void SelectFeatureExtractors(string selected)
        {
            if (m_selectedFeatures != "") m_selectedFeatures += " ";
            m_selectedFeatures += selected;
            ILabelDecoder baseLd = new LDBase();
            ILabelDecoder upLD = new LDNoParent();
            ILabelDecoder wcLD = new LDWordClass();
            // Applies wcLD and then upLD, so a terminal becomes its word class and a nonterminal
            // loses its parent annotation.
            ILabelDecoder combiner = new LDCombiner(new ILabelDecoder[] { wcLD, upLD });
            // This stays null unless --freqFile appears earlier in the same string. _ntconfreq_
            // without it passes null, and the context extractor's constructor throws on that.
            ILabelDecoder ld = null;
            // The string is split on single spaces; unrecognized tokens, including empty ones from
            // doubled spaces, are ignored.
            string[] al = selected.Split(new char[] { ' ' });
            for (int t = 0; t < al.Length; ++t)
            {
                if (al[t] == "_prods_")
                {
                    m_extractors.Add(new ExtAllProductions(m_symbolCodes, baseLd));
                }
                else if (al[t] == "_prods-p_")
                {
                    m_extractors.Add(new ExtAllProductions(m_symbolCodes, upLD));
                }
                else if (al[t] == "_wordcl_")
                {
                    m_extractors.Add(new ExtPreTerms(m_symbolCodes, wcLD));
                }
                else if (al[t] == "_wordcl-p_")
                {
                    m_extractors.Add(new ExtPreTerms(m_symbolCodes, combiner));
                }
                else if (al[t] == "_unaryExp_")
                {
                    m_extractors.Add(new ExtExpandUnaries(m_symbolCodes, baseLd));
                }
                else if (al[t] == "_unaryExp-p_")
                {
                    m_extractors.Add(new ExtExpandUnaries(m_symbolCodes, upLD));
                }
                else if (al[t] == "_word3gram_")
                {
                    m_extractors.Add(new ExtWordNGrams(3));
                }
                else if (al[t] == "_word2gram_")
                {
                    m_extractors.Add(new ExtWordNGrams(2));
                }
                else if (al[t] == "_word1gram_")
                {
                    m_extractors.Add(new ExtWordNGrams(1));
                }
                else if (al[t] == "_ntcon_")
                {
                    m_contextExtractors.Add(new ExtNonterminalContext(m_symbolCodes, baseLd));
                }
                else if (al[t] == "_ntconfreq_")
                {
                    m_contextExtractors.Add(new ExtNonterminalContext(m_symbolCodes, ld));
                }
                else if (al[t] == "--freqFile")
                {
                    // Takes the next token as the list path. Words in the list keep their label,
                    // and other words are mapped to their word class. If --freqFile is the last
                    // token, the index runs past the array and throws.
                    ++t;
                    ld = new LDListSwitcher(baseLd, wcLD, al[t]);
                }
            }
        }

        #endregion //Setup Code


        /// <summary>
        /// A string designating all of the possible feature extractors (notated by _#_)
        /// </summary>
        static public string SelectAll()
        {
            // Names every token SelectFeatureExtractors recognizes except --freqFile, which takes
            // an argument.
            return "_prods_ _prods-p_ _wordcl_ _wordcl-p_ _unaryExp_ _unaryExp-p_ _ntcon_ _ntconfreq_ _word3gram_ _word2gram_ _word1gram_";
        }

        /// <summary>
        /// For a "_FITTED" parent this returns the single fitted code. Otherwise it returns one
        /// code per string from each extractor in selection order, keeping duplicates.
        /// </summary>
        public IList<int> GetFeatures(Production p)
        {
            List<int> toRet = new List<int>();
            if (m_symbolCodes[p.ParentLabel] == "_FITTED")
            {
                toRet.Add(m_featureCodes[FittedString]);
                return toRet;
            }
            // Extractors that produce nothing for this production, such as n-gram extractors, add
            // no codes.
            foreach (IExtractor ext in m_extractors)
            {
                foreach (string s in ext.Extract(p))
                    toRet.Add(m_featureCodes[s]);
            }
            return toRet;
        }

        /// <summary>
        /// The production spans tokens iLeft up to but not including iRight of sToks. Fitted
        /// productions get no context features.
        /// </summary>
        public IList<int> GetFeatures(Production p, int iLeft, int iRight, IList<int> sToks)
        {
            List<int> toRet = new List<int>();
            if (m_symbolCodes[p.ParentLabel] == "_FITTED")
            {
                return toRet;
            }
            foreach (IExtractor ext in m_contextExtractors)
            {
                foreach (string s in ext.Extract(p, iLeft, iRight, sToks))
                    toRet.Add(m_featureCodes[s]);
            }
            return toRet;
        }

        /// <summary>
        /// The terminal lexemes are first encoded with the symbol vocabulary so that context
        /// extractors can decode the neighbouring words. Then every nonterminal node and the whole
        /// terminal sequence add their counts.
        /// </summary>
        public Counter<int> GetFeatures(ParseTree tree)
        {
            Counter<int> sumFeatCount = new Counter<int>();
            List<int> negToks = new List<int>();
            foreach (ParseTree.Terminal n in tree.Terminals)
                negToks.Add(m_symbolCodes[n.Lex]);
            GetFeatures(tree.Root, negToks, sumFeatCount);
            // Only the token-level pass sees the sentence as a whole, which is where the n-gram
            // features come from.
            GetFeatures(new List<ParseTree.Terminal>(tree.Terminals), sumFeatCount);
            if (m_featureCodes.Locked && sumFeatCount.ContainsKey(m_featureCodes.Unk))
                sumFeatCount.Remove(m_featureCodes.Unk);//a caller might not expect unk in their sum...
            return sumFeatCount;
        }

        /// <summary>
        /// Walks the tree depth-first. A terminal ends the recursion, and each nonterminal adds its
        /// production's context-free and context features before its children are visited in order.
        /// </summary>
        private void GetFeatures(ParseTree.Node n, List<int> sToks, Counter<int> feats)
        {
            if (!(n is ParseTree.Nonterminal))
                return;

            ParseTree.Nonterminal nt = (ParseTree.Nonterminal)n;
            foreach (int f in GetFeatures(nt.Prod))
            {
                feats.Increment(f);
            }
            foreach (int f in GetFeatures(nt.Prod, nt.Left, nt.Right, sToks))
            {
                feats.Increment(f);
            }
            foreach (ParseTree.Node c in nt.Children)
                GetFeatures(c, sToks, feats);
        }

        /// <summary>
        /// Of the extractors shown, only ExtWordNGrams returns strings for a terminal list; the
        /// others return empty lists.
        /// </summary>
        private void GetFeatures(List<ParseTree.Terminal> lTerminals, Counter<int> feats)
        {
            foreach (IExtractor ext in m_extractors)
            {
                foreach (string s in ext.Extract(lTerminals))
                    feats.Increment(m_featureCodes[s]);
            }
        }

        /// <summary>
        /// Writes a single line: feature codes in ascending order, each as "code count", separated
        /// by tabs. A tree with no features writes just a newline.
        /// </summary>
        public void WriteFeatures(ParseTree t, TextWriter fw)
        {
            Counter<int> dFeat = this.GetFeatures(t);
            List<int> l_k = new List<int>(dFeat.Keys);
            l_k.Sort();
            bool bFirst = true;
            foreach (int fCode in l_k)
            {
                if (bFirst)
                {
                    bFirst = false;
                }
                else
                {
                    fw.Write("\t");
                }
                fw.Write("{0} {1}", fCode, dFeat[fCode]);
            }
            fw.WriteLine();
        }

        #endregion //Query Code

        #region Change code

        /// <summary>
        /// Skips the write when the vocabulary is locked and the string resolved to Unk, so unknown
        /// feature names never overwrite the Unk weight.
        /// </summary>
        public void SetFeatWeight(string sFeat, double weight)
        {
            int iFeat = m_featureCodes[sFeat];
            if (!m_featureCodes.Locked || iFeat != m_featureCodes.Unk)
            {
                SetFeatWeight(iFeat, weight);
            }
        }

        /// <summary>
        /// Pads with zeros up to fCode. For example, with 3 weights and fCode 5, slots 3, 4 and 5
        /// are added and then slot 5 is set. A negative code skips the padding, and the list
        /// indexer then throws ArgumentOutOfRangeException.
        /// </summary>
        public void SetFeatWeight(int fCode, double weight)
        {
            while (m_featureWeights.Count <= fCode)
            {
                m_featureWeights.Add((double)0);
            }
            m_featureWeights[fCode] = weight;
        }
        #endregion //Change code

        #region Scoring Code

        /// <summary>
        /// Adds one weight per returned code, so a feature produced twice counts twice.
        /// </summary>
        public double Score(Production p)
        {
            IList<int> features = GetFeatures(p);
            double toRet = 0;
            foreach (int f in features)
            {
                toRet += FWeight(f);
            }
            return toRet;
        }

        /// <summary>
        /// The same sum over the context features only; with a context extractor selected, iToks
        /// must not be null.
        /// </summary>
        public double Score(Production p, int iLeft, int iRight, IList<int> iToks)
        {
            IList<int> features = GetFeatures(p, iLeft, iRight, iToks);
            double toRet = 0;
            foreach (int f in features)
            {
                toRet += FWeight(f);
            }
            return toRet;
        }

        /// <summary>
        /// Weights each feature by how often it occurs in the tree; for example, a feature seen
        /// twice with weight -1.5 adds -3.0.
        /// </summary>
        public double Score(ParseTree pt)
        {
            double score = 0;
            Counter<int> fCount = GetFeatures(pt);
            foreach (KeyValuePair<int, int> kvp in fCount)
            {
                score += ((double)kvp.Value) * FWeight(kvp.Key);
            }
            return score;
        }

        /// <summary>
        /// Wraps each token as a terminal with the placeholder label "BLANK". Since no production
        /// is involved, only the token-level extractors can contribute.
        /// </summary>
        public double Score(List<string> toks)
        {
            List<ParseTree.Terminal> Terminals = new List<ParseTree.Terminal>();
            foreach (string s in toks)
            {
                ParseTree.Terminal t = new ParseTree.Terminal();
                t.Label = "BLANK";
                t.Lex = s;
                Terminals.Add(t);
            }
            double score = 0;
            Counter<int> fCount = new Counter<int>();
            GetFeatures(Terminals, fCount);
            foreach (KeyValuePair<int, int> kvp in fCount)
            {
                score += ((double)kvp.Value) * FWeight(kvp.Key);
            }
            return score;
        }

        /// <summary>
        /// Negative codes and codes past the weight list give 0, so unseen features leave a score
        /// unchanged.
        /// </summary>
        public double FWeight(int f)
        {
            if (f < 0 || f >= m_featureWeights.Count)
            {
                return 0;//might get index out of vocabulary range, in which case 0.  Not 1, because to get a score of 1 we need probabilities to sum to one, which requires 0 log scores
            }
            return m_featureWeights[f];
        }
        #endregion //Scoring Code

        /// <summary>
        /// Copies the fitted weight into weight and returns true. If the fitted code has no slot in
        /// the weight list, it returns false and leaves weight untouched.
        /// </summary>
        public bool SetFittedWeight(ref double weight)
        {
            int iFit = m_featureCodes[FittedString];
            if (iFit < 0 || iFit >= m_featureWeights.Count)
            {
                return false;
            }
            weight = m_featureWeights[iFit];
            return true;
        }

        public Vocab FeatureCodes { get { return m_featureCodes; } }
        /// <summary>
        /// The feature string for the fitted weight, which differs from the "_FITTED" parent label
        /// that triggers it in GetFeatures.
        /// </summary>
        public string FittedString { get { return "_FITTED_PROD"; } }


        #region Utility Classes
        /// <summary>
        /// Rewrites labels before they become feature text, with separate rules for terminals
        /// (words) and nonterminals (categories).
        /// </summary>
        private interface ILabelDecoder
        {
            string TerminalSymbol(string label);
            string NonTerminalSymbol(string label);
        }
        class LDBase : ILabelDecoder
        {
            public string TerminalSymbol(string label)
            {
                return label;
            }
            public string NonTerminalSymbol(string label)
            {
                return label;
            }
        }
        /// <summary>
        /// Keeps terminals unchanged and strips parent annotation from nonterminals.
        /// </summary>
        class LDNoParent : ILabelDecoder
        {
            public string TerminalSymbol(string label)
            {
                return label;
            }
            public string NonTerminalSymbol(string label)
            {
                return StripParent(label);
            }
            /// <summary>
            /// Drops characters from each '^' up to the next ':', ']', '&gt;', '+' or the first '.'
            /// of "..", which is kept. For "NP^S+VP", "NP" is copied, "^S" is dropped and output
            /// resumes at '+', giving "NP+VP".
            /// </summary>
            private string StripParent(string s)
            {
                StringBuilder toRet = new StringBuilder();
                bool output = true;
                for (int i = 0; i < s.Length; ++i)
                {
                    char c = s[i];
                    if (c == '^')
                    {
                        output = false;
                    }
                    else if (c == ':' || c == ']' || c == '>' || c == '+' || (c == '.' && i + 1 < s.Length && s[i + 1] == '.'))
                    {
                        output = true;
                    }
                    if (output)
                    {
                        toRet.Append(c);
                    }
                }
                return toRet.ToString();
            }
        }
        class LDWordClass : ILabelDecoder
        {
            /// <summary>
            /// Holds one MLEGrammar.WordClass result per distinct label; entries are never removed.
            /// </summary>
            protected Dictionary<string, string> m_ClassCache = new Dictionary<string, string>();
            public string TerminalSymbol(string label)
            {
                string s;
                if (!m_ClassCache.TryGetValue(label, out s))
                {
                    s = MLEGrammar.WordClass(label);
                    m_ClassCache.Add(label, s);
                }
                return s;
            }
            public string NonTerminalSymbol(string label)
            {
                return label;
            }
        }
        /// <summary>
        /// Keeps the part of a nonterminal before its first '+', so "S+VP" becomes "S"; labels
        /// without '+' are returned unchanged.
        /// </summary>
        class LDStripUnaries : ILabelDecoder
        {
            public string TerminalSymbol(string label)
            {
                return label;
            }
            public string NonTerminalSymbol(string label)
            {
                int i = label.IndexOf('+');
                if (i == -1)
                    return label;
                return label.Substring(0, i);
            }
        }
        /// <summary>
        /// Passes the label through each decoder in turn, in array order, each working on the
        /// previous one's output.
        /// </summary>
        class LDCombiner : ILabelDecoder
        {
            private ILabelDecoder[] m_rld;
            public LDCombiner(ILabelDecoder[] rld)
            {
                this.m_rld = rld;
            }
            public string TerminalSymbol(string label)
            {
                string toRet = label;
                foreach (ILabelDecoder ld in m_rld)
                {
                    toRet = ld.TerminalSymbol(toRet);
                }
                return toRet;
            }
            public string NonTerminalSymbol(string label)
            {
                string toRet = label;
                foreach (ILabelDecoder ld in m_rld)
                {
                    toRet = ld.NonTerminalSymbol(toRet);
                }
                return toRet;
            }
        }
        /// <summary>
        /// Picks one of two decoders per label, depending on whether the label appears exactly as a
        /// line of the list file.
        /// </summary>
        class LDListSwitcher : ILabelDecoder
        {
            private ILabelDecoder m_ldInList;
            private ILabelDecoder m_ldNotInList;
            private Dictionary<string, bool> m_dList;
            public LDListSwitcher(ILabelDecoder ldInList, ILabelDecoder ldNotInList, string sListFile)
            {
                m_ldInList = ldInList;
                m_ldNotInList = ldNotInList;
                // A missing file throws before any list is built.
                if (!File.Exists(sListFile))
                {
                    throw new Exception(string.Format("Could not find list for label switcher: {0}", sListFile));
                }
                m_dList = new Dictionary<string, bool>();
                foreach (string l in FileEnum.GetLines(sListFile))
                {
                    // A repeated line makes Dictionary.Add throw ArgumentException, so the list
                    // file must not contain duplicates.
                    m_dList.Add(l, true);
                }
            }
            public string TerminalSymbol(string label)
            {
                if (m_dList.ContainsKey(label))
                    return m_ldInList.TerminalSymbol(label);
                return m_ldNotInList.TerminalSymbol(label);
            }
            public string NonTerminalSymbol(string label)
            {
                if (m_dList.ContainsKey(label))
                    return m_ldInList.NonTerminalSymbol(label);
                return m_ldNotInList.NonTerminalSymbol(label);
            }
        }

        /// <summary>
        /// There are three ways to extract: a production alone, a production with span and token
        /// codes, and a terminal sequence. Each extractor returns an empty list for the ways it
        /// does not handle.
        /// </summary>
        private interface IExtractor
        {
            IList<string> Extract(Production p, int iLeft, int iRight, IList<int> lsToks);
            IList<string> Extract(Production p);
            IList<string> Extract(List<ParseTree.Terminal> toks);
        }


        //Extracts:
        // A feature for each production
        class ExtAllProductions : IExtractor
        {
            protected IVocab m_vocab;
            protected ILabelDecoder m_ld;
            public ExtAllProductions(IVocab voc, ILabelDecoder ld)
            {
                m_vocab = voc;
                if (ld == null)
                {
                    throw new Exception("Passed null label decoder to production extractor");
                }
                m_ld = ld;
            }
            public IList<string> Extract(List<ParseTree.Terminal> toks)
            {
                return new List<string>();
            }
            public IList<string> Extract(Production p)
            {
                return Extract(p, -1, -1, null);
            }
            /// <summary>
            /// Builds "Parent-&gt;Left" or "Parent-&gt;Left_Right". A terminal rule's left child
            /// goes through TerminalSymbol and every other label through NonTerminalSymbol. The
            /// span and token arguments are ignored.
            /// </summary>
            public virtual IList<string> Extract(Production p, int iLeft, int iRight, IList<int> lsToks)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(m_ld.NonTerminalSymbol(m_vocab[p.ParentLabel]));
                sb.Append("->");
                if (p.IsTerminal)
                {
                    sb.Append(m_ld.TerminalSymbol(m_vocab[p.LeftChildLabel]));
                }
                else
                {
                    sb.Append(m_ld.NonTerminalSymbol(m_vocab[p.LeftChildLabel]));
                }
                if (p.RightChildLabel != -1)
                {
                    sb.Append("_");
                    sb.Append(m_ld.NonTerminalSymbol(m_vocab[p.RightChildLabel]));
                }
                return new List<string>(new string[] { sb.ToString() });
            }
        }
        /// <summary>
        /// Keeps only preterminal rules, which gives the word-class features of _wordcl_ when
        /// paired with LDWordClass.
        /// </summary>
        class ExtPreTerms : ExtAllProductions
        {
            public ExtPreTerms(IVocab voc, ILabelDecoder ld)
                : base(voc, ld)
            {
            }
            public override IList<string> Extract(Production p, int iLeft, int iRight, IList<int> lsToks)
            {
                if (!p.IsTerminal)
                {
                    return new List<string>();
                }
                return base.Extract(p, iLeft, iRight, lsToks);
            }
        }
        /// <summary>
        /// Keeps only rules whose children are nonterminals.
        /// </summary>
        class ExtNonTerms : ExtAllProductions
        {
            public ExtNonTerms(IVocab voc, ILabelDecoder ld)
                : base(voc, ld)
            {
            }
            public override IList<string> Extract(Production p, int iLeft, int iRight, IList<int> lsToks)
            {
                if (p.IsTerminal)
                {
                    return new List<string>();
                }
                return base.Extract(p, iLeft, iRight, lsToks);
            }
        }
        /// <summary>
        /// Reads a '+'-joined parent as a chain of unary steps. It emits one feature per step plus
        /// one for the bottom of the chain over the children.
        /// </summary>
        class ExtExpandUnaries : IExtractor
        {
            protected IVocab m_vocab;
            protected ILabelDecoder m_ld;
            public ExtExpandUnaries(IVocab voc, ILabelDecoder ld)
            {
                m_vocab = voc;
                this.m_ld = ld;
            }
            public IList<string> Extract(List<ParseTree.Terminal> toks)
            {
                return new List<string>();
            }
            public IList<string> Extract(Production p)
            {
                return Extract(p, -1, -1, null);
            }
            /// <summary>
            /// For example, parent "S+VP" over "VB" and "NP+NN" gives "S-&gt;VP" and then
            /// "VP-&gt;VB_NP", with each child cut at its first '+'. A rule with no '+' in any raw
            /// label yields an empty list.
            /// </summary>
            public IList<string> Extract(Production p, int iLeft, int iRight, IList<int> lsToks)
            {
                List<string> lsFeat = new List<string>();
                string stringLabel = m_ld.NonTerminalSymbol(m_vocab[p.ParentLabel]);
                string[] splitLabel = stringLabel.Split(new char[] { '+' });
                for (int t = 0; t < splitLabel.Length - 1; ++t)
                {
                    StringBuilder nsb = new StringBuilder();
                    nsb.Append(splitLabel[t]);
                    nsb.Append("->");
                    nsb.Append(splitLabel[t + 1]);
                    lsFeat.Add(nsb.ToString());
                }
                // ContainsUnaries checks the raw vocabulary labels, not the decoded ones, and
                // ignores the word of a terminal rule.
                if (ContainsUnaries(p))
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append(splitLabel[splitLabel.Length - 1]);
                    sb.Append("->");
                    if (p.IsTerminal)
                    {
                        sb.Append(m_ld.TerminalSymbol(m_vocab[p.LeftChildLabel]));
                    }
                    else
                    {
                        sb.Append(this.StripUnaryTail(m_ld.NonTerminalSymbol(m_vocab[p.LeftChildLabel])));
                        if (p.RightChildLabel != -1)
                        {
                            sb.Append("_");
                            sb.Append(this.StripUnaryTail(m_ld.NonTerminalSymbol(m_vocab[p.RightChildLabel])));
                        }
                    }
                    lsFeat.Add(sb.ToString());
                }
                return lsFeat;
            }
            protected string StripUnaryTail(string s)
            {
                string toRet = s;
                int indexOfPlus = toRet.IndexOf('+');
                if (indexOfPlus != -1)
                {
                    toRet = s.Substring(0, indexOfPlus);
                }
                return toRet;
            }
            protected bool ContainsUnaries(Production p)
            {
                if (m_vocab[p.ParentLabel].Contains("+"))
                    return true;
                if (!p.IsTerminal && m_vocab[p.LeftChildLabel].Contains("+"))
                    return true;
                if (p.RightChildLabel != -1 && m_vocab[p.RightChildLabel].Contains("+"))
                    return true;
                return false;
            }
        }
        /// <summary>
        /// Pairs a nonterminal with the word just before its span, the word just after it, and
        /// both. "&lt;S&gt;" and "&lt;/S&gt;" stand in at the sentence edges.
        /// </summary>
        class ExtNonterminalContext : IExtractor
        {
            private IVocab m_vocab;
            private ILabelDecoder m_ld;

            public ExtNonterminalContext(IVocab voc, ILabelDecoder ld)
            {
                this.m_vocab = voc;
                if (ld == null)
                {
                    throw new Exception("Passed null label decoder to context extractor");
                }
                this.m_ld = ld;
            }
            /// <summary>
            /// Returns an empty list - for dealing with preterminal productions
            /// </summary>
            public IList<string> Extract(List<ParseTree.Terminal> toks)
            {
                return new List<string>();
            }
            public IList<string> Extract(Production p)
            {
                return Extract(p, -1, -1, null);
            }
            /// <summary>
            /// iLeft is the span's first token and iRight is one past its end. With four tokens,
            /// span [1,3) gets token 0 before and token 3 after, while span [0,4) gets "&lt;S&gt;"
            /// and "&lt;/S&gt;".
            /// </summary>
            public virtual IList<string> Extract(Production p, int iLeft, int iRight, IList<int> lsToks)
            {
                // Only the four-argument form can produce features; Extract(p) passes null and
                // reaches this throw.
                if (lsToks == null)
                {
                    throw new Exception("Empty token list passed to context extractor");
                }
                List<string> lsFeat = new List<string>();
                string nonTerm = m_ld.NonTerminalSymbol(m_vocab[p.ParentLabel]);//the nonterminal of the parse node
                string prevSym = "<S>";
                string nextSym = "</S>";
                if (iLeft > 0)
                {
                    prevSym = m_ld.TerminalSymbol(m_vocab[lsToks[iLeft - 1]]);
                }
                if (iRight < lsToks.Count)
                {
                    nextSym = m_ld.TerminalSymbol(m_vocab[lsToks[iRight]]);
                }
                // If a decoder maps a neighbour to an empty string, the features that would
                // contain that neighbour are left out.
                if (!String.IsNullOrEmpty(prevSym))
                {
                    lsFeat.Add("[LN_] " + prevSym + " " + nonTerm);
                }
                if (!String.IsNullOrEmpty(nextSym))
                {
                    lsFeat.Add("[_NR] " + nonTerm + " " + nextSym);
                }
                if (!String.IsNullOrEmpty(prevSym) && !String.IsNullOrEmpty(nextSym))
                {
                    lsFeat.Add("[LNR] " + prevSym + " " + nonTerm + " " + nextSym);
                }
                return lsFeat;
            }
        }
        /// <summary>
        /// Builds sliding-window n-grams with sentence-boundary padding.
        /// </summary>
        private class NGramExtractor
        {
            /// <summary>
            /// The window starts full of "&lt;S&gt;", and order-1 "&lt;/S&gt;" tokens are appended,
            /// giving one feature per input token plus order-1 more. For order 2 over "a b", the
            /// features are "[2-gram] &lt;S&gt; a", "[2-gram] a b" and "[2-gram] b &lt;/S&gt;".
            /// </summary>
            public static List<string> Ngrams(List<string> lsToksI, int iOrder)
            {
                List<string> lsToks = new List<string>(lsToksI);
                for (int t = 0; t < iOrder - 1; ++t)
                    lsToks.Add("</S>");
                List<string> gram = new List<string>(iOrder);
                for (int t = 0; t < iOrder; ++t)
                    gram.Add("<S>");
                List<string> feats = new List<string>();
                foreach (string newStr in lsToks)
                {
                    Push(gram, newStr);
                    StringBuilder lsFeat = new StringBuilder();
                    lsFeat.Append(string.Format("[{0}-gram]", iOrder));
                    foreach (string o in gram)
                    {
                        lsFeat.Append(" ");
                        lsFeat.Append(o);
                    }
                    feats.Add(lsFeat.ToString());
                }
                return feats;
            }

            /// <summary>
            /// Shifts the window left by one and puts the new token last, so the window's length
            /// never changes.
            /// </summary>
            private static void Push(List<string> gram, string sNew)
            {
                for (int t = 0; t < gram.Count - 1; ++t)
                    gram[t] = gram[t + 1];
                gram[gram.Count - 1] = sNew;
            }
        }
        /// <summary>
        /// Produces n-grams over terminal lexemes only; both production forms return empty lists.
        /// </summary>
        class ExtWordNGrams : IExtractor
        {
            /// <summary>The order of the ngrams to be extracted.</summary>
            private int m_iOrder;

            public ExtWordNGrams(int iOrder)
            {
                m_iOrder = iOrder;
            }
            public IList<string> Extract(Production p)
            {
                return Extract(p, -1, -1, null);
            }
            public IList<string> Extract(Production p, int iLeft, int iRight, IList<int> lsToks)
            {
                return new List<string>();
            }
            public IList<string> Extract(List<ParseTree.Terminal> toks)
            {
                List<string> lsToksI = new List<string>();
                foreach (ParseTree.Terminal tok in toks)
                    lsToksI.Add(tok.Lex);
                return NGramExtractor.Ngrams(lsToksI, m_iOrder);
            }
        }
        #endregion //Utility Classes
    }
}
