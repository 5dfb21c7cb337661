using Common.Collections;
using Common.IO;
using Common.Text;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Common.Parsing
{
	public class WeightedRule {
		public double weight;
		public List<string> nts = new List<string>();

		public WeightedRule(string line) {
			char[] ca = new char[] { ' ' };
			string[] arr = line.Split(ca);
			// Fields are split on single spaces, so a double space yields an empty field. Example:
			// "NP DT NN 12" gives symbols NP, DT and NN with weight 12.
			if (arr.Length < 3 || arr.Length > 4)
				throw new Exception(string.Format(CultureInfo.InvariantCulture, "Poorly formatted rule {0} in grammar file", line));

			int i = 0;
			for (; i < arr.Length - 1; i++) {
				nts.Add(arr[i]);
			}
			weight = double.Parse(arr[i], CultureInfo.InvariantCulture);
		}

		public WeightedRule(string[] toks, double weightArg) {
			for (int i = 0; i < toks.Length; ++i) {
				nts.Add(toks[i]);
			}
			weight = weightArg; // Score of the rule A->BC, not score of A's conditional score (that would be Score / s_singles[A])
		}

		public override string ToString() {
			StringBuilder sb = new StringBuilder();
			sb.Append(nts[0]);
			sb.Append(" -> ");
			for (int i = 1; i < nts.Count; ++i) {
				sb.Append(nts[i]);
				sb.Append(" ");
			}
			sb.Append(" : ");
			sb.Append(weight);
			return sb.ToString();
		}

		public int Size() {
			return nts.Count - 1;
		}

		public static string FindTop(IList<WeightedRule> rules) {
			//map each symbol to whether it appears on the right side of some rule
			var hasParent = new Dictionary<string, bool>();
			foreach (var rule in rules) {
				for (int i = 0; i < rule.nts.Count; i++) {
					if (!hasParent.ContainsKey(rule.nts[i])) {
						hasParent.Add(rule.nts[i], false);  //register each symbol
					}
					if (!hasParent[rule.nts[i]] && i > 0) {	//if it is not yet marked and is not the left side of the rule
						hasParent[rule.nts[i]] = true;    //mark it as having a parent
					}
				}
			}
			string top = "";
			// A symbol that appears only on left sides is a candidate, and zero or two candidates
			// throw.
			foreach (var item in hasParent) {   //the single symbol without a parent is the top node
				if (!item.Value) {
					if (top == "")
						top = item.Key;
					else
						throw new Exception("Error, two prospective top nodes " + top + " and " + item.Key);
				}
			}
			if (top == "")
				throw new Exception("Error loading grammar, no top found");
			return top;
		}


		public static List<WeightedRule> UnaryClosure(IList<WeightedRule> lRules, Dictionary<int, double> didSingles, Vocab v, UnaryMapper unaryMap) {
			List<WeightedRule> ret = new List<WeightedRule>();

			var edges = new List<List<ScoredItem<int>>>();
			int maxNodes = 0;  //the range of parent symbols in unary rules
			int maxNodes2 = 0;  //the range of all symbols in unary rules

			foreach (var rule in lRules) {
				if (rule.nts.Count == 2)
				{
					int parent = v.Encode(rule.nts[0]);
					int child = v.Encode(rule.nts[1]);
					maxNodes = Math.Max(maxNodes, parent + 1);
					maxNodes2 = Math.Max(maxNodes2, child + 1);
					// Every unary parent needs an entry in singles, or the indexer throws.
					double parentScore = didSingles[parent];
					while (edges.Count <= parent)
					{
						edges.Add(new List<ScoredItem<int>>());   //edges holds the list of children for every parent
					}
					edges[parent].Add(new ScoredItem<int>(child, Math.Log(rule.weight / parentScore)));  //the child and the conditional log probability of the rule
				}
			}

			// The arrays must cover parents as well as children, because chains start at parents.
			maxNodes2 = Math.Max(maxNodes2, maxNodes);  

			for (int i = 0; i < maxNodes; i++) {   //for every parent symbol
				if (edges[i] != null) {
					//dijkstra's
					double[] pot = new double[maxNodes2];    //best log score reaching each symbol
					var pred = new List<int>[maxNodes2];	 //best chain reaching each symbol
					for (int j = 0; j < maxNodes2; j++) {
						pot[j] = double.NegativeInfinity;	//log of 0
			 			}

					var fringe = new PriorityQueue<ScoredItem<List<int>>>();
					fringe.Enqueue(new ScoredItem<List<int>>(new List<int> { i }, 0));	 //start with the chain holding only the parent
 					ScoredItem<List<int>> curnodelist;
					while (fringe.TryDequeue(out curnodelist)) {
						int lastnode = curnodelist.Item[curnodelist.Item.Count - 1];   //last symbol of the current chain
						// Only the first chain dequeued for a symbol is kept and later chains to
						// it are ignored, so the choice rests on the queue's dequeue order.
						if (pred[lastnode] == null) {		//first time this symbol is reached
							pot[lastnode] = curnodelist.Score;
							pred[lastnode] = new List<int>(curnodelist.Item);

							// Children at or beyond maxNodes have no edge list, so the chain ends
							// there.
							if (lastnode < maxNodes && edges[lastnode] != null) {	//if this symbol has unary children
								foreach (var kid in edges[lastnode]) {
									if (pred[kid.Item] == null) {  
										List<int> npA = new List<int>(curnodelist.Item);  //extend the chain with the child
										npA.Add(kid.Item);
										fringe.Enqueue(new ScoredItem<List<int>>(npA, kid.Score + curnodelist.Score));  //scores add in the log domain
									}
								}
							}
						}
					}
					for (int j = 0; j < maxNodes2; j++) {
						// A chain of one symbol is the start itself, so a cycle back to the parent
						// never produces a rule.
						if (pred[j] != null && pred[j].Count > 1) {		//every symbol reached through at least one rule
							// The weight here is a summed log probability, not a count, and the
							// constructor stores it without dividing by singles.
							ret.Add(new WeightedRule(new string[] { v[pred[j][0]], v[pred[j][pred[j].Count - 1]] }, pot[j]));	//a single unary rule from the parent to the end of the chain
							unaryMap.AddTransformation(pred[j]);  //remember the symbols in between
						}
					}
				}
			}
			return ret;
		}

		public static void LoadRules(string fname, List<WeightedRule> rules, Dictionary<int, double> singles, IVocab voc) {
			LoadRules(FileEnum.GetLines(fname), rules, singles, voc);
		}
		public static void LoadRules(IEnumerable<string> lines, List<WeightedRule> rules, Dictionary<int, double> singles, IVocab voc) {
			char[] ca = new char[] { '\t' };   //singles are tab separated
			foreach (string line in lines) {
				string[] arr;
				double score;
				// Lines of the form "symbol<tab>count" are counts and every other line is a rule.
				// For a duplicate symbol the first count is kept.
				if (line.Contains("\t")) {  //if the line contains a tab it's not a rule, it's a symbol count
					arr = line.Split(ca);  
					if (arr.Length != 2)
						throw new Exception("Poorly formatted symbol entry: " + line);
					score = double.Parse(arr[1], CultureInfo.InvariantCulture);
					try {
						if (!singles.ContainsKey(voc.Encode(arr[0]))) {  //put any symbol that's not already in your singles dictionary into your singles dictionary
							singles.Add(voc.Encode(arr[0]), score);
						}
						else {
							Utils.Logger.WriteLine("Warning: conflating counts in singles for '{0}', hopefully you aren't calculating any probabilities with these!", arr[0]);  //duplicates keep the first count and are logged
						}
					}
					catch (Exception e) {
						throw new Exception("Error adding '" + arr[0] + "' to singles", e);
					}
				}
				else {
					WeightedRule newrule = new WeightedRule(line);
					rules.Add(newrule);		 //otherwise it's a rule
				}
			}
		}

		public static void LoadRulesBinary(string filename, List<WeightedRule> rules, Dictionary<int, double> singles, IVocab voc) {
			using (FileStream fs = File.OpenRead(filename)) {
				using (BinaryReader reader = new BinaryReader(fs, Encoding.UTF8, true)) {
					// Layout: the singles count, then (symbol, count) pairs; the unary count, then
					// (parent, child, weight); the binary count, then (parent, left, right,
					// weight). WriteRulesBinary must keep this order.
					int num1 = reader.ReadInt32(); // number of singles

					for (int i = 0; i < num1; i++) {
						string s = reader.ReadString();
						double num = reader.ReadDouble();
						// Unlike the text loader, a duplicate symbol here makes Add throw.
						singles.Add(voc.Encode(s), num);
					}

					int num2 = reader.ReadInt32(); // number of unary rules
					for (int i = 0; i < num2; i++) {
						string s1 = reader.ReadString();
						string s2 = reader.ReadString();
						double wt = reader.ReadDouble();
						rules.Add(new WeightedRule(new string[] { s1, s2 }, wt));
					}
					num2 = reader.ReadInt32(); // number of binary rules
					for (int i = 0; i < num2; i++) {
						string s1 = reader.ReadString();
						string s2 = reader.ReadString();
						string s3 = reader.ReadString();
						double wt = reader.ReadDouble();
						rules.Add(new WeightedRule(new string[] { s1, s2, s3 }, wt));
					}
				}
			}
		}

		public static void WriteRulesBinary(string filename, List<WeightedRule> rules, Dictionary<int, double> singles, IVocab voc) {
			using (FileStream fs = File.OpenWrite(filename)) {
				using (BinaryWriter writer = new BinaryWriter(fs, Encoding.UTF8, true)) {
					writer.Write(singles.Count);
					foreach (var kvp in singles) {
						writer.Write(voc[kvp.Key]);
						writer.Write(kvp.Value);
					}
					writer.Write(rules.Count(r => r.nts.Count == 2)); // number of unary rules
					for (int i = 0; i < rules.Count; i++) {
						// Only two- and three-symbol rules are written, and any others are
						// dropped.
						if (rules[i].nts.Count != 2)
							continue;
						writer.Write(rules[i].nts[0]);
						writer.Write(rules[i].nts[1]);
						writer.Write(rules[i].weight);
					}
					writer.Write(rules.Count(r => r.nts.Count == 3)); // number of binary rules
					for (int i = 0; i < rules.Count; i++) {
						if (rules[i].nts.Count != 3)
							continue;
						writer.Write(rules[i].nts[0]);
						writer.Write(rules[i].nts[1]);
						writer.Write(rules[i].nts[2]);
						writer.Write(rules[i].weight);
					}
				}
			}
		}
	}
}
