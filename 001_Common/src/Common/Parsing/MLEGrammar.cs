using Common.Collections;
using Common.IO;
using Common.Text;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;


namespace Common.Parsing
{
    public class MLEGrammar : StandardGrammar {
		protected Dictionary<int, double> m_didSingles;
		protected const double kappa = 0.25;
		protected UnaryMapper m_unaryMap;

		protected bool m_forceSingleUnary;

		/// <summary>
		/// Count threshold: words seen more than this many times are never smoothed.
		/// </summary>
		public static int SMOOTHLEQ() {
			return 50;
		}
		protected Dictionary<int, List<Production>> m_dilTempProds = new Dictionary<int, List<Production>>();   //for each terminal, the smoothed preterminal productions, stored so we don't keep adding new productions when re-smoothing

		public static string WordClass(string word) {
			// Test order matters: "." fits both punc and number and comes out C_PUNC, and "'" fits
			// punc, number and lowercase.
			if (word == "-LRB-" || word == "-RRB-" || punc.IsMatch(word))
				return "C_PUNC";
			if (number.IsMatch(word))
				return "C_NUM";
			if (lowercase.IsMatch(word))
				if (word.EndsWith("s", StringComparison.Ordinal)) {
					return "C_LOWER_S";
				} else if (word.EndsWith("ing", StringComparison.Ordinal))
					return "C_LOWER_ING";
				else if (word.EndsWith("ed", StringComparison.Ordinal))
					return "C_LOWER_ED";
				else
					return "C_LOWER";
			else if (uppercase.IsMatch(word)) {
				return "C_UPPER";
			}
			else if (capital.IsMatch(word)) {
				return "C_CAP";
			}
			else
				return "C_OTHER";
		}

		private static Regex lowercase = new Regex("^[a-z\'][a-z\\\\/-]*[.]?$", RegexOptions.Compiled);
		private static Regex uppercase = new Regex("^[A-Z][A-Z.\\\\/-]+[.]?$", RegexOptions.Compiled);
		private static Regex capital = new Regex("^[A-Z][a-z\\\\/-]*[.]?$", RegexOptions.Compiled);
		private static Regex punc = new Regex("^[,.?\'\";:~`!@#$%^&*=+\\\\/-]+$", RegexOptions.Compiled);
		private static Regex number = new Regex("^[0-9.\'][0-9.\\\\/,:-]*$", RegexOptions.Compiled);


		public MLEGrammar() : base(){	}

		public MLEGrammar(string fname) : this(fname,false) {	}

		public MLEGrammar(string fname,bool bForceSingleUnary) {

			m_forceSingleUnary = bForceSingleUnary;

            Vocab v = m_vocab = new Vocab();
			// Encoded before loading so this symbol is in the vocabulary whatever the grammar file
			// holds.
			v.Encode("__FITTED");

			List<WeightedRule> rules = new List<WeightedRule>();
			m_didSingles = new Dictionary<int, double>();
			if (File.Exists(fname + ".dat")) {
				WeightedRule.LoadRulesBinary(fname + ".dat", rules, m_didSingles, m_vocab);
			}
			else {
				WeightedRule.LoadRules(FileEnum.GetLines(fname), rules, m_didSingles, m_vocab);     //this gets the rules/singles from the parameter grammar file	
			}

			//this is a wildly ugly hack, we add unary rules to the grammar, then we remove loops in the unary chains to avoid infinite loops during parsing
			List<WeightedRule> unaryRules = null;
			if (m_forceSingleUnary) {
				m_unaryMap = new UnaryMapper(m_vocab);
				// The closure divides by singles for every unary parent, so each one needs a
				// count; m_didSingles is not yet nulled at this point.
				unaryRules = WeightedRule.UnaryClosure(rules, m_didSingles, m_vocab, m_unaryMap);
			}


			//this is here for compatability with the old grammar; 
			//in the old grammar, singles didn't include perterminals, and didn't include start symbol, 
			//in grammar2, we fix that
			if (m_didSingles.Count == 0)
				m_didSingles = null;

			string top = WeightedRule.FindTop(rules);	//find the one nonterminal not listed on the right side of a rule, that's the basic start symbol
			Init(v.Encode(top));     //the base class initializer
			int iCurProd = 0;

			foreach (WeightedRule rule in rules) {
				double score = rule.weight;  //observed count of the rule if singles are provided, otherwise its weight
				if (m_didSingles != null) {
					// Example: rule count 30 with parent count 120 gives log(0.25). A parent
					// missing from singles makes the indexer throw.
					score = Math.Log(score / m_didSingles[v.Encode(rule.nts[0])]);   //convert to conditional log probabilities
				}

				if (double.IsNegativeInfinity(score)) {
					continue;			//log(0) is a zero score, skip it
				}

				if (rule.nts.Count == 3) {	//if we're a binary symbol

					if (rule.nts[1] == "*PRETERM*") {	//if our right hand symbol is a terminal

						// Words seen more than SMOOTHLEQ times, other than class symbols, store a
						// log probability now. The rest keep the raw count, because
						// PreterminalProductions divides it by the tag count later.
						if (m_didSingles != null && m_didSingles[v.Encode(rule.nts[2])] > SMOOTHLEQ()
							&& !rule.nts[2].StartsWith("C_", StringComparison.Ordinal)) {	//if the count of this symbol is over 50, it's "OK"
							AddPreterminalProduction(new Production(iCurProd++, v.Encode(rule.nts[0]), v.Encode(rule.nts[2]), -1, score, true));
						}
						else {
							AddPreterminalProduction(new Production(iCurProd++, v.Encode(rule.nts[0]), v.Encode(rule.nts[2]), -1, rule.weight, true));  //keep the raw count, smoothing turns it into a probability later
						}
					}
					else {
						AddBinaryProduction(new Production(iCurProd++, v.Encode(rule.nts[0]), v.Encode(rule.nts[1]), v.Encode(rule.nts[2]), score, false));
					}
				}
				else if (!m_forceSingleUnary) {
					// In single-unary mode the raw unary rules are skipped and the closure adds
					// their replacements below.
					AddUnaryProduction(new Production(iCurProd++, v.Encode(rule.nts[0]), v.Encode(rule.nts[1]), -1, score, false));
				}
			}

			if (m_forceSingleUnary) {
				foreach (var rule in unaryRules) {
					// These weights are already log scores from UnaryClosure, so they are not
					// divided by singles again.
					AddUnaryProduction(new Production(iCurProd++, v.Encode(rule.nts[0]), v.Encode(rule.nts[1]), -1, rule.weight, false));
				}
			}


			// Everything at or past this index was added while parsing, and CleanUp drops it.
			m_iMaxStaticProd = m_lProds.Count;
			FinishGrammar();
		}


		public override IList<Production> PreterminalProductions(int iChildTerminal, int iLeft, int iRight, IList<int> iToks) {
			//this is where we interpolate the PoS tag distribution with the distribution of tags for the word class of this particular word
			int iClass = m_vocab.Lookup(WordClass(m_vocab[iChildTerminal]));

			if (m_didSingles == null) {	//do not smooth if we don't have counts
				// The short-circuit keeps a terminal id past the end of the list from being
				// indexed.
				if (iChildTerminal >= m_llPreterms.Count || m_llPreterms[iChildTerminal].Count == 0) {		//if we have no preterminals for this word, 
					Utils.Logger.WriteLine("Warning: {0} out of vocabulary", m_vocab[iChildTerminal]);
					List<Production> ret = new List<Production>();
					if (iClass != -1)  //if this class exists
					foreach (var prod in m_llPreterms[iClass]) {
						// The OOV word takes the class production's weight unchanged.
						Production newProd = new Production(m_lProds.Count, prod.ParentLabel, iChildTerminal, -1, prod.Weight, true);   //create a new production with the features of the word class for this OOV, but for THIS OOV word only
						AddProduction(newProd);			   //add this OOV production to the grammar
						ret.Add(newProd);
					}
					ret.Sort();
					return ret;						 //return all the productions that satisfy this word, which could be a very large number
				}
				else {
					return m_llPreterms[iChildTerminal];		  //otherwise just return the set of preterminal rules that you have saved for this specific word
				}
			}
			else {		//if we have counts
				// Without this cache, every call would add another copy of the same smoothed
				// productions.
				if (m_dilTempProds.ContainsKey(iChildTerminal)) {   //if this word was already smoothed, return the stored result
					return m_dilTempProds[iChildTerminal];
				}
				double observed;  //this is just the count of that word, from singles
				// Words with no count in singles are smoothed as rare words.
				if (m_didSingles.TryGetValue(iChildTerminal, out observed) && observed > SMOOTHLEQ()) {   //frequent words are not smoothed
					return m_llPreterms[iChildTerminal];
				}
				List<Production> newpreterms = new List<Production>();   

				var bodyDict = new Dictionary<int, Production>();
				if (iChildTerminal < m_llPreterms.Count)
				{
					foreach (var prod in m_llPreterms[iChildTerminal])
					{
						// A word listed twice under the same tag makes Add throw.
						bodyDict.Add(prod.ParentLabel, prod);  //the word's own preterminals, indexed by tag
					}
				}

				if (iClass != -1)  //if this class exists
				{
					foreach (var prod in m_llPreterms[iClass])		   //for all the tags the word class can take
					{
						double bodyWeight = 0; 
						Production temp;
						if (bodyDict.TryGetValue(prod.ParentLabel, out temp))	//the word itself was seen with this tag
						{
							bodyWeight = temp.Weight;
						}
						double tagWeight = prod.Weight;
						double basePot = m_didSingles[prod.ParentLabel];  //count of the tag
						double classPot = m_didSingles[iClass];  //count of the class
						double lexPrior = tagWeight / classPot / basePot;
						double bodyScore = bodyWeight / basePot;
						double de = 0.85;
						// Example: word-tag count 3, class-tag count 20, class count 100 and tag
						// count 1000 give 0.85*0.003 + 0.15*0.0002 = 0.00258.
						double distScore = de * bodyScore + (1 - de) * lexPrior;  //interpolate the word's own estimate with the class estimate
						// The floor keeps Math.Log finite when the word was never seen with this
						// tag and the class weight is zero.
						Production newProd = new Production(m_lProds.Count, prod.ParentLabel, iChildTerminal, -1, Math.Log(Math.Max(distScore, 1e-50)), true);
						AddProduction(newProd);
						newpreterms.Add(newProd);
					}
				}
				newpreterms.Sort();
				m_dilTempProds.Add(iChildTerminal, newpreterms);	//save the smoothed result to m_dilTempProds
				return newpreterms;
			}
		}

		public override Production ConstructFittedProduction(int iLeftChildLabel, int iRightChildLabel) {	 
			Production ret = new Production(m_lProds.Count, FittedSymbol, iLeftChildLabel, iRightChildLabel, FittedWeight, false);
			m_lProds.Add(ret);
			return ret;
		}

		public override void CleanUp() {
			foreach (KeyValuePair<int, List<Production>> de in m_dilTempProds) {
				de.Value.Clear();		//clear the smoothed productions generated during parsing
			}
			m_dilTempProds.Clear();

			//reset to the grammar on startup
			if (m_lProds.Count > m_iMaxStaticProd) {
				m_lProds.RemoveRange(m_iMaxStaticProd, m_lProds.Count - m_iMaxStaticProd);
			}
		}

        public bool ForceSingleUnary {
            get { return m_forceSingleUnary; }
        }

        public UnaryMapper UnaryMap
        {
            get { return m_unaryMap; }
        }
	}
}
