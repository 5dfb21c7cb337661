// Stand-in for SemanticRoleLabeler, the outside PropBank semantic role labeler of the SemanticRoles analyzer (not
// available, and no package does this work): each verb of the parse tree it is given is a predicate, and the rules of
// <model dir>/rules.txt find its arguments among the phrases around it (the NP before it A0, the NP after it A1).
using System.Collections.Generic;
using System.IO;

using Common;
using Common.Parsing;
using Common.Text;

namespace SemanticRoleLabeler
{
    /// <summary>
    /// A predicate with its arguments; Score is the share of the rules that found an argument for it.
    /// </summary>
    public class Proposition
    {
        public double Score;
        public List<Argument> Arguments = new List<Argument>();
    }

    /// <summary>
    /// A role ("Pred" for the predicate itself) and the tokens it covers, inclusive indexes into the sentence.
    /// </summary>
    public class Argument
    {
        public string Label;
        public Range<int> Tokens;
    }

    /// <summary>
    /// Labels the verbs of a parse tree by rules: lines "role TAB phrase label TAB before|after" (// starts a comment)
    /// give the role of the nearest such phrase before or after the verb, looking at its siblings, then at its
    /// ancestors' siblings.
    /// </summary>
    public class SemanticRoleLabeler
    {
        private List<string[]> m_rules = new List<string[]>();

        /// <param name="option">false from the analyzer; the stand-in has nothing it changes</param>
        public SemanticRoleLabeler(string modelDir, bool option)
        {
            foreach (string line in File.ReadAllLines(Path.Combine(modelDir, "rules.txt")))
            {
                if (line.Trim().Length > 0 && !line.StartsWith("//"))
                    m_rules.Add(line.Trim().Split('\t'));
            }
        }

        public List<Proposition> PropositionsFromTree(string input, string ptbTree, List<TreebankToker.TokenInfo> tokens)
        {
            var tree = new ParseTree(ptbTree);
            var spans = new Dictionary<ParseTree.Node, Range<int>>();
            var parents = new Dictionary<ParseTree.Node, ParseTree.Nonterminal>();
            int next = 0;
            Index(tree.Root, spans, parents, ref next);

            var props = new List<Proposition>();
            foreach (ParseTree.Nonterminal verb in tree.Nonterminals)
            {
                if (!(verb.Children.Count == 1 && verb.Children[0] is ParseTree.Terminal && verb.Label.StartsWith("VB")))
                    continue;
                var prop = new Proposition();
                prop.Arguments.Add(new Argument { Label = "Pred", Tokens = spans[verb] });
                int found = 0;
                foreach (string[] rule in m_rules)
                {
                    ParseTree.Node phrase = Nearest(verb, rule[1], rule[2] == "before", parents);
                    if (phrase == null)
                        continue;
                    prop.Arguments.Add(new Argument { Label = rule[0], Tokens = spans[phrase] });
                    found++;
                }
                prop.Score = (double)found / m_rules.Count;
                props.Add(prop);
            }
            return props;
        }

        // Notes the token span and the parent of every node below node, whose first token is next.
        private static void Index(ParseTree.Node node, Dictionary<ParseTree.Node, Range<int>> spans,
                                  Dictionary<ParseTree.Node, ParseTree.Nonterminal> parents, ref int next)
        {
            var span = new Range<int>();
            if (node is ParseTree.Terminal)
                span.Add(next++);
            else
            {
                foreach (ParseTree.Node child in ((ParseTree.Nonterminal)node).Children)
                {
                    parents[child] = (ParseTree.Nonterminal)node;
                    Index(child, spans, parents, ref next);
                    span.AddRange(spans[child]);
                }
            }
            spans[node] = span;
        }

        private static ParseTree.Node Nearest(ParseTree.Node node, string label, bool before,
                                              Dictionary<ParseTree.Node, ParseTree.Nonterminal> parents)
        {
            ParseTree.Nonterminal parent;
            for (; parents.TryGetValue(node, out parent); node = parent)
            {
                int step = before ? -1 : 1;
                for (int i = parent.Children.IndexOf(node) + step; i >= 0 && i < parent.Children.Count; i += step)
                {
                    if (parent.Children[i] is ParseTree.Nonterminal && parent.Children[i].Label == label)
                        return parent.Children[i];
                }
            }
            return null;
        }
    }
}
