/*
 * Tests the parsing library. Split-merge training must reproduce the parses of the committed
 * model. CKY and A* must find the same best tree with the coarse grammar, also when the grammar is
 * loaded from binary rules. Trees must survive left binarization and convert to dependencies
 * through their heads. The suite also covers a unary-closure grammar, production features that
 * must add up to the CKY score, and parser combinators. Sentences become ids through each
 * grammar's vocabulary. Each test works in its own temporary directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common.IO;
using Common.Parsing;
using Common.Parsing.SplitMerge;
using Common.ParserGenerator;
using Common.Utils;
using Xunit;

namespace Tests.Parsing
{
    // one collection with the analyzer tests: the trainer and the parser analyzer both change the current directory
    [Collection("Parsing")]
    public class ParsingTests : IDisposable
    {
        /// <summary>
        /// A fresh temporary subdirectory for every test instance, deleted in Dispose.
        /// </summary>
        readonly string m_dir = Directory.CreateTempSubdirectory("parsing").FullName;

        public void Dispose()
        {
            Directory.Delete(m_dir, true);
        }

        static string ParserDir { get { return Path.Combine(TestPaths.ModelDir, "en", "SplitMergeParser"); } }
        static string CoarseGrammar { get { return Path.Combine(ParserDir, "SplitMerge.1.grammar"); } }

        /// <summary>
        /// Every word must already be in the grammar's vocabulary.
        /// </summary>
        static int[] Ids(IBinaryGrammar g, string sentence)
        {
            return sentence.Split(' ').Select(w => g.Vocab[w]).ToArray();
        }

        static string Parse(SplitGrammarConfig config, string sentence)
        {
            return SplitMergeParser.Coarse2FineParse(Ids(config.Coarse, sentence), config, 0).ToString();
        }

        [Fact]
        public void SplitMergeTrainingMakesTheCommittedParserModel()
        {
            // The trainer is given a relative file name and writes its model files beside it, so
            // the tree file is copied into the test's directory.
            File.Copy(Path.Combine(ParserDir, "SplitMerge.trees"), Path.Combine(m_dir, "SplitMerge.trees"));
            // For the duration of the using statement, m_dir is the current directory.
            using (new DirectoryHold(m_dir))
                SplitMergeParser.SplitMergeEM("SplitMerge.trees", 2, 1);
            Logger.LogFileName = null; // the trainer logs into its folder's log.txt
            string[] model = { "SplitMerge.config", "SplitMerge.1.grammar", "SplitMerge.2.counts" };
            // With RemakeModels set, the fresh files overwrite the committed ones before the
            // comparison.
            if (TestPaths.RemakeModels)
            {
                foreach (string f in model)
                    File.Copy(Path.Combine(m_dir, f), Path.Combine(ParserDir, f), true);
            }
            // Lines starting with %% are skipped. The remaining lines name the COARSE and FINE
            // levels, in that order.
            Assert.Equal(new[] { "COARSE", "FINE" }, File.ReadLines(Path.Combine(m_dir, "SplitMerge.config")).Where(l => !l.StartsWith("%%")).Select(l => l.Split('\t')[0]));
            var fresh = new SplitGrammarConfig(Path.Combine(m_dir, "SplitMerge.config"));
            var committed = new SplitGrammarConfig(Path.Combine(ParserDir, "SplitMerge.config"));
            foreach (string sentence in new[] { "The cat saw a dog .", "Mary went home ." })
                Assert.Equal(Parse(committed, sentence), Parse(fresh, sentence));
            // Puts the fresh model's parse in the treebank's own form, after mapping and
            // unbinarizing.
            Assert.Equal("(TOP (S (NP (DT The) (NN cat)) (VP (VBD saw) (NP (DT a) (NN dog))) (. .)))", Parse(fresh, "The cat saw a dog ."));
        }

        [Fact]
        public void CkyAndAstarFindTheSameBestTreeWithTheCoarseGrammar()
        {
            var g = new MLEGrammar(CoarseGrammar);
            int[] words = Ids(g, "The dog saw a cat .");
            double score;
            ParseTree cky = new CKY(g).Parse(words, out score);
            ParseTree astar = new AstarParser(g).Parse(words);
            // CKY returns the left-binarized tree: G_-prefixed labels and a ^ node for the first
            // two children of S.
            Assert.Equal("(G_TOP (G_S (G_S^ (G_NP (G_DT The) (G_NN dog)) (G_VP (G_VBD saw) (G_NP (G_DT a) (G_NN cat)))) (G_. .)))", cky.ToString());
            cky.UnLeftBinarize();
            astar.UnLeftBinarize();
            // The A* tree also needs its preterminals collapsed to match the CKY tree.
            astar.CollapsePreTerminals();
            Assert.Equal("(TOP (S (NP (DT The) (NN dog)) (VP (VBD saw) (NP (DT a) (NN cat))) (. .)))", cky.ToString());
            Assert.Equal(cky.ToString(), astar.ToString());
            // The score is a log-probability, so it is negative.
            Assert.True(score < 0);

            // the same rules written in binary beside the grammar's name load into the same parser
            string binary = Path.Combine(m_dir, "coarse.grammar");
            var rules = new List<WeightedRule>();
            var singles = new Dictionary<int, double>();
            var voc = new Common.Text.Vocab();
            WeightedRule.LoadRules(CoarseGrammar, rules, singles, voc);
            // Written as the grammar name plus ".dat". MLEGrammar is then given the name without
            // the extension and loads the binary rules.
            WeightedRule.WriteRulesBinary(binary + ".dat", rules, singles, voc);
            var fromBinary = new MLEGrammar(binary);
            Assert.Equal("(G_TOP (G_S (G_S^ (G_NP (G_DT The) (G_NN dog)) (G_VP (G_VBD saw) (G_NP (G_DT a) (G_NN cat)))) (G_. .)))",
                new CKY(fromBinary).Parse(Ids(fromBinary, "The dog saw a cat .")).ToString());

            // an unknown word whose class has no preterminals gets none
            string tiny = Path.Combine(m_dir, "tiny.grammar");
            File.WriteAllLines(tiny, new[] { "G_TOP G_NN 0", "G_NN *PRETERM* dog 0" });
            var t = new MLEGrammar(tiny);
            // Encode adds "cat" to the vocabulary so it has an id, but no production covers it.
            Assert.Empty(t.PreterminalProductions(t.Vocab.Encode("cat"), 0, 1, null));

            // a label that only a preterminal production names has (no) unary productions too
            var labels = new Common.Text.Vocab();
            // Encoded first, so this label takes the first id before TOP, NN and dog.
            labels.Encode("__FITTED");
            var sg = new StandardGrammar(labels, labels.Encode("TOP"));
            sg.AddPreterminalProduction(new Production(0, labels.Encode("NN"), labels.Encode("dog"), -1, 0, true));
            sg.FinishGrammar();
            Assert.Empty(sg.UnaryProductions(labels["NN"]));
        }

        [Fact]
        public void TreesBinarizeAndConvertToDependenciesThroughTheirHeads()
        {
            const string text = "(TOP (S (NP (DT A) (JJ tall) (NN man)) (VP (VBD found) (NP (DT the) (NN book))) (. .)))";
            var tree = new ParseTree(text);
            // On reading, each word is nested under a copy of its preterminal label, and
            // CollapsePreTerminals removes that copy.
            Assert.StartsWith("(TOP (S (NP (DT (DT A))", tree.ToString()); // a word reads in under its own preterminal
            tree.CollapsePreTerminals();
            Assert.Equal(text, tree.ToString());
            tree = new ParseTree(text);
            tree.LeftBinarize();
            // Binarization adds G_ to each label and gathers all but the last child under a ^
            // node: NP^ holds "A tall".
            Assert.StartsWith("(G_TOP (G_S (G_S^ (G_NP (G_NP^ (G_DT (G_DT A)) (G_JJ (G_JJ tall))) (G_NN (G_NN man)))", tree.ToString());
            tree.UnLeftBinarize();
            tree.CollapsePreTerminals();
            Assert.Equal(text, tree.ToString());

            tree = new ParseTree(text);
            new CollinsHeads().IdentifyHeads(tree);
            var deps = new DepTree(tree);
            // 1-based parents, 0 the root: NP heads on the noun, S and VP on the verb
            Assert.Equal(new[] { "A 3", "tall 3", "man 4", "found 0", "the 6", "book 4", ". 4" }, deps.Nodes.Select(n => n.token + " " + n.parentIndex));
            Assert.Equal("DT", deps[0].POS);
            // The dependency node for "found" covers positions 0 through 6, all seven tokens.
            Assert.Equal(0, deps[0].Index);   // word positions from 0; the subtree of "found" spans the sentence
            Assert.Equal(new[] { 0, 6 }, new[] { deps.Root.children[0].left, deps.Root.children[0].right });
        }

        [Fact]
        public void UnaryClosureGrammarParsesAndTheMapperRestoresTheChain()
        {
            // The second argument builds the unary-closure form of the grammar.
            var g = new MLEGrammar(CoarseGrammar, true);
            ParseTree tree = new CKY(g).Parse(Ids(g, "Go home"));
            // the treebank's TOP -> S -> VP is one closure rule TOP -> VP
            Assert.Equal("(G_TOP (G_VP (G_VB Go) (G_ADVP (G_RB home))))", tree.ToString());
            Assert.Equal(new[] { "G_S" }, g.UnaryMap.GetMiddleSymbols("G_TOP", "G_VP"));
            tree.ApplyUnaryMap(g.UnaryMap);
            Assert.Equal("(G_TOP (G_S (G_VP (G_VB Go) (G_ADVP (G_RB home)))))", tree.ToString());
        }

        [Fact]
        public void ProductionFeaturesScoreATreeAsTheGrammarsDo()
        {
            var g = new MLEGrammar(CoarseGrammar);
            string featureFile = Path.Combine(m_dir, "features.txt");
            // One instance is built from the grammar and writes the features. The other starts
            // from the vocabulary alone and reads them back.
            var direct = new ProductionFeatures(g);
            direct.Write(featureFile);
            var features = new ProductionFeatures(g.Vocab);
            features.Read(featureFile);

            var tree = new ParseTree("(TOP (S (NP (DT The) (NN dog)) (VP (VBD saw) (NP (DT a) (NN cat))) (. .)))");
            tree.LeftBinarize();
            // The tree is binarized and its decision data rebuilt before counting, so the features
            // match the binarized productions.
            tree.RebuildDecisionData(g.Vocab);
            var counts = features.GetFeatures(tree);
            // Counted twice, for "The dog" and "a cat".
            Assert.Equal(2, counts[features.FeatureCodes["G_NP->G_DT_G_NN"]]);
            // Counted once, for the capitalized "The" only; "a" is lowercase.
            Assert.Equal(1, counts[features.FeatureCodes["G_DT->C_CAP"]]);
            double score;
            new CKY(g).Parse(Ids(g, "The dog saw a cat ."), out score);
            // The CKY best tree for this sentence is this tree, so the features' total score must
            // equal the CKY score.
            Assert.Equal(score, features.Score(tree), 9);
            Assert.Equal(score, direct.Score(tree), 9);

            // a feature grammar weighs each production with the same features
            var fg = new FeatureGrammar(CoarseGrammar, featureFile);
            // Finds the binary production with the given left child and right child over a
            // two-word span.
            Func<IBinaryGrammar, string, string, Production> rule = (gr, left, right) =>
                gr.BinaryProductionsFromLeft(gr.Vocab[left], 0, 2, null).First(p => p.RightChildLabel == gr.Vocab[right]);
            Assert.Equal(rule(g, "G_DT", "G_NN").Weight, rule(fg, "G_DT", "G_NN").Weight, 9);
            Func<IBinaryGrammar, Production> the = gr =>
                gr.PreterminalProductions(gr.Vocab["The"], 0, 1, null).First(p => p.ParentLabel == gr.Vocab["G_DT"]);
            Assert.Equal(the(g).Weight, the(fg).Weight, 9);
        }

        [Fact]
        public void CombinatorsParseSumsOfProductsToTheEnd()
        {
            // One or more digits, converted to an int.
            var number = X.Range("0123456789").Plus().Apply(ds => int.Parse(new string(ds.ToArray())));
            // Star folds the repeated "*number" values with multiplication, starting from 1. The
            // sum below folds with addition, starting from 0. For "2*3+4*5+16" this gives 6 + 20 +
            // 16 = 42.
            var product = X.Seq(number, X.Seq(X.Literal("*"), number).Apply(t => t.Item2).Star(1, (a, b) => a * b)).Apply(t => t.Item1 * t.Item2);
            var sum = X.Seq(product, X.Seq(X.Literal("+"), product).Apply(t => t.Item2).Star(0, (a, b) => a + b), X.End<char, bool>())
                .Apply(t => t.Item1 + t.Item2);
            int value;
            Assert.True(sum.Parse("2*3+4*5+16", out value));
            Assert.Equal(42, value);
            // a dangling "+" is left unread, so the input does not end there
            Assert.False(sum.Parse("2*3+", out value));
            var lexer = new StringLexer("12+x");
            Assert.False(sum.Parse(lexer, out value));
            // After the failed parse, the lexer's Position reads -1.
            Assert.Equal(-1, lexer.Position);

            var list = X.DelimitedList(number, X.Or(X.Literal(","), X.Literal(";"))).Debug("list");
            Assert.True(list.Parse("1,22;3", out var items));
            Assert.Equal(new[] { 1, 22, 3 }, items);
            // Without X.End, a parse can succeed while leaving input unread, as it does here with
            // "7". The optional minus matches nothing and has no value.
            Assert.True(X.Literal("-").Opt().Parse("7", out var sign));
            Assert.False(sign.HasValue);
        }
    }
}
